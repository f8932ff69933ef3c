/*
 * Draws time-series plots with a time axis along the bottom, value gridlines, optional per-series
 * rows and a hover readout. The same static Draw feeds both the live control and RenderRgb, which
 * rasterises the chart at double resolution into three bytes per pixel. The control keeps one
 * ChartOptions object and updates HoverX from pointer events. Render briefly places a clock-driven
 * right edge into FixedEnd and restores the caller's value once drawing is done. Every series is
 * expected to have its T list sorted ascending, because all lookups use the binary search in
 * Lower.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace SerialMon;

/// <summary>
/// Plain-data version of the plot's handful of options.
/// </summary>
class ChartOptions
{
    public double Window;
    public PlotLayout Layout;
    public bool Light;
    public FontFamily Mono = FontFamily.Default;
    public FontFamily Sans = FontFamily.Default;

    /// <summary>When set, the axis runs from Window seconds before this to this point instead of
    /// following the newest reading.</summary>
    public double? FixedEnd;
    public double? FixedStart;

    /// <summary>Where the pointer is, in the control's own pixels, while it is over the plot.</summary>
    public double? HoverX;
}

/// <summary>
/// One drawing routine for both the window and the snapshot, so the two cannot drift.
/// </summary>
class PlotChart : Control
{
    public PlotData Data;

    /// <summary>When set, the right edge of the axis follows the clock rather than the newest reading.</summary>
    public bool Live;

    public readonly ChartOptions Options = new ChartOptions();

    public PlotChart()
    {
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Cross);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        Options.HoverX = e.GetPosition(this).X;
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        Options.HoverX = null;
        InvalidateVisual();
    }

    public override void Render(DrawingContext dc)
    {
        // A fill over the whole bounds, even a transparent one, gives the control a hit-testable
        // surface, so pointer moves register over empty parts of the plot.
        dc.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (Data == null)
            return;
        double? fixedEnd = Options.FixedEnd;
        if (fixedEnd is null && Live && Data.HasData)
            fixedEnd = (DateTime.Now - Data.Start).TotalSeconds;
        // The caller's FixedEnd is saved and put back after drawing, so the clock-derived end is
        // used for this frame only and is worked out again on the next one.
        double? keep = Options.FixedEnd;
        Options.FixedEnd = fixedEnd;     // hover readings need the same frozen axis the trace was drawn on
        Draw(dc, Bounds.Size, Data, Options);
        Options.FixedEnd = keep;
    }

    /// <summary>
    /// The alpha is taken from the top byte, then red, green and blue; for example, 0xFF3366CC
    /// gives A=255, R=0x33, G=0x66 and B=0xCC.
    /// </summary>
    public static Color ToColor(uint argb)
        => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    static readonly double[] TimeSteps = { 0.1, 0.2, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 14400, 43200, 86400 };

    /// <summary>
    /// Picks a gridline step of 1, 2, 5 or 10 times a power of ten near span/target. For example,
    /// span 0.9 with target 4 gives raw 0.225, mag 0.1 and m 2.25, so the step is 0.2. A
    /// non-positive or NaN span falls back to 1.
    /// </summary>
    static double NiceStep(double span, int target)
    {
        if (span <= 0 || double.IsNaN(span))
            return 1;
        double raw = span / Math.Max(1, target);
        double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double m = raw / mag;
        return (m < 1.5 ? 1 : m < 3 ? 2 : m < 7 ? 5 : 10) * mag;
    }

    static string FormatValue(double v, double step)
    {
        // The decimal count comes from the step's magnitude, clamped to the range 0 to 6: step 0.2
        // gives 1 and step 10 gives 0. The 1e-9 nudge keeps an exact power of ten such as 0.01
        // from landing one decade low through rounding.
        int decimals = Math.Max(0, Math.Min(6, (int)(-Math.Floor(Math.Log10(step) + 1e-9))));
        if (Math.Abs(v) >= 1e6 || (v != 0 && Math.Abs(v) < 1e-4 && step < 1e-4))
            return v.ToString("0.##e0", CultureInfo.InvariantCulture);
        return v.ToString("F" + decimals, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This is a lower-bound binary search: it returns the first index whose time is at least x, or
    /// Count if every time is smaller. For example, {0,1,2} with x=1.5 gives 2.
    /// </summary>
    static int Lower(List<double> t, double x)
    {
        int lo = 0, hi = t.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (t[mid] < x) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// The scan begins one reading before t0, so the value entering the window from the left
    /// counts, and it stops at the first reading after t1. If no reading qualifies, min stays
    /// +infinity and max stays -infinity, and callers spot that case as min &gt; max.
    /// </summary>
    static void Range(PlotSeries s, double t0, double t1, out double min, out double max)
    {
        min = double.PositiveInfinity;
        max = double.NegativeInfinity;
        for (int i = Math.Max(0, Lower(s.T, t0) - 1); i < s.T.Count && s.T[i] <= t1; i++)
        {
            double v = s.V[i];
            if (v < min) min = v;
            if (v > max) max = v;
        }
    }

    static FormattedText Text(string s, Typeface tf, double size, IBrush brush)
        => new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, size, brush);

    static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    public static void Draw(DrawingContext dc, Size size, PlotData data, ChartOptions o)
    {
        double w = size.Width, h = size.Height;
        // Areas under 50 pixels on either side, or data with no visible non-empty series, draw
        // nothing. In dark mode no background is filled, which leaves whatever lies beneath.
        if (w < 50 || h < 50)
            return;

        Color bg = o.Light ? Brushes.White.Color : Rgb(13, 21, 19);
        Color grid = o.Light ? Rgb(227, 233, 230) : Rgb(29, 39, 37);
        Color text = o.Light ? Rgb(92, 107, 102) : Rgb(139, 156, 150);
        Color cross = o.Light ? Rgb(13, 21, 19) : Rgb(234, 242, 238);
        if (o.Light)
            dc.FillRectangle(new SolidColorBrush(bg), new Rect(0, 0, w, h));

        var series = new List<PlotSeries>();
        var colors = new List<Color>();
        for (int i = 0; i < data.Series.Count; i++)
        {
            PlotSeries s = data.Series[i];
            if (!s.Visible || s.T.Count == 0)
                continue;
            series.Add(s);
            // Light mode takes its palette entry from the series' position in the full list, not
            // in the visible list, so hiding one series leaves the other colours unchanged.
            colors.Add(ToColor(o.Light ? PlotData.PrintPalette[i % PlotData.PrintPalette.Length] : s.Color));
        }
        if (series.Count == 0)
            return;

        // ---- the bracket: newest reading on the right, Window seconds of it (or of nothing)
        double tFirst = double.MaxValue, tLast = double.MinValue;
        foreach (PlotSeries s in series)
        {
            tFirst = Math.Min(tFirst, s.T[0]);
            tLast = Math.Max(tLast, s.T[s.T.Count - 1]);
        }
        // The window's right edge comes from FixedEnd, or else the newest reading. Its left edge
        // comes from FixedStart, else Window seconds back, else the earliest reading when Window
        // is zero or negative. A span under a millisecond is widened by half a second on each
        // side, which keeps the later divisions by t1 - t0 finite.
        double t1 = o.FixedEnd ?? tLast;
        double t0 = o.FixedStart
            ?? (o.Window > 0 ? t1 - o.Window : tFirst);
        if (t1 - t0 < 1e-3)
        {
            t0 -= 0.5;
            t1 += 0.5;
        }

        var mono = new Typeface(o.Mono);
        var sans = new Typeface(o.Sans, weight: FontWeight.SemiBold);
        double label = o.Light ? 12 : 11;
        // The margins leave 70 pixels on the left for value labels, 12 at the top, 18 on the right
        // and 30 at the bottom for time labels, and both sizes are floored at 10.
        var plot = new Rect(70, 12, Math.Max(10, w - 70 - 18), Math.Max(10, h - 12 - 30));

        // ---- the vertical layout decision, on whole-series extremes
        var smin = new double[series.Count];
        var smax = new double[series.Count];
        for (int i = 0; i < series.Count; i++)
            Range(series[i], t0, t1, out smin[i], out smax[i]);

        bool split = o.Layout == PlotLayout.Split;
        // Auto splits only when there are 2 to 8 series and one series with a nonzero range covers
        // less than 8% of the combined range. For example, ranges 0..1000 and 20..25 give 5/1000 =
        // 0.005, so each series gets its own row.
        if (o.Layout == PlotLayout.Auto && series.Count > 1 && series.Count <= 8)
        {
            double gmin = double.MaxValue, gmax = double.MinValue;
            for (int i = 0; i < series.Count; i++)
                if (smin[i] <= smax[i])
                {
                    gmin = Math.Min(gmin, smin[i]);
                    gmax = Math.Max(gmax, smax[i]);
                }
            double gspan = gmax - gmin;
            for (int i = 0; i < series.Count && gspan > 0; i++)
            {
                double mine = smax[i] - smin[i];
                if (mine > 0 && mine / gspan < 0.08)
                    split = true;
            }
        }
        // Above eight series the rows would be too thin, so a shared axis is forced even when
        // Split was asked for.
        if (series.Count > 8)
            split = false;

        int rows = split ? series.Count : 1;
        double gap = split ? 10 : 0;
        // Gaps are subtracted before the height is divided: a plot 300 high with 3 rows and
        // 10-pixel gaps gives rows of (300 - 20) / 3, about 93.3 pixels.
        double rowH = (plot.Height - gap * (rows - 1)) / rows;
        var guide = new Pen(new SolidColorBrush(grid), 1);
        var txt = new SolidColorBrush(text);

        // ---- time gridlines and labels, one set for the lot
        double tStep = TimeSteps[^1];
        // Takes the first step that yields at most max(2, width/110) ticks; for example, a 60 s
        // span at 550 px allows 5, so 10 s (6 ticks) is skipped and 15 s (4 ticks) is picked. If
        // no step fits, the largest one, a day, stays in place.
        foreach (double c in TimeSteps)
            if ((t1 - t0) / c <= Math.Max(2, plot.Width / 110.0))
            {
                tStep = c;
                break;
            }
        // Ticks begin at the first multiple of the step at or after t0, and the 1e-9 tolerance
        // lets a tick that falls exactly on t1 still draw. Steps under a second add tenths to the
        // clock label.
        for (double tt = Math.Ceiling(t0 / tStep) * tStep; tt <= t1 + 1e-9; tt += tStep)
        {
            double x = plot.Left + ((tt - t0) / (t1 - t0)) * plot.Width;
            dc.DrawLine(guide, new Point(x, plot.Top), new Point(x, plot.Bottom));
            var lt = Text(tStep < 1
                    ? data.Start.AddSeconds(tt).ToString("HH:mm:ss.f")
                    : data.Start.AddSeconds(tt).ToString("HH:mm:ss"),
                mono, label, txt);
            dc.DrawText(lt, new Point(x - lt.Width / 2.0, plot.Bottom + 8));
        }

        var rowRect = new Rect[rows];
        for (int row = 0; row < rows; row++)
        {
            var r = new Rect(plot.Left, plot.Top + row * (rowH + gap), plot.Width, rowH);
            rowRect[row] = r;

            // the shared axis spans every series; split rows span their own only, so a flat or a
            // noisy channel still fills its row instead of leaving a thin band floating in the middle
            double vmin = double.MaxValue, vmax = double.MinValue;
            for (int i = 0; i < series.Count; i++)
            {
                if (split && i != row)
                    continue;
                if (smin[i] > smax[i])
                    continue;
                vmin = Math.Min(vmin, smin[i]);
                vmax = Math.Max(vmax, smax[i]);
            }
            // A row with no readings in the window gets a nominal range of 0 to 1. A flat row is
            // padded by 10% of its magnitude, but by at least 1, so a constant 50 spans 45 to 55.
            // Any other row gets 8% of its span added at each end.
            if (vmin > vmax)
            {
                vmin = 0;
                vmax = 1;
            }
            double vspan = vmax - vmin;
            if (vspan < 1e-12)
            {
                double k = Math.Max(Math.Abs(vmax) * 0.1, 1);
                vmin -= k;
                vmax += k;
            }
            else
            {
                vmin -= vspan * 0.08;
                vmax += vspan * 0.08;
            }

            // The value ticks aim for about one gridline every 42 pixels of row height, with at
            // least 2. The small tolerance on the loop bound keeps the top tick from being lost to
            // floating-point drift.
            int target = Math.Max(2, (int)(r.Height / 42));
            double vstep = NiceStep(vmax - vmin, target);
            for (double v = Math.Ceiling(vmin / vstep) * vstep; v <= vmax + vstep * 1e-6; v += vstep)
            {
                double y = r.Bottom - ((v - vmin) / (vmax - vmin)) * r.Height;
                dc.DrawLine(guide, new Point(r.Left, y), new Point(r.Right, y));
                // A tick within a millionth of a step from zero is shown as exactly 0, so the sum
                // built up by repeated adds doesn't print as a tiny residue or a negative zero.
                var lv = Text(FormatValue(Math.Abs(v) < vstep * 1e-6 ? 0 : v, vstep), mono, label, txt);
                dc.DrawText(lv, new Point(r.Left - lv.Width - 10, y - lv.Height / 2));
            }

            dc.DrawRectangle(null, guide, r, 0, 0, default);
            for (int i = 0; i < series.Count; i++)
            {
                if (!split || i == row)
                    DrawSeries(dc, series[i], colors[i], r, t0, t1, vmin, vmax, o.Light);
            }

            // split rows each get their own name
            if (split)
            {
                var nt = Text(series[row].Label, sans, label + 0.5, new SolidColorBrush(colors[row]));
                var tag = new Rect(r.Left + 8, r.Top + 6, nt.Width + 12, nt.Height + 4);
                // The label tag is drawn in the background colour at alpha 200, so the trace stays
                // faintly visible beneath the name.
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(200, bg.R, bg.G, bg.B)), null, tag, 5, 5, default);
                dc.DrawText(nt, new Point(r.Left + 14, r.Top + 8));
            }
        }

        // ---- the reading: one vertical line, and every series' value at that instant
        if (o.HoverX is double hx && hx >= plot.Left && hx <= plot.Right)
        {
            // The pointer's x is mapped linearly back to a time within t0..t1, which is the same
            // bracket the traces were drawn on.
            double hover = t0 + ((hx - plot.Left) / plot.Width) * (t1 - t0);
            var crossPen = new Pen(new SolidColorBrush(Color.FromArgb(140, cross.R, cross.G, cross.B)),
                                   1, DashStyle.Dash);
            dc.DrawLine(crossPen, new Point(hx, plot.Top), new Point(hx, plot.Bottom));

            var rows2 = new List<KeyValuePair<string, Color>> { new(data.Start.AddSeconds(hover).ToString("HH:mm:ss.fff"), text) };
            for (int i = 0; i < series.Count; i++)
            {
                PlotSeries s = series[i];
                // Finds the reading nearest the hover time. Lower gives the first reading at or
                // after it, which is clamped to the last reading, then moves back one step if the
                // earlier reading is closer. With T = {1,2,3} and hover 1.4, Lower returns 1, and
                // since |1-1.4| < |2-1.4| the value at index 0 is shown.
                int j = Lower(s.T, hover);
                if (j >= s.T.Count)
                    j = s.T.Count - 1;
                if (j > 0 && Math.Abs(s.T[j - 1] - hover) < Math.Abs(s.T[j] - hover))
                    j--;
                rows2.Add(new(s.Name + "  " + PlotData.Fmt(s.V[j]) + s.Unit, colors[i]));
            }
            double tw = 0, th = 8;
            var lines = new List<FormattedText>();
            foreach (KeyValuePair<string, Color> row in rows2)
            {
                FormattedText ft = Text(row.Key, mono, label, new SolidColorBrush(row.Value));
                lines.Add(ft);
                tw = Math.Max(tw, ft.Width);
                th += ft.Height + 2;
            }
            // The extra 20 gives 10 pixels of padding on each side of the text, and th starts at 8
            // for the top and bottom padding.
            tw += 20;

            // The readout sits 12 pixels to the right of the line, and flips to the left when it
            // would pass the plot's right edge.
            double bx = hx + 12 + tw > plot.Right ? hx - 12 - tw : hx + 12;
            var box = new Rect(bx, plot.Top + 8, tw, th);
            dc.DrawRectangle(new SolidColorBrush(o.Light ? Brushes.White.Color : Rgb(17, 26, 24)),
                new Pen(new SolidColorBrush(o.Light ? Rgb(213, 222, 217) : Rgb(42, 54, 51)), 1), box, 8, 8, default);
            double ty = box.Top + 5;
            foreach (FormattedText ft in lines)
            {
                dc.DrawText(ft, new Point(box.Left + 10, ty));
                ty += ft.Height + 2;
            }
        }
    }

    static void DrawSeries(DrawingContext dc, PlotSeries s, Color color,
                           Rect r, double t0, double t1, double ymin, double ymax, bool light)
    {
        // The span runs from one reading before t0 to one reading after t1, so the line reaches
        // both edges of the row; the clip applied later trims the overhang.
        int start = Math.Max(0, Lower(s.T, t0) - 1);
        int end = Math.Min(s.T.Count, Lower(s.T, t1) + 1);   // include the first reading past the right edge
        if (end - start <= 0)
            return;

        double sx = r.Width / (t1 - t0), sy = r.Height / (ymax - ymin);

        var geo = new StreamGeometry();
        using (StreamGeometryContext g = geo.Open())
        {
            bool started = false;
            // When there are more than twice as many readings as pixel columns, readings are
            // grouped by their column and each column is drawn as one vertical stroke from its
            // minimum to its maximum. This keeps short spikes visible while bounding the path to
            // about two points per column. Casting to int truncates each column offset toward
            // zero.
            if (end - start > r.Width * 2)
            {
                // more readings than pixels: one segment pair per pixel column
                int col = int.MinValue;
                double cmin = 0, cmax = 0;
                for (int i = start; i < end; i++)
                {
                    int c = (int)((s.T[i] - t0) * sx);
                    double v = s.V[i];
                    if (c != col)
                    {
                        if (col != int.MinValue)
                            Emit(g, ref started, r, col, cmin, cmax, ymin, sy);
                        col = c;
                        cmin = cmax = v;
                    }
                    else
                    {
                        if (v < cmin) cmin = v;
                        if (v > cmax) cmax = v;
                    }
                }
                if (col != int.MinValue)
                    Emit(g, ref started, r, col, cmin, cmax, ymin, sy);
            }
            else
            {
                for (int i = start; i < end; i++)
                {
                    var p = new Point(r.Left + (s.T[i] - t0) * sx, r.Bottom - (s.V[i] - ymin) * sy);
                    if (!started) { g.BeginFigure(p, false); started = true; }
                    else g.LineTo(p);
                }
            }
            if (started)
                g.EndFigure(false);
        }

        var brush = new SolidColorBrush(color);
        var pen = new Pen(brush, light ? 1.8 : 1.7, lineJoin: PenLineJoin.Round);  // the print copy runs a touch wider

        Color faint = Color.FromArgb(60, color.R, color.G, color.B);
        using (dc.PushClip(r))
        {
            dc.DrawGeometry(null, pen, geo);

            int last = end - 1;
            var p = new Point(r.Left + (s.T[last] - t0) * sx, r.Bottom - (s.V[last] - ymin) * sy);
            // The last reading may lie past the right edge, because end includes one reading
            // beyond t1, so the marker dot is only drawn when that point is within one pixel of
            // the row.
            if (p.X <= r.Right + 1)
            {
                dc.DrawEllipse(new SolidColorBrush(faint), null, p, 7, 7);
                dc.DrawEllipse(brush, null, p, 3, 3);
            }
        }
    }

    /// <summary>
    /// Draws one column's stroke at x = r.Left + col. The figure is started at the column minimum,
    /// or joined to it from the previous column's end, and then runs up to the column maximum, so
    /// consecutive columns form one continuous zigzag.
    /// </summary>
    static void Emit(StreamGeometryContext g, ref bool started, Rect r, int col, double mn, double mx, double ymin, double sy)
    {
        double x = r.Left + col;
        var a = new Point(x, r.Bottom - (mn - ymin) * sy);
        var b = new Point(x, r.Bottom - (mx - ymin) * sy);
        if (!started)
        {
            g.BeginFigure(a, false);
            started = true;
        }
        else
            g.LineTo(a);
        g.LineTo(b);
    }

    /// <summary>
    /// Another cut of <see cref="Draw"/>: the same routine drawn onto a bitmap twice the given size,
    /// handed back as three bytes per pixel with the colour flattened onto white.
    /// </summary>
    public static byte[] RenderRgb(PlotData data, ChartOptions o, int width, int height, out int pw, out int ph)
    {
        // two device pixels to every pane pixel
        pw = width * 2;
        ph = height * 2;
        // A scale of two lets Draw work in pane units while the bitmap gets twice the pixels. It is
        // pushed rather than set as 192 DPI: in Avalonia 11.3, once a clip has been popped (each
        // row's series is clipped), the next pushed transform, such as drawn text's, brings a
        // bitmap's DPI scale in a second time.
        using var bmp = new RenderTargetBitmap(new PixelSize(pw, ph));
        using (DrawingContext dc = bmp.CreateDrawingContext())
        using (dc.PushTransform(Matrix.CreateScale(2, 2)))
            Draw(dc, new Size(width, height), data, o);

        // The bitmap is read as four bytes per pixel into a pinned array, so its address stays
        // fixed while CopyPixels writes into it.
        int stride = pw * 4;
        byte[] px = new byte[stride * ph];
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(px, System.Runtime.InteropServices.GCHandleType.Pinned);
        try { ((Bitmap)bmp).CopyPixels(new PixelRect(0, 0, pw, ph), pin.AddrOfPinnedObject(), px.Length, stride); }
        finally { pin.Free(); }

        var bgr = new byte[pw * ph * 3];
        for (int i = 0, j = 0; i < px.Length; i += 4, j += 3)
        {
            // Adding 255 - a to each premultiplied channel composites the pixel onto white: a
            // fully transparent pixel comes out as 255 in every channel, and an opaque one is
            // unchanged. Source bytes 2, 1 and 0 are written in that order, which reverses the
            // channel order of the copied buffer.
            int a = px[i + 3];
            // premultiplied colour composited onto white
            bgr[j] = (byte)(px[i + 2] + (255 - a));
            bgr[j + 1] = (byte)(px[i + 1] + (255 - a));
            bgr[j + 2] = (byte)(px[i] + (255 - a));
        }
        return bgr;
    }
}
