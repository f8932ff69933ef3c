/*
 * The window's actions turn plot state into UI and files. They build a clickable legend from the
 * plot's series and toggle recording while refreshing the record controls. They export the current
 * export range as CSV or as a rendered PDF report, and they read or write the plot panel choices
 * in a settings dictionary. Both export commands first ask the plot for its export range and stop
 * with a toast when that range is empty. Clicking a legend tag flips that series' visibility,
 * refreshes the legend and repaints the chart.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;

namespace SerialMon;

public partial class MainWindow : Window
{
    // ---- Legend ----
    void UpdateLegend(bool rebuild)
    {
        // Tags are rebuilt only when forced or when the number of tags no longer matches the
        // number of series; otherwise only each tag's value text and opacity are refreshed below.
        if (rebuild || Legend.Children.Count != plot.Series.Count)
        {
            legendCount = plot.Series.Count;
            Legend.Children.Clear();
            for (int i = 0; i < plot.Series.Count; i++)
            {
                var s = plot.Series[i];
                var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                content.Children.Add(new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 9, Height = 9, Fill = new SolidColorBrush(PlotChart.ToColor(s.Color)), VerticalAlignment = VerticalAlignment.Center
                });
                content.Children.Add(new TextBlock
                {
                    Text = s.Label, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center
                });
                // This third child starts empty and is the value slot that the refresh loop finds
                // by index 2, so reordering these children breaks that lookup.
                content.Children.Add(new TextBlock
                {
                    FontFamily = chart.Options.Mono, FontSize = 12.5, Foreground = B("#4A5A55"),
                    VerticalAlignment = VerticalAlignment.Center, MinWidth = 48
                });

                var tag = new Border
                {
                    Child = content, Background = Brushes.White, BorderBrush = B("#E3E9E6"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9), Padding = new Thickness(11, 6), Margin = new Thickness(0, 0, 8, 8),
                    Cursor = new Cursor(StandardCursorType.Hand), Tag = s
                };
                ToolTip.SetTip(tag, "Click to show or hide");
                var key = s;
                tag.PointerReleased += (_, _) =>
                {
                    key.Visible = !key.Visible;
                    // Passing false keeps the existing tags, since the counts still match, and
                    // only updates their text and dimming.
                    UpdateLegend(false);
                    chart.InvalidateVisual();
                };
                Legend.Children.Add(tag);
            }
        }

        foreach (var child in Legend.Children)
        {
            // Each child is a Border built above with its series stored in Tag, so these casts
            // hold only while nothing else is added to Legend.
            var s = (PlotSeries)((Control)child).Tag!;
            var value = ((StackPanel)((Border)child).Child!).Children[2];
            ((TextBlock)value).Text = double.IsNaN(s.Last) ? "-" : PlotData.Fmt(Math.Round(s.Last, 6)) + s.Unit;
            ((Border)child).Opacity = s.Visible ? 1 : 0.45;
        }
    }

    // ---- Recording and export ----
    void ToggleRecording()
    {
        if (plot.Recording)
        {
            plot.StopRecording();
            plot.ExportRange(out int s0, out int e0);
            // The toast counts the rows in the export range as it stands once recording has
            // stopped.
            Toast("Recording stopped - " + (e0 - s0).ToString("N0") + " rows ready to export");
        }
        else
        {
            plot.StartRecording();
            Toast("Recording parsed values");
        }
        UpdateRecordUi();
    }

    void UpdateRecordUi()
    {
        plot.ExportRange(out int s, out int e);
        RecDot.Classes.Set("pulse", plot.Recording);
        if (plot.Recording)
        {
            RecordText.Text = "Stop";
            RecTag.IsVisible = true;
            TimeSpan el = DateTime.Now - plot.RecordStartTime;
            // Minutes are not wrapped at 60, so 75 minutes 5 seconds shows as 75:05.
            RecTagText.Text = "● rec " + ((int)el.TotalMinutes).ToString("00") + ":" + el.Seconds.ToString("00") + "  ·  " + (e - s).ToString("N0") + " rows";
        }
        else
        {
            // A RecordStart of zero or more marks that a recording exists, which changes the
            // button label and keeps the tag visible after stopping.
            RecordText.Text = plot.RecordStart >= 0 ? "Record again" : "Record";
            RecTag.IsVisible = plot.RecordStart >= 0;
            if (plot.RecordStart >= 0) RecTagText.Text = "recorded " + (e - s).ToString("N0") + " rows";
        }
    }

    bool HasExportRows()
    {
        plot.ExportRange(out int s, out int e);
        if (e > s) return true;
        // The message differs depending on whether a recording exists or the export falls back to
        // plotted values.
        Toast(plot.RecordStart >= 0 ? "The recording has no values yet" : "No plotted values to export yet");
        return false;
    }

    string SourceDescription()
    {
        // The open port's name is preferred, then the selected port, then the word "serial".
        string name = port != null ? port.PortName : (SelectedPortName() ?? "serial");
        return ShortName(name) + " @ " + CurrentBaud() + " baud, " + LineSettings();
    }

    async Task ExportCsv()
    {
        if (!HasExportRows()) return;
        string path = await AskSavePath(StampedName("serial-data"),
            new FilePickerFileType("CSV file") { Patterns = new[] { "*.csv" } });
        // A null path ends the export with no message.
        if (path == null) return;
        try
        {
            plot.WriteCsv(path);
            Toast("Saved " + Path.GetFileName(path));
        }
        catch (Exception err)
        {
            Error("CSV export failed: " + err.Message);
        }
    }

    async Task ExportPdf()
    {
        if (!HasExportRows()) return;
        string path = await AskSavePath(StampedName("serial-report"),
            new FilePickerFileType("PDF report") { Patterns = new[] { "*.pdf" } });
        if (path == null) return;
        try
        {
            WritePdf(path);
            Toast("Saved " + Path.GetFileName(path));
            try { await Launcher.LaunchFileInfoAsync(new FileInfo(path)); } catch { /* file saved; opening is optional */ }
        }
        catch (Exception err)
        {
            Error("PDF export failed: " + err.Message);
        }
    }

    void WritePdf(string path)
    {
        plot.ExportRange(out int s, out int e);
        // Window 0 with fixed ends pins the x span to the exported rows. FixedEnd is at least one
        // unit past the start, so a single row at T=5 gives a 5 to 6 span. Indexing Rows[e - 1]
        // relies on HasExportRows having confirmed e > s.
        var pdfOptions = new ChartOptions
        {
            Light = true,
            Layout = chart.Options.Layout,
            Window = 0,
            FixedStart = plot.Rows[s].T,
            FixedEnd = Math.Max(plot.Rows[e - 1].T, plot.Rows[s].T + 1),
            Mono = chart.Options.Mono, Sans = chart.Options.Sans
        };
        // The chart is requested at 1030 by 560, and the size actually rendered comes back in pw
        // and ph for the report.
        byte[] rgb = PlotChart.RenderRgb(plot, pdfOptions, 1030, 560, out int pw, out int ph);
        PdfReport.Write(path, plot, SourceDescription(), rgb, pw, ph);
    }

    // ---- Settings persistence ----
    void LoadPlotSettings(System.Collections.Generic.Dictionary<string, string> s)
    {
        CheckIndex(WindowPanel, Get(s, "PlotWindow"));
        CheckIndex(LayoutPanel, Get(s, "PlotLayout"));
        // The chart options are reapplied after both panels are restored so the chart matches the
        // loaded choices.
        ApplyChartOptions();
    }

    void SavePlotSettings(System.Collections.Generic.Dictionary<string, string> s)
    {
        // These keys mirror the ones read in LoadPlotSettings and store each panel's checked index
        // as text.
        s["PlotWindow"] = CheckedIndex(WindowPanel).ToString();
        s["PlotLayout"] = CheckedIndex(LayoutPanel).ToString();
    }
}
