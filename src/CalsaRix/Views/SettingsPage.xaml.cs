/*
 * Settings page that reads and writes Session.Settings. OnShown copies the stored values into the
 * controls while _loading is set. Control events raised by that copying still write to
 * Session.Settings, but Save does not persist them. Each handler writes its setting and saves,
 * except the handlers for the sound test, the test print, the password change and the data folder.
 * Printer controls are dimmed and disabled unless printing is unlocked, and kitchen users see the
 * kitchen options but no customer auto-print.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using CalsaRix.Core;
using CalsaRix.Services;

namespace CalsaRix.Views;

public partial class SettingsPage : UserControl, IPage
{
    /// <summary>
    /// True only while OnShown fills the controls, which keeps events raised by that filling from
    /// writing the settings file.
    /// </summary>
    private bool _loading;

    public SettingsPage()
    {
        InitializeComponent();
    }

    public void OnShown()
    {
        _loading = true;
        var s = Session.Settings;

        // Start & Taskleiste
        AutostartBox.IsChecked = Autostart.IsEnabled();
        TrayBox.IsChecked = s.CloseToTray;
        SoundBox.IsChecked = s.Sound;

        // Kueche
        KitchenOptions.Visibility = Session.User.IsKitchen ? Visibility.Visible : Visibility.Collapsed;
        KitchenFullBox.IsChecked = s.KitchenFullscreen;

        // Drucker (freigeschaltet oder nicht)
        PrintLocked.Visibility = Printing.Enabled ? Visibility.Collapsed : Visibility.Visible;
        // When printing is not unlocked, the panel stays visible but inert at 45 percent opacity,
        // and the lock notice appears.
        PrinterPanel.IsEnabled = Printing.Enabled;
        PrinterPanel.Opacity = Printing.Enabled ? 1 : 0.45;

        // Checking the radio that matches the stored mode raises Mode_Checked, which writes the
        // same mode back but does not save during loading.
        ModeNone.IsChecked = s.PrinterMode == PrinterMode.None;
        ModeNet.IsChecked = s.PrinterMode == PrinterMode.Network;
        ModeWin.IsChecked = s.PrinterMode == PrinterMode.Windows;
        HostBox.Text = s.PrinterHost;
        PortBox.Text = s.PrinterPort.ToString();
        PrinterCombo.ItemsSource = InstalledPrinters();
        PrinterCombo.SelectedItem = s.WindowsPrinter;
        // Any stored width other than 58, such as 76, selects the Paper80 option.
        Paper80.IsChecked = s.PaperWidthMm != 58;
        Paper58.IsChecked = s.PaperWidthMm == 58;
        AutoKitchenBox.IsChecked = s.AutoPrintKitchen;
        AutoCustomerBox.IsChecked = s.AutoPrintCustomer;
        AutoKitchenHint.Text = Session.User.IsKitchen
            ? "Sobald eine Bestellung angenommen wurde und hier erscheint."
            : "Beim Annehmen einer Bestellung an diesem PC. Nur an einem PC einschalten (sonst doppelt).";
        AutoCustomerBox.Visibility = Session.User.IsKitchen ? Visibility.Collapsed : Visibility.Visible;
        // The panels follow the stored PrinterMode, not the radio state.
        ShowModePanels();

        // Konto & Info
        AccountText.Text = $"{Session.User.Name} · {Session.User.Email} · Rolle: {Session.User.RoleLabel}";
        AboutText.Text = $"Gasthaus Lindenhof · Version {AppInfo.Version}\nServer: {s.Server}\nGerät: {Session.DeviceName}";

        // This is reset only after every control is filled, so later user changes are saved.
        _loading = false;
    }

    /// <summary>Alle am PC installierten Drucker (fuer die Auswahl).</summary>
    private static List<string> InstalledPrinters()
    {
        try
        {
            // Names are sorted alphabetically; if enumeration throws, the error is logged and the
            // combo gets an empty list.
            return System.Drawing.Printing.PrinterSettings.InstalledPrinters
                .Cast<string>()
                .OrderBy(x => x)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            return new List<string>();
        }
    }

    private void Save()
    {
        // The in-memory settings change either way; only writing them out is skipped while
        // loading.
        if (!_loading) Session.Settings.Save();
    }

    private void Autostart_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox is filled from Autostart.IsEnabled, not from StartWithWindows, so the
        // setting only mirrors what Autostart.Set applied.
        Autostart.Set(AutostartBox.IsChecked == true);
        Session.Settings.StartWithWindows = AutostartBox.IsChecked == true;
        Save();
    }

    private void Tray_Click(object sender, RoutedEventArgs e)
    {
        Session.Settings.CloseToTray = TrayBox.IsChecked == true;
        Save();
    }

    private void Sound_Click(object sender, RoutedEventArgs e)
    {
        Session.Settings.Sound = SoundBox.IsChecked == true;
        Save();
    }

    private void TestSound_Click(object sender, RoutedEventArgs e)
    {
        // With sound off, Ding would return silently, so the page explains this with a toast
        // instead.
        if (!Session.Settings.Sound) Session.Toast("Das Tonsignal ist ausgeschaltet.", false);
        else Session.Notifier.Ding();
    }

    private void KitchenFull_Click(object sender, RoutedEventArgs e)
    {
        Session.Settings.KitchenFullscreen = KitchenFullBox.IsChecked == true;
        Save();
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // An unparsable or missing Tag leaves the mode unchanged, but the panels are still
        // refreshed.
        if (sender is RadioButton rb && rb.Tag is string tag && Enum.TryParse<PrinterMode>(tag, out var m))
        {
            Session.Settings.PrinterMode = m;
            Save();
        }
        ShowModePanels();
    }

    private void ShowModePanels()
    {
        NetPanel.Visibility = Session.Settings.PrinterMode == PrinterMode.Network
            ? Visibility.Visible : Visibility.Collapsed;
        WinPanel.Visibility = Session.Settings.PrinterMode == PrinterMode.Windows
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Printer_Changed(object sender, RoutedEventArgs e)
    {
        Session.Settings.PrinterHost = HostBox.Text.Trim();
        // The port falls back to 9100 when it is empty, not a number or outside 1 to 65535, so
        // "70000" stores 9100; the box keeps showing what was typed.
        Session.Settings.PrinterPort = int.TryParse(PortBox.Text.Trim(), out var p) && p > 0 && p < 65536
            ? p : 9100;
        Save();
    }

    private void PrinterCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection is ignored and the previously saved printer is kept.
        if (PrinterCombo.SelectedItem is string name)
        {
            Session.Settings.WindowsPrinter = name;
            Save();
        }
    }

    private void Paper_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string tag)
        {
            // The Tag must be an integer string, or int.Parse throws.
            Session.Settings.PaperWidthMm = int.Parse(tag);
            Save();
        }
    }

    private void AutoPrint_Click(object sender, RoutedEventArgs e)
    {
        Session.Settings.AutoPrintKitchen = AutoKitchenBox.IsChecked == true;
        Session.Settings.AutoPrintCustomer = AutoCustomerBox.IsChecked == true;
        Save();
    }

    private async void TestPrint_Click(object sender, RoutedEventArgs e)
    {
        // Host and port are stored from the boxes first, so the test print uses the values just
        // typed.
        Printer_Changed(sender, e);
        await Printing.TestAsync();
    }

    private async void Password_Click(object sender, RoutedEventArgs e)
    {
        // Both checks run locally, before any server call.
        if (NewPw.Password.Length < 10)
        {
            Session.Toast("Das neue Passwort muss mindestens 10 Zeichen haben.", true);
            return;
        }
        if (NewPw.Password != NewPw2.Password)
        {
            Session.Toast("Die beiden neuen Passwörter stimmen nicht überein.", true);
            return;
        }
        // The button stays disabled until the request ends, which prevents double submits; only
        // ApiException is shown, and the fields are cleared only on success.
        PwButton.IsEnabled = false;
        try
        {
            await Session.Api.ChangePasswordAsync(OldPw.Password, NewPw.Password);
            OldPw.Clear(); NewPw.Clear(); NewPw2.Clear();
            Session.Toast("Passwort geändert. Andere PCs mit diesem Konto wurden abgemeldet.", false);
        }
        catch (ApiException ex)
        {
            Session.Toast(ex.Message, true);
        }
        finally { PwButton.IsEnabled = true; }
    }

    private void OpenData_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With shell execute, the data folder opens in its default handler; failures are only
            // logged.
            Process.Start(new ProcessStartInfo(AppInfo.DataDir) { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Error(ex); }
    }
}
