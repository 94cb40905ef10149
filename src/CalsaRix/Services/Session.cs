/*
 * Keeps the program-wide state in static properties and drives sign-in, sign-out and the actions
 * several views share. Start must run first: it loads settings, builds the API client from the
 * stored server address, creates poller, notifier and updater, wires their events and shows the
 * login window. SignedIn swaps the login window for the main window. LogoutAsync and EndSession
 * clear the stored token and return to a fresh login window through BackToLogin. Order and
 * reservation actions call the API, report by toast and, on success, raise DataChanged and force a
 * poll.
 */
using System.Windows;
using CalsaRix.Core;
using CalsaRix.Views;

namespace CalsaRix.Services;

/// <summary>
/// Start und Drehscheibe des Programms: hält Einstellungen, Server-Verbindung, Abfrage, Tray und
/// Updater, meldet an und ab und führt die Aktionen aus, die mehrere Ansichten brauchen.
/// </summary>
public static class Session
{
    /// <summary>
    /// These are null until Start assigns them, so nothing may use them before Start has run.
    /// </summary>
    public static LocalSettings Settings { get; private set; } = null!;
    public static ApiClient Api { get; private set; } = null!;
    public static Poller Poller { get; private set; } = null!;
    public static Notifier Notifier { get; private set; } = null!;
    public static Updater Updater { get; private set; } = null!;

    /// <summary>Name dieses PCs – wird bei der Anmeldung mitgeschickt.</summary>
    public static string DeviceName { get; } = Environment.MachineName;

    public static User User { get; private set; } = new();
    public static ServerConfig Config { get; private set; } = new();
    public static MainWindow? Main { get; private set; }
    public static bool IsExiting { get; private set; }

    /// <summary>Bestellungen oder Reservierungen wurden geändert – Seiten laden neu.</summary>
    public static event Action? DataChanged;

    private static LoginWindow? _login;

    public static void Start(string[] args)
    {
        Settings = LocalSettings.Load();
        Api = new ApiClient(Settings.Server, AppInfo.Version);
        Poller = new Poller();
        Notifier = new Notifier();
        Updater = new Updater();

        // Kommt aus dem Netzwerk-Thread.
        Api.SessionExpired += (_, reason) => Application.Current.Dispatcher.BeginInvoke(() => EndSession(reason));
        // After each poll the tray count is recomputed from the pending items the user has not
        // hidden.
        Poller.Updated += () => Notifier.SetPending(PendingVisible().Count);
        Poller.NewItems += OnNewItems;

        // tryStoredToken lets the login window first try a saved token. With the --autostart
        // argument StartSilently is called instead of Show.
        _login = new LoginWindow(tryStoredToken: true, message: null);
        if (args.Contains("--autostart")) _login.StartSilently();
        else _login.Show();
    }

    // ---------- Anmelden / Abmelden ----------

    public static void SignedIn(User user, ServerConfig config, bool remember)
    {
        User = user;
        Config = config;
        // The token is saved only when the user asked to be remembered and the client holds one.
        // Otherwise any previously stored token is removed, so an unticked box also forgets an
        // earlier login.
        if (remember && Api.Token is { } token) TokenStore.Save(token);
        else TokenStore.Clear();

        _login?.Close();
        _login = null;
        Main = new MainWindow();
        Main.Show();

        if (!User.IsKitchen) Poller.Start();     // die Küchenanzeige lädt selbst
        // CheckAsync catches and logs every exception itself, so discarding the task loses no
        // error.
        _ = Updater.CheckAsync();
    }

    public static async Task LogoutAsync()
    {
        // Main doubles as the signed-in flag. A second logout, or an expiry arriving after this
        // one, finds it null and does nothing.
        if (Main is not { } main) return;
        Main = null;                              // eine gleichzeitige Sitzungs-Ablaufmeldung nicht doppelt behandeln
        await Api.LogoutAsync();
        TokenStore.Clear();
        BackToLogin(main, "Sie wurden abgemeldet.");
    }

    /// <summary>Der Server hat die Sitzung beendet: wie Abmelden, nur ohne Serveraufruf.</summary>
    private static void EndSession(string? reason)
    {
        if (Main is not { } main) return;
        Main = null;
        // The server has already ended the session, so the token is only dropped locally, without
        // calling the API.
        Api.Token = null;
        TokenStore.Clear();
        BackToLogin(main, reason);
    }

    private static void BackToLogin(MainWindow main, string? message)
    {
        // Polling stops and the tray count drops to zero, so no pending items from the ended
        // session remain shown.
        Poller.Stop();
        Notifier.SetPending(0);
        main.ForceClose();
        _login = new LoginWindow(false, message);
        _login.Show();
    }

    public static void Exit()
    {
        IsExiting = true;
        Poller.Stop();
        Notifier.Dispose();
        Application.Current.Shutdown();
    }

    public static void BringToFront()
    {
        if (Main is not { } w) return;
        if (!w.IsVisible) w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
    }

    // ---------- Neue Eingänge ----------

    private static void OnNewItems(List<Order> orders, List<Reservation> reservations)
    {
        Notifier.Ding();
        // Orders and reservations become one list. With exactly one item the notification is
        // clickable: it opens that order, or the reservations page for a reservation. Otherwise it
        // is a summary with no click action; for example, 2 orders and 1 reservation give "3 neue
        // Eingänge" with "2 Bestellung(en), 1 Reservierung(en)".
        var items = orders.Select(NotifItem.From).Concat(reservations.Select(NotifItem.From)).ToList();
        if (items.Count == 1)
        {
            var n = items[0];
            Notifier.Show(n.Title, n.Line1 + "\n" + n.Line2, () =>
            {
                if (n.IsOrder) Main?.OpenOrder(n.Id);
                else Main?.Navigate("reservations");
            });
        }
        else
        {
            Notifier.Show($"{items.Count} neue Eingänge",
                $"{orders.Count} Bestellung(en), {reservations.Count} Reservierung(en)");
        }
    }

    /// <summary>
    /// Pending items from the last poll, minus those whose Key is in the persisted
    /// HiddenNotifications list.
    /// </summary>
    public static List<NotifItem> PendingVisible()
        => Poller.Pending.Orders.Select(NotifItem.From)
            .Concat(Poller.Pending.Reservations.Select(NotifItem.From))
            .Where(n => !Settings.HiddenNotifications.Contains(n.Key))
            .ToList();

    public static void HideNotification(string key)
    {
        // The key is saved at once, so it stays hidden after a restart; then the tray count is
        // recomputed.
        Settings.HiddenNotifications.Add(key);
        Settings.Save();
        Notifier.SetPending(PendingVisible().Count);
    }

    // ---------- Aktionen ----------

    public static void Toast(string text, bool isError = false) => Main?.ShowToast(text, isError);

    /// <summary>
    /// DataChanged lets open pages reload right away; a poll is then forced without waiting for its
    /// interval.
    /// </summary>
    public static async Task AfterChange()
    {
        DataChanged?.Invoke();
        await Poller.RefreshNow();
    }

    public static async Task<bool> AcceptOrderAsync(string id)
    {
        // If the status change fails, the method returns false and nothing is printed or
        // refreshed.
        if (await SetOrderStatusAsync(id, "preparing", "Bestellung angenommen.") is not { } order) return false;
        // Beim Annehmen automatisch drucken, wie im Bestellfenster.
        if (Settings.AutoPrintKitchen) await Printing.KitchenAsync(order, silent: true);
        // Printing runs silently here, so a disabled print feature produces no toast; a print
        // error is still reported by Printing.
        if (Settings.AutoPrintCustomer) await Printing.CustomerAsync(order, silent: true);
        await AfterChange();
        return true;
    }

    public static async Task<bool> CancelOrderAsync(string id)
    {
        // Nothing is sent to the server unless the user answers Yes.
        if (MessageBox.Show("Bestellung wirklich stornieren?\nDer Kunde wird per E-Mail informiert.",
                "Stornieren", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return false;
        if (await SetOrderStatusAsync(id, "cancelled", "Bestellung storniert.") == null) return false;
        await AfterChange();
        return true;
    }

    private static async Task<Order?> SetOrderStatusAsync(string id, string status, string done)
    {
        try
        {
            var result = await Api.UpdateOrderAsync(id, status: status);
            // A non-empty mail note from the server is appended to the success text, for example
            // "Bestellung storniert. " followed by the note.
            Toast(done + (result.Mail.Length > 0 ? " " + result.Mail : ""));
            return result.Order;
        }
        catch (ApiException ex)
        {
            // Only ApiException becomes an error toast and a null result; other exceptions
            // propagate to the caller.
            Toast(ex.Message, true);
            return null;
        }
    }

    public static async Task<bool> SetReservationAsync(string id, string status)
    {
        try
        {
            var mailed = await Api.SetReservationStatusAsync(id, status);
            // Any status other than "confirmed" is reported as a cancellation.
            Toast((status == "confirmed" ? "Reservierung bestätigt." : "Reservierung abgesagt.")
                  + (mailed ? " Der Gast wurde per E-Mail informiert." : ""));
        }
        catch (ApiException ex)
        {
            Toast(ex.Message, true);
            return false;
        }
        // Reached only after a successful call; a failure returns false before the refresh.
        await AfterChange();
        return true;
    }
}
