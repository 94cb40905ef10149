using System.IO;
using CalsaRix.Core;

namespace CalsaRix.Services;

/// <summary>Einfaches Protokoll in log.txt im Datenordner. Ein Fehler beim Schreiben wird verschluckt.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Info(string text) => Write(text);

    public static void Error(Exception ex) => Write("FEHLER " + ex);

    private static void Write(string text)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(Path.Combine(AppInfo.DataDir, "log.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Fmt.De) + "  " + text + Environment.NewLine);
        }
        catch { /* ein Protokoll darf das Programm nie zum Absturz bringen */ }
    }
}
