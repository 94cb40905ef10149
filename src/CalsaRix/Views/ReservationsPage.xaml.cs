/*
 * Shows the reservations for DayNavigator's current day. It fetches them from Session.Api and
 * redraws summary chips, status filter buttons and a grouped, sorted list. Loads are started by a
 * day change, OnShown, Session.DataChanged and the 60-second timer (the last two only while the
 * page is visible), the refresh button, and a newly created reservation. Confirm and cancel go
 * through Session.SetReservationAsync. Dispose stops the timer and unsubscribes from DataChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CalsaRix.Core;
using CalsaRix.Services;

namespace CalsaRix.Views;

public partial class ReservationsPage : UserControl, IPage, IDisposable
{
    /// <summary>
    /// Holds the last loaded, unfiltered result for the displayed day; the status filter is applied
    /// only in Render.
    /// </summary>
    private List<Reservation> _items = new();
    /// <summary>
    /// Either "all" or a status key from Fmt.ReservationStatuses; it is reset to "all" whenever the
    /// day changes.
    /// </summary>
    private string _filter = "all";
    private bool _loading;
    private readonly System.Windows.Threading.DispatcherTimer _auto = new() { Interval = TimeSpan.FromSeconds(60) };

    public ReservationsPage()
    {
        InitializeComponent();
        DayNavigator.DayChanged += day => { _filter = "all"; _ = LoadAsync(); };
        PendingList.OpenRequested += n =>
        {
            // Looks up the clicked item by Id among the poller's pending reservations; if no match
            // is found, the click does nothing.
            var match = Session.Poller.Pending.Reservations.FirstOrDefault(x => x.Id == n.Id);
            if (match != null) DayNavigator.Set(Fmt.ParseYmd(match.Date), markDirty: true);
        };
        Session.DataChanged += OnDataChanged;
        // The timer keeps ticking while the page is hidden, but hidden ticks do no work.
        _auto.Tick += (_, _) => { if (IsVisible) { DayNavigator.Render(); _ = LoadAsync(); } };
        _auto.Start();
    }

    public void OnShown() { DayNavigator.Render(); _ = LoadAsync(); }
    private void OnDataChanged() { if (IsVisible) _ = LoadAsync(); }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        _ = LoadAsync();
        Session.Poller.RefreshNow();
    }

    private async Task LoadAsync()
    {
        // Only one request runs at a time, so a trigger that arrives during a load for the same
        // day is dropped.
        if (_loading) return;
        _loading = true;
        var day = DayNavigator.Day;
        // A result is discarded if the day changed while it was awaited. For example, a Monday
        // load that finishes after the user switched to Tuesday is dropped, and the finally block
        // then starts the Tuesday load.
        try { var result = await Session.Api.ReservationsAsync(day); if (day == DayNavigator.Day) { _items = result.Reservations; Render(); } }
        catch (ApiException ex) { if (!ex.IsNetwork) Session.Toast(ex.Message, true); }
        finally { _loading = false; if (day != DayNavigator.Day) _ = LoadAsync(); }   // Tag während des Ladens gewechselt
    }

    private void Render()
    {
        // Cancelled reservations are left out of the count and person total, but the "Alle" filter
        // counts them. For example, items of 2, 3 and a cancelled 4 persons give "2
        // Reservierung(en)" and "5 Pers.", while "Alle" shows 3.
        var active = _items.Where(r => r.Status != "cancelled").ToList();
        var pending = _items.Count(r => r.Status == "pending");

        Summary.Children.Clear();
        AddChip(Icons.CalendarCheck, $"{active.Count} Reservierung(en)");
        AddChip(Icons.Users, $"{active.Sum(r => r.Persons)} Pers.");
        if (pending > 0) AddChip(Icons.HourglassHalf, $"{pending} wartet auf Bestätigung", warn: true);

        Chips.Children.Clear();
        AddFilter("all", "Alle", _items.Count);
        foreach (var s in Fmt.ReservationStatuses)
            AddFilter(s.Key, s.Label, _items.Count(r => r.Status == s.Key));

        // Rows are grouped by ReservationRow.Group and sorted ascending by SortKey.
        var rows = _items.Where(r => _filter == "all" || r.Status == _filter).Select(r => new ReservationRow(r)).ToList();
        var view = new ListCollectionView(rows);
        view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        view.SortDescriptions.Add(new System.ComponentModel.SortDescription("SortKey", System.ComponentModel.ListSortDirection.Ascending));
        ResList.ItemsSource = view;

        // The text tells apart a day with no reservations from a filter that hides all of them.
        EmptyText.Text = _items.Count == 0 ? "An diesem Tag keine Reservierungen." : "Keine Reservierungen für diesen Filter.";
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddChip(string icon, string text, bool warn = false)
    {
        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        sp.Children.Add(new TextBlock { Text = icon, Style = (Style)FindResource("Icon"),
            Foreground = (System.Windows.Media.Brush)FindResource(warn ? "WarnText" : "Gold"),
            Margin = new Thickness(0, 0, 8, 0) });
        sp.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.SemiBold });
        Summary.Children.Add(new Border
        {
            Child = sp, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 8, 8),
            CornerRadius = new CornerRadius(20), Background = (System.Windows.Media.Brush)FindResource("Panel2"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("Line"), BorderThickness = new Thickness(1)
        });
    }

    private void AddFilter(string key, string label, int count)
    {
        var rb = new RadioButton
        {
            Style = (Style)FindResource("Chip"), GroupName = "resFilter",
            IsChecked = _filter == key, Tag = key,
            Content = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = label },
                    new TextBlock { Text = count.ToString(), Margin = new Thickness(8, 0, 0, 0), Opacity = .75, FontWeight = FontWeights.Bold }
                }
            }
        };
        // IsChecked is set before this handler is attached, so building the chip does not fire it.
        // Render is deferred because it clears Chips, which holds the radio button raising this
        // event.
        rb.Checked += (s, _) => { _filter = (string)((RadioButton)s).Tag; Dispatcher.BeginInvoke(Render); };
        Chips.Children.Add(rb);
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the reservation id. The button stays disabled unless the call
        // returns false.
        if (sender is not Button { Tag: string id } b) return;
        b.IsEnabled = false;
        if (!await Session.SetReservationAsync(id, "confirmed")) b.IsEnabled = true;
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Unlike confirm, the button is not disabled while the request runs.
        if (sender is not Button { Tag: string id }) return;
        await Session.SetReservationAsync(id, "cancelled");
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new NewReservationWindow(DayNavigator.Day) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true && dlg.Created != null)
        {
            Session.Toast($"Reservierung für {dlg.Created.FullName} eingetragen.");
            // Moves to the new reservation's date before reloading that day.
            DayNavigator.Set(Fmt.ParseYmd(dlg.Created.Date), markDirty: false);
            await LoadAsync();
        }
    }

    public void Dispose() { _auto.Stop(); Session.DataChanged -= OnDataChanged; }
}
