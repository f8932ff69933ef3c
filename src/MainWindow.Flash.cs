/*
 * Saves and restores the flash panel's settings in a string dictionary, and runs a flash or
 * chip-detect job on a worker thread. SaveFlashSettings writes scalar keys plus one
 * "offset|enabled|path" record per image under Image0, Image1 and so on, which LoadFlashSettings
 * parses back. FlashWorker opens the port, connects the loader, checks the chip and every image
 * before writing, then writes with progress and either resets the board or hands the open port to
 * the serial monitor. Every UI change from the worker goes through Dispatcher.UIThread.Post,
 * ending with FlashFinished, which re-enables the buttons and shows the result.
 */
using System.Diagnostics;
using System.IO.Ports;
using Avalonia.Media;
using Avalonia.Threading;

namespace SerialMon;

/// <summary>
/// Flashing firmware: the write runs on a worker thread that owns the serial port; the UI only
/// hears about it through Dispatcher.UIThread.Post.
/// </summary>
public partial class MainWindow
{
    void LoadFlashSettings(Dictionary<string, string> s)
    {
        CheckIndex(ChipPanel, Get(s, "FlashChip"));
        CheckIndex(ResetPanel, Get(s, "FlashReset"));
        var baud = Get(s, "FlashBaud");
        if (baud != null && FlashBaudBox.Items.Contains(baud)) FlashBaudBox.SelectedItem = baud;
        if (Get(s, "FlashVerify") == "0") VerifyChk.IsChecked = false;
        if (Get(s, "FlashThenMonitor") == "0") ThenMonitorChk.IsChecked = false;
        // Reads Image0, Image1 and so on in order and stops at the first missing key, so a gap in
        // the numbering ends the list.
        for (int i = 0; ; i++)
        {
            var rec = Get(s, "Image" + i);
            if (rec == null) break;
            var p = rec.Split('|');
            // A record with fewer than three fields, or whose file no longer exists, is skipped
            // but the loop goes on to the next index.
            if (p.Length < 3 || !File.Exists(p[2])) continue;
            try
            {
                var row = AddImageRow(p[2], File.ReadAllBytes(p[2]));
                // The saved offset is applied only if it parses and OffsetProblem accepts it for
                // this row's kind and chip; otherwise the row keeps the offset AddImageRow gave
                // it.
                if (TryParseOffset(p[0], out uint off) && OffsetProblem(row.Kind, off, PlanChip(row)) == null)
                    row.Offset.Text = p[0];
                row.Enabled.IsChecked = p[1] == "1";
            }
            catch { }
        }
        RefreshImageInfo();
    }

    void SaveFlashSettings(Dictionary<string, string> s)
    {
        s["FlashChip"] = CheckedIndex(ChipPanel).ToString();
        s["FlashReset"] = CheckedIndex(ResetPanel).ToString();
        // Falls back to "921600" when the combo has no string selected.
        s["FlashBaud"] = FlashBaudBox.SelectedItem as string ?? "921600";
        s["FlashVerify"] = VerifyChk.IsChecked == true ? "1" : "0";
        s["FlashThenMonitor"] = ThenMonitorChk.IsChecked == true ? "1" : "0";
        for (int i = 0; i < images.Count; i++)
            s["Image" + i] = images[i].Offset.Text + "|" + (images[i].Enabled.IsChecked == true ? "1" : "0") + "|" + images[i].Path;
    }

    /// <summary>
    /// Runs off the UI thread. keep records whether the port was handed to the monitor, and ok is
    /// set only after every step has succeeded.
    /// </summary>
    void FlashWorker(FlashJob job)
    {
        SerialPort? sp = null;
        bool keep = false, ok = false;
        string? summary = null;
        try
        {
            // The port opens at 115200; a faster flash baud is negotiated later through
            // ChangeBaud.
            sp = new SerialPort(job.Port, 115200)
            {
                ReadBufferSize = 65536,
                WriteBufferSize = 65536,
                WriteTimeout = 5000,
            };
            sp.Open();
            FlashLogLine($"Opened {job.Port}{(job.UsbJtag ? " (native USB)" : "")}");
            // The loader gets a delegate that reads cancelFlash each time it is called, so a
            // cancel requested later from the UI is seen.
            var loader = new EspLoader(sp, job.UsbJtag, FlashLogLine, () => cancelFlash);
            loader.Connect(job.AutoReset);
            string? mac = loader.ReadMac();
            string desc = loader.Describe() + (mac != null ? "  ·  MAC " + mac : "") +
                          (job.UsbJtag ? "  ·  native USB" : "");
            FlashLogLine("Chip is " + loader.Describe() + (mac != null ? ", MAC " + mac : ""));
            Dispatcher.UIThread.Post(() => { ChipInfo.Text = desc; ChipInfo.Foreground = B("#0B6A44"); });

            // A null job.Chip accepts whatever chip answers.
            if (job.Chip != null && job.Chip != loader.ChipName)
                throw new EspException(job.Chip + " is selected, but the board is an " + loader.ChipName + ".");

            if (job.DetectOnly)
            {
                summary = "Detected " + loader.Describe();
            }
            else
            {
                // All images are checked against the detected chip, and every offset below as
                // well, before any write starts, so a mismatch aborts with nothing written.
                string? why = CheckImagesForChip(job.Images, loader.ChipName, loader.ImageChipId);
                if (why != null) throw new EspException(why);
                foreach (var im in job.Images)
                {
                    string? p = OffsetProblem(im.Kind, im.Offset, loader.ChipName);
                    if (p != null) throw new EspException($"{im.Name}: {p}. Nothing was written.");
                    FlashLogLine($"{im.Name}: {EspLoader.KindName(im.Kind)} at 0x{im.Offset:X}");
                }

                Stage("Preparing flash", null);
                loader.PrepareFlash();
                // A failed baud change is not fatal; writing continues at 115200 and only a log
                // line is added.
                if (job.FlashBaud != 115200)
                {
                    try { loader.ChangeBaud(job.FlashBaud); }
                    catch (Exception ex) { FlashLogLine($"Could not change baud ({ex.Message}), staying at 115200"); }
                }

                // The byte total across all images is the denominator for overall progress.
                long total = 0; foreach (var im in job.Images) total += im.Data.Length;
                long done = 0;
                var sw = Stopwatch.StartNew();
                foreach (var im in job.Images)
                {
                    Stage("Writing " + im.Name, null);
                    long before = done;
                    // The callback reports bytes done within the current image; before shifts that
                    // into the whole job. With images of 4096 and 8192 bytes, d = 1000 in the
                    // second reports 5096 of 12288.
                    loader.WriteFlash(im, job.Verify, (d, _) => Progress(before + d, total, sw, false));
                    done += im.Data.Length;
                }
                // A final call with true reports completion.
                Progress(total, total, sw, true);
                summary = "Wrote " + Size(total) + " in " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s" +
                          (job.Verify ? ", verified" : "");
                FlashLogLine(summary);
            }

            // The baud is switched and the bootloader's leftover input discarded, and the handler
            // is attached before HardReset, so the app's first boot output reaches the monitor.
            if (job.ThenMonitor)
            {
                sp.BaudRate = job.MonitorBaud;
                Thread.Sleep(20);
                sp.DiscardInBuffer();
                sp.DataReceived += OnDataReceived;
                FlashLogLine("Resetting into the app - serial monitor attached at " + job.MonitorBaud + " baud");
                loader.HardReset();
                // keep stops the finally block from closing the port now owned by the monitor.
                keep = true;
                // A local copy of sp is captured for the posted lambda.
                var adopted = sp;
                Dispatcher.UIThread.Post(() =>
                {
                    forceReconnectUntil = DateTime.Now.AddSeconds(15);
                    AdoptPort(adopted);
                    if (!job.DetectOnly) TabMonitor.IsChecked = true;
                });
            }
            else
            {
                loader.HardReset();
                FlashLogLine("Hard reset via RTS");
            }
            ok = true;
        }
        catch (OperationCanceledException)
        {
            // On cancel the board is not reset, hence the advice to press RESET.
            summary = "Cancelled. The board may still be in its bootloader - press RESET.";
            FlashLogLine(summary);
        }
        catch (UnauthorizedAccessException)
        {
            summary = Platform.PermissionHint(job.Port);
            FlashLogLine("Error: " + summary);
        }
        catch (Exception ex)
        {
            summary = ex.Message;
            FlashLogLine("Error: " + ex.Message);
        }
        finally
        {
            // The port is closed and disposed here unless it was adopted by the monitor.
            if (!keep && sp != null)
            {
                try { sp.Close(); } catch { }
                try { sp.Dispose(); } catch { }
            }
        }
        // Result values are copied into locals for the posted lambda.
        bool success = ok;
        string? text = summary;
        Dispatcher.UIThread.Post(() => FlashFinished(job, success, text));
    }

    /// <summary>
    /// Runs on the UI thread and returns the panel to its idle state.
    /// </summary>
    void FlashFinished(FlashJob job, bool success, string? summary)
    {
        flashing = false;
        FlashBtn.IsEnabled = DetectBtn.IsEnabled = true;
        CancelFlashBtn.IsEnabled = false;
        FlashBtnText.Text = "Flash firmware";
        if (success)
        {
            FlashStage.Text = job.DetectOnly ? "Chip detected" : "Done";
            // FlashProgress is on a 0–1000 scale, so 1000 is full.
            if (!job.DetectOnly) { FlashProgress.Value = 1000; FlashPct.Text = "100%"; }
            if (summary != null) FlashDetail.Text = summary;
        }
        else
        {
            // cancelFlash tells a user cancel apart from a failure.
            FlashStage.Text = cancelFlash ? "Cancelled" : "Failed";
            FlashDetail.Text = summary ?? "";
            // For a failed detect, the chip line shows the error in red.
            if (job.DetectOnly) { ChipInfo.Text = summary ?? "Not detected"; ChipInfo.Foreground = B("#B42318"); }
        }
        UpdateUiState();
        if (!success) Error(summary ?? "Flash failed");
        else if (summary != null) Toast(summary);
    }
}
