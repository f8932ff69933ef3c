using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;

namespace SerialMon.Tests;

// The plot tab: series parsed from the text, the legend, its options, recording and export.
public class PlotTests
{
    static PlotData Plot(MainWindow w) => Inner.Get<PlotData>(w, "plot");
    static PlotChart Chart(MainWindow w) => Inner.Get<PlotChart>(w, "chart");
    /// <summary>
    /// A legend tag is a Border around a StackPanel, whose third child holds the series' latest
    /// value.
    /// </summary>
    static string LegendValue(MainWindow w, int i)
        => ((TextBlock)((StackPanel)((Border)w.Legend.Children[i]).Child!).Children[2]).Text;

    [AvaloniaFact]
    public void SeriesLegendWindowLayoutPauseAndClear()
    {
        var w = Ui.Open();
        w.TabPlot.IsChecked = true;
        // The log prefix is skipped, and name:value and name=value pairs take a trailing unit into
        // the label. "volts,amps" names the columns of the next comma row, and a row without names
        // gets Value 1 to 3: seven series in all.
        Ui.Feed(w, "I (12) app: temp:21.5C hum=40%\r\nvolts,amps\r\n3.3,0.5\r\n1 2 3\r\n");
        Assert.True(Ui.Until(() => w.Legend.Children.Count == 7));
        Assert.Equal(new[] { "temp (C)", "hum (%)", "volts", "amps", "Value 1", "Value 2", "Value 3" }, Plot(w).Series.Select(s => s.Label));
        // The legend shows the value with its unit as written, "21.5C", and amps as 0.5.
        Assert.Equal(("21.5C", "0.5"), (LegendValue(w, 0), LegendValue(w, 3)));
        Assert.False(w.PlotEmpty.IsVisible);

        // a click on a legend tag hides its series, a second one shows it again
        var tag = (Border)w.Legend.Children[1];
        // The tag's centre in window coordinates; a press and a release there make one click.
        var at = tag.TranslatePoint(new Point(tag.Bounds.Width / 2, tag.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        Assert.False(Plot(w).Series[1].Visible);
        // A hidden series' tag is dimmed to 0.45 opacity.
        Assert.Equal(0.45, tag.Opacity);
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        Assert.True(Plot(w).Series[1].Visible);

        ((RadioButton)w.WindowPanel.Children[3]).IsChecked = true;
        ((RadioButton)w.LayoutPanel.Children[2]).IsChecked = true;
        // The fourth window button sets a window of 300, and the third layout button selects
        // Split.
        Assert.Equal((300.0, PlotLayout.Split), (Chart(w).Options.Window, Chart(w).Options.Layout));
        // Ui.Click only raises the event, so the toggle's state is set first, as a real click
        // would set it. Pausing fixes the chart's end, and resuming clears it.
        w.PauseBtn.IsChecked = true;
        Ui.Click(w.PauseBtn);
        Assert.NotNull(Chart(w).Options.FixedEnd);
        w.PauseBtn.IsChecked = false;
        Ui.Click(w.PauseBtn);
        Assert.Null(Chart(w).Options.FixedEnd);
        // The headless platform draws with Skia, so a captured frame shows that the chart renders.
        Assert.NotNull(w.CaptureRenderedFrame());

        Ui.Click(w.PlotClearBtn);
        Assert.Empty(Plot(w).Series);
        Assert.Empty(w.Legend.Children);
        // Clearing empties the series and the legend and brings back the empty-plot notice.
        Assert.True(Ui.Until(() => w.PlotEmpty.IsVisible));
        w.Close();
    }

    [AvaloniaFact]
    public void ReportChartDrawsEverySplitRowInItsColour()
    {
        var data = new PlotData();
        var t0 = new DateTime(2026, 1, 1, 12, 0, 0);
        for (int i = 0; i < 20; i++)
            data.Feed(System.Text.Encoding.ASCII.GetBytes($"temp:{20 + i % 3} hum:{40 + i} light:{600 + 5 * i}\r\n"), t0.AddSeconds(i));
        // RenderRgb returns three bytes per pixel, with the drawn size in pw and ph.
        byte[] rgb = PlotChart.RenderRgb(data, new ChartOptions { Light = true }, 1030, 560, out int pw, out int ph);
        // Auto splits the three into rows, top to bottom: each series' print colour stands in its
        // own row, wholly below the one before.
        int above = -1;
        for (int s = 0; s < 3; s++)
        {
            var c = PlotChart.ToColor(PlotData.PrintPalette[s]);
            // Pixel index p lies on row p / pw, so this collects every row in which the series'
            // exact colour appears.
            var rows = Enumerable.Range(0, pw * ph).Where(p => rgb[3 * p] == c.R && rgb[3 * p + 1] == c.G && rgb[3 * p + 2] == c.B).Select(p => p / pw).ToList();
            Assert.NotEmpty(rows);
            // Each series' topmost row must lie below the previous series' lowest row.
            Assert.True(rows.Min() > above, data.Series[s].Name);
            above = rows.Max();
        }
    }

    [AvaloniaFact]
    public void RecordingSetsTheRangeThatCsvAndPdfExport()
    {
        var w = Ui.Open();
        w.TabPlot.IsChecked = true;
        var dir = Cli.TempDir();
        Ui.Click(w.CsvBtn);
        // With nothing parsed yet, CSV export refuses and only sets the status.
        Assert.Equal("No plotted values to export yet", w.StatusText.Text);

        // This value arrives before recording starts, so it must stay out of the export.
        Ui.Feed(w, "a:1\r\n");
        Ui.Drain();
        Ui.Click(w.RecordBtn);
        Assert.Equal(("Recording parsed values", "Stop"), (w.StatusText.Text, w.RecordText.Text));
        Ui.Feed(w, "a:2 b:5\r\na:3\r\n");
        Ui.Drain();
        Ui.Click(w.RecordBtn);
        // The two lines fed while recording make the 2 rows.
        Assert.Equal(("Record again", "recorded 2 rows"), (w.RecordText.Text, w.RecTagText.Text));

        Picker.Answers.Enqueue([Path.Combine(dir, "data.csv")]);
        Ui.Click(w.CsvBtn);
        Assert.True(Ui.Until(() => w.StatusText.Text == "Saved data.csv"));
        var csv = File.ReadAllLines(Path.Combine(dir, "data.csv"));
        Assert.Equal("timestamp,elapsed_s,a,b", csv[0]);
        // The first two columns hold times that vary between runs, so only a and b are compared,
        // and a row without b leaves its cell empty.
        Assert.Equal(new[] { "2,5", "3," }, csv.Skip(1).Select(l => string.Join(",", l.Split(',')[2..])));

        Picker.Answers.Enqueue([Path.Combine(dir, "report.pdf")]);
        Ui.Click(w.PdfBtn);
        Assert.True(Ui.Until(() => w.StatusText.Text == "Saved report.pdf"), w.StatusText.Text);
        // a PDF reader opens it: a cover with chart and statistics, then a data page
        var pdftoppm = Process.Start(new ProcessStartInfo("pdftoppm", ["-png", "-r", "30", Path.Combine(dir, "report.pdf"), Path.Combine(dir, "page")]) { RedirectStandardError = true })!;
        pdftoppm.WaitForExit();
        Assert.Equal("", pdftoppm.StandardError.ReadToEnd());
        Assert.Equal(2, Directory.GetFiles(dir, "page*.png").Length);

        // Starting and stopping again with nothing fed leaves an empty recording, which PDF export
        // refuses.
        Ui.Click(w.RecordBtn);
        Ui.Click(w.RecordBtn);
        Ui.Click(w.PdfBtn);
        Assert.Equal("The recording has no values yet", w.StatusText.Text);
        w.Close();
    }
}
