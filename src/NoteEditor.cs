using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

class NoteEditor : Form
{
    [DllImport("gdi32.dll")] static extern IntPtr CreateRoundRectRgn(int a, int b, int c, int d, int e, int f);

    readonly WidgetCfg W; readonly Action onDone;
    readonly Color bg, fg, chip, accent;
    readonly FlowLayoutPanel tabs = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = false, RightToLeft = RightToLeft.Yes, Padding = new Padding(8, 8, 8, 0) };
    readonly TextBox body = new TextBox { Multiline = true, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, RightToLeft = RightToLeft.Yes, AcceptsTab = true };
    readonly TextBox rename = new TextBox { BorderStyle = BorderStyle.FixedSingle, Visible = false, RightToLeft = RightToLeft.Yes };
    DateTime lastTabClick;
    bool confirming;   // the delete confirmation box is open

    public NoteEditor(WidgetCfg w, Rectangle bounds, Action done)
    {
        W = w; onDone = done; float S = Program.S; bool lt = Program.Cfg.Theme == "light";
        bg = lt ? Color.FromArgb(252, 252, 253) : Color.FromArgb(22, 25, 34);
        fg = lt ? Color.FromArgb(20, 24, 33) : Color.FromArgb(236, 239, 245);
        chip = lt ? Color.FromArgb(236, 239, 244) : Color.FromArgb(38, 43, 56);
        accent = Program.ParseColor(w.Color);
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; TopMost = true;
        Bounds = bounds; BackColor = bg; KeyPreview = true;
        // The region is one pixel larger than the form so the right and bottom edges are not
        // clipped; the corner diameter scales with S, e.g. 48 at S=1 and 72 at S=1.5.
        // FromHrgn copies the region, so the handle is deleted after.
        IntPtr rgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, (int)(48 * S), (int)(48 * S));
        Region = Region.FromHrgn(rgn);
        Native.DeleteObject(rgn);
        Font = new Font("Segoe UI", 10.5f);

        var top = new Panel { Dock = DockStyle.Top, Height = (int)(46 * S), BackColor = bg };
        top.Controls.Add(tabs);
        top.Controls.Add(rename);
        var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding((int)(18 * S), (int)(8 * S), (int)(18 * S), (int)(8 * S)), BackColor = bg };
        body.BackColor = bg; body.ForeColor = fg; body.Font = new Font("Segoe UI", 11.5f);
        pad.Controls.Add(body);
        var foot = new Label { Dock = DockStyle.Bottom, Height = (int)(24 * S), Text = "بيتحفظ تلقائي · كليك برّه أو Esc للقفل · دبل كليك على التاب لتغيير اسمه", ForeColor = Color.FromArgb(130, fg), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 8.5f), BackColor = bg, RightToLeft = RightToLeft.Yes };
        // Dock order follows reverse add order: top and foot claim their edges first, then pad
        // fills the rest.
        Controls.Add(pad); Controls.Add(foot); Controls.Add(top);

        // Every keystroke writes straight into the current tab, which is what makes the text save
        // without an explicit step.
        body.TextChanged += (s, e) => { Cur.Text = body.Text; };
        // Escape hides the box without saving; its keypress is suppressed so the form's KeyPreview
        // handler does not also close the popup.
        rename.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; EndRename(); } else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; rename.Visible = false; tabs.Visible = true; } };
        rename.Leave += (s, e) => EndRename();

        BuildTabs();
        LoadTab();
    }

    /// <summary>
    /// The index is clamped into range so a stale ActiveTab never throws; this relies on Tabs
    /// holding at least one entry.
    /// </summary>
    NoteTab Cur { get { return W.Tabs[Math.Max(0, Math.Min(W.ActiveTab, W.Tabs.Count - 1))]; } }

    void BuildTabs()
    {
        tabs.SuspendLayout();
        // The old buttons are disposed after the click or menu handler that rebuilt them ends.
        var old = new Control[tabs.Controls.Count];
        tabs.Controls.CopyTo(old, 0);
        tabs.Controls.Clear();
        if (old.Length > 0) BeginInvoke((Action)(() => { foreach (var c in old) { var f = c.Font; if (c.ContextMenuStrip != null) c.ContextMenuStrip.Dispose(); c.Dispose(); f.Dispose(); } }));
        for (int i = 0; i < W.Tabs.Count; i++)
        {
            int idx = i;
            var b = new Button { Text = W.Tabs[i].Title, AutoSize = true, FlatStyle = FlatStyle.Flat, Height = 28, Margin = new Padding(3, 0, 3, 0), Cursor = Cursors.Hand, BackColor = (i == W.ActiveTab) ? accent : chip, ForeColor = (i == W.ActiveTab) ? Color.White : fg, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            b.FlatAppearance.BorderSize = 0;
            // idx is a per-iteration copy so each handler keeps its own tab index instead of the
            // loop's final value. A button raises no DoubleClick, and the first click rebuilds the
            // bar, so a second click on the now active tab within the double-click time renames it.
            b.Click += (s, e) =>
            {
                if (idx == W.ActiveTab && (DateTime.Now - lastTabClick).TotalMilliseconds < SystemInformation.DoubleClickTime) { StartRename(b); return; }
                lastTabClick = DateTime.Now; W.ActiveTab = idx; BuildTabs(); LoadTab();
            };
            var cm = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
            cm.Items.Add("تغيير الاسم", null, (s, e) => { W.ActiveTab = idx; BuildTabs(); LoadTab(); StartRename(b); });
            cm.Items.Add("حذف التاب", null, (s, e) =>
            {
                if (W.Tabs.Count == 1) W.Tabs[0] = new NoteTab();
                else
                {
                    confirming = true;
                    bool yes = MessageBox.Show(this, "تمسح تاب «" + W.Tabs[idx].Title + "» باللي مكتوب فيه؟", "Ninja Desktop", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == DialogResult.Yes;
                    confirming = false;
                    if (yes) { W.Tabs.RemoveAt(idx); if (idx < W.ActiveTab) W.ActiveTab--; }
                }
                // A removal before the active tab moves it down by one, so the same tab stays
                // open; ActiveTab may still point past the end, so it is pulled back to the last
                // tab; with one tab left, its content is reset instead of removing it, so the list
                // never becomes empty.
                W.ActiveTab = Math.Min(W.ActiveTab, W.Tabs.Count - 1);
                BuildTabs(); LoadTab();
            });
            b.ContextMenuStrip = cm;
            tabs.Controls.Add(b);
        }
        var add = new Button { Text = "+", Width = 30, Height = 28, FlatStyle = FlatStyle.Flat, Margin = new Padding(3, 0, 3, 0), BackColor = chip, ForeColor = fg, Cursor = Cursors.Hand, Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
        add.FlatAppearance.BorderSize = 0;
        // The new tab is the last button before "+", so its control index equals ActiveTab right
        // after the rebuild.
        add.Click += (s, e) => { W.Tabs.Add(new NoteTab { Title = "تاب " + (W.Tabs.Count + 1) }); W.ActiveTab = W.Tabs.Count - 1; BuildTabs(); LoadTab(); StartRename((Button)tabs.Controls[W.ActiveTab]); };
        tabs.Controls.Add(add);
        tabs.ResumeLayout();
    }

    void LoadTab() { body.Text = Cur.Text; body.SelectionStart = body.TextLength; body.Focus(); }

    void StartRename(Button b)
    {
        rename.Text = Cur.Title; rename.BackColor = chip; rename.ForeColor = fg;
        rename.SetBounds((int)(10 * Program.S), (int)(9 * Program.S), Width - (int)(20 * Program.S), (int)(28 * Program.S));
        tabs.Visible = false; rename.Visible = true; rename.Focus(); rename.SelectAll();
    }
    void EndRename()
    {
        // Enter and Leave both reach here, so a second call after the box is hidden is ignored.
        if (!rename.Visible) return;
        // Blank or whitespace-only names leave the title unchanged.
        if (rename.Text.Trim().Length > 0) Cur.Title = rename.Text.Trim();
        rename.Visible = false; tabs.Visible = true; BuildTabs(); body.Focus();
    }

    protected override void OnShown(EventArgs e) { base.OnShown(e); Activate(); body.Focus(); }
    /// <summary>
    /// Escape only closes when no rename is in progress.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Escape && !rename.Visible) Close(); }
    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // The check is deferred because focus and ActiveForm are not settled yet during
        // Deactivate; the editor stays open while a tab's context menu or the delete
        // confirmation box (not a WinForms form) is open.
        BeginInvoke((Action)(() => { if (!ContainsFocus && Form.ActiveForm == null && !IsDisposed && !anyMenuOpen() && !confirming) Close(); }));
    }
    bool anyMenuOpen() { foreach (Control c in tabs.Controls) if (c.ContextMenuStrip != null && c.ContextMenuStrip.Visible) return true; return false; }
    /// <summary>
    /// Settings are saved before the callback so the caller sees the stored state.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { Program.Save(); onDone(); base.OnFormClosed(e); }
}
