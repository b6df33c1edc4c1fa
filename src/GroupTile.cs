using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// A group's tile on the desktop: its colour, name and first item icons. A drag moves it, a click
/// (or hover, with OpenOnHover) opens its panel.
/// </summary>
internal class GroupTile : LayeredForm
{
    public const int Side = 112;
    public readonly GroupCfg G;
    private Point downAt, grab;
    private bool pressed, dragging;
    private GroupPanel panel;
    private DateTime panelClosed;

    public GroupTile(GroupCfg g, Point arranged)
    {
        G = g;
        int side = (int)(Side * Program.S);
        Size = new Size(side, side);
        // -1 marks a group with no saved place: it takes its place in the arrangement.
        Location = g.X < 0 || g.Y < 0 ? arranged : new Point(g.X, g.Y);
        Cursor = Cursors.Hand;
    }

    protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ExStyle |= 0x08000000; return cp; } }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Native.SetWindowLongPtr(Handle, -8, Native.FindWindow("Progman", null)); }
    protected override void OnShown(EventArgs e) { base.OnShown(e); Redraw(); }

    public void Redraw()
    {
        if (IsDisposed) return;
        float s = Program.S;
        Tokens.Panel(Program.Cfg.Theme, out var bg, out var fg, out _, out var border);
        Color accent = Program.ParseColor(G.Color);
        var bmp = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Program.Gfx(bmp))
        {
            var rect = new RectangleF(s, s, Width - 2 * s, Height - 2 * s);
            using (var path = Program.Round(rect, (Tokens.Apple ? 28 : 22) * s))
            {
                using (var b = new SolidBrush(Color.FromArgb(Math.Min((int)bg.A, Tokens.Apple ? 190 : 215), bg))) g.FillPath(b, path);
                using (var gl = new LinearGradientBrush(rect, Color.FromArgb(Tokens.Apple ? 40 : 90, accent), Color.FromArgb(0, accent), 120f)) g.FillPath(gl, path);
                using (var pe = new Pen(Tokens.Apple ? border : Color.FromArgb(120, accent), s)) g.DrawPath(pe, path);
            }
            // A 2x2 grid of the first four items.
            var items = Program.Items(G).Take(4).ToList();
            float cell = 30 * s, gap = 8 * s, x0 = (Width - cell * 2 - gap) / 2f, y0 = 14 * s;
            for (int i = 0; i < items.Count; i++)
                GroupPanel.DrawIcon(g, items[i], new RectangleF(x0 + (1 - i % 2) * (cell + gap), y0 + i / 2 * (cell + gap), cell, cell), accent, fg);
            using (var f = new Font("Segoe UI", 13 * s, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var b = new SolidBrush(fg))
            using (var sf = new StringFormat(StringFormatFlags.DirectionRightToLeft | StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                g.DrawString(G.Name ?? "", f, b, new RectangleF(6 * s, Height - 32 * s, Width - 12 * s, 22 * s), sf);
        }
        Push(bmp);
    }

    private void OpenPanel()
    {
        // A click that closed the panel by taking its focus does not open it again.
        if (panel != null && !panel.IsDisposed || (DateTime.Now - panelClosed).TotalMilliseconds < 250) return;
        panel = new GroupPanel(G, Bounds);
        panel.FormClosed += (_, _) => panelClosed = DateTime.Now;
        panel.Show();
        panel.Activate();
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); if (Program.Cfg.OpenOnHover && !pressed) OpenPanel(); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button != MouseButtons.Left) return; downAt = Cursor.Position; grab = new Point(downAt.X - Left, downAt.Y - Top); pressed = true; dragging = false; }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!pressed) return;
        var cp = Cursor.Position;
        if (!dragging && (Math.Abs(cp.X - downAt.X) > 5 || Math.Abs(cp.Y - downAt.Y) > 5)) dragging = true;
        if (dragging) Location = new Point(cp.X - grab.X, cp.Y - grab.Y);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || !pressed) return;
        pressed = false;
        if (dragging) { G.X = Left; G.Y = Top; Program.Save(); }
        else OpenPanel();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (panel != null && !panel.IsDisposed) panel.Close();
        base.OnFormClosed(e);
    }
}

/// <summary>
/// The popup beside a tile listing the group's items in its panel style (grid, list, iphone).
/// A click launches an item and closes the panel; so does losing focus.
/// </summary>
internal class GroupPanel : LayeredForm
{
    private readonly GroupCfg G;
    private readonly List<string> items;
    private readonly List<RectangleF> cells = new List<RectangleF>();
    private readonly string style;
    private readonly float cellW, cellH;
    private readonly int cols;
    private int hot = -1;
    private float S => Program.S;

    public GroupPanel(GroupCfg g, Rectangle tile)
    {
        G = g;
        items = Program.Items(g);
        var cfg = Program.Cfg;
        style = string.IsNullOrEmpty(g.PanelStyle) ? cfg.PanelStyle : g.PanelStyle;
        float size = cfg.TileSize * S, pad = 14 * S, title = 40 * S;
        bool labels = cfg.ShowLabels;
        if (style == "list") { cols = 1; cellW = 280 * S; cellH = Math.Max(36 * S, size * 0.45f); }
        else { cols = Math.Max(1, Math.Min(cfg.MaxColumns, items.Count)); cellW = size; cellH = size + (labels ? 22 * S : 0); }
        int rows = Math.Max(1, (items.Count + cols - 1) / cols);
        var wa = Screen.FromRectangle(tile).WorkingArea;
        Size = new Size((int)Math.Max(220 * S, pad * 2 + cols * cellW), (int)Math.Min(wa.Height, title + pad + rows * cellH + pad));
        for (int i = 0; i < items.Count; i++)
            // Right to left: the first item is in the top-right cell.
            cells.Add(new RectangleF(Width - pad - (i % cols + 1) * cellW, title + i / cols * cellH, cellW, cellH));
        // Beside the tile on the side with more room, its top level with the tile's.
        int x = tile.Left - wa.Left > wa.Right - tile.Right ? tile.Left - Width - (int)(8 * S) : tile.Right + (int)(8 * S);
        Location = new Point(Math.Max(wa.Left, Math.Min(x, wa.Right - Width)), Math.Max(wa.Top, Math.Min(tile.Top, wa.Bottom - Height)));
        TopMost = true;
    }

    protected override void OnShown(EventArgs e) { base.OnShown(e); Redraw(); }
    protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); if (!IsDisposed) Close(); }

    private void Redraw()
    {
        Tokens.Panel(Program.Cfg.Theme, out var bg, out var fg, out var hover, out var border);
        Color accent = Program.ParseColor(G.Color);
        var bmp = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Program.Gfx(bmp))
        {
            var rect = new RectangleF(S, S, Width - 2 * S, Height - 2 * S);
            using (var path = Program.Round(rect, (style == "iphone" ? 32 : 18) * S))
            {
                using (var b = new SolidBrush(bg)) g.FillPath(b, path);
                using (var pe = new Pen(border, S)) g.DrawPath(pe, path);
            }
            using (var f = new Font("Segoe UI", 15 * S, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var b = new SolidBrush(fg))
            using (var sf = new StringFormat(StringFormatFlags.DirectionRightToLeft) { Alignment = style == "iphone" ? StringAlignment.Center : StringAlignment.Near, LineAlignment = StringAlignment.Center })
                g.DrawString(items.Count == 0 ? G.Name + " · الجروب فاضي" : G.Name, f, b, new RectangleF(16 * S, 0, Width - 32 * S, 40 * S), sf);
            bool labels = Program.Cfg.ShowLabels;
            using (var lf = new Font("Segoe UI", 12 * S, GraphicsUnit.Pixel))
            using (var lb = new SolidBrush(fg))
                for (int i = 0; i < items.Count; i++)
                {
                    var c = cells[i];
                    if (i == hot) using (var p = Program.Round(RectangleF.Inflate(c, -3 * S, -3 * S), 10 * S)) using (var hb = new SolidBrush(hover)) g.FillPath(hb, p);
                    string name = Path.GetFileNameWithoutExtension(items[i]);
                    if (style == "list")
                    {
                        float ic = c.Height - 12 * S;
                        DrawIcon(g, items[i], new RectangleF(c.Right - 8 * S - ic, c.Y + 6 * S, ic, ic), accent, fg);
                        using var sf = new StringFormat(StringFormatFlags.DirectionRightToLeft | StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                        g.DrawString(name, lf, lb, new RectangleF(c.X + 8 * S, c.Y, c.Width - ic - 24 * S, c.Height), sf);
                        continue;
                    }
                    float icon = c.Width * 0.55f;
                    var ir = new RectangleF(c.X + (c.Width - icon) / 2, c.Y + (c.Width - icon) / 2 - (labels ? 6 * S : 0), icon, icon);
                    if (style == "iphone")
                        // App-icon plates: a rounded square in the group's colour behind each icon.
                        using (var p = Program.Round(RectangleF.Inflate(ir, 6 * S, 6 * S), 14 * S)) using (var pb = new SolidBrush(Color.FromArgb(70, accent))) g.FillPath(pb, p);
                    DrawIcon(g, items[i], ir, accent, fg);
                    if (labels)
                        using (var sf = new StringFormat(StringFormatFlags.DirectionRightToLeft | StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                            g.DrawString(name, lf, lb, new RectangleF(c.X + 2 * S, ir.Bottom + 8 * S, c.Width - 4 * S, 18 * S), sf);
                }
        }
        Push(bmp);
    }

    /// <summary>
    /// The item's shell icon, or (where there is none) a rounded square with its first letter.
    /// </summary>
    public static void DrawIcon(Graphics g, string path, RectangleF r, Color accent, Color fg)
    {
        using (var icon = Native.ShellIcon(path, r.Width > 48 ? 96 : 48))
            if (icon != null) { g.DrawImage(icon, r); return; }
        using (var p = Program.Round(r, r.Width / 4))
        using (var b = new SolidBrush(Color.FromArgb(200, accent))) g.FillPath(b, p);
        string name = Path.GetFileNameWithoutExtension(path);
        using (var f = new Font("Segoe UI", r.Height * 0.45f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var b = new SolidBrush(Color.White))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString(name.Length > 0 ? name.Substring(0, 1).ToUpper() : "?", f, b, r, sf);
    }

    private int HitTest(Point p) { return cells.FindIndex(c => c.Contains(p)); }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int h = HitTest(e.Location);
        if (h != hot) { hot = h; Redraw(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        int i = HitTest(e.Location);
        if (e.Button != MouseButtons.Left || i < 0) return;
        Close();
        try { Program.Launch(items[i]); }
        catch (Exception ex) { Program.tray?.ShowBalloonTip(4000, "Ninja Desktop", ex.Message, ToolTipIcon.Warning); }
    }
}
