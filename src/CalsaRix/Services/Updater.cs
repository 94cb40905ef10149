using System.Diagnostics;
using System.IO;
using System.Net.Http;
using CalsaRix.Core;

namespace CalsaRix.Services;

/// <summary>
/// Sucht nach einer neuen Version (&lt;Server&gt;/updates/version.txt) und installiert sie mit dem
/// Inno-Setup-Installer CalsaRix-Setup.exe.
/// </summary>
public sealed class Updater
{
    /// <summary>Neuere Version, sobald eine gefunden wurde.</summary>
    public string? ReadyVersion { get; private set; }

    public event Action<string>? UpdateReady;

    private static string BaseUrl => Session.Settings.Server + AppInfo.UpdatePath;

    public async Task CheckAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var text = (await http.GetStringAsync(BaseUrl + "version.txt")).Trim();
            if (Version.TryParse(text, out var latest) && Version.TryParse(AppInfo.Version, out var mine) && latest > mine)
            {
                ReadyVersion = text;
                UpdateReady?.Invoke(text);
            }
        }
        catch (Exception ex) { Log.Info("Update-Prüfung: " + ex.Message); }
    }

    public async Task<string> DownloadAndInstallAsync()
    {
        var path = Path.Combine(Path.GetTempPath(), "CalsaRix-Setup.exe");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            await File.WriteAllBytesAsync(path, await http.GetByteArrayAsync(BaseUrl + "CalsaRix-Setup.exe"));
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            return "Das Update konnte nicht heruntergeladen werden: " + ex.Message;
        }
        try
        {
            Process.Start(new ProcessStartInfo(path, "/SILENT") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            return "Der Installer konnte nicht gestartet werden: " + ex.Message;
        }
        Session.Main?.ForceClose();
        Session.Exit();
        return "Installation gestartet.";
    }
}
