using System.Text;
using CalsaRix.Core;

namespace CalsaRix.Tests;

public class ReceiptTests
{
    /// <summary>
    /// Code page 858 is not built into .NET; the provider must be registered before Lines calls
    /// GetEncoding(858).
    /// </summary>
    static ReceiptTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>The printable text of a receipt, one entry per printed line (ESC/POS commands dropped).</summary>
    static List<string> Lines(byte[] bytes)
    {
        var text = new StringBuilder();
        for (int i = 0; i < bytes.Length; i++)
        {
            // ESC @ has 2 bytes and skips 1 more; GS V m n and ESC B n t have 4 and skip 3; any
            // other ESC or GS command is taken as 3 bytes and skips 2.
            if (bytes[i] == 0x1B || bytes[i] == 0x1D)                          // ESC @, ESC x n, GS V m n, ESC B n t
            { i += bytes[i + 1] switch { 0x40 => 1, 0x56 or 0x42 => 3, _ => 2 }; continue; }
            // Decoding one byte at a time works because CP858 uses a single byte per character.
            text.Append(Encoding.GetEncoding(858).GetString(bytes, i, 1));
        }
        return text.ToString().Split('\n').ToList();
    }

    static string Day(int offset) => Fmt.Ymd(Fmt.Today.AddDays(offset));

    static Order NewOrder() => new()
    {
        Id = "o1", Nr = "1042", Method = "delivery", Date = Day(0), Time = "18:30", Payment = "transfer",
        Status = "preparing", Note = "Tür hinten", Created = "2026-12-10T12:00:00Z",
        Customer = new Customer { First = "Anna", Last = "Berg", Address = "Lindenweg 3", OrderNote = "ohne Zwiebeln" },
        Items = [new OrderItem { Name = "Käsespätzle", Qty = 2, Price = 11.5m, Allergens = ["A", "C"], Note = "extra Käse" }],
        Subtotal = 23m, Fee = 2.5m, Total = 25.5m,
    };

    [Fact]
    public void ToKitchen_shortens_the_name_and_carries_the_unpaid_transfer_and_notes()
    {
        var k = Receipts.ToKitchen(NewOrder());

        Assert.Equal(("1042", "Anna B.", true), (k.Nr, k.Name, k.Unpaid));
        Assert.Equal(("ohne Zwiebeln", "Tür hinten"), (k.CustomerNote, k.Note));
        Assert.Equal("A, C", Assert.Single(k.Items).Codes);

        var paid = NewOrder();
        paid.Paid = true;
        paid.Customer.Last = "";
        // Without a last name only the first name is shown; a paid transfer is no longer unpaid.
        Assert.Equal(("Anna", false), (Receipts.ToKitchen(paid).Name, Receipts.ToKitchen(paid).Unpaid));
    }

    [Fact]
    public void Kitchen_ticket_shows_number_method_time_notes_and_the_open_transfer()
    {
        var lines = Lines(Receipts.Kitchen(NewOrder(), 80));

        Assert.Contains("1042", lines);
        Assert.Contains("LIEFERUNG 18:30", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("***"));          // today: no day tag
        Assert.Contains("2x Käsespätzle", lines);
        Assert.Contains("   SONDERWUNSCH: extra Käse", lines);
        Assert.Contains("   Allergene/Zusatzst.: A, C", lines);
        Assert.Contains("BESTELLHINWEIS: ohne Zwiebeln", lines);
        Assert.Contains("INTERNE NOTIZ: Tür hinten", lines);
        Assert.Contains("! Überweisung noch offen", lines);
        // 80 mm paper gives 48 characters per line; 58 mm gives 32.
        Assert.Contains(new string('=', 48), lines);
    }

    [Fact]
    public void Kitchen_ticket_for_another_day_pickup_and_paid_on_small_paper()
    {
        var k = new KitchenOrder { Nr = "7", Method = "pickup", Date = Day(1), Time = "12:00", Items = [new KitchenItem { Qty = 1, Name = "Suppe" }] };

        var lines = Lines(Receipts.Kitchen(k, 58));

        Assert.Contains("ABHOLUNG 12:00", lines);
        Assert.Contains("*** MORGEN ***", lines);
        Assert.Contains(new string('-', 32), lines);
        Assert.DoesNotContain(lines, l => l.Contains("Überweisung") || l.Contains("NOTIZ") || l.Contains("Allergene"));
    }

    [Fact]
    public void Customer_receipt_lists_items_fee_total_and_payment()
    {
        var b = new Business { Name = "Lindenhof", Street = "Am Markt 1", Phone = "0123" };
        var o = NewOrder();

        var lines = Lines(Receipts.Customer(o, b, 80));

        Assert.Contains("Bestellung 1042", lines);
        Assert.Contains("Tel. 0123", lines);
        Assert.Contains("Kunde: Anna Berg", lines);
        Assert.Contains("Adresse: Lindenweg 3", lines);
        // 48 − 15 ("2 x Käsespätzle") − 7 ("23,00 €") = 26 spaces, so the price ends at the right
        // edge.
        Assert.Contains("2 x Käsespätzle" + new string(' ', 48 - 15 - 7) + "23,00 €", lines);
        Assert.Contains("    à 11,50 €", lines);
        Assert.Contains(lines, l => l.StartsWith("Liefergebühr") && l.EndsWith("2,50 €"));
        Assert.Contains(lines, l => l.StartsWith("GESAMT") && l.EndsWith("25,50 €"));
        Assert.Contains("Zahlung: Überweisung (offen)", lines);

        o.Fee = 0; o.Method = "pickup"; o.Payment = "onsite"; o.Paid = true;
        lines = Lines(Receipts.Customer(o, b, 80));
        Assert.DoesNotContain(lines, l => l.StartsWith("Liefergebühr") || l.StartsWith("Adresse"));
        Assert.Contains("Zahlung: vor Ort (bezahlt)", lines);
    }

    [Fact]
    public void Euro_and_umlauts_are_sent_in_code_page_858()
    {
        var bytes = Receipts.Test(58, "Küchendrucker");
        var lines = Lines(bytes);

        Assert.Contains("Papier: 58 mm (32 Zeichen)", lines);
        Assert.Contains("Drucker: Küchendrucker", lines);
        Assert.Contains("Umlaute: ÄÖÜ äöü ß  Euro: €", lines);
        // The code page command is expected right after a two-byte start, at index 2.
        Assert.Equal([0x1B, 0x74, 19], bytes[2..5]);                       // ESC t 19 = CP858
        Assert.Contains((byte)0xD5, bytes);                                 // € in CP858
        Assert.Contains((byte)0x9A, bytes);                                 // Ü
    }

    [Fact]
    public void Wrap_breaks_at_words_splits_overlong_words_and_indents_following_lines()
    {
        Assert.Equal(["Hinweis:", "Pommes ohne", "Salz"], EscPos.Wrap("Hinweis: Pommes ohne Salz", 12));
        // With a width of 12, "Donaudampfschifffahrt" (21 characters) is split into 12 and 9.
        Assert.Equal(["Hinweis:", "Donaudampfsc", "hifffahrt"], EscPos.Wrap("Hinweis: Donaudampfschifffahrt", 12));
        // With indent 3, lines after the first get 10 − 3 = 7 characters, and the indent is not
        // part of the returned strings.
        Assert.Equal(["2x Pizza", "Quattro", "stagion", "i"], EscPos.Wrap("2x Pizza Quattrostagioni", 10, 3));
        // A line break becomes a space, the typographic quotes become plain quotes, and the en
        // dash becomes a hyphen.
        Assert.Equal(["a \"b\" - c"], EscPos.Wrap("a\n„b“ – c", 20));
    }

    [Fact]
    public void Pair_puts_right_text_at_the_edge_or_below_when_it_does_not_fit()
    {
        var p = new EscPos(58);
        p.Pair("1 x Suppe", "4,50 €");
        p.Pair("3 x Lindenhof Cheeseburger mit Pommes", "47,70 €");

        var lines = Lines(p.ToArray());

        // 32 − 9 − 6 = 17 spaces.
        Assert.Equal("1 x Suppe" + new string(' ', 32 - 9 - 6) + "4,50 €", lines[0]);
        // The left text wraps at 30 characters. Its last line leaves no room for the price, so the
        // price goes on a line of its own: 25 spaces + 7 characters = 32.
        Assert.Equal(["3 x Lindenhof Cheeseburger mit", "Pommes", new string(' ', 25) + "47,70 €"], lines[1..4]);
    }
}
