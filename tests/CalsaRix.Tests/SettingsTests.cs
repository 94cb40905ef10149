using CalsaRix.Core;

namespace CalsaRix.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_are_kept_per_PC_and_a_broken_file_starts_fresh()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);   // AppInfo.DataDir lives below it on Linux
        try
        {
            new LocalSettings { ServerUrl = " http://127.0.0.1:5080/ ", PrinterMode = PrinterMode.Network, HiddenNotifications = ["o:1"] }.Save();
            var loaded = LocalSettings.Load();
            Assert.Equal(("http://127.0.0.1:5080", PrinterMode.Network, "o:1"),
                (loaded.Server, loaded.PrinterMode, loaded.HiddenNotifications.Single()));

            File.WriteAllText(Path.Combine(AppInfo.DataDir, "settings.json"), "{kaputt");
            var fresh = LocalSettings.Load();
            Assert.Equal((AppInfo.DefaultServer, 80, true), (fresh.Server, fresh.PaperWidthMm, fresh.Sound));
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); }
    }
}
