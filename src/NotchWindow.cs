/*
 * Draws a non-activating overlay at the top centre of the primary screen as a black rounded pill
 * whose size eases toward a target picked from the current state: a short message, media (compact,
 * or expanded on hover), a running power timer, or an idle clock. A one-second poll asks the
 * system media session manager for title, artist, playback state and thumbnail. When no session
 * reports media, it falls back to the loudest audio session's peak meter and window title, and it
 * hides the pill while a fullscreen app is in front. Each poll, hover change, message or click
 * restarts the animation timer. Step eases the size, renders into an off-screen bitmap and pushes
 * it to the layered window, then stops itself once settled with nothing moving. Clicks dismiss a
 * message, open timer settings, or send previous/play/next to the media session or, as app
 * commands, to the audio app's window.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Dynamic Island notch: a black pill at the top-center that shrinks and
/// expands smoothly — idle → timer → music controls.
/// </summary>
class NotchWindow : LayeredForm
{
    /// <summary>
    /// Ticks Step every 16 ms while the size is moving and every 33 ms once settled. Step stops it
    /// when idle, so every state change must call anim.Start() or the pill will not redraw.
    /// </summary>
    readonly Timer anim = new Timer { Interval = 16 };
    readonly WidgetCfg W;
    /// <summary>
    /// Off-screen ARGB frame, created once at the fixed window size in Render and reused for every
    /// frame.
    /// </summary>
    Bitmap buf;
    /// <summary>
    /// The message is shown only while DateTime.Now &lt; msgUntil; moving msgUntil to now ends it
    /// early.
    /// </summary>
    string msg;
    DateTime msgUntil;
    readonly float S = Program.S;

    public NotchWindow(WidgetCfg w)
    {
        W = w;
        // The window is sized once to the largest pill plus margin (440×132 against a 420×120 pill
        // drawn 6 px down) and never resizes. The pill is painted inside it and the rest stays
        // transparent.
        maxW = 440 * S;
        maxH = 132 * S;
        Size = new Size((int)maxW, (int)maxH);
        var scr = Screen.PrimaryScreen.Bounds;
        // Centres the window horizontally and places it flush with the top of the primary screen.
        Location = new Point(scr.Left + (scr.Width - Width) / 2, scr.Top);
        TopMost = true;
        anim.Tick += (s, e) => Step();
        poll.Tick += (s, e) => Poll();
        var cm = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        cm.Items.Add("إعدادات النوتش", null, (s, e) => Program.ShowSettings("widgets"));
        // Hiding disables the widget in its config, saves it, reloads the widgets and tells the
        // settings UI.
        cm.Items.Add("إخفاء النوتش", null, (s, e) => { W.Enabled = false; Program.Save(); Program.ReloadWidgets(); Program.NotifySettings(); });
        ContextMenuStrip = cm;
    }

    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ExStyle |= 0x08000008; return cp; } // no-activate + topmost
    }
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Polls once before the timer starts so media state is known at once; Step then draws the
        // first frame.
        Poll();
        poll.Start();
        Step();
    }

    // ── animation state ────────────────────────────────────────────
    float curW, curH;
    float phase;                       // bars animation
    RectangleF pill, btnPrev, btnPlay, btnNext;
    readonly float maxW, maxH;

    /// <summary>
    /// The order of checks is the priority: fullscreen hides all, then the message, hovered media,
    /// compact media, the timer (40 px wider on hover), then the clock. The "media" variant
    /// collapses to empty when idle. An empty size makes Step shrink the pill to 0.
    /// </summary>
    SizeF Target()
    {
        if (fullscreen) return SizeF.Empty;
        if (msg != null && DateTime.Now < msgUntil) return new SizeF(380 * S, 40 * S);
        if (hasMedia && hover) return new SizeF(420 * S, 120 * S);
        if (hasMedia) return new SizeF(250 * S, 36 * S);
        if (PowerTimer.Active) return new SizeF((hover ? 270 : 230) * S, 36 * S);
        if (W.Variant != "media") return new SizeF((hover ? 160 : 130) * S, 34 * S); // clock idle
        return SizeF.Empty;
    }

    // ── media state ────────────────────────────────────────────────
    Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager mgr;
    Windows.Media.Control.GlobalSystemMediaTransportControlsSession session;
    string title = "", artist = "";
    Bitmap art;
    string artKey = "";
    bool playing, hasMedia, hover, polling;
    bool fullscreen;                  // a fullscreen app is in focus → hide
    Timer poll = new Timer { Interval = 1000 };

    // Fallbacks for apps that don't publish SMTC (browsers): audio peak meter
    // + the app name and window title.
    bool viaAudio;
    int audioPid;
    IntPtr audioHwnd;
    AudioSessions.IAudioMeterInformation meter;
    /// <summary>
    /// Filled only by Step from the meter, and read by DrawBars to scale bar heights.
    /// </summary>
    float level;                       // smoothed peak 0..1
    DateTime lastSound;
    /// <summary>
    /// Per process id, caches the app name and its shell icon so they are looked up once and not on
    /// every poll.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<int, Tuple<string, Bitmap>> appCache
        = new System.Collections.Generic.Dictionary<int, Tuple<string, Bitmap>>();

    /// <summary>
    /// Runs as async void from the timer. The polling flag stops a second query while awaits are
    /// pending; the fullscreen check comes before that guard, so hiding still reacts during a slow
    /// query.
    /// </summary>
    async void Poll()
    {
        Native.KeepTopmost(Handle);
        bool fs = Native.ForegroundIsFullscreen();
        if (fs != fullscreen) { fullscreen = fs; anim.Start(); }
        if (polling) return;
        polling = true;
        try
        {
            // The session manager is requested once and reused on later polls.
            if (mgr == null) mgr = await Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            session = mgr.GetCurrentSession();
            if (session == null) { hasMedia = false; playing = false; }
            else
            {
                var pb = session.GetPlaybackInfo();
                playing = pb.PlaybackStatus == Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                var props = await session.TryGetMediaPropertiesAsync();
                title = props.Title ?? "";
                artist = props.Artist ?? "";
                // Needs a non-empty title and a Playing or Paused status. For example, a stopped
                // session with a title counts as no media and drops to the audio fallback.
                hasMedia = title.Length > 0 && (playing || pb.PlaybackStatus == Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused);
                var key = title + "|" + artist;
                // Artwork is reloaded only when the title|artist key changes, not on every poll.
                if (key != artKey)
                {
                    artKey = key;
                    // Cached app icons can be the current art, so the old art is disposed only
                    // when no cache entry shares it.
                    if (art != null && !appCache.Values.Any(v => ReferenceEquals(v.Item2, art))) art.Dispose();
                    art = null;
                    if (props.Thumbnail != null) try
                    {
                        using (var raw = await props.Thumbnail.OpenReadAsync())
                        using (var stream = raw.AsStreamForRead())
                        using (var ms = new System.IO.MemoryStream())
                        {
                            stream.CopyTo(ms);
                            ms.Position = 0;
                            // The decoded image is copied into a new Bitmap so the picture
                            // outlives the memory stream disposed right after.
                            using (var img = Image.FromStream(ms)) art = new Bitmap(img);
                        }
                    }
                    catch { }
                }
            }
        }
        catch { hasMedia = false; }
        finally { polling = false; }
        // The peak meter is kept only while the audio fallback is driving the display; once a
        // media session reports media, the fallback is skipped and dropped with its meter.
        if (hasMedia) { viaAudio = false; audioPid = 0; meter = null; } else AudioFallback();
        anim.Start();
    }

    /// <summary>
    /// Treats the loudest audio session as playing media: the app name becomes the artist, the
    /// window title the song, and the cached icon the art.
    /// </summary>
    void AudioFallback()
    {
        int pid; float peak;
        var m = AudioSessions.Loudest(out pid, out peak);
        if (m != null)
        {
            viaAudio = true;
            meter = m;
            lastSound = DateTime.Now;
            playing = true; hasMedia = true;
            Tuple<string, Bitmap> info;
            if (!appCache.TryGetValue(pid, out info))
            {
                string appName;
                AudioSessions.TitleFor(pid, out appName, out audioHwnd);
                var exe = AudioSessions.ExePath(pid);
                // The icon is fetched at 96 px when the exe path is known; otherwise art stays
                // null and DrawArt paints a gradient.
                info = Tuple.Create(appName, exe != null ? Native.ShellIcon(exe, 96) : null);
                appCache[pid] = info;
            }
            artist = info.Item1;
            title = AudioSessions.WindowTitle(pid, info.Item1, out audioHwnd);
            // Art is swapped only when the process changes. artKey becomes "pid"+pid, so a later
            // media session with any title|artist key reloads its thumbnail.
            if (pid != audioPid) { audioPid = pid; artKey = "pid" + pid; art = info.Item2; }
        }
        else if (viaAudio)
        {
            // session closed/paused — keep showing paused for 12s, then hide
            if ((DateTime.Now - lastSound).TotalSeconds < 12) { hasMedia = true; playing = false; }
            else { viaAudio = false; audioPid = 0; meter = null; hasMedia = false; playing = false; }
        }
    }

    /// <summary>
    /// Eases 28% of the remaining gap per tick. From 0 toward 250 the width goes 70, 120.4, 156.1
    /// and so on, and snaps to the target once both sizes are within 0.5 px.
    /// </summary>
    void Step()
    {
        if (viaAudio && meter != null)
        {
            float pk;
            // Blends the peak into level only when GetPeakValue returns 0. For example, level 0.2
            // and peak 0.6 give 0.11 + 0.27 = 0.38.
            if (meter.GetPeakValue(out pk) == 0) level = level * 0.55f + pk * 0.45f;
        }
        var target = Target();
        curW += (target.Width - curW) * 0.28f;
        curH += (target.Height - curH) * 0.28f;
        bool settled = Math.Abs(target.Width - curW) < 0.5f && Math.Abs(target.Height - curH) < 0.5f;
        if (settled) { curW = target.Width; curH = target.Height; }
        phase += 0.16f;
        anim.Interval = settled ? 33 : 16;     // ease-off after animating
        Render();
        // Keeps ticking while media plays so the bars keep moving, even after the size settles.
        if (settled && (!playing || !hasMedia || fullscreen)) anim.Stop(); // bars idle — save CPU
    }

    void Render()
    {
        if (buf == null) buf = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        using (var g = Program.Gfx(buf))
        {
            g.Clear(Color.Transparent);
            if (curW >= 2 && curH >= 2)
            {
                // The pill sits 6*S below the window top, centred in the wider window.
                pill = new RectangleF((Width - curW) / 2f, 6 * S, curW, curH);
                // Radius is half the height, capped at 30*S: the compact pill gets fully round
                // ends, and the tall expanded one gets capped corners.
                float rad = Math.Min(curH / 2f, 30 * S);
                using (var path = Program.Round(pill, rad))
                {
                    using (var b = new SolidBrush(Color.FromArgb(252, 0, 0, 0))) g.FillPath(b, path);
                    using (var pen = new Pen(Color.FromArgb(30, 255, 255, 255), 1 * S)) g.DrawPath(pen, path);
                    // Clips content to the pill's shape so text and art never draw outside it
                    // while it grows.
                    g.SetClip(path);
                    // Switches to the expanded view only above 0.6 and fades it in over the rest.
                    // For example, curH = 102*S gives content 0.85 and fade (0.85-0.6)/0.4 =
                    // 0.625.
                    float content = Math.Min(1f, curH / (120 * S));       // 0 compact … 1 expanded
                    if (msg != null && DateTime.Now < msgUntil) DrawMessage(g);
                    else if (hasMedia && content > 0.6f) DrawExpanded(g, (content - 0.6f) / 0.4f);
                    else if (hasMedia) DrawCompact(g);
                    else if (PowerTimer.Active) DrawTimer(g);
                    else DrawIdle(g);
                    g.ResetClip();
                }
            }
        }
        // Every frame is pushed whole with full alpha at the window's current position.
        Native.Push(Handle, buf, Left, Top, 255);
    }

    /// <summary>
    /// Fills a rounded rect with the art, stretched to r by a texture transform. Without art it
    /// uses a gradient from the widget colour.
    /// </summary>
    void DrawArt(Graphics g, RectangleF r, float rad)
    {
        using (var path = Program.Round(r, rad))
        {
            if (art != null) using (var tb = new TextureBrush(art, WrapMode.Clamp))
                {
                    var m = new Matrix();
                    m.Translate(r.X, r.Y);
                    m.Scale(r.Width / art.Width, r.Height / art.Height);
                    tb.Transform = m;
                    g.FillPath(tb, path);
                }
            else using (var b = new LinearGradientBrush(r, Program.ParseColor(W.Color), Color.FromArgb(40, 40, 60), 45f))
                    g.FillPath(b, path);
        }
    }

    /// <summary>
    /// Draws four bars ending at right, each 3.2*S wide at 5.5*S spacing, with heights from a sine
    /// of phase at a different speed and offset per bar.
    /// </summary>
    void DrawBars(Graphics g, float right, float cy, float h, Color c)
    {
        for (int i = 0; i < 4; i++)
        {
            // In audio mode with level 0.25 and amt 0.5: min(1, 0.6) * (0.35 + 0.325) = 0.405,
            // plus 0.2 gives a frac of 0.605. When paused, every bar is a flat 0.25.
            float amt = (float)Math.Abs(Math.Sin(phase * (0.9 + i * 0.37) + i * 1.3));
            float frac = playing
                ? (viaAudio ? 0.2f + Math.Min(1f, level * 2.4f) * (0.35f + 0.65f * amt) // real audio level
                            : 0.35f + 0.65f * amt)                                       // idle sweep
                : 0.25f;
            // Bars never go below 3*S tall, so they stay visible when quiet.
            float bh = Math.Max(3 * S, h * frac);
            float x = right - (4 - i) * 5.5f * S;
            using (var p = Program.Round(new RectangleF(x, cy - bh / 2f, 3.2f * S, bh), 1.6f * S))
            using (var b = new SolidBrush(c)) g.FillPath(b, p);
        }
    }

    /// <summary>
    /// Puts the art inset 6*S at the left and the bars at the right, with the clock centred over
    /// the whole pill between them.
    /// </summary>
    void DrawCompact(Graphics g)
    {
        float h = pill.Height;
        float artSize = h - 12 * S;
        DrawArt(g, new RectangleF(pill.X + 6 * S, pill.Y + 6 * S, artSize, artSize), 7 * S);
        DrawBars(g, pill.Right - 12 * S, pill.Y + h / 2f, h * 0.5f, Program.ParseColor(W.Color));
        DrawClock(g, pill, 13);
    }

    /// <summary>
    /// Draws the 12-hour h:mm time centred in r, with px scaled by S.
    /// </summary>
    void DrawClock(Graphics g, RectangleF r, float px)
    {
        using (var f = new Font("Segoe UI", px * S, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var b = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString(DateTime.Now.ToString("h:mm"), f, b, r, sf);
    }

    /// <summary>Temporarily replaces the Dynamic Island content (e.g. "🔒 تم قفل Windows").</summary>
    public void ShowMessage(string text, int seconds)
    {
        // Sets the text and its expiry and wakes the animation so Target grows the pill to the
        // message size.
        msg = text;
        msgUntil = DateTime.Now.AddSeconds(seconds);
        anim.Start();
        // This one-shot timer fires just after the message expires to restart the animation,
        // because otherwise nothing wakes the settled animation to shrink the pill back. It
        // disposes itself after its single tick, and wakes no notch that has closed meanwhile.
        var t = new Timer { Interval = seconds * 1000 + 100 };
        t.Tick += (s, e) => { t.Stop(); t.Dispose(); if (!IsDisposed) anim.Start(); };  // collapse back when done
        t.Start();
    }

    void DrawMessage(Graphics g)
    {
        // Puts a widget-coloured dot at the right end; the text runs right-to-left in the width
        // left over, trimmed with an ellipsis.
        float cy = pill.Y + pill.Height / 2f, d = 9 * S, dotX = pill.Right - 24 * S;
        using (var b = new SolidBrush(Program.ParseColor(W.Color))) g.FillEllipse(b, dotX - d, cy - d, d * 2, d * 2);
        using (var f = new Font("Segoe UI", 13 * S, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var b = new SolidBrush(Color.White))
        using (var sf = new StringFormat(StringFormatFlags.DirectionRightToLeft | StringFormatFlags.NoWrap)
               { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
            g.DrawString(msg, f, b, new RectangleF(pill.X + 14 * S, pill.Y, pill.Width - 52 * S, pill.Height), sf);
    }

    void DrawTimer(Graphics g)
    {
        var rem = PowerTimer.Remaining;
        // Clamps a negative remaining time to zero so an overdue timer shows 00:00.
        if (rem < TimeSpan.Zero) rem = TimeSpan.Zero;
        float cy = pill.Y + pill.Height / 2f, d = 7 * S;
        float dotX = pill.X + 20 * S;
        using (var b = new SolidBrush(Color.FromArgb(253, 196, 56))) g.FillEllipse(b, dotX - d, cy - d, d * 2, d * 2);
        // An offset black circle over the yellow disk leaves a crescent.
        using (var ph = new SolidBrush(Color.Black))             // moon phase
            g.FillEllipse(ph, dotX - d * 0.35f, cy - d * 1.15f, d * 1.8f, d * 1.8f);
        DrawClock(g, pill, 13);
        // remaining time + action
        string t = (PowerTimer.Paused ? "⏸ " : "") + (rem.TotalHours >= 1 ? ((int)rem.TotalHours) + ":" + rem.ToString("mm\\:ss") : rem.ToString("mm\\:ss"));
        using (var f = new Font("Segoe UI", 14 * S, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var b = new SolidBrush(Color.White))
        using (var sf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            g.DrawString(t, f, b, new RectangleF(pill.X, pill.Y, pill.Width - 16 * S, pill.Height), sf);
        // The action name is shown only on hover, when Target has widened the pill to make room.
        if (hover)
        {
            using (var f = new Font("Segoe UI", 11 * S, GraphicsUnit.Pixel))
            using (var b = new SolidBrush(Color.FromArgb(160, 255, 255, 255)))
                g.DrawString(PowerTimer.ActionName, f, b, dotX + 14 * S, cy - 7 * S);
        }
    }

    void DrawIdle(Graphics g)
    {
        DrawClock(g, pill, 14);
    }

    void DrawExpanded(Graphics g, float fadeIn)
    {
        // Title, time and artist fade in together; the time and artist scale this alpha to 170/255
        // and 150/255, so at full fade they reach 170 and 150.
        int alpha = (int)(255 * Math.Min(1f, fadeIn));
        float pad = 16 * S, artSize = pill.Height - pad * 2;
        DrawArt(g, new RectangleF(pill.X + pad, pill.Y + pad, artSize, artSize), 14 * S);
        // Text width leaves 30*S beside the right padding for the bars.
        float sx = pill.X + pad * 2 + artSize, avail = pill.Right - sx - pad - 30 * S; // room for bars
        using (var f = new Font("Segoe UI", 15 * S, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var b = new SolidBrush(Color.FromArgb(alpha, 255, 255, 255)))
        using (var sf = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter })
            g.DrawString(title, f, b, new RectangleF(sx, pill.Y + pad + 2 * S, avail, 22 * S), sf);
        using (var f = new Font("Segoe UI", 12 * S, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var b = new SolidBrush(Color.FromArgb(alpha * 170 / 255, 255, 255, 255)))
            g.DrawString(DateTime.Now.ToString("h:mm"), f, b, sx, pill.Bottom - pad - 22 * S);
        using (var f = new Font("Segoe UI", 12.5f * S, GraphicsUnit.Pixel))
        using (var b = new SolidBrush(Color.FromArgb(alpha * 150 / 255, 255, 255, 255)))
        using (var sf = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter })
            g.DrawString(artist, f, b, new RectangleF(sx, pill.Y + pad + 24 * S, avail, 20 * S), sf);
        DrawBars(g, pill.Right - pad, pill.Y + pad + 14 * S, 18 * S, Program.ParseColor(W.Color));
        // prev / play / next buttons
        float cy = pill.Bottom - pad - 14 * S, cx = sx + avail / 2f + 10 * S, gap = 54 * S, bs = 30 * S;
        btnPrev = new RectangleF(cx - gap - bs / 2f, cy - bs / 2f, bs, bs);
        btnPlay = new RectangleF(cx - bs / 2f, cy - bs / 2f, bs, bs);
        btnNext = new RectangleF(cx + gap - bs / 2f, cy - bs / 2f, bs, bs);
        using (var b = new SolidBrush(Color.FromArgb(alpha, 255, 255, 255)))
        {
            Skip(g, b, btnPrev, false);
            Skip(g, b, btnNext, true);
            var p = new PointF(btnPlay.X + bs / 2f, btnPlay.Y + bs / 2f);
            float e = 8 * S;
            // Shows two pause bars while playing, otherwise a play triangle.
            if (playing) { g.FillRectangle(b, p.X - e, p.Y - e, e * 0.7f, e * 2); g.FillRectangle(b, p.X + e * 0.3f, p.Y - e, e * 0.7f, e * 2); }
            else g.FillPolygon(b, new[] { new PointF(p.X - e * 0.7f, p.Y - e), new PointF(p.X + e, p.Y), new PointF(p.X - e * 0.7f, p.Y + e) });
        }
    }

    /// <summary>
    /// Draws two triangles pointing in the skip direction and a bar at the outer edge (right for
    /// next, left for previous).
    /// </summary>
    void Skip(Graphics g, Brush b, RectangleF r, bool forward)
    {
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, e = 6 * S;
        float dir = forward ? 1 : -1;
        for (int i = 0; i < 2; i++)
        {
            float x = cx + dir * (i * e - e * 0.5f);
            g.FillPolygon(b, new[] { new PointF(x - dir * e * 0.5f, cy - e), new PointF(x + dir * e * 0.5f, cy), new PointF(x - dir * e * 0.5f, cy + e) });
        }
        g.FillRectangle(b, forward ? cx + e * 1.1f : cx - e * 1.1f - 2 * S, cy - e, 2 * S, e * 2);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Hover follows the drawn pill, not the whole transparent window; a change restarts the
        // animation so Target can resize.
        bool h = pill.Contains(e.Location);
        if (h != hover) { hover = h; anim.Start(); }
        Cursor = hover && (btnPrev.Contains(e.Location) || btnPlay.Contains(e.Location) || btnNext.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
    }
    protected override void OnMouseLeave(EventArgs e) { if (hover) { hover = false; anim.Start(); } }
    /// <summary>
    /// Handles left clicks in priority order: dismiss a message, open timer settings, send app
    /// commands in audio mode, or drive the media session.
    /// </summary>
    async protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            // Clicking a message stops its sound and expires it at once, so Target shrinks the
            // pill back.
            if (msg != null && DateTime.Now < msgUntil) { Sound.Stop(); msgUntil = DateTime.Now; anim.Start(); }
            else if (!hasMedia)
            {
                if (PowerTimer.Active) Program.ShowSettings("timer");
            }
            else if (viaAudio)
            {
                // no SMTC — send media-key app commands to the app's window;
                // play/pause state is toggled locally
                int key = btnPrev.Contains(e.Location) ? 12 : (btnNext.Contains(e.Location) ? 11 : 14);
                // Prev maps to 12, next to 11, anything else to 14, shifted into the high word (14
                // << 16 = 0xE0000). It is posted only when a window was found.
                if (audioHwnd != IntPtr.Zero) Native.PostMessage(audioHwnd, 793, audioHwnd, (IntPtr)(key << 16));
                // Play/pause is flipped locally, and lastSound is reset so the 12-second paused
                // grace starts again.
                if (key == 14) { playing = !playing; lastSound = DateTime.Now; anim.Start(); }
            }
            else if (session != null)
            {
                try
                {
                    if (btnPrev.Contains(e.Location)) await session.TrySkipPreviousAsync();
                    else if (btnNext.Contains(e.Location)) await session.TrySkipNextAsync();
                    else if (pill.Contains(e.Location)) { await session.TryTogglePlayPauseAsync(); playing = !playing; anim.Start(); }
                }
                catch { }
                // Re-polls after the command so the title and state update without waiting up to a
                // second.
                Poll();
            }
        }
    }
    protected override void Dispose(bool disposing)
    {
        // Releases both timers and the frame buffer; the art bitmaps and cached icons are not
        // disposed here.
        if (disposing) { anim.Dispose(); poll.Dispose(); if (buf != null) buf.Dispose(); }
        base.Dispose(disposing);
    }
}
