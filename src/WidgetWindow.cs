/*
 * Renders one desktop widget of a configurable type into a bitmap and pushes it to a layered
 * window. The constructor sizes the window from the type and the scale factor, builds a context
 * menu, and sets the timer interval. Each timer tick calls Redraw, which first updates per-type
 * samples and state, then builds a stamp string and skips repainting when the stamp is unchanged.
 * When it does repaint, it draws the rounded panel and then the drawing method for the type. Mouse
 * handlers tell a drag from a click: a drag moves and saves the position, and a click runs a
 * per-type action. Weather is fetched on a pool thread and applied back on the UI thread.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One instance serves one widget config; all per-type state lives in these fields, but only the
/// fields matching W.Type are ever touched.
/// </summary>
internal class WidgetWindow : LayeredForm
{
    /// <summary>
    /// Widget config; position, Enabled, Tabs and ActiveTab are written back here and persisted
    /// with Program.Save.
    /// </summary>
    public readonly WidgetCfg W;
    /// <summary>
    /// A WinForms timer, so Tick runs on the UI thread; every tick calls Redraw(false).
    /// </summary>
    private readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();
    /// <summary>
    /// downAt is the cursor's screen position at the left press; grab is that point's offset from
    /// the window's top-left, so a drag keeps the same spot under the cursor.
    /// </summary>
    private Point downAt, grab;
    private bool pressed, dragging;
    /// <summary>
    /// Last rendered stamp; for the recycle widget it also carries the "count|size" text that
    /// DrawRecycle parses.
    /// </summary>
    private string lastStamp;
    /// <summary>
    /// Previous GetSystemTimes readings; lastTotal of 0 means no baseline yet.
    /// </summary>
    private long lastIdle, lastTotal;
    private int cpu;
    /// <summary>
    /// Hit area of the note "+" button, set by DrawNote and read by NoteClick.
    /// </summary>
    private RectangleF addRect;
    private static readonly CultureInfo Ar = new CultureInfo("ar-EG");
    private Weather.Data weather;
    /// <summary>
    /// Bumped on every fetch result so the weather stamp changes and forces a repaint.
    /// </summary>
    private int weatherVersion;
    /// <summary>
    /// MinValue makes the first Redraw fetch at once; the refresh menu item resets it to this.
    /// </summary>
    private DateTime nextFetch = DateTime.MinValue;
    /// <summary>
    /// Prevents a second request while one is in flight.
    /// </summary>
    private bool fetching;
    /// <summary>
    /// lastRx of -1 marks that no baseline sample has been taken.
    /// </summary>
    private long lastRx = -1, lastTx;
    private DateTime lastNet;
    /// <summary>
    /// Bytes-per-second samples, capped at 60 entries; both lists are added to and trimmed
    /// together, so they always have the same length.
    /// </summary>
    private readonly List<double> rxHist = new List<double>(), txHist = new List<double>();
    /// <summary>
    /// Rebuilt on each note draw; entry i matches tab i only for the tabs that fit and were drawn.
    /// </summary>
    private readonly List<RectangleF> tabRects = new List<RectangleF>();
    /// <summary>
    /// Pomodoro state: while running, pomoEnd is the absolute end time; while paused, pomoLeft
    /// holds the remaining time; a zero pomoLeft means a fresh start.
    /// </summary>
    private bool pomoRunning;
    private DateTime pomoEnd;
    private TimeSpan pomoLeft = TimeSpan.Zero;

    public WidgetWindow(WidgetCfg w)
    {
        W = w;
        // Sizes below are in design units multiplied by S, e.g. S = 1.5 turns the system size
        // 310x200 into 465x300.
        float s = Program.S;
        var size = w.Type switch
        {
            "clock" => w.Variant == "analog" ? new Size(210, 236) : new Size(340, 168),
            "system" => new Size(310, 200),
            "note" => new Size(330, 260),
            "prayer" => new Size(290, 300),
            "recycle" => new Size(170, 176),
            "weather" => new Size(310, 176),
            "network" => new Size(300, 176),
            "calendar" => new Size(300, 300),
            "pomodoro" => new Size(220, 250),
            _ => new Size(170, 176)
        };
        Size = new Size((int)(size.Width * s), (int)(size.Height * s)); Location = new Point(w.X, w.Y);
        var cm = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        // Emptying the bin forces a redraw so the count updates at once instead of waiting for the
        // 5 s timer.
        if (w.Type == "recycle") { cm.Items.Add("فتح سلة المحذوفات", null, (_, _) => Program.Launch("shell:RecycleBinFolder")); cm.Items.Add("تفريغ السلة", null, (_, _) => { Native.SHEmptyRecycleBin(Handle, null, 0); Redraw(true); }); cm.Items.Add(new ToolStripSeparator()); }
        if (w.Type == "pomodoro") { cm.Items.Add("إعادة المؤقت", null, (_, _) => { pomoRunning = false; pomoLeft = TimeSpan.Zero; Redraw(true); }); cm.Items.Add(new ToolStripSeparator()); }
        // Resetting nextFetch lets MaybeFetchWeather start a fetch, and the forced Redraw calls it
        // immediately.
        if (w.Type == "weather") { cm.Items.Add("تحديث الطقس", null, (_, _) => { nextFetch = DateTime.MinValue; Redraw(true); }); cm.Items.Add(new ToolStripSeparator()); }
        cm.Items.Add("إعدادات الويدجتات", null, (_, _) => Program.ShowSettings("widgets"));
        // Hiding disables the config, saves it and reloads all widgets, so this window is replaced
        // by the reload.
        cm.Items.Add("إخفاء الويدجت", null, (_, _) => { W.Enabled = false; Program.Save(); Program.ReloadWidgets(); Program.NotifySettings(); });
        ContextMenuStrip = cm;
        // System samples every 2 s, recycle every 5 s, and every other type every second.
        tick.Interval = w.Type == "system" ? 2000 : w.Type == "recycle" ? 5000 : 1000;
        tick.Tick += (_, _) => Redraw(false);
        Cursor = (w.Type == "recycle" || w.Type == "pomodoro") ? Cursors.Hand : Cursors.SizeAll;
    }

    protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ExStyle |= 0x08000000; return cp; } }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Native.SetWindowLongPtr(Handle, -8, Native.FindWindow("Progman", null)); }
    /// <summary>
    /// The note widget never starts the timer; it repaints only on explicit Redraw calls from
    /// clicks and the editor callback.
    /// </summary>
    protected override void OnShown(EventArgs e) { base.OnShown(e); Redraw(true); if (W.Type != "note") tick.Start(); }

    /// <summary>
    /// With force true the stamp comparison is skipped, so the widget always repaints.
    /// </summary>
    public void Redraw(bool force)
    {
        if (IsDisposed) return;
        // Sampling runs before the stamp check, so CPU, network and pomodoro state advance on
        // every tick even when nothing is repainted.
        if (W.Type == "system") SampleCpu();
        if (W.Type == "network") SampleNet();
        if (W.Type == "weather") MaybeFetchWeather();
        if (W.Type == "pomodoro") PomoTick();
        // The stamp encodes what is visible. A clock without seconds uses "HHmm", which changes
        // once a minute, so most ticks return early. Prayer includes the city so a city change
        // repaints. Pomodoro appends the running flag so a pause repaints even at the same mm:ss.
        string stamp = W.Type switch
        {
            "clock" => DateTime.Now.ToString(W.ShowSeconds ? "HHmmss" : "HHmm"),
            "calendar" => DateTime.Today.ToString("yyyyMMdd"),
            "prayer" => DateTime.Now.ToString("yyyyMMddHHmm") + Program.Cfg.Prayer.City,
            "recycle" => RecycleInfo(),
            "weather" => weatherVersion.ToString(),
            "pomodoro" => PomoRemaining().ToString(@"mm\:ss") + pomoRunning,
            _ => null
        };
        // A null stamp (system, network, note, other types) never short-circuits here, so those
        // types repaint on every call.
        if (!force && stamp != null && stamp == lastStamp) return;
        // Stored before drawing because DrawRecycle reads its counts from lastStamp.
        lastStamp = stamp;
        float s = Program.S;
        Tokens.Panel(Program.Cfg.Theme, out var bg, out var fg, out var line, out var accent);
        // Caps the background alpha at a level chosen by the Apple token set and theme; Math.Min
        // only ever lowers the theme alpha.
        bg = Color.FromArgb(Math.Min((int)bg.A, Tokens.Apple ? (Program.Cfg.Theme == "light" ? 200 : 175) : (Program.Cfg.Theme == "light" ? 228 : 205)), bg);
        Color wAccent = Program.ParseColor(W.Color);
        var bmp = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Program.Gfx(bmp))
        {
            // Inset by one scaled unit so the border pen of width S is not clipped at the bitmap
            // edge.
            var rect = new RectangleF(s, s, Width - 2 * s, Height - 2 * s);
            using (var path = Program.Round(rect, (Tokens.Apple ? 28 : 24) * s))
            {
                using (var bb = new SolidBrush(bg)) g.FillPath(bb, path);
                if (!Tokens.Apple)
                    using (var gl = new LinearGradientBrush(rect, Color.FromArgb(55, wAccent), Color.FromArgb(0, wAccent), 125f)) g.FillPath(gl, path);
                using var pe = new Pen(line, s); g.DrawPath(pe, path);
            }
            // The default case covers "recycle" and any unrecognised type.
            switch (W.Type)
            {
                case "clock": if (W.Variant == "analog") DrawAnalog(g, fg, wAccent); else DrawDigital(g, fg, wAccent); break;
                case "calendar": DrawCalendar(g, fg, wAccent); break;
                case "system": DrawSystem(g, fg, wAccent); break;
                case "note": DrawNote(g, fg, wAccent); break;
                case "prayer": DrawPrayer(g, fg, wAccent); break;
                case "weather": DrawWeather(g, fg, wAccent); break;
                case "network": DrawNetwork(g, fg, wAccent); break;
                case "pomodoro": DrawPomodoro(g, fg, wAccent); break;
                default: DrawRecycle(g, fg, wAccent); break;
            }
        }
        Push(bmp);
    }

    private float S => Program.S;
    /// <summary>
    /// Fonts are sized in pixels scaled by S; callers own and dispose them.
    /// </summary>
    private Font F(float px, FontStyle st) => new Font("Segoe UI", px * S, st, GraphicsUnit.Pixel);
    private Font FL(float px) => new Font("Segoe UI Light", px * S, FontStyle.Regular, GraphicsUnit.Pixel);

    /// <summary>
    /// Draws right-to-left text inside a rectangle with word ellipsis; under DirectionRightToLeft,
    /// Near alignment puts the text against the right edge.
    /// </summary>
    private static void Rtl(Graphics g, string s, Font f, RectangleF r, Color c, StringAlignment a = StringAlignment.Near)
    {
        using var fmt = new StringFormat(StringFormatFlags.DirectionRightToLeft) { Alignment = a, Trimming = StringTrimming.EllipsisWord };
        using var br = new SolidBrush(c);
        g.DrawString(s, f, br, r, fmt);
    }

    private void DrawDigital(Graphics g, Color fg, Color accent)
    {
        DateTime n = DateTime.Now;
        // 12-hour time; the morning or evening marker is chosen separately from n.Hour < 12.
        string time = n.ToString(W.ShowSeconds ? "h:mm:ss" : "h:mm");
        string ampm = n.Hour < 12 ? "ص" : "م";
        using (var f = FL(76f))
        using (var b = new SolidBrush(fg))
        {
            var size = g.MeasureString(time, f);
            // clock is LTR, keep centered with a small ampm marker on its right
            float x = (Width - size.Width) / 2f - 14 * S;
            g.DrawString(time, f, b, x, 10 * S);
            using var af = F(18, FontStyle.Bold); using var ab = new SolidBrush(accent);
            // The marker starts 4 units inside the measured width, because MeasureString includes
            // trailing padding.
            g.DrawString(ampm, af, ab, x + size.Width - 4 * S, 34 * S);
        }
        using var df = F(17, FontStyle.Regular);
        Rtl(g, n.ToString("dddd، d MMMM yyyy", Ar), df, new RectangleF(0, Height - 50 * S, Width, 26 * S), Color.FromArgb(190, fg), StringAlignment.Center);
    }

    private void DrawAnalog(Graphics g, Color fg, Color accent)
    {
        DateTime n = DateTime.Now;
        // r is the dial diameter (width minus 40 units of margin). At S = 1 and width 210: r =
        // 170, rr = 85, cx = 105, cy = 105.
        float r = Width - 40 * S, cx = Width / 2f, cy = 20 * S + r / 2, rr = r / 2;
        using (var face = new SolidBrush(Color.FromArgb(18, fg))) g.FillEllipse(face, cx - rr, cy - rr, r, r);
        for (int i = 0; i < 12; i++)
        {
            // Angles are measured clockwise from 12 o'clock, so x uses sin and y uses -cos because
            // screen y grows downward.
            double ang = i * Math.PI / 6;
            // Every third mark (12, 3, 6, 9) is longer, thicker and more opaque.
            float len = i % 3 == 0 ? 12 * S : 6 * S;
            using var tick = new Pen(Color.FromArgb(i % 3 == 0 ? 200 : 90, fg), (i % 3 == 0 ? 2.5f : 1.5f) * S) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLine(tick, cx + (float)Math.Sin(ang) * (rr - 8 * S), cy - (float)Math.Cos(ang) * (rr - 8 * S), cx + (float)Math.Sin(ang) * (rr - 8 * S - len), cy - (float)Math.Cos(ang) * (rr - 8 * S - len));
        }
        Action<double, float, float, Color> hand = (ang, len, w, c) =>
        {
            using var p = new Pen(c, w * S) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLine(p, cx, cy, cx + (float)Math.Sin(ang) * len, cy - (float)Math.Cos(ang) * len);
        };
        // The hour hand includes the minute fraction: 3:30 gives 3.5 × π/6, which is 105°.
        hand((n.Hour % 12 + n.Minute / 60.0) * Math.PI / 6, rr * 0.5f, 5, fg);
        // The minute hand includes the seconds, so it moves between minutes instead of jumping.
        hand((n.Minute + n.Second / 60.0) * Math.PI / 30, rr * 0.74f, 3.5f, fg);
        // The second hand advances in whole seconds only.
        if (W.ShowSeconds) hand(n.Second * Math.PI / 30, rr * 0.8f, 1.6f, accent);
        using (var cab = new SolidBrush(accent)) g.FillEllipse(cab, cx - 5 * S, cy - 5 * S, 10 * S, 10 * S);
        using var df = F(14, FontStyle.Bold);
        Rtl(g, n.ToString("dddd d MMMM", Ar), df, new RectangleF(0, Height - 34 * S, Width, 22 * S), Color.FromArgb(190, fg), StringAlignment.Center);
    }

    private void DrawCalendar(Graphics g, Color fg, Color accent)
    {
        DateTime today = DateTime.Today;
        DateTime first = new DateTime(today.Year, today.Month, 1);
        using (var tf = F(20, FontStyle.Bold))
            Rtl(g, first.ToString("MMMM yyyy", Ar), tf, new RectangleF(18 * S, 16 * S, Width - 36 * S, 30 * S), fg);
        string[] dow = { "س", "ح", "ن", "ث", "ر", "خ", "ج" }; // ar-EG Saturday-first
        // Columns are placed from the right edge: column i starts at Width - m - (i+1)·cw, so
        // column 0 (Saturday) is the rightmost.
        float m = 16 * S, cw = (Width - m * 2) / 7f, y0 = 58 * S, rh = 32 * S;
        using (var f = F(12, FontStyle.Bold))
            for (int i = 0; i < 7; i++)
                Rtl(g, dow[i], f, new RectangleF(Width - m - (i + 1) * cw, y0, cw, 20 * S), Color.FromArgb(130, fg), StringAlignment.Center);
        // DayOfWeek has Sunday = 0 and Saturday = 6, so +1 mod 7 shifts it. A month starting on
        // Tuesday (2) gives offset 3.
        int offset = ((int)first.DayOfWeek + 1) % 7; // Saturday = 0
        int days = DateTime.DaysInMonth(today.Year, today.Month);
        using var df = F(14, FontStyle.Regular); using var db = F(14, FontStyle.Bold);
        for (int d = 1; d <= days; d++)
        {
            // With offset 3, day 1 is cell 3 (row 0, col 3), and day 5 is cell 7, which wraps to
            // row 1, col 0.
            int cell = offset + d - 1, col = cell % 7, row = cell / 7;
            var r = new RectangleF(Width - m - (col + 1) * cw, y0 + 26 * S + row * rh, cw, rh);
            bool isToday = d == today.Day;
            if (isToday)
            {
                // Today's circle uses the smaller cell dimension minus 4 units, so it fits inside
                // the cell.
                float pw = Math.Min(cw, rh) - 4 * S;
                using var ab = new SolidBrush(accent);
                g.FillEllipse(ab, r.X + (cw - pw) / 2, r.Y + (rh - pw) / 2, pw, pw);
            }
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var tb = new SolidBrush(isToday ? Color.White : (col == 6 ? Color.FromArgb(140, fg) : fg)); // Friday faded
            g.DrawString(d.ToString(), isToday ? db : df, tb, r, sf);
        }
    }

    private void SampleCpu()
    {
        // If the call fails, the previous cpu value is kept and no new baseline is stored.
        if (!Native.GetSystemTimes(out long idle, out long kernel, out long user)) return;
        long total = kernel + user;
        // Kernel time includes idle time, so usage is 1 minus idle delta over total delta. An idle
        // delta of 150 over a total delta of 200 gives 25%. The first sample and a non-increasing
        // total are skipped, which avoids division by zero.
        if (lastTotal > 0 && total > lastTotal) cpu = (int)Math.Round(100.0 * (1 - (double)(idle - lastIdle) / (total - lastTotal)));
        lastIdle = idle; lastTotal = total;
    }

    private void DrawSystem(Graphics g, Color fg, Color accent)
    {
        var ms = new Native.MEMORYSTATUSEX(); Native.GlobalMemoryStatusEx(ms);
        // Bytes are converted to GB by dividing by 2^30.
        double totalGB = ms.ullTotalPhys / 1073741824.0, usedGB = totalGB - ms.ullAvailPhys / 1073741824.0;
        var drive = new System.IO.DriveInfo("C");
        // Percentage used on drive C; it is 0 when the drive is not ready.
        double diskPct = drive.IsReady ? 100.0 * (drive.TotalSize - drive.TotalFreeSpace) / drive.TotalSize : 0;
        // Each tuple holds the label, the percent that drives the bar, and the value text.
        var rows = new[] {
            Tuple.Create("المعالج", cpu, cpu + "%"),
            Tuple.Create("الرامات", (int)ms.dwMemoryLoad, usedGB.ToString("0.0") + " / " + totalGB.ToString("0") + " GB"),
            Tuple.Create("الهارد C:", (int)diskPct, drive.IsReady ? (drive.TotalFreeSpace / 1073741824) + " GB فاضي" : "") };
        float x = 20 * S, y = 18 * S;
        foreach (var row in rows)
        {
            string label = row.Item1, value = row.Item3;
            int pct = row.Item2;
            using (var lf = F(14, FontStyle.Bold)) Rtl(g, label, lf, new RectangleF(x, y, Width - x * 2, 22 * S), fg);
            // The value is drawn left-to-right at the left edge, while the label is right-aligned
            // on the same line.
            using (var vf = F(13, FontStyle.Regular)) using (var vb = new SolidBrush(Color.FromArgb(160, fg))) g.DrawString(value, vf, vb, x, y + 1 * S);
            var track = new RectangleF(x, y + 26 * S, Width - x * 2, 8 * S);
            using (var p = Program.Round(track, 4 * S)) using (var tb = new SolidBrush(Color.FromArgb(28, fg))) g.FillPath(tb, p);
            // The percent is clamped to 0..100 with a minimum of 8 units, so 0% still shows a
            // small pill. On a 270-unit track, 50% fills 135.
            float fw = Math.Max(8 * S, track.Width * Math.Min(100, Math.Max(0, pct)) / 100f);
            var fill = new RectangleF(track.Right - fw, track.Y, fw, track.Height); // RTL bar grows from the right
            // Bars at 85% or more turn red instead of the accent colour.
            using (var p = Program.Round(fill, 4 * S)) using (var fb = new SolidBrush(pct >= 85 ? Color.FromArgb(248, 113, 113) : accent)) g.FillPath(fb, p);
            y += 58 * S;
        }
    }

    private void DrawNote(Graphics g, Color fg, Color accent)
    {
        // Ensures at least one tab and an in-range ActiveTab before indexing. These changes to W
        // are not saved here.
        if (W.Tabs.Count == 0) W.Tabs.Add(new NoteTab());
        W.ActiveTab = Math.Max(0, Math.Min(W.ActiveTab, W.Tabs.Count - 1));
        tabRects.Clear();
        // Tabs are laid out right to left, starting 16 units from the right edge.
        float x = Width - 16 * S, y = 14 * S, th = 26 * S;
        using (var f = F(12.5f, FontStyle.Bold))
        {
            for (int i = 0; i < W.Tabs.Count; i++)
            {
                // Tab width is the title width plus 20 units of padding, capped at 130.
                float tw = Math.Min(130 * S, g.MeasureString(W.Tabs[i].Title, f).Width + 20 * S);
                // Layout stops before a tab would pass 50 units from the left. Later tabs are
                // neither drawn nor clickable, and the "+" button follows the last drawn tab.
                if (x - tw < 50 * S) break;
                var tr = new RectangleF(x - tw, y, tw, th);
                tabRects.Add(tr);
                bool on = i == W.ActiveTab;
                using (var tab = Program.Round(tr, th / 2))
                using (var tb = new SolidBrush(on ? accent : Color.FromArgb(28, fg))) g.FillPath(tb, tab);
                using var sf = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                using var tb2 = new SolidBrush(on ? Color.White : Color.FromArgb(190, fg));
                g.DrawString(W.Tabs[i].Title, f, tb2, tr, sf);
                x -= tw + 6 * S;
            }
            // x already includes the 6-unit gap after the last tab, so the square "+" button sits
            // just left of it.
            addRect = new RectangleF(x - th, y, th, th);
            using (var p = Program.Round(addRect, th / 2)) using (var tb = new SolidBrush(Color.FromArgb(28, fg))) g.FillPath(tb, p);
            using var af = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var ab = new SolidBrush(fg);
            using var plus = F(16, FontStyle.Bold);
            g.DrawString("+", plus, ab, addRect, af);
        }
        var note = W.Tabs[W.ActiveTab];
        // A whitespace-only note shows the placeholder in a faded colour.
        bool empty = string.IsNullOrWhiteSpace(note.Text);
        using var pf = F(15, FontStyle.Regular);
        Rtl(g, empty ? "اضغط هنا واكتب على طول ✍" : note.Text, pf, new RectangleF(20 * S, 52 * S, Width - 40 * S, Height - 68 * S),
            empty ? Color.FromArgb(120, fg) : fg);
    }

    /// <summary>
    /// A click on a tab selects it, saves and returns. Any other click, including on "+", opens the
    /// editor. "+" first appends a tab and selects it.
    /// </summary>
    private void NoteClick(Point p)
    {
        for (int i = 0; i < tabRects.Count; i++)
            if (tabRects[i].Contains(p)) { W.ActiveTab = i; Program.Save(); Redraw(true); return; }
        // Count + 1 is evaluated before Add, so with 2 tabs the new title is numbered 3.
        if (addRect.Contains(p)) { W.Tabs.Add(new NoteTab { Title = "تاب " + (W.Tabs.Count + 1) }); W.ActiveTab = W.Tabs.Count - 1; }
        // The editor gets the config and this window's bounds; its callback repaints and notifies
        // the settings window.
        new NoteEditor(W, Bounds, () => { Redraw(true); Program.NotifySettings(); }).Show();
    }

    private void DrawPrayer(Graphics g, Color fg, Color accent)
    {
        string city = Program.Cfg.Prayer.City;
        var next = Prayer.Next(city);
        var today = Prayer.Times(DateTime.Now, city);
        // Countdown from now to the next prayer time returned by Prayer.Next.
        TimeSpan left = next.Value - DateTime.Now;
        float x = 20 * S;
        using (var cf = F(13, FontStyle.Regular))
            Rtl(g, "الصلاة الجاية · " + city, cf, new RectangleF(x, 14 * S, Width - x * 2, 20 * S), Color.FromArgb(160, fg));
        using (var nf = F(26, FontStyle.Bold))
            Rtl(g, Prayer.Names[next.Key], nf, new RectangleF(x, 34 * S, Width - x * 2, 36 * S), fg);
        using (var tf = FL(24)) using (var tb = new SolidBrush(accent))
            g.DrawString("-" + ((int)left.TotalHours > 0 ? (int)left.TotalHours + ":" : "") + left.ToString(@"mm"), tf, tb, x, 38 * S);
        float y = 86 * S, rh = 33 * S;
        foreach (var key in Prayer.Keys)
        {
            var r = new RectangleF(12 * S, y, Width - 24 * S, rh - 4 * S);
            // A row is highlighted only if the next prayer falls today; after the day's last
            // prayer, no row is highlighted.
            bool isNext = key == next.Key && next.Value.Date == DateTime.Today;
            if (isNext)
                using (var p = Program.Round(r, 10 * S)) using (var tb = new SolidBrush(Color.FromArgb(46, accent))) g.FillPath(tb, p);
            Color tc = key == "sunrise" ? Color.FromArgb(120, fg) : fg;
            using (var f = F(14, isNext ? FontStyle.Bold : FontStyle.Regular))
            {
                Rtl(g, Prayer.Names[key], f, new RectangleF(r.X + 10 * S, r.Y + 6 * S, r.Width - 20 * S, 22 * S), tc);
                using var tb = new SolidBrush(tc);
                // The time is drawn left-to-right at the row's left while the name is
                // right-aligned in the same row.
                g.DrawString(today[key].ToString("h:mm"), f, tb, r.X + 10 * S, r.Y + 6 * S);
            }
            y += rh;
        }
    }

    private string RecycleInfo()
    {
        // cbSize must hold the struct size before the call, per the Win32 convention for sized
        // structs.
        var info = new Native.SHQUERYRBINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Native.SHQUERYRBINFO)) };
        Native.SHQueryRecycleBin(null, ref info);
        // The "count|size" string is both the recycle stamp and the data DrawRecycle shows, so a
        // repaint happens only when either value changes.
        return info.i64NumItems + "|" + info.i64Size;
    }
    private void DrawRecycle(Graphics g, Color fg, Color accent)
    {
        // Reads the counts from the stamp Redraw stored just before drawing; "0|0" covers a null
        // stamp.
        var parts = (lastStamp ?? "0|0").Split('|');
        long count = long.Parse(parts[0]), size = long.Parse(parts[1]);
        using (var icon = Native.ShellIcon("::{645FF040-5081-101B-9F08-00AA002F954E}", 96))
            if (icon != null) g.DrawImage(icon, (Width - 72 * S) / 2, 18 * S, 72 * S, 72 * S);
        using (var f = F(14, FontStyle.Bold)) Rtl(g, "سلة المحذوفات", f, new RectangleF(0, 98 * S, Width, 22 * S), fg, StringAlignment.Center);
        // Sizes under 1 GB show in whole MB (5,242,880 bytes gives "5 MB"); from 1 GB up they show
        // with one decimal, e.g. "1.5 GB".
        string info = count == 0 ? "فاضية" : count + " ملف · " + (size >= 1073741824 ? (size / 1073741824.0).ToString("0.0") + " GB" : (size / 1048576.0).ToString("0") + " MB");
        using (var f = F(12, FontStyle.Regular)) Rtl(g, info, f, new RectangleF(0, 122 * S, Width, 20 * S), Color.FromArgb(150, fg), StringAlignment.Center);
    }

    /// <summary>
    /// Only the left button starts a press; positions are taken in screen coordinates so they stay
    /// valid while the window moves.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button != MouseButtons.Left) return; downAt = Cursor.Position; grab = new Point(downAt.X - Left, downAt.Y - Top); pressed = true; dragging = false; }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!pressed) return;
        var cp = Cursor.Position;
        // Moving more than 5 unscaled pixels on either axis turns the press into a drag; smaller
        // movement still counts as a click.
        if (!dragging && (Math.Abs(cp.X - downAt.X) > 5 || Math.Abs(cp.Y - downAt.Y) > 5)) dragging = true;
        // Keeps the grab offset, so the point first pressed stays under the cursor.
        if (dragging) Location = new Point(cp.X - grab.X, cp.Y - grab.Y);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || !pressed) return; pressed = false;
        // A drag end saves the new position. A click runs the type's action, and e.Location is in
        // client coordinates, matching the rectangles recorded while drawing.
        if (dragging) { W.X = Left; W.Y = Top; Program.Save(); }
        else if (W.Type == "recycle") Program.Launch("shell:RecycleBinFolder");
        else if (W.Type == "pomodoro") PomoToggle();
        else if (W.Type == "note") NoteClick(e.Location);
    }
    /// <summary>
    /// Double-click opens settings only for types without a single-click action; the prayer widget
    /// opens the alerts page.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e) { if (W.Type != "recycle" && W.Type != "pomodoro" && W.Type != "note") Program.ShowSettings(W.Type == "prayer" ? "alerts" : "widgets"); }

    /// <summary>
    /// Called from Redraw on the UI thread. fetching and nextFetch keep it to one request at a
    /// time, and the city is read here before the thread switch.
    /// </summary>
    private void MaybeFetchWeather()
    {
        if (fetching || DateTime.Now < nextFetch) return;
        fetching = true;
        string city = W.City;
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            // Runs on a pool thread. The result is applied through BeginInvoke, so the weather
            // fields are only written on the UI thread; if BeginInvoke throws, the result is
            // dropped.
            var d = Weather.Fetch(city);
            try
            {
                // A success schedules the next fetch in 30 minutes and an error in 2. The version
                // bump changes the stamp for later ticks.
                BeginInvoke(new Action(() => { weather = d; fetching = false; weatherVersion++; nextFetch = DateTime.Now.AddMinutes(d.Error == null ? 30 : 2); Redraw(true); }));
            }
            catch { }
        });
    }

    private void DrawWeather(Graphics g, Color fg, Color accent)
    {
        float x = 20 * S;
        // Shows a loading text before the first result, or the error message, centred vertically.
        if (weather == null || weather.Error != null)
        {
            using var f = F(14, FontStyle.Regular);
            Rtl(g, weather == null ? "بيجيب الطقس..." : weather.Error, f, new RectangleF(x, Height / 2f - 12 * S, Width - x * 2, 26 * S), Color.FromArgb(170, fg), StringAlignment.Center);
            return;
        }
        // The icon is a 92-unit square at the left; place, temperature and description are
        // right-aligned beside it.
        Weather.Icon(g, weather.Code, new RectangleF(x, 26 * S, 92 * S, 92 * S));
        using (var f = F(15, FontStyle.Bold)) Rtl(g, weather.Place, f, new RectangleF(x, 16 * S, Width - x * 2, 22 * S), fg);
        using (var f = FL(54)) using (var fmt = new StringFormat(StringFormatFlags.DirectionRightToLeft)) using (var b = new SolidBrush(fg))
            g.DrawString(Math.Round(weather.Temp) + "°", f, b, new RectangleF(x, 36 * S, Width - x * 2, 70 * S), fmt);
        using (var f = F(14, FontStyle.Regular)) Rtl(g, Weather.Describe(weather.Code), f, new RectangleF(x, 104 * S, Width - x * 2, 22 * S), Color.FromArgb(200, fg));
        using (var f = F(12, FontStyle.Regular))
            Rtl(g, "↑" + Math.Round(weather.Max) + "°  ↓" + Math.Round(weather.Min) + "°  ·  رطوبة " + weather.Humidity + "%  ·  رياح " + Math.Round(weather.Wind) + " كم/س",
                f, new RectangleF(x, Height - 34 * S, Width - x * 2, 20 * S), Color.FromArgb(150, fg));
    }

    private void SampleNet() // bytes/sec across all live adapters since last sample
    {
        // Sums the counters of adapters that are up and not loopback; an adapter whose statistics
        // throw is skipped. The first call only stores the baseline.
        long rx = 0, tx = 0;
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
            try { var st = ni.GetIPStatistics(); rx += st.BytesReceived; tx += st.BytesSent; } catch { }
        }
        var now = DateTime.Now;
        if (lastRx >= 0)
        {
            // Elapsed time is floored at 0.2 s, so a forced redraw right after a tick does not
            // inflate the rate. Negative deltas are clamped to 0. For example, 3,000,000 bytes
            // over 2 s gives 1,500,000 B/s.
            double sec = Math.Max(0.2, (now - lastNet).TotalSeconds);
            rxHist.Add(Math.Max(0, (rx - lastRx) / sec));
            txHist.Add(Math.Max(0, (tx - lastTx) / sec));
            // Only the newest 60 samples are kept, trimmed from the front.
            if (rxHist.Count > 60) { rxHist.RemoveAt(0); txHist.RemoveAt(0); }
        }
        lastRx = rx; lastTx = tx; lastNet = now;
    }
    /// <summary>
    /// Rates of 1,048,576 B/s or more show in MB/s with one decimal (1,500,000 gives "1.4 MB/s");
    /// lower rates show in whole KB/s (50,000 gives "49 KB/s").
    /// </summary>
    private static string Speed(double bps) => bps >= 1048576 ? (bps / 1048576).ToString("0.0") + " MB/s" : (bps / 1024).ToString("0") + " KB/s";

    private void DrawNetwork(Graphics g, Color fg, Color accent)
    {
        float x = 20 * S;
        double rx = rxHist.Count > 0 ? rxHist[rxHist.Count - 1] : 0, tx = txHist.Count > 0 ? txHist[txHist.Count - 1] : 0;
        using (var f = F(14, FontStyle.Bold)) Rtl(g, "سرعة النت", f, new RectangleF(x, 16 * S, Width - x * 2, 22 * S), fg);
        using (var f = FL(26)) using (var b = new SolidBrush(fg)) g.DrawString("↓ " + Speed(rx), f, b, x, 40 * S);
        using (var f = F(13, FontStyle.Regular)) using (var b = new SolidBrush(Color.FromArgb(160, fg))) g.DrawString("↑ " + Speed(tx), f, b, x + 2 * S, 78 * S);
        var chart = new RectangleF(x, 104 * S, Width - x * 2, Height - 104 * S - 16 * S);
        // A shared scale for both lines, floored at 64 KB/s so idle traffic does not fill the
        // chart.
        double max = Math.Max(64 * 1024, Math.Max(txHist.DefaultIfEmpty(0).Max(), rxHist.DefaultIfEmpty(0).Max()));
        Action<List<double>, Color, bool> line = (hist, c, fill) =>
        {
            // DrawLines needs at least two points, so one sample draws nothing.
            if (hist.Count < 2) return;
            var pts = new List<PointF>();
            for (int i = 0; i < hist.Count; i++)
                pts.Add(new PointF(chart.Right - (hist.Count - 1 - i) * chart.Width / 59f, chart.Bottom - (float)(hist[i] / max) * chart.Height));
            if (fill)
            {
                // Adds two baseline points under the last and first samples to close the area for
                // filling.
                var poly = new List<PointF>(pts) { new PointF(pts[pts.Count - 1].X, chart.Bottom), new PointF(pts[0].X, chart.Bottom) };
                using var gb = new LinearGradientBrush(chart, Color.FromArgb(90, c), Color.FromArgb(0, c), 90);
                g.FillPolygon(gb, poly.ToArray());
            }
            using var pen = new Pen(c, 2 * S) { LineJoin = LineJoin.Round };
            g.DrawLines(pen, pts.ToArray());
        };
        // Upload is drawn first, so the filled download line lies on top.
        line(txHist, Color.FromArgb(150, fg), false);
        line(rxHist, accent, true);
    }

    /// <summary>
    /// Duration in minutes comes from Variant when it parses as a positive integer, otherwise 25.
    /// </summary>
    private int PomoMinutes => int.TryParse(W.Variant, out int m) && m > 0 ? m : 25;
    /// <summary>
    /// Running: end minus now, which can go negative until PomoTick stops it. Paused: the stored
    /// pomoLeft. Idle: the full duration.
    /// </summary>
    private TimeSpan PomoRemaining() => pomoRunning ? pomoEnd - DateTime.Now : (pomoLeft > TimeSpan.Zero ? pomoLeft : TimeSpan.FromMinutes(PomoMinutes));
    private void PomoToggle()
    {
        // Pausing stores the time left. Starting sets end = now + remaining, so a resume continues
        // from pomoLeft and a fresh start uses the full length.
        if (pomoRunning) { pomoLeft = pomoEnd - DateTime.Now; pomoRunning = false; }
        else { pomoEnd = DateTime.Now + PomoRemaining(); pomoRunning = true; }
        Redraw(true);
    }
    private void PomoTick()
    {
        // Once the end time passes, it resets to idle (the display returns to the full duration),
        // plays a sound, and shows a 5-second tray balloon if the tray exists.
        if (!pomoRunning || DateTime.Now < pomoEnd) return;
        pomoRunning = false; pomoLeft = TimeSpan.Zero;
        System.Media.SystemSounds.Exclamation.Play();
        if (Program.tray != null) Program.tray.ShowBalloonTip(5000, "Ninja Desktop", "خلص الوقت! خد بريك ☕", ToolTipIcon.Info);
    }

    private void DrawPomodoro(Graphics g, Color fg, Color accent)
    {
        var left = PomoRemaining();
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        float r = 150 * S, cx = Width / 2f, cy = 22 * S + r / 2;
        var ring = new RectangleF(cx - r / 2, cy - r / 2, r, r);
        using (var bg = new Pen(Color.FromArgb(30, fg), 9 * S)) g.DrawEllipse(bg, ring);
        // Remaining fraction of the full length: 10 minutes left of 25 gives 0.4, which is a 144°
        // arc.
        float frac = (float)(left.TotalSeconds / (PomoMinutes * 60));
        if (frac > 0.001f)
        {
            using var arc = new Pen(accent, 9 * S) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // The arc starts at 12 o'clock (-90°) and sweeps clockwise.
            g.DrawArc(arc, ring, -90, 360 * frac);
        }
        using (var tf = FL(38))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        using (var tb = new SolidBrush(fg))
            g.DrawString(left.ToString(@"mm\:ss"), tf, tb, ring, sf);
        // The hint follows the three states: running, paused with time left, or idle.
        string hint = pomoRunning ? "ركّز… اضغط للإيقاف" : (pomoLeft > TimeSpan.Zero ? "متوقف — اضغط للاستكمال" : "اضغط عشان تبدأ " + PomoMinutes + " دقيقة");
        using var hf = F(12.5f, FontStyle.Regular);
        Rtl(g, hint, hf, new RectangleF(10 * S, Height - 46 * S, Width - 20 * S, 22 * S), Color.FromArgb(170, fg), StringAlignment.Center);
    }

    /// <summary>
    /// Disposes the timer along with the form.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) tick.Dispose(); base.Dispose(disposing); }
}
