/*
 * Polls the server every 15 seconds on a dispatcher timer and sends back the Since token from the
 * previous response. It keeps the latest pending lists and the maintenance flag. Each ID is
 * compared with every ID seen before, and NewItems is raised for unseen orders and reservations.
 * Updated fires after each successful poll, while ConnectionChanged fires only when the online
 * state flips. The _busy flag keeps the timer, Start and RefreshNow from running polls that
 * overlap.
 */
using System.Linq;
using System.Windows.Threading;
using CalsaRix.Core;

namespace CalsaRix.Services;

/// <summary>
/// Fragt den Server alle paar Sekunden nach offenen Bestellungen und
/// offenen Reservierungen.
/// </summary>
public sealed class Poller
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(15) };
    public event Action? Updated;
    public event Action<List<Order>, List<Reservation>>? NewItems;
    public event Action<bool>? ConnectionChanged;   // true = Server antwortet wieder

    public Pending Pending { get; private set; } = new();
    public bool Maintenance { get; private set; }
    public bool Online { get; private set; } = true;

    /// <summary>
    /// This is empty until the first response; each response's Since value is passed to the next
    /// poll.
    /// </summary>
    private string _since = "";
    /// <summary>
    /// IDs only accumulate and are never removed, so an item that drops out of pending and returns
    /// is not reported again.
    /// </summary>
    private HashSet<string> _knownOrders = new();
    private HashSet<string> _knownRes = new();
    private bool _first = true;
    private bool _busy;

    public Poller()
    {
        _timer.Tick += async (_, _) => await PollAsync();
    }

    public void Start()
    {
        _first = true;
        _timer.Start();
        // The first poll runs at once instead of after the first interval; the discarded task
        // cannot fault, because PollAsync catches all exceptions.
        _ = PollAsync();
    }

    public void Stop() => _timer.Stop();

    public Task RefreshNow() => PollAsync();

    private async Task PollAsync()
    {
        // A call arriving while a poll is still awaiting returns at once, so RefreshNow can
        // complete without fetching.
        if (_busy) return;
        _busy = true;
        try
        {
            var r = await Session.Api.PollAsync(_since);
            _since = r.Since;
            Pending = r.Pending;
            Maintenance = r.Maintenance;
            SetOnline(true);

            // The new items are found before the IDs are merged, so only IDs absent from every
            // earlier poll count as new.
            var newOrders = r.Pending.Orders.Where(o => !_knownOrders.Contains(o.Id)).ToList();
            var newRes = r.Pending.Reservations.Where(x => !_knownRes.Contains(x.Id)).ToList();
            _knownOrders.UnionWith(r.Pending.Orders.Select(o => o.Id));
            _knownRes.UnionWith(r.Pending.Reservations.Select(x => x.Id));

            // Beim ersten Durchlauf nichts melden, sonst klingelt es beim Start.
            if (!_first && (newOrders.Count > 0 || newRes.Count > 0))
                NewItems?.Invoke(newOrders, newRes);
            // This is cleared even when nothing was new, so only the first successful poll after
            // Start stays silent.
            _first = false;

            Updated?.Invoke();
        }
        catch (ApiException ex) when (ex.IsNetwork || ex.Status >= 500)
        {
            // Network errors and status 500 or higher mark the client offline; other API errors
            // are only logged and leave Online unchanged.
            SetOnline(false);
        }
        catch (ApiException ex)
        {
            Log.Info("Abfrage: " + ex.Message);
        }
        catch (Exception ex) { Log.Error(ex); }
        finally { _busy = false; }
    }

    private void SetOnline(bool on)
    {
        // Online starts true, so a first successful poll raises nothing; only real changes fire
        // the event.
        if (Online == on) return;
        Online = on;
        ConnectionChanged?.Invoke(on);
    }
}
