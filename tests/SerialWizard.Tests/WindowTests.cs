/*
 * Headless Avalonia tests that each open the main window with Ui.Open, drive it and close it. One
 * checks the two font resources, the six mode buttons and that each tab shows its view. The others
 * start a demo and wait with Ui.Until for its output.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;

namespace SerialMon.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public void WindowStartsWithItsViewFontsAndTabs()
    {
        var w = Ui.Open();
        foreach (var (key, family) in new[] { ("UiFont", "Archivo"), ("MonoFont", "JetBrains Mono") })
        {
            var font = (FontFamily)Application.Current!.FindResource(key)!;
            // Comparing the resolved glyph typeface's FamilyName shows the font itself loaded, not
            // just that the resource exists.
            Assert.True(FontManager.Current.TryGetGlyphTypeface(new Typeface(font), out var glyphs));
            Assert.Equal(family, glyphs.FamilyName);
        }
        Assert.Equal(6, w.ModePanel.Children.Count);
        Assert.True(w.MonitorView.IsVisible && w.ViewCard.IsVisible);
        foreach (var (tab, view) in new[] { (w.TabPlot, w.PlotView), (w.TabFlash, w.FlashView), (w.TabModbus, w.ModbusView), (w.TabMonitor, w.MonitorView) })
        {
            tab.IsChecked = true;
            Assert.True(view.IsVisible);
            // ViewCard is expected only with the monitor view, and ending on TabMonitor restores
            // the starting tab.
            Assert.Equal(view == w.MonitorView, w.ViewCard.IsVisible);
        }
        Assert.NotNull(w.CaptureRenderedFrame());
        w.Close();
    }

    [AvaloniaFact]
    public void DemoFeedsTheMonitorAndThePlot()
    {
        var w = Ui.Open();
        w.StartDemo();
        Assert.True(Ui.Until(() => w.OutBox.Text.Contains("pressure:")));
        w.TabPlot.IsChecked = true;
        Assert.True(Ui.Until(() => w.Legend.Children.Count == 4 && !w.PlotEmpty.IsVisible));
        w.Close();
    }

    [AvaloniaFact]
    public void ModbusDemoPollsTheDemoDevice()
    {
        var w = Ui.Open();
        w.StartModbusDemo();
        Assert.True(w.ModbusView.IsVisible);
        // Requiring MbOkText to differ from "0" means a counted result, not just four laid-out
        // rows.
        Assert.True(Ui.Until(() => w.MbResults.Children.Count == 4 && w.MbOkText.Text != "0"));
        w.Close();
    }
}
