/*
 * Sets nearly every persisted control on one window and closes it, which writes the settings. A
 * second MainWindow is then built directly, since Ui.Open would delete the settings file, and each
 * value must come back. On and Pick read and set a radio button by its index in a panel.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace SerialMon.Tests;

public class SettingsTests
{
    static bool On(Panel p, int i) => ((RadioButton)p.Children[i]).IsChecked == true;
    static void Pick(Panel p, int i) => ((RadioButton)p.Children[i]).IsChecked = true;

    [AvaloniaFact]
    public void WhatClosingSavesTheNextStartRestores()
    {
        var dir = Cli.TempDir();
        // The third file is app.bin; adding only it gives the single image checked later.
        var image = SerialTests.Firmware(dir, 13)[2].Path;
        var w = Ui.Open();
        (w.BaudBox.Text, w.DataBox.SelectedItem, w.ParityBox.SelectedItem, w.StopBox.SelectedItem) = ("57600", "7", "Even", "2");
        (w.FlowBox.SelectedIndex, w.EndingBox.SelectedIndex) = (2, 3);
        (w.DtrChk.IsChecked, w.RtsChk.IsChecked, w.ReconnectChk.IsChecked) = (true, true, false);
        (w.TimeChk.IsChecked, w.EchoChk.IsChecked, w.AnsiChk.IsChecked, w.SendHexRb.IsChecked) = (true, true, false, true);
        Pick(w.ModePanel, 3);
        (w.PerLineSlider.Value, w.GapSlider.Value, w.FontSlider.Value) = (24, 250, 16);
        Pick(w.WindowPanel, 4); Pick(w.LayoutPanel, 2);
        Ui.AddImages(w, new[] { image });
        Pick(w.ChipPanel, 7); Pick(w.ResetPanel, 1);
        (w.FlashBaudBox.SelectedItem, w.VerifyChk.IsChecked, w.ThenMonitorChk.IsChecked) = ("460800", false, false);
        Pick(w.MbModePanel, 1);
        (w.MbHost.Text, w.MbTcpPort.Text, w.MbTimeout.Text, w.MbInterval.SelectedIndex, w.MbToPlot.IsChecked) = ("plc.example", "1502", "700", 5, false);
        // Adding a poll row gives the two rows checked after the restart.
        Ui.Click(w.MbAddPoll);
        w.TabModbus.IsChecked = true;
        (w.Width, w.Height) = (1111, 777);
        // Closing writes the settings that the next window reads.
        w.Close();

        // Built directly, without Ui.Open, so the file just written is read rather than deleted.
        var again = new MainWindow();
        Assert.Equal(("57600", "7", "Even", "2", 2, 3), (again.BaudBox.Text, again.DataBox.SelectedItem, again.ParityBox.SelectedItem, again.StopBox.SelectedItem, again.FlowBox.SelectedIndex, again.EndingBox.SelectedIndex));
        Assert.Equal((true, true, false), (again.DtrChk.IsChecked, again.RtsChk.IsChecked, again.ReconnectChk.IsChecked));
        Assert.Equal((true, true, false, true), (again.TimeChk.IsChecked, again.EchoChk.IsChecked, again.AnsiChk.IsChecked, again.SendHexRb.IsChecked));
        Assert.True(On(again.ModePanel, 3));
        // The font size is applied to the output box as well as to the slider.
        Assert.Equal((24.0, 250.0, 16.0, 16.0), (again.PerLineSlider.Value, again.GapSlider.Value, again.FontSlider.Value, again.OutBox.FontSize));
        Assert.True(On(again.WindowPanel, 4) && On(again.LayoutPanel, 2));
        Assert.Single(again.ImagesPanel.Children);
        Assert.True(On(again.ChipPanel, 7) && On(again.ResetPanel, 1));
        Assert.Equal(("460800", false, false), (again.FlashBaudBox.SelectedItem, again.VerifyChk.IsChecked, again.ThenMonitorChk.IsChecked));
        // Restoring the second Modbus mode also shows its TCP fields.
        Assert.True(On(again.MbModePanel, 1) && again.MbTcpBox.IsVisible);
        Assert.Equal(("plc.example", "1502", "700", 5, false), (again.MbHost.Text, again.MbTcpPort.Text, again.MbTimeout.Text, again.MbInterval.SelectedIndex, again.MbToPlot.IsChecked));
        Assert.Equal(2, again.MbPolls.Children.Count);
        // The restored tab is both checked and showing its view.
        Assert.True(again.TabModbus.IsChecked == true && again.ModbusView.IsVisible);
        Assert.Equal((1111.0, 777.0), (again.Width, again.Height));
    }
}
