/*
 * Persists per-machine preferences as indented JSON in the data folder, and keeps the session
 * token beside it as a DPAPI-encrypted file. LocalSettings.Load returns defaults when the file is
 * missing or unreadable. Save writes a temp file and then moves it over the real one. TokenStore
 * does nothing on other systems than Windows, and its Load deletes a file it cannot decrypt. Dpapi
 * pins the managed buffers, calls crypt32, and copies the native result out before freeing it.
 */
using System.IO;
using System.Text.Json;

namespace CalsaRix.Core;

/// <summary>Things that belong to this PC only — the server URL, who logged in last, printer, window state.</summary>
public sealed class LocalSettings
{
    /// <summary>
    /// Empty means the default server is used; see Server.
    /// </summary>
    public string ServerUrl { get; set; } = "";
    public string LastEmail { get; set; } = "";
    public bool RememberLogin { get; set; } = true;
    public bool StartWithWindows { get; set; }

    public bool Sound { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public List<string> HiddenNotifications { get; set; } = [];

    // Kitchen
    public bool KitchenFullscreen { get; set; }
    public PrinterMode PrinterMode { get; set; }
    public string PrinterHost { get; set; } = "";
    /// <summary>
    /// 9100 is the usual raw-printing port of network printers.
    /// </summary>
    public int PrinterPort { get; set; } = 9100;
    public string WindowsPrinter { get; set; } = "";
    public int PaperWidthMm { get; set; } = 80;
    public bool AutoPrintKitchen { get; set; }
    public bool AutoPrintCustomer { get; set; }

    private static string FilePath => Path.Combine(AppInfo.DataDir, "settings.json");

    /// <summary>
    /// Copies ApiClient's naming and null rules, so the keys on disk are camelCase and null values
    /// are left out.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new(ApiClient.Json) { WriteIndented = true };

    public static LocalSettings Load()
    {
        try
        {
            // A file containing JSON null deserializes to null and is replaced by defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(FilePath), Opts) ?? new();
        }
        catch { /* a broken file must never lock the boss out — start fresh */ }
        return new LocalSettings();
    }

    public void Save()
    {
        // The temp file sits in the same folder as settings.json, so the move replaces it in one
        // step.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opts));
        File.Move(tmp, FilePath, overwrite: true);            // never leave a half-written settings file
    }

    public string Server => !string.IsNullOrWhiteSpace(ServerUrl)
        ? ServerUrl.Trim().TrimEnd('/')
        : AppInfo.DefaultServer;
}

/// <summary>
/// The session token is a bearer credential for the staff account, so it is stored encrypted with
/// DPAPI, tied to this Windows user.
/// </summary>
public static class TokenStore
{
    /// <summary>
    /// Passed to both Protect and Unprotect and must match. With different entropy, existing
    /// session.bin files no longer decrypt, and Load then deletes them.
    /// </summary>
    private static readonly byte[] Entropy = "CalsaRix/session/v1"u8.ToArray();
    private static string FilePath => Path.Combine(AppInfo.DataDir, "session.bin");

    public static void Save(string token)
    {
        // On other systems nothing is written, so Load returns null and the user logs in again on
        // each start.
        if (!OperatingSystem.IsWindows()) return;
        File.WriteAllBytes(FilePath, Dpapi.Protect(System.Text.Encoding.UTF8.GetBytes(token), Entropy));
    }

    public static string? Load()
    {
        try
        {
            if (!OperatingSystem.IsWindows() || !File.Exists(FilePath)) return null;
            return System.Text.Encoding.UTF8.GetString(Dpapi.Unprotect(File.ReadAllBytes(FilePath), Entropy));
        }
        catch
        {
            Clear();                                            // unreadable (new Windows account, …) → log in again
            return null;
        }
    }

    public static void Clear()
    {
        // Failures while deleting are swallowed, so Clear can run from Load's error path without
        // throwing.
        try { File.Delete(FilePath); } catch { /* already gone */ }
    }

    private static class Dpapi
    {
        /// <summary>
        /// Makes the native call fail rather than show any prompt.
        /// </summary>
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct DATA_BLOB { public int cbData; public IntPtr pbData; }

        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr,
            ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags,
            out DATA_BLOB pDataOut);

        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr,
            ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags,
            out DATA_BLOB pDataOut);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        public static byte[] Protect(byte[] data, byte[] entropy) => Run(data, entropy, protect: true);
        public static byte[] Unprotect(byte[] data, byte[] entropy) => Run(data, entropy, protect: false);

        /// <summary>
        /// Both input arrays are pinned so the garbage collector can't move them while native code
        /// reads their addresses. The outer finally frees the handles on every path.
        /// </summary>
        private static byte[] Run(byte[] data, byte[] entropy, bool protect)
        {
            var d = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
            var e = System.Runtime.InteropServices.GCHandle.Alloc(entropy, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                var din = new DATA_BLOB { cbData = data.Length, pbData = d.AddrOfPinnedObject() };
                var ent = new DATA_BLOB { cbData = entropy.Length, pbData = e.AddrOfPinnedObject() };
                var ok = protect
                    ? CryptProtectData(ref din, "CalsaRix", ref ent, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out var dout)
                    : CryptUnprotectData(ref din, IntPtr.Zero, ref ent, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out dout);
                // SetLastError=true keeps the native error code for this read. A different Windows
                // user or altered bytes surface here as Win32Exception, which TokenStore.Load
                // catches.
                if (!ok) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                try
                {
                    // crypt32 allocates the output buffer and it must be released with LocalFree,
                    // so it is copied into a managed array first.
                    var result = new byte[dout.cbData];
                    System.Runtime.InteropServices.Marshal.Copy(dout.pbData, result, 0, dout.cbData);
                    return result;
                }
                finally { LocalFree(dout.pbData); }
            }
            finally
            {
                d.Free();
                e.Free();
            }
        }
    }
}
