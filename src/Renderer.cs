using System.Text;

namespace SerialMon;

// Converts raw RX/TX chunks into displayable text per the monitor mode. Interprets terminal control
// sequences (ESC[2J / ESC[3J / ESC c) and the standard form-feed (0x0C) as "clear screen".
// One Renderer per display; Reset() when the view is cleared / mode changes.
internal class Renderer
{
    public Mode Mode;                 // set by caller
    public bool Timestamps;           // set by caller
    /// <summary>Set true when a clear was interpreted; caller clears the display and resets it to false.</summary>
    public bool Cleared;

    public bool ObeyClear = true;     // when the "Honor clear" setting is off, clear sequences are ignored

    /// <summary>
    /// The decoder is kept across chunks so split UTF-8 sequences decode, and Reset replaces it.
    /// </summary>
    private Decoder dec;
    private bool atLineStart;
    /// <summary>
    /// A CR already ends the line, so an LF right after it is swallowed. CRLF therefore makes one
    /// break, even when split across chunks.
    /// </summary>
    private bool lastCR;
    private bool lastTx;
    private bool any;
    private int col;                   // HexAscii: bytes on current row
    public int BytesPerLine = 16;      // HexAscii bytes per row (16/24/32)
    public int GapMs = 100;            // quiet gap that starts a new display line in binary/hex
    private int ansi;                  // 0 none, 1 after ESC, 2 collecting CSI params
    readonly StringBuilder ansiParams = new StringBuilder();
    readonly StringBuilder asciiCol = new StringBuilder();
    private DateTime lastEnd;

    public Renderer() { Reset(); }

    public void Reset()
    {
        dec = Encoding.UTF8.GetDecoder();
        atLineStart = true; lastCR = false; any = false;
        col = 0; ansi = 0; asciiCol.Length = 0;
        Cleared = false;
    }

    string Prefix(DateTime t, bool tx) => (Timestamps ? "[" + t.ToString("HH:mm:ss.fff") + "] " : "")
                                              + (tx ? "TX> " : "");

    void NewLine(StringBuilder sb) { sb.Append("\r\n"); atLineStart = true; col = 0; }
    void ClearScreen(StringBuilder sb)
    {
        // When clears are ignored, the sequence is still consumed and stripped by RenderText.
        if (!ObeyClear) return;
        // Emptying sb drops text already rendered from this chunk. Cleared tells the caller to
        // wipe the display too.
        sb.Length = 0; atLineStart = true; lastCR = false; Cleared = true;
    }

    public void Render(Chunk c, StringBuilder sb)
    {
        // any is false after Reset, so the first chunk never triggers a direction or gap break. A
        // gap only affects byte modes, but a direction change breaks the line in every mode.
        bool txChange = any && c.Tx != lastTx;
        bool gap = any && (c.Start - lastEnd).TotalMilliseconds > GapMs;
        if (txChange && !atLineStart) { CloseByteLine(sb); NewLine(sb); }

        if (Mode == Mode.TextUtf8 || Mode == Mode.Ascii) RenderText(c, sb);
        else RenderBytes(c, sb, gap || txChange);

        any = true; lastTx = c.Tx; lastEnd = c.End;
    }

    private void RenderText(Chunk c, StringBuilder sb)
    {
        string text;
        if (Mode == Mode.TextUtf8)
        {
            char[] chars = new char[dec.GetCharCount(c.Data, 0, c.Data.Length)];
            dec.GetChars(c.Data, 0, c.Data.Length, chars, 0);
            text = new string(chars);
        }
        else
        {
            // Ascii mode: no UTF-8, no control chars. Printable passes through; CR/LF still break
            // lines; everything else becomes <XX> so it's visible but identifiable.
            var b = new StringBuilder(c.Data.Length);
            foreach (byte by in c.Data)
            {
                // Tab, CR and LF pass through. ESC becomes "<1B>", and bytes from 127 up are shown
                // the same way.
                if ((by >= 32 && by < 127) || by == 13 || by == 10 || by == 9) b.Append((char)by);
                else b.Append('<').Append(by.ToString("X2")).Append('>');
            }
            text = b.ToString();
        }

        foreach (char ch in text)
        {
            if (Mode == Mode.TextUtf8)
            {
                // ANSI/VT escape sequences: ESC "[" params... final-byte (CSI), and bare ESC c (RIS).
                // Only erasures are acted on (we don't emulate cursor motion), in keeping with the
                // display's log-style semantics: ESC[2J, ESC[3J and ESC c clear; everything else is
                // stripped silently. Form-feed (0x0C) also clears — old serial-monitor convention.
                if (ansi == 1)
                {
                    // The ansi state persists across Render calls, so a sequence split between
                    // chunks is still recognised. Any character after ESC other than '[' is
                    // dropped along with the ESC.
                    if (ch == '[') { ansi = 2; ansiParams.Length = 0; continue; }
                    ansi = 0;
                    if (ch == 'c') { ClearScreen(sb); }
                    continue;
                }
                if (ansi == 2)
                {
                    // Parameter and intermediate bytes (0x20 to 0x3F) are kept up to 32, and the
                    // first other char is the final byte. Only exactly "2J" or "3J" clears, so
                    // ESC[J and ESC[0;2J do not.
                    if (ch >= 0x20 && ch <= 0x3F) { if (ansiParams.Length < 32) ansiParams.Append(ch); continue; }
                    ansi = 0;
                    string p = ansiParams.ToString();
                    if (ch == 'J' && (p == "2" || p == "3")) { ClearScreen(sb); }
                    continue;
                }
                if (ch == 0x1B) { ansi = 1; continue; }
                if (ch == 0x0C) { ClearScreen(sb); continue; }
            }

            if (ch == '\r') { if (atLineStart) sb.Append(Prefix(c.Start, c.Tx)); NewLine(sb); lastCR = true; }
            else if (ch == '\n') { if (lastCR) lastCR = false; else { if (atLineStart) sb.Append(Prefix(c.Start, c.Tx)); NewLine(sb); } }
            else
            {
                lastCR = false;
                if (atLineStart) { sb.Append(Prefix(c.Start, c.Tx)); atLineStart = false; }
                // Remaining control chars show as a middle dot.
                if (ch < 0x20 && ch != '\t') sb.Append('·'); else sb.Append(ch);
            }
        }
    }

    private void RenderBytes(Chunk c, StringBuilder sb, bool breakLine)
    {
        if (breakLine && !atLineStart) { CloseByteLine(sb); NewLine(sb); }
        string pre = Prefix(c.Start, c.Tx);
        foreach (byte by in c.Data)
        {
            if (atLineStart) { sb.Append(pre); atLineStart = false; }
            switch (Mode)
            {
                case Mode.Hex: case Mode.HexAscii: sb.Append(by.ToString("X2")); break;
                case Mode.Decimal: sb.Append(by.ToString().PadLeft(3)); break;
                case Mode.Binary: sb.Append(Convert.ToString(by, 2).PadLeft(8, '0')); break;
            }
            sb.Append(' ');
            if (Mode == Mode.HexAscii) asciiCol.Append(by >= 32 && by < 127 ? (char)by : '.');
            if (++col >= BytesPerLine) { CloseByteLine(sb); NewLine(sb); }
        }
        // HexAscii closes its row at the end of every chunk. Other byte modes continue the line
        // until a gap, a direction change or a full row.
        if (Mode == Mode.HexAscii && !atLineStart) { CloseByteLine(sb); NewLine(sb); }
    }

    // Hex+Ascii: pad the partial row then append its ASCII column.
    private void CloseByteLine(StringBuilder sb)
    {
        if (Mode != Mode.HexAscii || asciiCol.Length == 0) return;
        // Three chars ("XX ") per missing byte align the ASCII column; with 5 of 16 bytes, this
        // pads 33 spaces.
        sb.Append(' ', (BytesPerLine - col) * 3);
        sb.Append("| ").Append(asciiCol.ToString());
        asciiCol.Length = 0;
    }
}
