/*
 * Lists either pending orders or reservation requests from Session.Poller.Pending, depending on
 * Kind, and collapses itself when there are none. It subscribes to Poller.Updated only while
 * loaded and re-renders on each update. The accept or confirm and the cancel buttons call Session
 * actions, and the open button raises OpenRequested for the hosting page to handle.
 */
using System.Windows;
using System.Windows.Controls;
using CalsaRix.Core;
using CalsaRix.Services;

namespace CalsaRix.Views;

/// <summary>The "pending confirmation" box shown at the top of the Orders and Reservations
/// pages — online orders waiting for the restaurant, or reservation requests awaiting a decision.</summary>
public partial class PendingBox : UserControl
{
    /// <summary>"o" for orders, "r" for reservations.</summary>
    public string Kind { get; set; } = "o";

    /// <summary>
    /// Raised with the clicked item; OrdersPage answers it by opening that order.
    /// </summary>
    public event Action<NotifItem>? OpenRequested;

    public PendingBox()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            Session.Poller.Updated += Render;
            Render();
        };
        // Detaching on Unloaded stops poller updates from rendering a removed box; Loaded attaches
        // again and renders at once.
        Unloaded += (_, _) => Session.Poller.Updated -= Render;
    }

    public void Render()
    {
        var p = Session.Poller.Pending;
        // Any Kind other than "o" is treated as reservations.
        var items = Kind == "o"
            ? p.Orders.Select(NotifItem.From).ToList()
            : p.Reservations.Select(NotifItem.From).ToList();

        Heading.Text = Kind == "o"
            ? "Bestellungen warten auf Annahme"
            : "Reservierungen warten auf Bestätigung";
        CountText.Text = items.Count.ToString();
        ItemsList.ItemsSource = items;
        Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    async void Action_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not NotifItem item) return;
        // The button stays disabled until the call finishes, so a second click cannot send it
        // twice.
        b.IsEnabled = false;
        if (item.IsOrder) await Session.AcceptOrderAsync(item.Id);
        else await Session.SetReservationAsync(item.Id, "confirmed");
        b.IsEnabled = true;
    }

    async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not NotifItem item) return;
        // A reservation is cancelled through the same call that confirms it, only with the status
        // "cancelled".
        if (item.IsOrder) await Session.CancelOrderAsync(item.Id);
        else await Session.SetReservationAsync(item.Id, "cancelled");
    }

    void Open_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is NotifItem item) OpenRequested?.Invoke(item);
    }
}
