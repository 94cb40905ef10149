/*
 * Builds the display text of a notification entry from either an order or a reservation. IsOrder
 * then chooses the button label, icon and icon colour. Ago is derived from Created each time it is
 * read.
 */
namespace CalsaRix.Core
{
    public sealed class NotifItem
    {
        /// <summary>
        /// From prefixes the key with "o:" or "r:", so an order and a reservation that share an Id
        /// still get distinct keys.
        /// </summary>
        public string Key { get; init; } = "";
        public bool   IsOrder { get; init; }
        public string Id { get; init; } = "";
        public string Title { get; init; } = "";
        public string Line1 { get; init; } = "";
        public string Line2 { get; init; } = "";
        public string Created { get; init; } = "";
        public string Ago => Fmt.Ago(Created);
        public string ActionLabel => IsOrder ? "Annehmen" : "Bestätigen";
        public string Icon => IsOrder ? Icons.Receipt : Icons.CalendarCheck;
        public string IconBg => IsOrder ? "#D6733F" : "#2F6B4A";

        /// <summary>
        /// Line1 leaves out the phone part when it is blank. Line2 reads like "Lieferung
        /// &lt;day&gt; &lt;time&gt; Uhr · &lt;amount&gt;", and " · Überweisung" is appended only
        /// when the payment is "transfer".
        /// </summary>
        public static NotifItem From(Order o) => new()
        {
            Key = "o:" + o.Id, IsOrder = true, Id = o.Id, Created = o.Created,
            Title = "Neue Bestellung " + o.Nr,
            Line1 = o.Customer.FullName + (string.IsNullOrWhiteSpace(o.Customer.Phone) ? "" : " · " + o.Customer.Phone),
            Line2 = (o.IsDelivery ? "Lieferung" : "Abholung") + " " + Fmt.DayShort(o.Date) + " " + o.Time
                    + " Uhr · " + Fmt.Money(o.Total) + (o.Payment == "transfer" ? " · Überweisung" : "")
        };

        /// <summary>
        /// The note is quoted and appended only when it is not blank.
        /// </summary>
        public static NotifItem From(Reservation r) => new()
        {
            Key = "r:" + r.Id, IsOrder = false, Id = r.Id, Created = r.Created,
            Title = $"Neue Reservierung · {r.Persons} Pers.",
            Line1 = r.FullName + (string.IsNullOrWhiteSpace(r.Phone) ? "" : " · " + r.Phone),
            Line2 = Fmt.DayShort(r.Date) + " " + r.Time + " Uhr" + (string.IsNullOrWhiteSpace(r.Note) ? "" : " · „" + r.Note + "“")
        };
    }
}
