/*
 * Main window that hosts the sidebar navigation, the page area, the notification bell and popup,
 * toasts, the update banner, fullscreen mode and close-to-tray handling. Pages are built on their
 * first visit and cached by key; users with IsKitchen see only the kitchen and settings entries.
 * Poller events refresh badges, the window title, and the maintenance and offline banners. These
 * handlers are subscribed in the constructor and removed in OnClosed, where cached pages that
 * implement IDisposable are disposed. Clicking X hides the window to the tray when CloseToTray is
 * set, unless ForceClose or an application exit is under way.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using CalsaRix.Core;
using CalsaRix.Services;

namespace CalsaRix.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Cache of created pages keyed by navigation key; each page object is reused on later visits
    /// and keeps its state until OnClosed disposes it.
    /// </summary>
    readonly Dictionary<string, FrameworkElement> _pages = new();
    readonly DispatcherTimer _clock;
    readonly DispatcherTimer _toastTimer;
    /// <summary>
    /// Set only by ForceClose, so that OnClosing does not cancel the close and OnClosed does not
    /// call Session.Exit.
    /// </summary>
    bool _forceClose;
    /// <summary>
    /// Ensures the tray hint appears only on the first hide in this window's lifetime.
    /// </summary>
    bool _trayHintShown;

    /// <summary>Aktuell sichtbare Seite ("orders", "reservations", "kitchen", "settings").</summary>
    public string CurrentPage { get; private set; } = "";
    bool IsKitchen => Session.User.IsKitchen;
    string BaseTitle => IsKitchen ? "Lindenhof – Küche" : "Lindenhof";

    public MainWindow()
    {
        InitializeComponent();
        UserName.Text = Session.User.Name;
        UserRole.Text = $"{Session.User.RoleLabel} · {Session.User.Email}";
        VersionText.Text = "Version " + AppInfo.Version;
        SubTitle.Text = IsKitchen ? "R E S T A U R A N T   ·   K Ü C H E" : "R E S T A U R A N T";
        Title = BaseTitle;

        if (IsKitchen)
        {
            NavOrders.Visibility = NavReservations.Visibility = Visibility.Collapsed;
            BellArea.Visibility = Visibility.Collapsed;
        }

        // Uhr
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // With a 30-second tick, the displayed minute can lag the real time by up to 30 seconds.
        _clock.Tick += (_, _) => ClockText.Text = DateTime.Now.ToString("HH:mm", Fmt.De);
        ClockText.Text = DateTime.Now.ToString("HH:mm", Fmt.De);
        _clock.Start();

        // Toast automatisch ausblenden
        _toastTimer = new DispatcherTimer();
        // The timer is stopped before fading, so each ShowToast leads to exactly one fade-out.
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); FadeToast(0); };

        Session.Poller.Updated += OnPolled;
        Session.Poller.ConnectionChanged += OnConnectionChanged;
        Session.Updater.UpdateReady += OnUpdateReady;
        // An update that was ready before this window existed would not raise UpdateReady again,
        // so it is shown here directly.
        if (Session.Updater.ReadyVersion is { } ready) ShowUpdate(ready);

        MaintBanner.Visibility = Session.Config.Maintenance ? Visibility.Visible : Visibility.Collapsed;

        if (IsKitchen)
        {
            NavKitchen.IsChecked = true;
            if (Session.Settings.KitchenFullscreen) SetFullscreen(true);
        }
        else
        {
            // Setting IsChecked raises Checked, which goes through Nav_Checked to ShowPage, so
            // this line also loads the first page.
            NavOrders.IsChecked = true;
        }
    }

    // ---------- Navigation ----------

    void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string key) ShowPage(key);
    }

    public void Navigate(string key)
    {
        BringToFront();
        // Any key not listed falls through to Settings, which matches the default in ShowPage.
        var rb = key switch
        {
            "orders" => NavOrders,
            "reservations" => NavReservations,
            "kitchen" => NavKitchen,
            _ => NavSettings,
        };
        // A button that is already checked raises no new Checked event, so ShowPage is called
        // directly to re-show and refresh the page.
        if (rb.IsChecked == true) ShowPage(key);
        else rb.IsChecked = true;   // löst Checked aus -> ShowPage
    }

    void ShowPage(string key)
    {
        if (!_pages.TryGetValue(key, out var page))
        {
            page = key switch
            {
                "orders" => new OrdersPage(),
                "reservations" => new ReservationsPage(),
                "kitchen" => new KitchenPage(),
                _ => new SettingsPage(),
            };
            _pages[key] = page;
        }
        CurrentPage = key;
        // OnShown runs on every display, whether the page is new or cached, so pages can reload
        // their data each time.
        PageHost.Content = page;
        (page as IPage)?.OnShown();
    }

    /// <summary>Bestellung aus Mitteilung/Warteschlange öffnen.</summary>
    public void OpenOrder(string id)
    {
        Navigate("orders");
        // Navigate runs first so that the orders page exists in the cache before OpenAsync is
        // called; its result is not awaited.
        if (_pages.TryGetValue("orders", out var page) && page is OrdersPage op) op.OpenAsync(id);
    }

    void BringToFront() => Session.BringToFront();

    // ---------- Polling ----------

    void OnPolled()
    {
        var p = Session.Poller.Pending;
        SetBadge(OrdersBadge, OrdersBadgeText, p.Orders.Count);
        SetBadge(ResBadge, ResBadgeText, p.Reservations.Count);
        // The bell counts only notifications that are not hidden, while the navigation badges
        // count everything pending.
        var visible = Session.PendingVisible();
        SetBadge(BellBadge, BellBadgeText, visible.Count);
        MaintBanner.Visibility = Session.Poller.Maintenance ? Visibility.Visible : Visibility.Collapsed;
        // For example, 2 pending orders and 1 reservation give the title "(3) Lindenhof"; with
        // none pending the prefix is dropped.
        Title = (p.Orders.Count + p.Reservations.Count > 0 ? $"({p.Orders.Count + p.Reservations.Count}) " : "") + BaseTitle;
        if (NotifPopup.IsOpen) RenderNotifications();
    }

    void OnConnectionChanged(bool on) => OfflineBanner.Visibility = on ? Visibility.Collapsed : Visibility.Visible;

    static void SetBadge(Border b, TextBlock t, int n)
    {
        t.Text = n.ToString();
        b.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------- Mitteilungen ----------

    void Bell_Click(object sender, RoutedEventArgs e)
    {
        RenderNotifications();
        // The list is rendered before toggling, so opening the popup always shows current data.
        NotifPopup.IsOpen = !NotifPopup.IsOpen;
    }

    void RenderNotifications()
    {
        var visible = Session.PendingVisible();
        NotifList.ItemsSource = visible;
        NotifEmpty.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NotifHideAll.Visibility = visible.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var total = Session.Poller.Pending.Orders.Count + Session.Poller.Pending.Reservations.Count;
        // For example, 5 pending items with 3 visible show "2 ausgeblendet"; at 0 the footer is
        // collapsed.
        var hidden = total - visible.Count;
        NotifFooter.Visibility = hidden > 0 ? Visibility.Visible : Visibility.Collapsed;
        NotifHiddenText.Text = $"{hidden} ausgeblendet (noch nicht erledigt)";
        SetBadge(BellBadge, BellBadgeText, visible.Count);
    }

    async void NotifAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not NotifItem item) return;
        // The button is disabled so that a second click cannot send the same action while the
        // first is running.
        b.IsEnabled = false;
        if (item.IsOrder) await Session.AcceptOrderAsync(item.Id);
        else await Session.SetReservationAsync(item.Id, "confirmed");
        RenderNotifications();
    }

    void NotifOpen_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: NotifItem item }) return;
        NotifPopup.IsOpen = false;
        if (item.IsOrder) OpenOrder(item.Id);
        else Navigate("reservations");
    }

    void NotifHide_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string key })
        {
            Session.HideNotification(key);
            RenderNotifications();
        }
    }

    void NotifHideAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var n in Session.PendingVisible()) Session.HideNotification(n.Key);
        RenderNotifications();
    }

    void NotifShowHidden_Click(object sender, RoutedEventArgs e)
    {
        Session.Settings.HiddenNotifications.Clear();
        Session.Settings.Save();
        // Clearing the hidden list makes every pending item visible again, so the notifier's count
        // is updated to match.
        Session.Notifier.SetPending(Session.PendingVisible().Count);
        RenderNotifications();
    }

    void NotifClose_Click(object sender, RoutedEventArgs e) => NotifPopup.IsOpen = false;

    // ---------- Toast ----------

    public void ShowToast(string text, bool error = false)
    {
        ToastText.Text = text;
        ToastText.Foreground = error ? (Brush)FindResource("RedText") : (Brush)FindResource("Cream");
        ToastBox.BorderBrush = error ? (Brush)FindResource("Red") : (Brush)FindResource("Gold");
        FadeToast(1);
        _toastTimer.Stop();
        // An error toast stays for 7 seconds instead of 4; restarting the timer lets a new toast
        // reset the countdown of the previous one.
        _toastTimer.Interval = TimeSpan.FromSeconds(error ? 7 : 4);
        _toastTimer.Start();
    }

    void FadeToast(double to) => ToastBox.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(220)));

    // ---------- Update ----------

    void OnUpdateReady(string version) => Dispatcher.BeginInvoke(() => ShowUpdate(version));

    /// <summary>
    /// Called through Dispatcher.BeginInvoke from OnUpdateReady so that the UI is updated on the
    /// window's thread, whatever thread raises UpdateReady.
    /// </summary>
    void ShowUpdate(string version)
    {
        UpdateText.Text = "Neue Version " + version + " verfügbar. Jetzt herunterladen und installieren?";
        UpdateBanner.Visibility = Visibility.Visible;
    }

    async void UpdateRestart_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Update herunterladen und mit Inno Setup installieren?", "Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var status = await Session.Updater.DownloadAndInstallAsync();
        // The status is compared with this exact text; any other message is shown as a warning.
        if (status != "Installation gestartet.")
            MessageBox.Show(status, "Update", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // ---------- Vollbild ----------

    public bool IsFullscreen { get; private set; }

    public void SetFullscreen(bool on)
    {
        IsFullscreen = on;
        WindowStyle = on ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        WindowState = on ? WindowState.Maximized : WindowState.Normal;
        // In fullscreen the 236-pixel navigation column shrinks to zero and its panel is
        // collapsed.
        NavColumn.Width = new GridLength(on ? 0 : 236);
        NavPanel.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape only leaves fullscreen; F5 calls OnShown on the current page as a manual refresh.
        if (e.Key == Key.Escape && IsFullscreen) { SetFullscreen(false); e.Handled = true; }
        if (e.Key == Key.F5 && PageHost.Content is IPage p) { p.OnShown(); e.Handled = true; }
        base.OnKeyDown(e);
    }

    // ---------- Abmelden ----------

    async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Wirklich abmelden?\nAuf diesem PC kommen dann keine Benachrichtigungen mehr an.",
            "Abmelden", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await Session.LogoutAsync();
    }

    /// <summary>Update-Installer schließt die Anwendung.</summary>
    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    // Fenster X-Klick: in den Tray minimieren (wenn Einstellung an), sonst beenden
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_forceClose && !Session.IsExiting && Session.Settings.CloseToTray)
        {
            // Cancelling keeps the window and its poller subscriptions alive while it is hidden,
            // so notifications still arrive.
            e.Cancel = true;
            Hide();
            if (!_trayHintShown)
            {
                _trayHintShown = true;
                Session.Notifier.Show("Lindenhof läuft im Hintergrund weiter",
                    "Neue Bestellungen werden weiterhin gemeldet. Beenden: Rechtsklick auf das Lindenhof-Symbol neben der Uhr.");
            }
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _clock.Stop();
        // Removing the handlers stops the Poller and Updater, which live on in Session, from
        // calling into the closed window.
        Session.Poller.Updated -= OnPolled;
        Session.Poller.ConnectionChanged -= OnConnectionChanged;
        Session.Updater.UpdateReady -= OnUpdateReady;
        foreach (var p in _pages.Values) (p as IDisposable)?.Dispose();
        base.OnClosed(e);
        // A normal user close ends the whole application; a forced close or an exit already in
        // progress skips this call.
        if (!_forceClose && !Session.IsExiting) Session.Exit();
    }
}
