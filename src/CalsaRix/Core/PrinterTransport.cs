/*
 * Sends a finished byte buffer to a receipt printer by one of two routes, chosen by the settings.
 * One route is a raw TCP connection to a network printer. The other is a RAW job through the
 * Windows print spooler, called through winspool.drv. A missing setting, an unreachable host or a
 * failed spooler call surfaces as an InvalidOperationException with a message for the user. The
 * spooler route runs inside Task.Run because the native calls block.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CalsaRix.Core;

/// <summary>Rohbytes an den Bondrucker schicken: LAN (9100) oder Windows-Warteschlange.</summary>
public static class PrinterTransport
{
    public static async Task SendAsync(LocalSettings s, byte[] data, CancellationToken ct = default)
    {
        switch (s.PrinterMode)
        {
            case PrinterMode.Network:
                if (string.IsNullOrWhiteSpace(s.PrinterHost))
                    throw new InvalidOperationException("Keine Drucker-IP eingetragen.");
                using (var tcp = new TcpClient())
                {
                    // The linked source keeps the caller's cancellation and adds one shared
                    // four-second limit for connect, write and flush together.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(TimeSpan.FromSeconds(4));   // kurz probieren
                    // A port of zero or less falls back to 9100. The catch filter turns timeouts
                    // and socket errors into the friendly message, but lets a cancellation
                    // requested by the caller pass through unchanged.
                    try { await tcp.ConnectAsync(s.PrinterHost.Trim(), s.PrinterPort > 0 ? s.PrinterPort : 9100, cts.Token).ConfigureAwait(false); }
                    catch (Exception) when (!ct.IsCancellationRequested)
                    { throw new InvalidOperationException($"Drucker {s.PrinterHost} nicht erreichbar. Ist er eingeschaltet und im selben Netzwerk?"); }
                    using NetworkStream stream = tcp.GetStream();
                    // Failures during write or flush are not wrapped and reach the caller as their
                    // original exception.
                    await stream.WriteAsync(data, cts.Token).ConfigureAwait(false);
                    await stream.FlushAsync(cts.Token).ConfigureAwait(false);
                }
                break;
            case PrinterMode.Windows:
                if (string.IsNullOrWhiteSpace(s.WindowsPrinter))
                    throw new InvalidOperationException("Kein Drucker ausgewählt.");
                // The token only stops the task from starting; once RawPrinter.Send is running it
                // is not interrupted.
                await Task.Run(() => RawPrinter.Send(s.WindowsPrinter, data, "Lindenhof Bon"), ct).ConfigureAwait(false);
                break;
            // Any mode other than Network or Windows ends here.
            default:
                throw new InvalidOperationException("Kein Bondrucker eingerichtet (Einstellungen › Bondrucker).");
        }
    }

    /// <summary>RAW-Druck über die Windows-Druckwarteschlange (winspool.drv, ohne Zusatzpakete).</summary>
    private static class RawPrinter
    {
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO di);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Sequential Unicode layout matches the native DOC_INFO_1 record with its three string
        /// pointers, which level 1 in StartDocPrinter selects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFO
        {
            /// <summary>
            /// A data type of "RAW" makes the spooler pass the bytes to the printer without a
            /// driver rendering them.
            /// </summary>
            public string? pDocName; public string? pOutputFile; public string pDataType = "RAW";
        }

        public static void Send(string printer, byte[] data, string docName)
        {
            if (!OpenPrinter(printer, out IntPtr h, IntPtr.Zero))
                throw new InvalidOperationException($"Drucker „{printer}“ nicht gefunden.");   // offline gesetzt / umbenannt / nicht vorhanden
            // WritePrinter needs a native pointer, so the bytes are copied into unmanaged memory.
            // The outer finally frees this memory and closes the printer handle on every path.
            IntPtr buf = Marshal.AllocCoTaskMem(data.Length);
            try
            {
                Marshal.Copy(data, 0, buf, data.Length);
                // StartDocPrinter returns a job id and returns zero on failure.
                if (StartDocPrinter(h, 1, new DOCINFO { pDocName = docName, pDataType = "RAW" }) == 0)
                    throw new InvalidOperationException("Druckauftrag konnte nicht gestartet werden.");
                try
                {
                    // The return values of StartPagePrinter and EndPagePrinter are not checked.
                    // Only the write is verified, and writing fewer bytes than given counts as a
                    // failure. EndDocPrinter still runs afterwards.
                    StartPagePrinter(h);
                    if (!WritePrinter(h, buf, data.Length, out int written) || written != data.Length)
                        throw new InvalidOperationException("Daten konnten nicht an den Drucker gesendet werden.");
                    EndPagePrinter(h);
                }
                finally { EndDocPrinter(h); }
            }
            finally { Marshal.FreeCoTaskMem(buf); ClosePrinter(h); }
        }
    }
}
