/*
 * Converts between the server's invariant yyyy-MM-dd strings and German display text for days,
 * money and relative times. It also maps order and reservation status keys to display metadata.
 * The parsers don't throw on bad input: ParseYmd falls back to today, Iso to null, Ago to an empty
 * string and MinutesUntil to 0.
 */
using System.Globalization;

namespace CalsaRix.Core;

/// <summary>Dates and money formatting.</summary>
public static class Fmt
{
    public static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>The server speaks Y-m-d everywhere — never locale formats.</summary>
    public static string Ymd(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any string not exactly in yyyy-MM-dd form yields today instead of an error.
    /// </summary>
    public static DateOnly ParseYmd(string s)
        => DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                  DateTimeStyles.None, out var d) ? d : DateOnly.FromDateTime(DateTime.Today);

    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Uses German grouping and a decimal comma, e.g. 1234.5 becomes "1.234,50 €".
    /// </summary>
    public static string Money(decimal v) => v.ToString("#,##0.00", De) + " €";

    public static string DayShort(string ymd)
    {
        // Because ParseYmd falls back to today, an unparsable day shows as "Heute".
        var d = ParseYmd(ymd);
        var today = Today;
        if (d == today) return "Heute";
        if (d == today.AddDays(1)) return "Morgen";
        if (d == today.AddDays(-1)) return "Gestern";
        return d.ToString("ddd, dd.MM.", De);          // Mo, 25.12.
    }

    public static string DayLong(DateOnly d) => d.ToString("dddd, d. MMMM yyyy", De);

    public static DateTimeOffset? Iso(string? s)
        => DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>"vor 3 Min."</summary>
    public static string Ago(string? iso)
    {
        var t = Iso(iso);
        if (t == null) return "";
        // Rounded to whole minutes. A time 89.6 minutes ago gives 90, which shows "vor 1 Std."
        // because 90 / 60 is integer division. Future timestamps give negative values and show
        // "jetzt".
        var mins = (int)Math.Round((DateTimeOffset.Now - t.Value).TotalMinutes);
        if (mins < 1) return "jetzt";
        if (mins < 60) return $"vor {mins} Min.";
        if (mins < 1440) return $"vor {mins / 60} Std.";
        // From 1440 minutes (24 hours) on, the absolute local time is shown instead.
        return t.Value.ToLocalTime().ToString("dd.MM. HH:mm", De);
    }

    /// <summary>Minutes until this day and time (negative once it is past). 0 if unknown.</summary>
    public static int MinutesUntil(string ymd, string hm)
        => DateTime.TryParseExact(ymd + " " + hm, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
                                  DateTimeStyles.AssumeLocal, out var t)
            ? (int)Math.Round((t - DateTime.Now).TotalMinutes) : 0;

    // ---------------- colours ----------------

    public sealed record StatusInfo(string Key, string Label, string Group, string Bg, string Fg,
                                    string Border, string Icon, int Rank);

    /// <summary>
    /// Rank orders the groups, and the first entry doubles as the fallback in OrderStatus.
    /// </summary>
    public static readonly StatusInfo[] OrderStatuses =
    [
        new("new",        "Neu",                   "Neu – wartet auf Annahme",  "#3A2A0F", "#FFD27A", "#7A5A2C", Icons.Bell, 0),
        new("preparing",  "In Zubereitung",        "In Zubereitung",            "#3B1F12", "#FFB38A", "#7A422C", Icons.FireBurner, 1),
        new("ready",      "Fertig / Unterwegs",    "Fertig / Unterwegs",        "#13283A", "#8CC8FF", "#2C527A", Icons.BagShopping, 2),
        new("done",       "Abgeschlossen",         "Abgeschlossen",             "#12301D", "#8FE0A8", "#2C6B42", Icons.Check, 3),
        new("cancelled",  "Storniert",             "Storniert",                 "#341515", "#FF9E9E", "#6B2C2C", Icons.Xmark, 4),
    ];

    public static readonly StatusInfo[] ReservationStatuses =
    [
        new("pending",   "Offen",     "Offen – wartet auf Bestätigung", "#3A2A0F", "#FFD27A", "#7A5A2C", Icons.HourglassHalf, 0),
        new("confirmed", "Bestätigt", "Bestätigt",                      "#12301D", "#8FE0A8", "#2C6B42", Icons.Check, 1),
        new("cancelled", "Abgesagt",  "Abgesagt",                       "#341515", "#FF9E9E", "#6B2C2C", Icons.Xmark, 2),
    ];

    /// <summary>
    /// An unknown or misspelt key maps to the first entry, "new", instead of failing.
    /// </summary>
    public static StatusInfo OrderStatus(string key)
        => OrderStatuses.FirstOrDefault(s => s.Key == key) ?? OrderStatuses[0];

    /// <summary>
    /// An unknown key falls back to "pending", the first entry.
    /// </summary>
    public static StatusInfo ReservationStatus(string key)
        => ReservationStatuses.FirstOrDefault(s => s.Key == key) ?? ReservationStatuses[0];
}
