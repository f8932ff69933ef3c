/*
 * Checks rules of Renderer and PlotData without a window. Render passes each (text, direction, ms)
 * triple to one Renderer as a Chunk whose start and end share a time, appending to a single
 * StringBuilder, so state carried from one chunk to the next shows in the result.
 */
using System.Text;

namespace SerialMon.Tests;

// Rules the monitor and the plot rest on, below the window.
public class RulesTests
{
    static string Render(Renderer r, params (string Text, bool Tx, int Ms)[] chunks)
    {
        var sb = new StringBuilder();
        var t0 = new DateTime(2026, 1, 1);
        foreach (var (text, tx, ms) in chunks)
            r.Render(new Chunk { Start = t0.AddMilliseconds(ms), End = t0.AddMilliseconds(ms), Data = Encoding.UTF8.GetBytes(text), Tx = tx }, sb);
        return sb.ToString();
    }

    [Fact]
    public void RendererBreaksLinesOnceForSplitCrLfAndOnEachDirectionChange()
    {
        // A CR ending one chunk and an LF starting the next give one line break, not two.
        Assert.Equal("a\r\nb", Render(new Renderer(), ("a\r", false, 0), ("\nb", false, 1)));
        // Each change of direction starts a new line, and sent text is prefixed "TX> ".
        Assert.Equal("ab\r\nTX> cd\r\nef", Render(new Renderer(), ("ab", false, 0), ("cd", true, 1), ("ef", false, 2)));
        // an escape split between chunks is still stripped
        Assert.Equal("C red", Render(new Renderer(), ("C \u001b[3", false, 0), ("1mred", false, 1)));
        // At two bytes a row, the one-byte last row is padded by three spaces to the width of two
        // hex bytes.
        Assert.Equal("41 42 | AB\r\n43 " + new string(' ', 3) + "| C\r\n", Render(new Renderer { Mode = Mode.HexAscii, BytesPerLine = 2 }, ("ABC", false, 0)));
    }

    [Fact]
    public void PlotDataMergesNamesKeepsTheFirstUnitAndUsesAHeaderOnlyWhenItFits()
    {
        var p = new PlotData();
        var t = DateTime.Now;
        foreach (var line in new[] { "W (5) app: \u001b[33mTemp: 20C\u001b[0m", "temp=21F", "x y", "1 2 3", "4 5", "ms:100" })
            p.Feed(Encoding.UTF8.GetBytes(line + "\n"), t);
        // "temp=21F" merges into the earlier Temp series and keeps its first unit, C. The "x y"
        // header is skipped for the three-value row, which doesn't fit it, and names the two-value
        // row.
        Assert.Equal(new[] { "Temp (C)", "Value 1", "Value 2", "Value 3", "x", "y", "ms" }, p.Series.Select(s => s.Label));
        Assert.Equal(21, p.Series[0].Last);
        // The ms series starts hidden.
        Assert.False(p.Series[6].Visible);
        p.StartRecording();
        p.AddValues(t, [new("x", 7)], null);
        p.StopRecording();
        p.ExportRange(out int from, out int to);
        // The export range starts past the rows fed before recording began.
        Assert.Equal((5, 6), (from, to));
    }
}
