/*
 * Wraps one Order for a list view and turns its fields into display strings. The status lookup
 * runs once in the constructor, and every status property reuses that result. All other properties
 * are computed from the wrapped order on each read. A later change to the order's fields therefore
 * shows in those properties but not in the status properties.
 */
namespace CalsaRix.Core;

/// <summary>
/// Zeilenansicht einer Bestellung mit fertigen Anzeigetexten für die Oberfläche.
/// </summary>
public sealed class OrderRow
{
    public OrderRow(Order o)
    {
        O = o;
        St = Fmt.OrderStatus(o.Status);
    }

    public Order O { get; }
    private Fmt.StatusInfo St { get; }

    public string Id => O.Id;
    public string Nr => O.Nr;
    public string Time => O.Time;
    /// <summary>„Heute“/„Morgen“/Datum.</summary>
    public string Day => Fmt.DayShort(O.Date);
    public string Customer => O.Customer.FullName;
    public string Phone => O.Customer.Phone;

    public string Method => O.IsDelivery ? "Lieferung" : "Abholung";
    /// <summary>Font-Awesome-Glyphen für Lieferung bzw. Abholung.</summary>
    public string MethodIcon => O.IsDelivery ? Icons.Motorcycle : Icons.BagShopping;

    public string Total => Fmt.Money(O.Total);
    public string Ago => Fmt.Ago(O.Created);

    /// <summary>„Überweisung · offen“ usw.</summary>
    public string Payment => O.Payment == "transfer"
        ? (O.Paid ? "Überweisung · bezahlt" : "Überweisung · offen")
        : (O.Paid ? "Vor Ort · bezahlt" : "Zahlung vor Ort");
    /// <summary>
    /// Checks TransferOpen first, so an open transfer gets the highlight even though Paid is false.
    /// Paid orders come next, and all others get the neutral tone.
    /// </summary>
    public string PaymentFg => O.TransferOpen ? "#FFD27A" : (O.Paid ? "#8FE0A8" : "#BFA98E");

    public bool InPos => O.Pos;
    public bool HasNote => !string.IsNullOrWhiteSpace(O.Note);

    // Status-Leiste: reine Formatierung → Fmt.OrderStatus.
    public string StatusKey => St.Key;
    public string StatusLabel => St.Label;
    public string StatusIcon => St.Icon;
    public string StatusBg => St.Bg;
    public string StatusFg => St.Fg;
    public string StatusBorder => St.Border;
    public int StatusRank => St.Rank;
    public string Group => St.Group;

    /// <summary>
    /// Cancelled rows are dimmed, not removed.
    /// </summary>
    public double RowOpacity => O.Status == "cancelled" ? 0.6 : 1.0;

    /// <summary>
    /// Compared as text in the form "rank|Y-m-d|HH:MM|Nr". The zero-padded date and time formats
    /// sort correctly as strings within one rank.
    /// </summary>
    public string SortKey => $"{St.Rank}|{O.Date}|{O.Time}|{O.Nr}";
    /// <summary>
    /// Lowercased with the invariant culture so a search term lowered the same way matches number,
    /// name or phone.
    /// </summary>
    public string SearchText => $"{O.Nr} {O.Customer.FullName} {O.Customer.Phone}".ToLowerInvariant();
}
