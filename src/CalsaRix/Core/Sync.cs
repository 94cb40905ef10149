/*
 * Holds the parts of a poll response: a maintenance flag, new order references, pending orders and
 * reservations, the server time, and the Since stamp to send with the next poll.
 */
using System.Text.Json.Serialization;

namespace CalsaRix.Core;

public sealed class OrderRef
{
    public string Id { get; set; } = "";
    public string Nr { get; set; } = "";
}

public sealed class Pending
{
    public List<Order> Orders { get; set; } = new();
    public List<Reservation> Reservations { get; set; } = new();
}

public sealed class PollResult
{
    /// <summary>Wartungsmodus aktiv.</summary>
    public bool Maintenance { get; set; }

    /// <summary>Zeitstempel dieser Abfrage – für den nächsten Aufruf.</summary>
    public string Since { get; set; } = "";
    public List<OrderRef> NewOrders { get; set; } = new();
    public Pending Pending { get; set; } = new();
    public string ServerTime { get; set; } = "";
}
