/*
 * Drives the monitor through the window's receive queue. Ui.Feed enqueues timestamped bytes,
 * Ui.Drain lets the receive timer render them, and the assertions read OutBox and the status
 * labels. Each test opens a fresh window on a deleted settings file and closes it at the end.
 * Display modes, clear codes and freeze, follow-at-bottom scrolling, find, and copy and save are
 * each checked against the same stored bytes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;

namespace SerialMon.Tests;

// The monitor's display, find and save, through the window's receive path.
public class MonitorTests
{
    /// <summary>
    /// Selects a display mode by its index among ModePanel's radio buttons, then drains so the
    /// re-render of the stored bytes has finished before the caller asserts.
    /// </summary>
    static void Mode(MainWindow w, int i)
    {
        ((RadioButton)w.ModePanel.Children[i]).IsChecked = true;
        Ui.Drain();
    }

    [AvaloniaFact]
    public void DisplayModesRerenderWhatIsStoredWithItsSettings()
    {
        var w = Ui.Open();
        // A fixed start time makes the timestamp prefix checked later exact: the first chunk is
        // stamped 12:00:00.000.
        var t0 = new DateTime(2026, 1, 1, 12, 0, 0);
        Ui.Feed(w, "AB\u0001\r\n", t0);
        Ui.Drain();
        // Half a second later, hex mode below puts this chunk on its own row, while at a 1000 ms
        // gap it joins the row before, so the default packet gap lies under 500 ms.
        Ui.Feed(w, "C", t0.AddMilliseconds(500));
        Ui.Drain();
        // Text mode shows the control byte 0x01 as a middle dot and keeps CR LF as a line break.
        Assert.Equal("AB·\r\nC", w.OutBox.Text);
        Mode(w, 1);
        Assert.Equal("AB<01>\r\nC", w.OutBox.Text);
        Mode(w, 2);
        // Hex mode writes every byte as two digits and a space, and the mode label in the terminal
        // bar follows the choice.
        Assert.Equal("41 42 01 0D 0A \r\n43 ", w.OutBox.Text);
        Assert.Equal("hex", w.TermMode.Text);
        Mode(w, 3);
        // Each hex column is padded to 48 characters before the text column, which shows
        // non-printable bytes as dots: five bytes take 15 characters plus 33 spaces, and one byte
        // takes 3 plus 45.
        Assert.Equal("41 42 01 0D 0A " + new string(' ', 33) + "| AB...\r\n43 " + new string(' ', 45) + "| C\r\n", w.OutBox.Text);
        Mode(w, 4);
        // Decimal mode right-aligns each byte in three columns and follows it with a space.
        Assert.Equal(" 65  66   1  13  10 \r\n 67 ", w.OutBox.Text);
        Mode(w, 5);
        Assert.StartsWith("01000001 01000010 00000001 ", w.OutBox.Text);

        // 8 bytes a row; a packet gap of 1 s keeps the chunks on one row
        Mode(w, 2);
        Ui.Feed(w, "DEFGHIJ", t0.AddMilliseconds(600));
        w.PerLineSlider.Value = 8;
        w.GapSlider.Value = 1000;
        Ui.Drain();
        // Thirteen bytes are stored in all (5, then 1, then 7), so 8 per row gives a full row and
        // a row of 5.
        Assert.Equal("41 42 01 0D 0A 43 44 45 \r\n46 47 48 49 4A ", w.OutBox.Text);
        Ui.Check(w.TimeChk, true);
        Ui.Drain();
        // Each row is prefixed with the time of its start, and the first row starts at t0; the
        // second row's fraction is left unchecked.
        Assert.StartsWith("[12:00:00.000] 41 42 01 0D 0A 43 44 45 \r\n[12:00:00.", w.OutBox.Text);
        w.FontSlider.Value = 20;
        // The font slider sets both the output box's font size and its value label.
        Assert.Equal((20.0, "20"), (w.OutBox.FontSize, w.FontVal.Text));
        w.Close();
    }

    [AvaloniaFact]
    public void ClearCodesWipeOnlyWhileHonouredAndFreezeHoldsTextBack()
    {
        var w = Ui.Open();
        // ESC [2J wipes everything shown before it, so only the text after the clear remains.
        Ui.Feed(w, "old\r\n\u001b[2Jnew\r\n");
        Ui.Drain();
        Assert.Equal("new\r\n", w.OutBox.Text);
        // ESC c and, two lines down, a form feed are also treated as clears.
        Ui.Feed(w, "x\u001bcy\r\n");
        Ui.Drain();
        Assert.Equal("y\r\n", w.OutBox.Text);
        Ui.Feed(w, "z\fw\r\n");
        Ui.Drain();
        Assert.Equal("w\r\n", w.OutBox.Text);
        // Ui.Check both sets the box and raises the click that the handler listens to, so the
        // setting takes effect at once.
        Ui.Check(w.AnsiChk, false);
        Ui.Feed(w, "a\u001b[2Jb\r\n");
        Ui.Drain();
        // Ignored, the clears no longer wipe what is stored; honoured again, the last one does.
        Assert.Equal("old\r\nnew\r\nxy\r\nzw\r\nab\r\n", w.OutBox.Text);
        Ui.Check(w.AnsiChk, true);
        Ui.Drain();
        // Re-enabling the clears re-renders from the stored bytes, so only the text after the last
        // clear remains.
        Assert.Equal("b\r\n", w.OutBox.Text);

        Ui.Check(w.FreezeChk, true);
        // Freezing shows a state tag, and bytes received meanwhile are kept back rather than
        // dropped.
        Assert.Equal("frozen", w.StateTagText.Text);
        Ui.Feed(w, "held\r\n");
        Ui.Drain();
        Assert.DoesNotContain("held", w.OutBox.Text);
        Ui.Check(w.FreezeChk, false);
        // Unfreezing appends the held text after what was already shown.
        Assert.Equal("b\r\nheld\r\n", w.OutBox.Text);
        w.Close();
    }

    [AvaloniaFact]
    public void ViewFollowsNewLinesOnlyWhileAtTheBottom()
    {
        var w = Ui.Open();
        int n = 0;
        void Lines(int chunks)
        {
            // Each chunk carries five numbered lines and is drained on its own, so n always counts
            // the lines fed and document line n holds the newest one.
            for (int i = 0; i < chunks; i++) { Ui.Feed(w, string.Concat(Enumerable.Range(0, 5).Select(_ => "line " + n++ + "\r\n"))); Ui.Drain(); }
        }
        // Document line n holds the newest text, "line n-1"; shown means wholly inside the view.
        bool Shown(int line)
        {
            var view = w.OutBox.TextArea.TextView;
            view.EnsureVisualLines();
            double top = view.GetVisualTopByDocumentLine(line) - w.OutBox.VerticalOffset;
            // The +1 absorbs rounding in the viewport height.
            return top >= 0 && top + view.DefaultLineHeight <= w.OutBox.ViewportHeight + 1;
        }
        // A point inside the output box, in window coordinates, so the wheel events reach it.
        var wheelAt = w.OutBox.TranslatePoint(new Point(100, 100), w)!.Value;
        Lines(12);
        Assert.True(Shown(n), "newest line shown");
        // Scrolling up by three wheel steps leaves the bottom; the short wait lets the scroll
        // settle before the offset is recorded.
        w.MouseWheel(wheelAt, new Vector(0, 3));
        Ui.Wait(50);
        double held = w.OutBox.VerticalOffset;
        Lines(2);
        // New lines must not move the view while it is away from the bottom.
        Assert.Equal(held, w.OutBox.VerticalOffset);
        Assert.False(Shown(n));
        // A large downward wheel returns the view to the bottom, and following resumes.
        w.MouseWheel(wheelAt, new Vector(0, -100));
        Ui.Wait(50);
        Lines(2);
        Assert.True(Shown(n), "follows again at the bottom");
        w.Close();
    }

    [AvaloniaFact]
    public void FindCountsMatchesAndMovesByKeys()
    {
        var w = Ui.Open();
        Ui.Feed(w, "alpha beta Alpha\r\nALPHA\r\n");
        Ui.Drain();
        w.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
        Assert.True(w.FindBar.IsVisible);
        w.FindBox.Text = "alpha";
        Ui.Wait(50);
        // The search ignores case by default, so "alpha", "Alpha" and "ALPHA" give three matches,
        // and the first is current; the wait lets the search run after the text changes.
        Assert.Equal("1 / 3", w.FindCount.Text);
        w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // Enter and F3 both step forward, and Shift+Enter steps back, selecting the match's text.
        Assert.Equal("2 / 3", w.FindCount.Text);
        w.KeyPressQwerty(PhysicalKey.F3, RawInputModifiers.None);
        Assert.Equal("3 / 3", w.FindCount.Text);
        w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.Shift);
        Assert.Equal("2 / 3", w.FindCount.Text);
        Assert.Equal("Alpha", w.OutBox.SelectedText);
        Ui.Check(w.FindCaseChk, true);
        // With case matching on, only the lowercase "alpha" is left.
        Assert.Equal("1 / 1", w.FindCount.Text);
        w.FindBox.Text = "gamma";
        Ui.Wait(50);
        Assert.Equal("no matches", w.FindCount.Text);
        w.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(w.FindBar.IsVisible);
        Ui.Click(w.FindBtn);
        Assert.True(w.FindBar.IsVisible);

        // Ctrl+L empties the output and resets the receive counter.
        w.KeyPressQwerty(PhysicalKey.L, RawInputModifiers.Control);
        Assert.Equal(("", "0"), (w.OutBox.Text, w.RxText.Text));
        w.Close();
    }

    [AvaloniaFact]
    public void CopyAndSaveTheTranscriptOrTheRawBytes()
    {
        var w = Ui.Open();
        Ui.Feed(w, "line \u001b[31mred\u001b[0m\r\n");
        Ui.Drain();
        Ui.Click(w.CopyBtn);
        // The copy strips the colour escapes: "line " (5) + "red" (3) + CR LF (2) gives 10
        // characters.
        Assert.True(Ui.Until(() => w.StatusText.Text == "Copied 10 characters"));
        Assert.Equal("line red\r\n", w.Clipboard!.GetTextAsync().Result);

        var dir = Cli.TempDir();
        Picker.Answers.Enqueue([Path.Combine(dir, "log.txt")]);
        Ui.Click(w.SaveBtn);
        Assert.True(Ui.Until(() => w.StatusText.Text == "Saved log.txt"));
        // A .txt name receives the rendered transcript, without escapes.
        Assert.Equal("line red\r\n", File.ReadAllText(Path.Combine(dir, "log.txt")));
        Picker.Answers.Enqueue([Path.Combine(dir, "raw.bin")]);
        Ui.Click(w.SaveBtn);
        Assert.True(Ui.Until(() => w.StatusText.Text == "Saved raw.bin"));
        // A .bin name receives the bytes as they arrived, escapes included.
        Assert.Equal("line \u001b[31mred\u001b[0m\r\n", File.ReadAllText(Path.Combine(dir, "raw.bin")));
        w.Close();
    }
}
