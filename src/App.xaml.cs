using System.Windows;
using CalsaRix.Services;

namespace CalsaRix;

/// <summary>Der Start: alles Weitere richtet <see cref="Session"/> ein.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Session.Start(e.Args);
    }
}
