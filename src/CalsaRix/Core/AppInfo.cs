/*
 * Holds fixed app constants, and resolves the running version from the entry assembly and a
 * per-user data folder under roaming AppData.
 */
using System.IO;
using System.Reflection;

namespace CalsaRix.Core;

/// <summary>Fixed facts about the app: default server, product name, version and data folder.</summary>
public static class AppInfo
{
    public const string DefaultServer = "https://shop.example";
    public const string UpdatePath = "/updates/";
    public const string ProductName = "Lindenhof Bistro";

    /// <summary>
    /// Build metadata after '+' is dropped, e.g. "2.1.0+abc123" gives "2.1.0". Without that
    /// attribute the first three parts of the assembly version are used, and failing both, "1.0.0".
    /// </summary>
    public static string Version
        => Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
               ?.InformationalVersion.Split('+')[0]
           ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
           ?? "1.0.0";

    public static string DataDir
    {
        get
        {
            // The folder is created on every read so callers can write into it straight away;
            // CreateDirectory does nothing when it already exists.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BribeTro");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
