/*
 * Shows one day's orders from Session.Api as a summary strip, status filter chips, a text search
 * and a grouped, sorted list, all rebuilt by Render whenever data, filter or search changes.
 * LoadAsync is triggered by a day change, the page being shown, Session.DataChanged, the refresh
 * button and a 60-second timer. A _loading flag lets only one fetch run at a time, and a day
 * switch during a fetch starts a follow-up load. Opening an order fetches its detail, moves the
 * day navigator to the order's date and shows a modal window. Dispose stops the timer and detaches
 * from Session.DataChanged.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using CalsaRix.Core;
using CalsaRix.Services;

namespace CalsaRix.Views;

/// <summary>"Bestellungen": a summary strip, the pending confirmation box, filters,
/// a search field, and the grouped order list.</summary>
public partial class OrdersPage : UserControl, IPage, IDisposable
{
    /// <summary>
    /// Holds the current day's orders unfiltered; filter and search are applied only in Render, so
    /// changing either needs no refetch.
    /// </summary>
    List<Order> _orders = [];
    /// <summary>
    /// Either "all" or a status key from Fmt.OrderStatuses; reset to "all" on every day change.
    /// </summary>
    string _filter = "all";
    int _unpaidOther;
    bool _loading;

    /// <summary>
    /// The timer keeps ticking while the page is hidden, but the handler reloads only when
    /// IsVisible.
    /// </summary>
    readonly DispatcherTimer _auto = new() { Interval = TimeSpan.FromSeconds(60) };

    public OrdersPage()
    {
        InitializeComponent();

        // LoadAsync is not awaited here; ApiException is handled inside it. Resetting the filter
        // first means the rebuilt chips come back with "all" checked.
        DayNavigator.DayChanged += day => { _filter = "all"; LoadAsync(); };
        // No cached order is passed, so a failed detail fetch ends in a toast instead of opening
        // the window.
        PendingList.OpenRequested += n => OpenAsync(n.Id);
        Session.DataChanged += OnDataChanged;

        _auto.Tick += (_, _) =>
        {
            if (IsVisible) { DayNavigator.Render(); LoadAsync(); }
        };
        _auto.Start();
    }

    public void OnShown()
    {
        DayNavigator.Render();
        LoadAsync();
    }

    void OnDataChanged()
    {
        if (IsVisible) LoadAsync();
    }

    void Refresh_Click(object sender, RoutedEventArgs e)
    {
        LoadAsync();
        // Also asks the poller that the pending box renders from to refresh at once.
        Session.Poller.RefreshNow();
    }

    async Task LoadAsync()
    {
        // Calls arriving mid-fetch are dropped rather than queued; only a changed day is caught up
        // in the finally block.
        if (_loading) return;
        _loading = true;
        var day = DayNavigator.Day;
        try
        {
            var result = await Session.Api.OrdersAsync(day);
            if (day != DayNavigator.Day) return;   // inzwischen anderer Tag gewählt: unten neu laden
            _orders = result.Orders;
            _unpaidOther = result.UnpaidOtherDays;
            Render();
        }
        catch (ApiException ex)
        {
            // Network errors show no toast; _orders keeps its previous content until a later load
            // succeeds.
            if (!ex.IsNetwork) Session.Toast(ex.Message, isError: true);
        }
        finally
        {
            _loading = false;
            // Example: a fetch for Monday is running and the user steps to Tuesday; the Monday
            // result is discarded above, and this call loads Tuesday. It must come after _loading
            // is cleared, or the guard would return at once.
            if (day != DayNavigator.Day) LoadAsync();
        }
    }

    void Render()
    {
        // Cancelled orders are left out of the count and revenue only; the filter chips and the
        // list still include them.
        var active = _orders.Where(o => o.Status != "cancelled").ToList();

        // Summary strip.
        var transfersOpen = _orders.Count(o => o.TransferOpen);
        var notInPos = _orders.Count(o => o.Status == "done" && !o.Pos);
        Summary.Children.Clear();
        // Example: 5 orders, 1 cancelled, gives "4 Bestellung(en) (ohne Stornos)".
        AddChip(Icons.Receipt, $"{active.Count} Bestellung(en)" + (_orders.Count > active.Count ? " (ohne Stornos)" : ""));
        AddChip(Icons.Euro, "Umsatz " + Fmt.Money(active.Sum(o => o.Total)));
        if (transfersOpen > 0) AddChip(Icons.HourglassHalf, $"{transfersOpen} Überweisung ausstehend", warn: true);
        if (notInPos > 0) AddChip(Icons.CashRegister, $"{notInPos} nicht in der Kasse erfasst", warn: true);
        if (_unpaidOther > 0) AddChip(Icons.Warning, $"An anderen Tagen {_unpaidOther} unbezahlte Überweisung(en)", warn: true);

        // Filter chips.
        Chips.Children.Clear();
        // The "all" chip counts every order, cancelled ones included.
        AddFilter("all", "Alle", _orders.Count);
        foreach (var st in Fmt.OrderStatuses)
            AddFilter(st.Key, st.Label, _orders.Count(o => o.Status == st.Key));

        // The query is trimmed and lowercased; an empty query keeps every row, and otherwise a row
        // stays only if its SearchText contains it.
        var query = SearchBox.Text.Trim().ToLowerInvariant();
        var rows = _orders
            .Where(o => _filter == "all" || o.Status == _filter)
            .Select(o => new OrderRow(o))
            .Where(r => query.Length == 0 || r.SearchText.Contains(query))
            .ToList();

        // A new view is built on each render, grouped by OrderRow.Group and sorted ascending by
        // SortKey.
        var view = new ListCollectionView(rows);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(OrderRow.Group)));
        view.SortDescriptions.Add(new SortDescription(nameof(OrderRow.SortKey), ListSortDirection.Ascending));
        OrderList.ItemsSource = view;

        // The message tells an empty day apart from a day whose orders are all hidden by filter or
        // search.
        EmptyText.Text = _orders.Count == 0 ? "An diesem Tag keine Bestellungen." : "Keine Bestellungen für diesen Filter.";
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void AddChip(string icon, string text, bool warn = false)
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Text = icon,
            Style = (Style)FindResource("Icon"),
            Foreground = (System.Windows.Media.Brush)FindResource(warn ? "WarnText" : "Gold"),
            Margin = new Thickness(0, 0, 8, 0)
        });
        content.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.SemiBold });

        Summary.Children.Add(new Border
        {
            Child = content,
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(0, 0, 8, 8),
            CornerRadius = new CornerRadius(20),
            Background = (System.Windows.Media.Brush)FindResource("Panel2"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("Line"),
            BorderThickness = new Thickness(1)
        });
    }

    void AddFilter(string key, string label, int count)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = label });
        panel.Children.Add(new TextBlock
        {
            Text = count.ToString(),
            Margin = new Thickness(8, 0, 0, 0),
            Opacity = 0.75,
            FontWeight = FontWeights.Bold
        });

        // IsChecked is set before the Checked handler is attached, so rebuilding the chips does
        // not trigger another Render.
        var chip = new RadioButton
        {
            Style = (Style)FindResource("Chip"),
            GroupName = "orderFilter",
            IsChecked = _filter == key,
            Tag = key,
            Content = panel
        };
        chip.Checked += (s, _) =>
        {
            _filter = (string)((RadioButton)s).Tag;
            // Render is deferred because it clears Chips, which holds the chip still raising
            // Checked.
            Dispatcher.BeginInvoke(Render);
        };

        Chips.Children.Add(chip);
    }

    void Search_Changed(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each keystroke re-renders from the cached _orders without a fetch.
        Render();
    }

    void Row_Click(object sender, RoutedEventArgs e)
    {
        // The row's own order is passed as a fallback in case the fresh fetch fails.
        if (sender is Button b && b.Tag is OrderRow r) OpenAsync(r.Id, r.O);
    }

    public async Task OpenAsync(string id, Order? known = null)
    {
        Order order;
        try
        {
            order = await Session.Api.OrderAsync(id);
        }
        catch (ApiException ex)
        {
            // With a known order, a failed fetch opens the window on that cached data; without
            // one, the error is shown and nothing opens.
            if (known == null) { Session.Toast(ex.Message, isError: true); return; }
            order = known;
        }

        // Jump to the order's own day so date-shifting actions stay coherent.
        if (Fmt.ParseYmd(order.Date) != DayNavigator.Day) DayNavigator.Set(Fmt.ParseYmd(order.Date), true);

        var win = new OrderDetailWindow(order) { Owner = Window.GetWindow(this) };
        // The detail window is modal; only a true dialog result runs Session.AfterChange.
        if (win.ShowDialog() == true) await Session.AfterChange();
    }

    public void Dispose()
    {
        _auto.Stop();
        Session.DataChanged -= OnDataChanged;
    }
}
