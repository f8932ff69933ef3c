/*
 * Bytes from Feed are decoded as UTF-8, split into lines, and stripped of escape sequences and log
 * prefixes. Each line is then read either as labelled pairs or, failing that, as a row of bare
 * numbers. A line with values becomes a PlotRow with one slot per series known at that moment, and
 * each value is also appended to its series' own time and value lists. Version increments on every
 * change so a consumer can detect updates. Recording marks are indexes into Rows, shifted when old
 * rows are trimmed, and ExportRange and WriteCsv use them to choose the rows to write.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SerialMon;

// Parses live serial text into named numeric time series for the plotter. Supports labelled
// values on a line ("t:25.3, h:51") and positional CSV rows (header optional via first row
// names).
internal class PlotData
{
    public readonly List<PlotSeries> Series = new List<PlotSeries>();
    /// <summary>
    /// Lookup is case-insensitive, so "Temp" and "temp" share one series.
    /// </summary>
    readonly Dictionary<string, int> index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    public readonly List<PlotRow> Rows = new List<PlotRow>();
    public DateTime Start;                      // time of the first row (x=0)
    /// <summary>
    /// -1 means no recording has been marked; Recording is true only between StartRecording and
    /// StopRecording.
    /// </summary>
    public int RecordStart = -1;
    public int RecordEnd = -1;                  // -1 while recording continues; row range otherwise
    public DateTime RecordStartTime;
    public int Version;
    public int LinesParsed;

    /// <summary>
    /// The decoder is kept as a field so that a multi-byte character split across two Feed calls
    /// still decodes intact; Clear replaces it to drop any partial state.
    /// </summary>
    private Decoder dec = Encoding.UTF8.GetDecoder();
    readonly StringBuilder line = new StringBuilder();
    /// <summary>
    /// Column names come from the most recent all-identifier line, and are used only when a numeric
    /// row has the same count.
    /// </summary>
    private string[] header;

    public static readonly uint[] Palette =
    {
        0xFF5EF2A8, 0xFFFFB547, 0xFF6CB8FF, 0xFFFF7AB6,
        0xFFB69CFF, 0xFF4FE3E3, 0xFFC6F25E, 0xFFFF8A65,
    };
    // Colours legible on white paper when drawing is inverted for printing.
    public static readonly uint[] PrintPalette =
    {
        0xFF0B7D4E, 0xFFB7791F, 0xFF1C5A8C, 0xFFC2185B,
        0xFF6A4FC7, 0xFF00838F, 0xFF5E7D0B, 0xFFD84315,
    };

    /// <summary>
    /// Removes CSI sequences (ESC, "[", parameters, final byte) and two-character ESC sequences.
    /// </summary>
    static readonly Regex Ansi = new Regex(@"\x1B\[[0-9;?]*[ -/]*[@-~]|\x1B[@-Z\\-_]", RegexOptions.Compiled);
    /// <summary>
    /// Strips a prefix of one level letter, a space, a parenthesised number and text up to a colon,
    /// such as "I (1234) tag: ".
    /// </summary>
    static readonly Regex EspLog = new Regex(@"^\s*[IWEDV] \(\d+\) [^:]*:\s*", RegexOptions.Compiled);
    const string Num = @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?";
    const string Unit = @"(?:%|°\s?[CF]?|[A-Za-zµΩ]{1,4}(?:/[A-Za-z]{1,3})?)";
    /// <summary>
    /// The lookahead rejects a value glued to a longer word. For example, "t:25.3, h:51%" yields
    /// t=25.3 with no unit and h=51 with unit "%".
    /// </summary>
    static readonly Regex Labeled = new Regex(
        @"(?<name>[A-Za-z_][A-Za-z0-9_ .\-\[\]]{0,30}?)\s*[:=]\s*(?<val>" + Num + ")(?<unit>" + Unit +
        @")?(?![A-Za-z0-9_])", RegexOptions.Compiled);
    static readonly Regex NumToken = new Regex(@"^(?<val>" + Num + ")(?<unit>" + Unit + @")?$", RegexOptions.Compiled);
    static readonly Regex Ident = new Regex(@"^[A-Za-z_][A-Za-z0-9_.\-()/%° ]{0,30}$", RegexOptions.Compiled);
    static readonly Regex Splitter = new Regex(@"[\s,;|]+", RegexOptions.Compiled);
    static readonly Regex TimeName = new Regex(@"^(time|t|ms|millis|micros|us|timestamp|ts|seconds|sec|uptime)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Memory guard: cap buffered rows; when it fires the recording anchors shift with it.
    const int MaxRows = 400000;
    const int MaxPointsPerSeries = 400000;

    public bool HasData => Rows.Count > 0;
    public bool Recording => RecordStart >= 0 && RecordEnd < 0;

    public void Clear()
    {
        Series.Clear();
        index.Clear();
        Rows.Clear();
        RecordStart = RecordEnd = -1;
        header = null;
        line.Length = 0;
        dec = Encoding.UTF8.GetDecoder();
        LinesParsed = 0;
        Version++;
    }

    // Feed raw bytes (UTF-8 text expected) arriving at `time`; complete lines are parsed.
    public void Feed(byte[] data, DateTime time)
    {
        char[] chars = new char[dec.GetCharCount(data, 0, data.Length)];
        dec.GetChars(data, 0, data.Length, chars, 0);
        foreach (char c in chars)
        {
            // CR and LF both end a line; a CRLF pair produces an empty line in between, which the
            // length check skips. Characters past 4096 are dropped until the next break.
            if (c is '\n' or '\r')
            {
                if (line.Length > 0) ParseLine(line.ToString(), time);
                line.Length = 0;
            }
            else if (line.Length < 4096) line.Append(c);
        }
    }

    private int SeriesIndex(string name, string unit)
    {
        name = name.Trim();
        // Names are truncated before lookup, so two long names sharing their first 32 characters
        // map to one series.
        if (name.Length > 32) name = name.Substring(0, 32);
        if (index.TryGetValue(name, out int i))
        {
            // The first non-empty unit seen for a series sticks.
            if (string.IsNullOrEmpty(Series[i].Unit) && !string.IsNullOrEmpty(unit)) Series[i].Unit = unit;
            return i;
        }
        i = Series.Count;
        Series.Add(new PlotSeries
        {
            Name = name, Unit = unit,
            Color = Palette[i % Palette.Length],
            Visible = !TimeName.IsMatch(name), // start hidden if it looks like its own x axis
        });
        index[name] = i;
        return i;
    }

    static string CleanUnit(string u)
    {
        // Spaces are removed so "° C" becomes "°C"; an empty unit becomes null.
        u = (u ?? "").Replace(" ", "");
        return u.Length == 0 ? null : u;
    }

    private void ParseLine(string s, DateTime time)
    {
        // Escape codes are removed first so the anchored log-prefix pattern still matches coloured
        // lines.
        s = Ansi.Replace(s, "");
        s = EspLog.Replace(s, "");
        s = s.Trim();
        if (s.Length == 0) return;
        var vals = new List<KeyValuePair<int, double>>();

        // 1) Labelled: name[unit]: value[unit] - several per line.
        foreach (Match m in Labeled.Matches(s))
        {
            if (double.TryParse(m.Groups["val"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                vals.Add(new KeyValuePair<int, double>(SeriesIndex(m.Groups["name"].Value, CleanUnit(m.Groups["unit"].Value)), v));
        }

        // 2) Positional CSV: optional header names, then a row of numbers (units optional).
        if (vals.Count == 0)
        {
            // The split also breaks on spaces, so a unit must be attached to its number:
            // "1.5,2V,3" gives three numbers, while "2 V" makes the line non-numeric.
            string[] tok = Splitter.Split(s);
            var nums = new List<KeyValuePair<double, string>>();
            bool allNum = true, allIdent = true;
            foreach (string t in tok)
            {
                if (t.Length == 0) continue;
                Match nm = NumToken.Match(t);
                if (nm.Success && double.TryParse(nm.Groups["val"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                {
                    nums.Add(new KeyValuePair<double, string>(v, CleanUnit(nm.Groups["unit"].Value)));
                    allIdent = false;
                }
                else
                {
                    allNum = false;
                    if (!Ident.IsMatch(t)) allIdent = false;
                }
            }
            if (allNum && nums.Count > 0)
            {
                // With no header, or a header of a different length, columns are named "Value 1",
                // "Value 2", and so on.
                bool hasHeader = (header != null && header.Length == nums.Count);
                for (int i = 0; i < nums.Count; i++)
                    vals.Add(new KeyValuePair<int, double>(SeriesIndex(hasHeader ? header[i] : "Value " + (i + 1), nums[i].Value), nums[i].Key));
            }
            else if (allIdent && nums.Count == 0)
            {
                // a header-CSV line: remember the column names for the next data rows
                var cols = new List<string>();
                // The header separator is a comma if one is present, otherwise a tab, otherwise a
                // space; the header is replaced only when it has 1 to 16 columns.
                char sep = s.IndexOf(',') >= 0 ? ',' : s.IndexOf('\t') >= 0 ? '\t' : ' ';
                foreach (string c in s.Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries)) cols.Add(c.Trim());
                if (cols.Count >= 1 && cols.Count <= 16) header = cols.ToArray();
            }
        }

        if (vals.Count == 0) return;
        AddRow(time, vals);
    }

    private void AddRow(DateTime time, List<KeyValuePair<int, double>> values)
    {
        // T is measured in seconds from the first row; after Clear the next row sets a new Start.
        if (Rows.Count == 0) Start = time;
        double t = (time - Start).TotalSeconds;
        // The array is sized to the current series count, so series created later are absent from
        // earlier rows; NaN marks a series with no value on this line.
        var row = new PlotRow { Time = time, T = t, Values = new double[Series.Count] };
        for (int i = 0; i < row.Values.Length; i++) row.Values[i] = double.NaN;
            foreach (var kv in values)
            {
                row.Values[kv.Key] = kv.Value;
                var s = Series[kv.Key];
                s.T.Add(t); s.V.Add(kv.Value); s.Last = kv.Value;
                if (s.T.Count > MaxPointsPerSeries)
                {
                    // Past 400000 points, the oldest 40000 are dropped from this series only,
                    // independently of Rows.
                    int drop = MaxPointsPerSeries / 10;
                    s.T.RemoveRange(0, drop); s.V.RemoveRange(0, drop);
                }
            }
        Rows.Add(row);
        if (Rows.Count > MaxRows)
        {
            int drop = MaxRows / 10;
            Rows.RemoveRange(0, drop);
            // Anchors move with the dropped rows and clamp at 0. For example, a RecordStart of
            // 50000 becomes 10000, while 10000 becomes 0.
            if (RecordStart >= 0) RecordStart = Math.Max(0, RecordStart - drop);
            if (RecordEnd >= 0) RecordEnd = Math.Max(0, RecordEnd - drop);
        }
        LinesParsed++;
        Version++;
    }

    // Direct values, optional units.
    public void AddValues(DateTime time, IList<KeyValuePair<string, double>> values, IList<string> units)
    {
        if (values.Count == 0) return;
        var pv = new List<KeyValuePair<int, double>>();
        for (int i = 0; i < values.Count; i++)
            pv.Add(new KeyValuePair<int, double>(SeriesIndex(values[i].Key, units != null && i < units.Count ? units[i] : null), values[i].Value));
        AddRow(time, pv);
    }

    /// <summary>Mark the start/stop of a recording within the buffered rows.</summary>
    public void StartRecording() { RecordStart = Rows.Count; RecordEnd = -1; RecordStartTime = DateTime.Now; }
    public void StopRecording() { if (Recording) RecordEnd = Rows.Count; }

    /// <summary>Row range to export: recorded rows, or all rows if not recording.</summary>
    public void ExportRange(out int from, out int to)
    {
        // The end index is exclusive; while recording, the range extends to the current row count.
        if (RecordStart >= 0) { from = RecordStart; to = RecordEnd < 0 ? Rows.Count : RecordEnd; }
        else { from = 0; to = Rows.Count; }
    }

    /// <summary>
    /// NaN becomes an empty CSV field; other values are written with up to ten significant digits
    /// in invariant culture.
    /// </summary>
    public static string Fmt(double v) => double.IsNaN(v) ? "" : v.ToString("G10", CultureInfo.InvariantCulture);

    public void WriteCsv(string path)
    {
        int from, to; ExportRange(out from, out to);
        var sb = new StringBuilder();
        sb.Append("timestamp,elapsed_s");
        foreach (var s in Series) sb.Append(',').Append(CsvField(s.Label));
        sb.Append("\r\n");
        // The elapsed column restarts at zero from the first exported row.
        double t0 = from < to ? Rows[from].T : 0;
        for (int r = from; r < to; r++)
        {
            var row = Rows[r];
            sb.Append(row.Time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(',');
            sb.Append((row.T - t0).ToString("0.000", CultureInfo.InvariantCulture));
            for (int i = 0; i < Series.Count; i++)
            {
                sb.Append(',');
                // A row created before later series existed gets empty fields for them.
                if (i < row.Values.Length) sb.Append(Fmt(row.Values[i]));
            }
            sb.Append("\r\n");
        }
        // The file is written as UTF-8 with a byte order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// A field containing a comma, quote or newline is quoted, with inner quotes doubled.
    /// </summary>
    private static string CsvField(string s)
        => s.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
}
