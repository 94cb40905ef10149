/*
 * Sends receipt bytes to the printer for kitchen tickets, customer receipts and a test print, but
 * only while the server has enabled the print feature. Each public method passes a receipt builder
 * and a success message to SendAsync. SendAsync checks the flag, builds the bytes and hands them
 * with the current local settings to PrinterTransport. Silent callers get no toast on success or
 * when printing is disabled.
 */
using CalsaRix.Core;

namespace CalsaRix.Services;

/// <summary>
/// Bons drucken: Küchenbon, Kundenbeleg, Testdruck. Der Druck ist eine Zusatzleistung, die nur der
/// Server freischaltet (Features.Print); ohne Freischaltung wird nichts gesendet.
/// </summary>
public static class Printing
{
    /// <summary>
    /// Read from the current server configuration on every call, so it follows whatever config was
    /// set at sign-in.
    /// </summary>
    public static bool Enabled => Session.Config.Features.Print;

    public static Task KitchenAsync(Order o, bool silent = false)
        => SendAsync(() => Receipts.Kitchen(o, Session.Settings.PaperWidthMm), "Küchenbon gedruckt.", silent);

    public static Task KitchenAsync(KitchenOrder k, bool silent = false)
        => SendAsync(() => Receipts.Kitchen(k, Session.Settings.PaperWidthMm), "Küchenbon gedruckt.", silent);

    public static Task CustomerAsync(Order o, bool silent = false)
        => SendAsync(() => Receipts.Customer(o, Session.Config.Business, Session.Settings.PaperWidthMm),
            "Beleg gedruckt.", silent);

    public static Task TestAsync()
    {
        var s = Session.Settings;
        var label = s.PrinterMode == PrinterMode.Windows ? s.WindowsPrinter : $"{s.PrinterHost}:{s.PrinterPort}";
        return SendAsync(() => Receipts.Test(s.PaperWidthMm, label), "Testdruck gesendet.", silent: false);
    }

    /// <summary>
    /// The receipt is built only after the feature check passes. Only InvalidOperationException is
    /// caught; any other exception from building or sending reaches the caller.
    /// </summary>
    private static async Task SendAsync(Func<byte[]> build, string done, bool silent)
    {
        if (!Enabled)
        {
            if (!silent) Session.Toast("Drucken ist eine Zusatzleistung und noch nicht freigeschaltet.", true);
            return;
        }
        try
        {
            await PrinterTransport.SendAsync(Session.Settings, build());
            if (!silent) Session.Toast(done);
        }
        catch (InvalidOperationException ex)
        {
            Log.Error(ex);
            Session.Toast(ex.Message, true);   // ein Druckfehler wird immer gemeldet
        }
    }
}
