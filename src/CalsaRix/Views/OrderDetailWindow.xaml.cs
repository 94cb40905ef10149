/*
 * Shows one order and lets staff pick a new status with radio-button chips, set the paid and POS
 * flags and edit an internal note, then saves all of it with one UpdateOrderAsync call. The
 * constructor copies the order's status into _status, Fill builds the view, and each chip's
 * Checked handler writes its Tag back into _status. Save_Click compares _status with the unchanged
 * _o.Status to decide whether to ask before cancelling and whether to print automatically. Print
 * buttons follow Printing.Enabled, and the contact buttons copy the phone number or hand mailto
 * and map URLs to the shell.
 */
using System.Diagnostics;
using System.Windows;

using CalsaRix.Core;
using CalsaRix.Services;

namespace CalsaRix.Views;

/// <summary>
/// Eine Bestellung und was man damit tut: Status ändern, Beleg oder Küchenbon drucken,
/// bei Überweisung „bezahlt“ markieren.
/// </summary>
public partial class OrderDetailWindow : Window
{
    /// <summary>
    /// The order as the window was opened; it is never replaced, even after saving.
    /// </summary>
    private readonly Order _o;
    private string _status;   // ausgewählter Status-Chip

    public OrderDetailWindow(Order o)
    {
        InitializeComponent();
        _o = o;
        // Must be set before Fill, because each chip's IsChecked is compared against it.
        _status = o.Status;
        Fill();
        PrintCustomer.IsEnabled = PrintKitchen.IsEnabled = Printing.Enabled;
        // Null when printing is enabled, so the ?? below falls back to the normal tooltips;
        // otherwise both buttons show the lock hint.
        var lockHint = Printing.Enabled ? null : "Zusatzleistung – noch nicht freigeschaltet";
        PrintCustomer.ToolTip = lockHint ?? "Beleg für den Kunden drucken";
        PrintKitchen.ToolTip = lockHint ?? "Küchenbon drucken";
        // Auch bei deaktivierten Buttons (Druck gesperrt) ist der Tooltip zu sehen.
        System.Windows.Controls.ToolTipService.SetShowOnDisabled(PrintCustomer, true);
        System.Windows.Controls.ToolTipService.SetShowOnDisabled(PrintKitchen, true);
    }

    private void Fill()
    {
        var o = _o;
        var c = o.Customer;

        Title = "Bestellung " + o.Nr;
        TitleText.Text = "Bestellung " + o.Nr;
        // If Fmt.Iso yields null, the ?. chain is null and the text is just "Bestellt ".
        CreatedText.Text = "Bestellt " + Fmt.Iso(o.Created)?.ToLocalTime().ToString("dddd, dd.MM.yyyy 'um' HH:mm 'Uhr'", Fmt.De);
        TransferWarn.Visibility = o.TransferOpen ? Visibility.Visible : Visibility.Collapsed;
        TransferText.Text = "Überweisung noch nicht eingegangen – noch nicht zubereiten. Wenn das Geld da ist, unten „Zahlung erhalten“ anhaken. Verwendungszweck: " + o.Nr;

        // Status-Chips
        StatusChips.Children.Clear();
        // The chips are cleared and rebuilt on each Fill; the shared GroupName keeps only one of
        // them checked.
        foreach (var s in Fmt.OrderStatuses)
        {
            var chip = new System.Windows.Controls.RadioButton
            {
                Style = (Style)FindResource("Chip"), GroupName = "status",
                IsChecked = s.Key == _status, Tag = s.Key,
                Content = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Children =
                    {
                        new System.Windows.Controls.TextBlock { Text = s.Icon, Style = (Style)FindResource("Icon"), Margin = new Thickness(0, 0, 7, 0) },
                        new System.Windows.Controls.TextBlock { Text = s.Key == "cancelled" ? "Stornieren" : s.Label },
                    },
                },
            };
            // The handler is attached after IsChecked is set in the initializer, so building the
            // chips does not change _status.
            chip.Checked += (x, _) => _status = (string)((System.Windows.Controls.RadioButton)x).Tag;
            StatusChips.Children.Add(chip);
        }

        // Einzelheiten
        MethodText.Text = o.IsDelivery ? "Lieferung" : "Abholung";
        WhenText.Text = Fmt.DayShort(o.Date) + " · " + o.Time + " Uhr";
        PaymentText.Text = o.Payment == "transfer" ? "Überweisung" : "Vor Ort";
        ZoneText.Text = o.Zone == null ? "–" : o.Zone.Zip + " " + o.Zone.Name;
        // Codes missing from LangNames are shown raw, for example "pl · E-Mails in dieser
        // Sprache".
        LangText.Text = (LangNames.TryGetValue(o.Lang, out var l) ? l : o.Lang) + " · E-Mails in dieser Sprache";
        IdText.Text = o.Id;

        CustomerText.Text = c.FullName;
        PhoneText.Text = c.Phone;
        // The phone and mail buttons, and the address panel below, are hidden when their value is
        // an empty string.
        PhoneButton.Visibility = c.Phone.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        MailText.Text = c.Email;
        MailButton.Visibility = c.Email.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        AddressText.Text = c.Address;
        AddressPanel.Visibility = c.Address.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Positionen
        ItemsList.ItemsSource = o.Items.Select(i => new
        {
            i.Qty,
            i.Name,
            Meta = i.Codes.Length > 0 ? $"Allergene/Zusatzstoffe: {i.Codes}" : "",
            Note = string.IsNullOrWhiteSpace(i.Note) ? "" : $"Sonderwunsch: {i.Note}",
            Total = Fmt.Money(i.LineTotal),
        }).ToList();
        SubtotalText.Text = Fmt.Money(o.Subtotal);
        FeeText.Text = Fmt.Money(o.Fee);
        // The fee row is hidden when the fee is 0 or less.
        FeeRow.Visibility = o.Fee > 0 ? Visibility.Visible : Visibility.Collapsed;
        TotalText.Text = Fmt.Money(o.Total);

        // Steuerung des Status
        PaidBox.IsChecked = o.Paid;
        PosBox.IsChecked = o.Pos;
        PaidHint.Text = o.Payment == "transfer"
            ? $"Anhaken, wenn die Überweisung auf dem Konto ist (Verwendungszweck: {o.Nr}). Der Kunde bekommt eine E-Mail."
            : "Anhaken, wenn vor Ort bezahlt wurde";
        CustomerNoteText.Text = o.Customer.OrderNote;
        CustomerNotePanel.Visibility = string.IsNullOrWhiteSpace(o.Customer.OrderNote) ? Visibility.Collapsed : Visibility.Visible;
        NoteBox.Text = o.Note;
    }

    /// <summary>
    /// Lookups use the default case-sensitive comparer, so only these exact codes get a German
    /// name.
    /// </summary>
    private static readonly Dictionary<string, string> LangNames = new()
    {
        ["de"] = "Deutsch", ["tr"] = "Türkisch", ["en"] = "Englisch",
        ["fr"] = "Französisch", ["fr-BE"] = "Französisch (BE)", ["it"] = "Italienisch", ["nl"] = "Niederländisch",
    };

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Confirmation is asked only when switching to cancelled from another status; saving an
        // order that is already cancelled asks nothing.
        if (_status == "cancelled" && _o.Status != "cancelled" &&
            MessageBox.Show(this, "Bestellung wirklich stornieren?\nDer Kunde wird per E-Mail informiert.",
                "Stornieren", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        SaveButton.IsEnabled = false;
        try
        {
            // Worked out from the original status before the await; only the change from new to
            // preparing counts as accepting the order.
            var accepted = _status == "preparing" && _o.Status == "new";   // Annahme → Autodruck
            var result = await Session.Api.UpdateOrderAsync(_o.Id, _status,
                PaidBox.IsChecked == true, PosBox.IsChecked == true, NoteBox.Text);
            // The server's mail notice is appended only when it is not empty.
            Session.Toast("Gespeichert." + (result.Mail.Length > 0 ? " " + result.Mail : ""));

            // Beim Annehmen automatisch drucken, je nach Einstellung:
            // Küchenbon und Beleg.
            if (accepted && Session.Settings.AutoPrintKitchen) await Printing.KitchenAsync(result.Order, silent: true);
            // Automatic prints use result.Order, the server's updated copy, with the kitchen
            // ticket before the customer receipt, each depending on its own setting.
            if (accepted && Session.Settings.AutoPrintCustomer) await Printing.CustomerAsync(result.Order, silent: true);

            // Setting DialogResult closes the dialog; this line is reached only after the
            // automatic prints have finished.
            DialogResult = true;
        }
        catch (ApiException ex) { MessageBox.Show(this, ex.Message, "Speichern nicht möglich", MessageBoxButton.OK, MessageBoxImage.Warning); SaveButton.IsEnabled = true; }
    }

    /// <summary>
    /// Manual prints use _o as it was opened, so unsaved changes made in this window are not
    /// printed.
    /// </summary>
    private async void PrintCustomer_Click(object sender, RoutedEventArgs e) => await Printing.CustomerAsync(_o);
    private async void PrintKitchen_Click(object sender, RoutedEventArgs e) => await Printing.KitchenAsync(_o);

    private void CopyPhone_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard errors are swallowed; if SetText throws, no toast appears.
        try { Clipboard.SetText(_o.Customer.Phone); Session.Toast("Telefonnummer kopiert: " + _o.Customer.Phone); }
        catch { }
    }
    private void Mail_Click(object sender, RoutedEventArgs e)
        => OpenUrl("mailto:" + _o.Customer.Email + "?subject=" + Uri.EscapeDataString("Ihre Bestellung " + _o.Nr));
    private void Map_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(_o.Customer.Address));

    /// <summary>
    /// UseShellExecute lets the operating system open the URL with its default handler; failures
    /// are logged, not thrown.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error(ex); }
    }
}
