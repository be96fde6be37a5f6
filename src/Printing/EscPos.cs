using System.Globalization;
using System.Text;

namespace Obremex.Core.Printing;

/// <summary>
/// Builds raw ESC/POS byte streams - the command set thermal receipt
/// printers understand.
/// </summary>
public sealed class EscPos
{
    private readonly int _w;                      // characters per line: 32 (58mm) or 48 (80mm)
    private readonly List<byte> _out = new();
    private const byte Esc = 27, Gs = 29;

    /// <summary>
    /// The constructor always writes ESC @ first, so every stream starts by resetting the printer
    /// to its defaults.
    /// </summary>
    public EscPos(int width) { _w = width; Raw(Esc, (byte)'@'); } // initialise printer
    public byte[] Bytes => _out.ToArray();

    public EscPos Raw(params byte[] b) { _out.AddRange(b); return this; }

    // --- formatting ---
    public EscPos Center() => Raw(Esc, (byte)'a', 1);
    public EscPos Left() => Raw(Esc, (byte)'a', 0);
    public EscPos Bold(bool on) => Raw(Esc, (byte)'E', (byte)(on ? 1 : 0));
    public EscPos Big(bool on) => Raw(Gs, (byte)'!', (byte)(on ? 0x11 : 0));   // double width+height
    public EscPos Tall(bool on) => Raw(Gs, (byte)'!', (byte)(on ? 0x01 : 0));  // double height

    /// Strip accents and map typographic dashes, quotes and symbols to plain
    /// ASCII; anything else outside printable ASCII becomes '?'.
    public static string Ascii(string s)
    {
        // Decomposing to FormD splits an accented letter into a base letter plus a mark, so "é"
        // prints as "e" and not "?".
        string norm = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(norm.Length);
        foreach (char ch in norm)
        {
            // Drop the combining marks that FormD split off.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(ch switch
            {
                '·' or '•' => '-', '–' or '—' => '-',
                '‘' or '’' => '\'', '“' or '”' => '"',
                '×' => 'x',
                _ => ch >= 32 && ch <= 126 ? ch : '?',
            });
        }
        return sb.ToString();
    }

    /// One printed line. Every character goes through Ascii() first.
    public EscPos Line(string s = "") { _out.AddRange(Encoding.ASCII.GetBytes(Ascii(s))); _out.Add(10); return this; }
    public EscPos Rule(char c = '-') => Line(new string(c, _w));

    /// Word-wrap long text to width.
    public EscPos Wrapped(string s, int? width = null)
    {
        foreach (var l in Wrap(s ?? "", width ?? _w)) Line(l);
        return this;
    }

    /// 2-column row: label left, value right (wraps label if needed).
    public EscPos Row(string label, string value)
    {
        // Ascii-clean both sides so the widths match what is printed.
        label = Ascii(label); value = Ascii(value);
        // The +1 keeps at least one space between label and value, so on 32 columns "Table" (5)
        // plus a 26-char value fits but a 27-char value does not.
        if (label.Length + value.Length + 1 <= _w)
            return Line(label + new string(' ', _w - label.Length - value.Length) + value);
        foreach (var l in Wrap(label, _w)) Line(l);
        // A value wider than the line is not cut here, it simply overflows.
        return Line(value.PadLeft(_w));
    }

    public static List<string> Wrap(string s, int width)
    {
        var lines = new List<string>(); var cur = new StringBuilder();
        foreach (var word in Ascii(s).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var w = word;
            // A word longer than the width is hard-split into width-sized pieces after flushing
            // the current line; a 70-char word at width 32 gives 32, 32 and then 6 left to join
            // the next line.
            while (w.Length > width) { if (cur.Length > 0) { lines.Add(cur.ToString()); cur.Clear(); } lines.Add(w[..width]); w = w[width..]; }
            if (cur.Length > 0 && cur.Length + 1 + w.Length > width) { lines.Add(cur.ToString()); cur.Clear(); }
            if (cur.Length > 0) cur.Append(' ');
            cur.Append(w);
        }
        // Empty or all-space input still gives one empty line, so callers can always index [0].
        if (cur.Length > 0 || lines.Count == 0) lines.Add(cur.ToString());
        return lines;
    }

    // --- feed / cut / drawer ---
    public EscPos Feed(int n) => Raw(Esc, (byte)'d', (byte)n);
    /// <summary>
    /// GS V 66 n feeds n more units before cutting.
    /// </summary>
    public EscPos Cut() => Raw(Gs, (byte)'V', 66, 3);          // feed then partial cut
    public EscPos KickDrawer() => Raw(Esc, (byte)'p', 0, 25, 250); // cash drawer on pin 2
}
