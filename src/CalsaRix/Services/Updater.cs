/*
 * Looks in the server's update folder for a newer version and installs it. CheckAsync reads
 * version.txt, compares it with the running version and, if it is newer, stores it in ReadyVersion
 * and raises UpdateReady. DownloadAndInstallAsync saves the installer to the temp folder, verifies
 * its Authenticode signature through WinVerifyTrust, starts it and shuts the program down.
 * Failures come back as a user message instead of an exception.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using CalsaRix.Core;

namespace CalsaRix.Services;

/// <summary>
/// Sucht nach einer neuen Version (&lt;Server&gt;/updates/version.txt) und installiert sie mit dem
/// Inno-Setup-Installer CalsaRix-Setup.exe, wenn dessen Authenticode-Signatur gültig ist.
/// </summary>
public sealed class Updater
{
    /// <summary>Neuere Version, sobald eine gefunden wurde.</summary>
    public string? ReadyVersion { get; private set; }

    public event Action<string>? UpdateReady;

    /// <summary>
    /// Built from the server address in the local settings, so Settings must already be loaded.
    /// </summary>
    private static string BaseUrl => Session.Settings.Server + AppInfo.UpdatePath;

    public async Task CheckAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var text = (await http.GetStringAsync(BaseUrl + "version.txt")).Trim();
            // Version compares component by component as numbers, so "1.4.10" beats "1.4.9". If
            // either text does not parse, or the server version is equal or older, ReadyVersion
            // stays unchanged and no event is raised.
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
        // A fixed file name in the temp folder, overwritten by each download.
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
        // A file whose signature check fails is left unstarted, and the program keeps running.
        if (!IsSigned(path)) return "Das Update ist nicht gültig signiert und wurde nicht installiert.";
        try
        {
            // /SILENT is Inno Setup's switch for installing without the wizard pages.
            Process.Start(new ProcessStartInfo(path, "/SILENT") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            return "Der Installer konnte nicht gestartet werden: " + ex.Message;
        }
        // Shutdown happens only once the installer process has started; every earlier failure
        // returns with the program still open.
        Session.Main?.ForceClose();
        Session.Exit();
        return "Installation gestartet.";
    }

    /// <summary>Prüft die Authenticode-Signatur der Datei mit Windows (WinVerifyTrust, ohne Rückfragen).</summary>
    private static bool IsSigned(string path)
    {
        // The file info is copied into unmanaged memory because WinTrustData only carries a
        // pointer to it.
        var file = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), Path = path };
        var filePtr = Marshal.AllocHGlobal(file.Size);
        Marshal.StructureToPtr(file, filePtr, false);
        try
        {
            var data = new WinTrustData { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = 2 /* keine UI */, UnionChoice = 1 /* Datei */, File = filePtr };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");   // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // WinVerifyTrust returns 0 only when the file's signature verifies; any other code
            // counts as not signed.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the Path string made by StructureToPtr
            // before the block itself is freed.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Sequential layout with Unicode strings, matching the native file info structure; Size is set
    /// to the marshaled size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int Size;
        public string Path;
        public IntPtr Handle, KnownSubject;
    }

    /// <summary>
    /// Fields not set in IsSigned, such as StateAction and RevocationChecks, stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData, SipClientData;
        public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData, UrlReference;
        public int ProvFlags, UiContext;
        public IntPtr SignatureSettings;
    }
}
