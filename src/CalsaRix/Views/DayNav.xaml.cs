using System.Windows;
using System.Windows.Controls;
using CalsaRix.Core;

namespace CalsaRix.Views;

/// <summary>Tagesauswahl der Seiten Bestellungen und Reservierungen: ‹ Heute › und der gewählte Tag.</summary>
public partial class DayNav : UserControl
{
    public DateOnly Day { get; private set; } = Fmt.Today;

    public event Action<DateOnly>? DayChanged;

    public DayNav()
    {
        InitializeComponent();
        Render();
    }

    /// <summary>Beschriftung neu setzen (auch nach Mitternacht, wenn aus „Morgen“ „Heute“ wird).</summary>
    public void Render()
    {
        var near = Fmt.DayShort(Fmt.Ymd(Day));
        DayText.Text = (Math.Abs(Day.DayNumber - Fmt.Today.DayNumber) <= 1 ? near + " · " : "") + Fmt.DayLong(Day);
    }

    /// <param name="markDirty">DayChanged auslösen (die Seite lädt dann neu).</param>
    public void Set(DateOnly day, bool markDirty)
    {
        Day = day;
        Render();
        if (markDirty) DayChanged?.Invoke(day);
    }

    void Prev_Click(object sender, RoutedEventArgs e) => Set(Day.AddDays(-1), true);
    void Today_Click(object sender, RoutedEventArgs e) => Set(Fmt.Today, true);
    void Next_Click(object sender, RoutedEventArgs e) => Set(Day.AddDays(1), true);
}
