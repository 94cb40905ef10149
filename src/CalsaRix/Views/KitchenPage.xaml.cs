/*
 * Shows the orders the kitchen is working on as cards, lets staff mark them ready or back to
 * preparing, and prints kitchen tickets. A 15-second timer and OnShown both call LoadAsync.
 * LoadAsync fetches the list, marks cards with unseen ids as new and renders them. It rings once
 * for new cards and, on kitchen accounts with auto-print on, prints each new one. Status buttons
 * disable themselves, call the API and reload.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CalsaRix.Core;
using CalsaRix.Services;

namespace CalsaRix.Views;

/// <summary>"Küche": die angenommenen Bestellungen als Karten, „Fertig“/„Zurück“ und Küchenbon.</summary>
public partial class KitchenPage : UserControl, IPage, IDisposable
{
    /// <summary>
    /// Ticks load only while the page is visible; Dispose stops the timer.
    /// </summary>
    readonly DispatcherTimer _auto = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Ids are only ever added, so an order that disappears and comes back is not treated as new
    /// again.
    /// </summary>
    readonly HashSet<string> _seen = new();
    bool _first = true;
    /// <summary>
    /// Stops overlapping loads from the timer, OnShown and the status buttons; a call during a load
    /// returns at once.
    /// </summary>
    bool _loading;

    public KitchenPage()
    {
        InitializeComponent();
        _auto.Tick += (_, _) =>
        {
            if (IsVisible) _ = LoadAsync();
        };
        _auto.Start();
    }

    public void OnShown() => _ = LoadAsync();

    async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            var result = await Session.Api.KitchenAsync();
            // Beim ersten Laden ist nichts neu – sonst klingelt und druckt es beim Start.
            var cards = result.Orders.Select(k => new KitchenCard(k, !_first && !_seen.Contains(k.Id))).ToList();
            // Ids are added after the cards are built, so this load compares against the previous
            // set.
            _seen.UnionWith(result.Orders.Select(k => k.Id));
            _first = false;
            Render(cards);

            var fresh = cards.Where(c => c.IsNew).ToList();
            // One sound per load, however many cards are new.
            if (fresh.Count > 0) Session.Notifier.Ding();
            // Mitarbeiter-PCs drucken schon beim Annehmen, die Küche erst, wenn die Bestellung hier erscheint.
            if (Session.User.IsKitchen && Session.Settings.AutoPrintKitchen)
                foreach (var c in fresh) await Printing.KitchenAsync(c.K, silent: true);
        }
        catch (ApiException ex)
        {
            // Network errors stay silent because the timer tries again within 15 seconds; other
            // API errors are shown.
            if (!ex.IsNetwork) Session.Toast(ex.Message, isError: true);
        }
        finally
        {
            _loading = false;
        }
    }

    void Render(List<KitchenCard> cards)
    {
        CardList.ItemsSource = cards;
        // Counts only cards that are not ready: 1 gives the singular text, 0 or 3 the plural.
        var open = cards.Count(c => c.NotReady);
        CountText.Text = open == 1 ? "1 Bestellung offen" : $"{open} Bestellungen offen";
        EmptyText.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowFullscreenIcon();   // Esc im Hauptfenster beendet das Vollbild auch ohne diese Seite
    }

    void ShowFullscreenIcon()
        => FullscreenIcon.Text = Window.GetWindow(this) is MainWindow { IsFullscreen: true } ? Icons.Compress : Icons.Expand;

    async void Ready_Click(object sender, RoutedEventArgs e) => await SetStatusAsync(sender, "ready");

    async void Back_Click(object sender, RoutedEventArgs e) => await SetStatusAsync(sender, "preparing");

    async Task SetStatusAsync(object sender, string status)
    {
        // Each button carries its card in Tag; any other sender is ignored.
        if (sender is not Button { Tag: KitchenCard card } b) return;
        b.IsEnabled = false;
        try
        {
            await Session.Api.SetKitchenStatusAsync(card.Id, status);
        }
        catch (ApiException ex)
        {
            Session.Toast(ex.Message, isError: true);
            // The button is re-enabled only on failure; the list is reloaded in both cases.
            b.IsEnabled = true;
        }
        await LoadAsync();
    }

    async void Print_Click(object sender, RoutedEventArgs e)
    {
        // Manual printing is not silent, so success or a disabled print feature is shown as a
        // toast.
        if (sender is Button { Tag: KitchenCard card }) await Printing.KitchenAsync(card.K);
    }

    void Fullscreen_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is not MainWindow w) return;
        w.SetFullscreen(!w.IsFullscreen);
        ShowFullscreenIcon();
    }

    public void Dispose() => _auto.Stop();
}
