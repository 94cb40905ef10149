/*
 * Models an order as the backend stores it, together with the day-list and update responses. Two
 * JsonIgnore helpers derive state from the stored strings. IsDelivery and TransferOpen are read by
 * OrderRow and Receipts for labels, colours and the open-transfer warning.
 */
using System.Text.Json.Serialization;

namespace CalsaRix.Core;

/// <summary>Eine Bestellung (abgeholt oder ausgeliefert) – so wie sie im Backend abgelegt ist.</summary>
public sealed class Order
{
    public string Id { get; set; } = "";
    public string Nr { get; set; } = "";
    public string Created { get; set; } = "";      // UTC
    public string Lang { get; set; } = "de";

    /// <summary>pickup | delivery</summary>
    public string Method { get; set; } = "pickup";
    public string Date { get; set; } = "";          // Y-m-d, Abhol-/Liefertag
    public string Time { get; set; } = "";          // HH:MM

    /// <summary>onsite | transfer</summary>
    public string Payment { get; set; } = "onsite";
    public Customer Customer { get; set; } = new();
    public Zone Zone { get; set; }
    public List<OrderItem> Items { get; set; } = new();
    /// <summary>
    /// Receipts prints Subtotal, Fee (only when above zero) and Total exactly as received; none of
    /// these three is recomputed from the items here.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal Fee { get; set; }
    public decimal Total { get; set; }

    public string Status { get; set; } = "new";
    public string Note { get; set; } = "";
    public bool Pos { get; set; }
    public bool Paid { get; set; }

    /// <summary>
    /// Exact, case-sensitive comparison, so a value such as "Delivery" counts as pickup.
    /// </summary>
    [JsonIgnore] public bool IsDelivery => Method == "delivery";
    /// <summary>Überweisung, aber noch nicht bezahlt.</summary>
    [JsonIgnore] public bool TransferOpen => Payment == "transfer" && !Paid && Status != "cancelled";

    public string Changed { get; set; } = "";
}

public sealed class OrdersResult
{
    public string Date { get; set; } = "";
    public List<Order> Orders { get; set; } = new();

    /// <summary>Noch nicht bezahlte Überweisungen an anderen Tagen.</summary>
    public int UnpaidOtherDays { get; set; }
}

public sealed class OrderUpdateResult
{
    public Order Order { get; set; } = new();

    public string Mail { get; set; } = "";
}
