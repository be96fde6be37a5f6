namespace Obremex.Core.Printing;

/// <summary>
/// One printed line of a slip with its formatting: bold, scale, alignment,
/// and whether it marks a paper cut.
/// </summary>
public sealed record SlipLine(string Text, bool Bold, int ScaleX, int ScaleY, bool Center, bool IsCut = false);

/// <summary>Parses an ESC/POS byte stream back into <see cref="SlipLine"/>s.</summary>
public static class SlipPreview
{
    public static List<SlipLine> Read(byte[] bytes, int width, out bool kicksDrawer)
    {
        var lines = new List<SlipLine>();
        var text = new System.Text.StringBuilder();
        bool bold = false, center = false;
        int sx = 1, sy = 1;

        void Emit()
        {
            // Double-width text uses two printer columns per character, so at width 48 with sx=2
            // only 24 characters fit per preview line.
            int cols = Math.Max(1, width / sx);       // one em = sx printer columns
            string s = text.ToString();
            // Overlong text is split into several preview lines rather than cut off; the do-while
            // still emits an empty line for a bare line feed.
            do { lines.Add(new SlipLine(s.Length > cols ? s[..cols] : s, bold, sx, sy, center)); s = s.Length > cols ? s[cols..] : ""; }
            while (s.Length > 0);
            text.Clear();
        }

        kicksDrawer = false;
        int i = 0;
        // Reading past the end gives 0, so a command cut short at the end of the stream cannot
        // throw.
        byte Arg(int k) => i + k < bytes.Length ? bytes[i + k] : (byte)0;
        while (i < bytes.Length)
        {
            byte b = bytes[i];
            if (b == 27)                               // ESC …
            {
                switch ((char)Arg(1))
                {
                    // ESC @ resets the preview's formatting state just as the printer does.
                    case '@': center = bold = false; sx = sy = 1; i += 1; break;
                    // Alignment is accepted as either a binary 1 or the ASCII digit '1'.
                    case 'a': center = Arg(2) is 1 or (byte)'1'; i += 2; break;
                    case 'E': bold = (Arg(2) & 1) == 1; i += 2; break;
                    case 'd':                          // feed n lines (capped: a 255-feed must not draw a page of blank)
                        if (text.Length > 0) Emit();
                        for (int k = 0; k < Math.Min(Arg(2), (byte)2); k++) lines.Add(new SlipLine("", false, 1, 1, false));
                        i += 2; break;
                    // ESC p takes three argument bytes; together with the trailing i++ this skips
                    // all five bytes.
                    case 'p': kicksDrawer = true; i += 4; break;
                    default: i += 1; break;
                }
                // Each case skips only its arguments; this skips the command byte itself.
                i++;
                continue;
            }
            if (b == 29)                               // GS …
            {
                switch ((char)Arg(1))
                {
                    case '!':
                        // The high nibble gives the width multiplier and the low nibble the
                        // height, so 0x11 gives 2x2 and 0x01 gives 1x2.
                        sx = ((Arg(2) >> 4) & 0x7) + 1; sy = (Arg(2) & 0x7) + 1; i += 2;   // WIDTHxHEIGHT, each 1..8
                        break;
                    case 'V':                          // cut (and feed)
                        if (text.Length > 0) Emit();
                        lines.Add(new SlipLine("", false, 1, 1, false, true));
                        // GS V 65/66 carries an extra feed-count byte, while the other cut forms
                        // take one argument.
                        i += Arg(2) is 65 or 66 ? 3 : 2;
                        break;
                    default: i += 1; break;
                }
                i++;
                continue;
            }
            if (b == 10) Emit();                       // line feed ends a printed line
            else if (b >= 32 && b < 127) text.Append((char)b);
            i++;
        }
        if (text.Length > 0) Emit();
        return lines;
    }
}
