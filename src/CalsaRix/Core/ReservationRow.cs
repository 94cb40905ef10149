/*
 * Wraps one Reservation for display, in the same way OrderRow wraps an order. The status lookup is
 * cached when the row is built. Everything else is read from the reservation on demand.
 */
namespace CalsaRix.Core;

public sealed class ReservationRow
{
    public ReservationRow(Reservation r)
    {
        R = r;
        St = Fmt.ReservationStatus(r.Status);
    }

    public Reservation R { get; }
    private Fmt.StatusInfo St { get; }

    public string Id => R.Id;
    public string Time => R.Time + " Uhr";
    public string Day => Fmt.DayShort(R.Date);
    public string Name => R.FullName;
    public string Persons => R.Persons + " Pers.";
    public string Phone => R.Phone;
    public string Email => R.Email;
    /// <summary>
    /// Joins only the non-blank values, so a phone number alone appears without a separator.
    /// </summary>
    public string Contact => string.Join(" · ", new[] { R.Phone, R.Email }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public string Note => string.IsNullOrWhiteSpace(R.Note) ? "" : "„" + R.Note + "“";
    public bool HasNote => !string.IsNullOrWhiteSpace(R.Note);
    /// <summary>
    /// Confirm and cancel stay available for every status except the one each would set, so a
    /// cancelled entry can still be confirmed.
    /// </summary>
    public bool CanConfirm => R.Status != "confirmed";
    public bool CanCancel => R.Status != "cancelled";

    // Status-Chips: reine Formatierung → Fmt.ReservationStatus.
    public string StatusLabel => St.Label;
    public string StatusIcon => St.Icon;
    public string StatusBg => St.Bg;
    public string StatusFg => St.Fg;
    public string StatusBorder => St.Border;
    public int StatusRank => St.Rank;
    public string Group => St.Group;

    public double RowOpacity => R.Status == "cancelled" ? 0.6 : 1.0;
    public string SortKey => $"{St.Rank}|{R.Date}|{R.Time}";
}
