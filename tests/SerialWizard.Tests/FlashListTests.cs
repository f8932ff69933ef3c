using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;

namespace SerialMon.Tests;

// The flash tab's image list: adding, what each image is, where it goes, and what Flash refuses.
public class FlashListTests
{
    static Grid Row(MainWindow w, string name) => w.ImagesPanel.Children.Cast<Border>().Select(b => (Grid)b.Child!)
        .First(g => ((TextBlock)((StackPanel)g.Children[2]).Children[0]).Text == name);
    static TextBox Offset(MainWindow w, string name) => (TextBox)Row(w, name).Children[1];
    static string Info(MainWindow w, string name) => ((TextBlock)((StackPanel)Row(w, name).Children[2]).Children[1]).Text;

    static string SetOffset(MainWindow w, string name, string offset)
    {
        Offset(w, name).Text = offset;
        Ui.Wait(50);
        return Info(w, name);
    }

    [AvaloniaFact]
    public void ImagesComeByPickerDropAndFolderWithKindChipOffsetAndProblems()
    {
        var dir = Cli.TempDir();
        var build = Directory.CreateDirectory(Path.Combine(dir, "build")).FullName;
        var files = SerialTests.Firmware(build, 13);
        var w = Ui.Open();
        w.TabFlash.IsChecked = true;
        Picker.Answers.Enqueue([files[2].Path]);
        Ui.Click(w.AddImageBtn);
        Assert.True(Ui.Until(() => w.ImagesPanel.Children.Count == 1));
        var data = new DataObject();
        data.Set(DataFormats.Files, new[] { Picker.File(build) });
        var drop = w.DropZone.TranslatePoint(new Point(5, 5), w)!.Value;
        w.DragDrop(drop, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        w.DragDrop(drop, RawDragEventType.DragOver, data, DragDropEffects.Copy);
        w.DragDrop(drop, RawDragEventType.Drop, data, DragDropEffects.Copy);
        Assert.Equal(3, w.ImagesPanel.Children.Count);
        Assert.Equal(("bootloader · ESP32-C6 · 12.0 KB", "0x0"), (Info(w, "bootloader.bin"), Offset(w, "bootloader.bin").Text));
        Assert.Equal(("partition table · 3.0 KB", "0x8000"), (Info(w, "partitions.bin"), Offset(w, "partitions.bin").Text));
        Assert.Equal(("application · ESP32-C6 · 96.0 KB", "0x10000"), (Info(w, "app.bin"), Offset(w, "app.bin").Text));
        Assert.Equal("3 images, 111.0 KB to write", w.FlashDetail.Text);

        Assert.EndsWith("  —  not a hex offset", SetOffset(w, "app.bin", "zz"));
        Assert.EndsWith("  —  offset must be a multiple of 0x1000", SetOffset(w, "app.bin", "0x10100"));
        Assert.EndsWith("  —  an application below 0x10000 would overwrite the bootloader or partition table", SetOffset(w, "app.bin", "0x8000"));
        Assert.EndsWith("  —  a bootloader for ESP32-C6 must go at 0x0, not 0x1000", SetOffset(w, "bootloader.bin", "0x1000"));
        SetOffset(w, "bootloader.bin", "0");
        SetOffset(w, "app.bin", "10000");
        Assert.Equal("partition table · 3.0 KB", SetOffset(w, "partitions.bin", "0x20000"));

        w.PortBox.SelectedIndex = -1;
        Ui.Click(w.FlashBtn);
        Assert.Equal("Pick a serial port first", w.StatusText.Text);
        w.PortBox.Items.Add(new PortItem { Name = "/dev/null-port", Label = "test" });
        w.PortBox.SelectedIndex = w.PortBox.Items.Count - 1;
        Ui.Click(w.FlashBtn);
        Assert.Equal("app.bin overlaps partitions.bin", w.StatusText.Text);

        // a merged image unticks the separate parts; with nothing ticked, Flash refuses
        var merged = new byte[0x9000];
        File.ReadAllBytes(files[0].Path).CopyTo(merged, 0);
        merged[0x8000] = 0xAA; merged[0x8001] = 0x50;
        File.WriteAllBytes(Path.Combine(dir, "factory.bin"), merged);
        Picker.Answers.Enqueue([Path.Combine(dir, "factory.bin")]);
        Ui.Click(w.AddImageBtn);
        Assert.True(Ui.Until(() => w.ImagesPanel.Children.Count == 4));
        Assert.Equal("Using the merged image at 0x0 - unticked 3 separate part(s)", w.StatusText.Text);
        Assert.Equal(("merged image · ESP32-C6 · 36.0 KB", "0x0"), (Info(w, "factory.bin"), Offset(w, "factory.bin").Text));
        ((CheckBox)Row(w, "factory.bin").Children[0]).IsChecked = false;
        Ui.Click(w.FlashBtn);
        Assert.Equal("Add at least one .bin to flash", w.StatusText.Text);
        w.Close();
    }
}
