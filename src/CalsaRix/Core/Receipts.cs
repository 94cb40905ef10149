/*
 * Builds ESC/POS byte buffers for three layouts: a kitchen ticket, a customer receipt with
 * business header and prices, and a test page. Each layout creates a new EscPos for the paper
 * width, appends its lines and ends with Cut before returning the bytes. An Order is first mapped
 * to a KitchenOrder, so both Kitchen overloads share one layout.
 */
namespace CalsaRix.Core;

/// <summary>Bon-Layouts: Küchenzettel (extragroße Schrift), Kundenbeleg, Testdruck.</summary>
public static class Receipts
{
    public static byte[] Kitchen(KitchenOrder o, int paperMm)
    {
        var p = new EscPos(paperMm);
        // Size and bold are printer modes that stay on until changed, so each enlarged or bold
        // section is followed by Size(1, 1) and Bold(false).
        p.Center().Bold(true).Size(2, 2).Line("KÜCHE").Size(1, 1).Bold(false).Rule('=');
        p.Left().Bold(true).Size(1, 2).Line(o.Nr).Size(1, 1);
        p.Size(2, 2).Line((o.Method == "delivery" ? "LIEFERUNG " : "ABHOLUNG ") + o.Time).Size(1, 1).Bold(false);
        string day = Fmt.DayShort(o.Date);
        // Only a day other than "Heute" gets a banner: the short day label in capitals between
        // asterisks.
        if (day != "Heute") p.Bold(true).Line("*** " + day.ToUpperInvariant() + " ***").Bold(false);
        if (!string.IsNullOrWhiteSpace(o.Name)) p.Line(o.Name);
        p.Rule('-');
        foreach (var it in o.Items)
        {
            // Size(1, 2) doubles only the height, so wrapping can use the full line width.
            // Continuation lines are indented three spaces under the quantity.
            p.Bold(true).Size(1, 2).Wrapped($"{it.Qty}x {it.Name}", 1, "   ").Size(1, 1).Bold(false);
            // With indentFirst set, every line including the first gets the indent, and the wrap
            // width shrinks by the indent length so lines still fit.
            if (!string.IsNullOrWhiteSpace(it.Note)) p.Bold(true).Wrapped("SONDERWUNSCH: " + it.Note, 1, "   ", true).Bold(false);
            if (it.Codes.Length > 0) p.Wrapped("Allergene/Zusatzst.: " + it.Codes, 1, "   ", true);
        }
        p.Rule('-');
        if (!string.IsNullOrWhiteSpace(o.CustomerNote)) p.Bold(true).Wrapped("BESTELLHINWEIS: " + o.CustomerNote).Bold(false).Rule('-');
        if (!string.IsNullOrWhiteSpace(o.Note)) p.Bold(true).Wrapped("INTERNE NOTIZ: " + o.Note).Bold(false).Rule('-');
        if (o.Unpaid) p.Bold(true).Line("! Überweisung noch offen").Bold(false);
        // Uses the machine's local clock at the moment the ticket is built, not the order's
        // creation time.
        p.Line("Gedruckt " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", Fmt.De));
        return p.Cut().ToArray();
    }

    public static byte[] Kitchen(Order o, int paperMm) => Kitchen(ToKitchen(o), paperMm);

    /// <summary>
    /// Name becomes the first name plus the last initial, e.g. "Jan" and "Berg" give "Jan B.". An
    /// empty last name leaves only the trimmed first name. The allergen and additive list objects
    /// are assigned, not copied.
    /// </summary>
    public static KitchenOrder ToKitchen(Order o) => new KitchenOrder
    {
        Id = o.Id, Nr = o.Nr, Status = o.Status, Method = o.Method,
        Date = o.Date, Time = o.Time,
        Name = (o.Customer.First + " " + (o.Customer.Last.Length > 0 ? o.Customer.Last[..1] + "." : "")).Trim(),
        Unpaid = o.TransferOpen,
        CustomerNote = o.Customer.OrderNote,
        Note = o.Note,
        Items = o.Items.Select(i => new KitchenItem
        {
            Qty = i.Qty, Name = i.Name, Note = i.Note, Allergens = i.Allergens, Additives = i.Additives
        }).ToList()
    };

    public static byte[] Customer(Order o, Business b, int paperMm)
    {
        var p = new EscPos(paperMm);
        p.Center().Bold(true).Size(2, 2).Line(b.Name).Size(1, 1).Bold(false);
        if (b.Street.Length > 0) p.Line(b.Street);
        if (b.ZipCity.Length > 0) p.Line(b.ZipCity);
        if (b.Phone.Length > 0) p.Line("Tel. " + b.Phone);
        if (b.VatId.Length > 0) p.Line("USt-IdNr. " + b.VatId);
        p.Rule('-').Left();
        p.Bold(true).Line("Bestellung " + o.Nr).Bold(false);
        // Created is parsed, converted to local time and formatted. If Fmt.Iso returns null, the
        // line is printed with an empty value.
        string created = Fmt.Iso(o.Created)?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Fmt.De) ?? "";
        p.Line("Bestellt: " + created);
        p.Line((o.IsDelivery ? "Lieferung: " : "Abholung: ") + Fmt.ParseYmd(o.Date).ToString("dd.MM.yyyy", Fmt.De) + " " + o.Time + " Uhr");
        p.Line("Kunde: " + o.Customer.FullName);
        if (o.IsDelivery && o.Customer.Address.Length > 0) p.Wrapped("Adresse: " + o.Customer.Address, 1, "         ");
        p.Rule('-');
        foreach (var it in o.Items)
        {
            // Pair right-aligns the line total. If name and price do not fit on one line, the name
            // wraps and the price follows on its own right-aligned line.
            p.Pair($"{it.Qty} x {it.Name}", Fmt.Money(it.LineTotal));
            // The unit price is added only when the quantity is above one, since otherwise it
            // equals the line total.
            if (it.Qty > 1) p.Line("    à " + Fmt.Money(it.Price));
        }
        p.Rule('-');
        p.Pair("Zwischensumme", Fmt.Money(o.Subtotal));
        if (o.Fee > 0) p.Pair("Liefergebühr", Fmt.Money(o.Fee));
        // GESAMT uses double height but single width, so Pair keeps widthFactor 1 and the full
        // line width.
        p.Bold(true).Size(1, 2).Pair("GESAMT", Fmt.Money(o.Total)).Size(1, 1).Bold(false);
        p.Line(o.Payment == "transfer"
            ? "Zahlung: Überweisung" + (o.Paid ? " (eingegangen)" : " (offen)")
            : "Zahlung: vor Ort" + (o.Paid ? " (bezahlt)" : ""));
        p.Line("Preise inkl. MwSt.");
        p.Rule('-').Center();
        p.Line("Vielen Dank für Ihre Bestellung!");
        // Removes an http or https prefix and any trailing slashes, so only the host and path are
        // printed.
        if (b.Website.Length > 0) p.Line(b.Website.Replace("https://", "").Replace("http://", "").TrimEnd('/'));
        p.Line("Beleg der Online-Bestellung – kein Kassenbon");
        return p.Cut().ToArray();
    }

    public static byte[] Test(int paperMm, string printerLabel)
    {
        var p = new EscPos(paperMm);
        p.Center().Bold(true).Size(2, 2).Line("Lindenhof").Size(1, 1).Line("Testdruck").Bold(false).Rule('-');
        p.Left().Line("Drucker: " + printerLabel).Line($"Papier: {paperMm} mm ({p.Width} Zeichen)");
        p.Line("Umlaute: ÄÖÜ äöü ß  Euro: €");
        p.Pair("1 x Lindenhof Cheeseburger", Fmt.Money(15.90m));
        p.Rule('-').Line(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", Fmt.De));
        return p.Cut().ToArray();
    }
}
