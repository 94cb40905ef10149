using System.Text;

namespace CalsaRix.Core;

/// <summary>
/// Mini-Builder für ESC/POS-Bondrucker (Epson TM, Star u.Ä.).
/// Text wird als CP858 gesendet – deckt Umlaute, ß und € ab.
/// Breite 48 Zeichen (80 mm) bzw. 32 Zeichen (58 mm).
/// </summary>
public sealed class EscPos
{
    private static readonly Encoding Enc;
    public int Width { get; }
    private readonly List<byte> _b = new();

    static EscPos()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Enc = Encoding.GetEncoding(858, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback);
    }

    public EscPos(int paperMm)
    {
        Width = paperMm <= 58 ? 32 : 48;
        Raw(0x1B, 0x40);            // Init
        Raw(0x1B, 0x74, 19);        // CP858 = Multilingual mit Euro-Zeichen
    }

    public EscPos Raw(params byte[] bytes) { _b.AddRange(bytes); return this; }
    public EscPos Align(int a) => Raw(0x1B, 0x61, (byte)a);          // 0 links, 1 mitte, 2 rechts
    public EscPos Center() => Align(1);
    public EscPos Left() => Align(0);
    public EscPos Bold(bool on) => Raw(0x1B, 0x45, (byte)(on ? 1 : 0));
    /// <summary>Zeichengröße: w,h je 1..8 (1 = normal, 2 = doppelt …).</summary>
    public EscPos Size(int w, int h) => Raw(0x1D, 0x21, (byte)(((Math.Clamp(w, 1, 8) - 1) << 4) | (Math.Clamp(h, 1, 8) - 1)));

    public EscPos Text(string s) { _b.AddRange(Enc.GetBytes(Clean(s))); return this; }
    public EscPos Line(string s = "") => Text(s).Raw(0x0A);
    public EscPos Feed(int n) => Raw(0x1B, 0x64, (byte)Math.Clamp(n, 0, 255));
    public EscPos Rule(char c = '-') => Line(new string(c, Width));

    /// <summary>Linksbündig + rechtsbündig auf einer Zeile. Passt es nicht, rechts darunter.</summary>
    public EscPos Pair(string left, string right, int widthFactor = 1)
    {
        int w = Width / widthFactor;
        if (left.Length + right.Length + 1 > w)
        {
            foreach (string l in Wrap(left, w)) Line(l);
            return Line(right.PadLeft(w));
        }
        return Line(left + new string(' ', w - left.Length - right.Length) + right);
    }

    /// <summary>Umbruch an Wortgrenzen; Folgezeilen eingerückt.</summary>
    public EscPos Wrapped(string s, int widthFactor = 1, string indent = "", bool indentFirst = false)
    {
        int w = Width / widthFactor - (indentFirst ? indent.Length : 0);
        bool first = true;
        foreach (string l in Wrap(s, w, indentFirst ? 0 : indent.Length)) { Line(first && !indentFirst ? l : indent + l); first = false; }
        return this;
    }

    public EscPos Cut() => Feed(4).Raw(0x1D, 0x56, 0x42, 0x00);   // Vorschub + Teilschnitt (wo verbaut)
    /// <summary>Piepser (ESC B n t) – falls verbaut.</summary>
    public EscPos Beep() => Raw(0x1B, 0x42, 2, 2);
    public byte[] ToArray() => _b.ToArray();

    public static IEnumerable<string> Wrap(string s, int width, int indent = 0)
    {
        var words = Clean(s).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var line = new StringBuilder();
        int w = width;
        foreach (string word0 in words)
        {
            string word = word0;
            while (word.Length > w)               // extrem langes Wort ohne Leerzeichen
            {
                if (line.Length > 0) { yield return line.ToString(); line.Clear(); w = width - indent; }
                yield return word[..w];
                word = word[w..]; w = width - indent;
            }
            if (line.Length + (line.Length > 0 ? 1 : 0) + word.Length > w)
            {
                yield return line.ToString(); line.Clear(); w = width - indent;
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        if (line.Length > 0) yield return line.ToString();
    }

    /// <summary>Zeilenumbrüche und typografische Zeichen durch druckbare ersetzen.</summary>
    private static string Clean(string s) => s
        .Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ')
        .Replace('„', '"').Replace('“', '"').Replace('”', '"')
        .Replace('‚', '\'').Replace('‘', '\'').Replace('’', '\'')
        .Replace('–', '-').Replace('—', '-').Replace('…', '.')
        .Replace('·', '-').Replace('×', 'x');
}
