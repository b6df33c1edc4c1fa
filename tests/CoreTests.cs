/*
 * Tests for the config store, the widget windows, the note editor and widget dragging. Each test
 * starts from Ui.Fresh, so it runs against a config just reset to defaults. The tests drive
 * Program's static state (Cfg, Save, Load, ReloadWidgets, Notch) and WinForms forms directly. They
 * read results from the config objects, Application.OpenForms and the saved config.json.
 * Non-public behavior is reached by reflection (EndRename) or through a subclass that calls the
 * protected mouse handlers (DragWidget).
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class CoreTests
{
    [Fact]
    public void ConfigLoadsDefaultsAndKeepsOneWidgetPerType()
    {
        var cfg = Ui.Fresh();
        // Both lists are sorted before comparing, so a missing type and a doubled type both fail
        // the test.
        Assert.Equal(Program.WidgetTypes.OrderBy(t => t), cfg.Widgets.Select(w => w.Type).OrderBy(t => t));
        // A fresh config enables only clock and island, in that order.
        Assert.Equal(new[] { "clock", "island" }, cfg.Widgets.Where(w => w.Enabled).Select(w => w.Type));

        // An older file without an island gets one back; saved values survive.
        cfg.Widgets.RemoveAll(w => w.Type == "island");
        cfg.TileSize = 120;
        cfg.Tasks.Add(new TaskCfg { Title = "t" });
        Program.Save();
        Program.Load();
        Assert.Equal(120, Program.Cfg.TileSize);
        // The task Id survives the save and load, so it is stored rather than made again on load.
        Assert.Equal(cfg.Tasks[0].Id, Program.Cfg.Tasks[0].Id);
        Assert.Single(Program.Cfg.Widgets, w => w.Type == "island");
        // The count matches WidgetTypes again, so restoring the island did not double any type.
        Assert.Equal(Program.WidgetTypes.Length, Program.Cfg.Widgets.Count);

        // An unreadable file gives the defaults.
        File.WriteAllText(Path.Combine(Program.DataDir, "config.json"), "{not json");
        Program.Load();
        // 96 is the default TileSize, so a file that fails to parse falls back to defaults instead
        // of throwing.
        Assert.Equal(96, Program.Cfg.TileSize);
    }

    [Fact]
    public void ReloadWidgetsOpensAWindowPerEnabledWidget()
    {
        var cfg = Ui.Fresh();
        // Island is enabled too, but no WidgetWindow is expected for it: it shows as the single
        // NotchWindow held in Program.Notch.
        foreach (var w in cfg.Widgets) w.Enabled = w.Type == "clock" || w.Type == "note" || w.Type == "island";
        Program.ReloadWidgets();
        Assert.Equal(new[] { "clock", "note" }, Application.OpenForms.OfType<WidgetWindow>().Select(w => w.W.Type).OrderBy(t => t));
        Assert.Same(Program.Notch, Application.OpenForms.OfType<NotchWindow>().Single());

        cfg.Widgets.First(w => w.Type == "note").Enabled = false;
        Program.ReloadWidgets();
        Assert.Equal(new[] { "clock" }, Application.OpenForms.OfType<WidgetWindow>().Select(w => w.W.Type));

        foreach (var w in cfg.Widgets) w.Enabled = false;
        Program.ReloadWidgets();
        Assert.Empty(Application.OpenForms.OfType<WidgetWindow>());
        // With no widget enabled, the notch window is dropped as well and Notch goes back to null.
        Assert.Null(Program.Notch);
    }

    [Fact]
    public void NoteEditorTabRules()
    {
        var cfg = Ui.Fresh();
        var w = cfg.Widgets.First(x => x.Type == "note");
        w.Tabs.Add(new NoteTab { Title = "أولى", Text = "نص" });
        bool done = false;
        // The callback sets done, which the test checks after Close.
        var ed = new NoteEditor(w, new Rectangle(100, 100, 330, 260), () => done = true);
        ed.Show();
        // The whole control tree is flattened, so the body, the rename box and the tab strip are
        // found without knowing how they are nested.
        var all = ed.Controls.Cast<Control>().SelectMany(Descend).ToList();
        var body = all.OfType<TextBox>().First(t => t.Multiline);
        var rename = all.OfType<TextBox>().First(t => !t.Multiline);
        // The tab buttons come first in the strip and the "+" button is last, so Last() picks "+".
        Button Add() => all.OfType<FlowLayoutPanel>().First().Controls.OfType<Button>().Last();
        // EndRename is non-public; invoking it commits whatever the rename box holds.
        Action endRename = () => typeof(NoteEditor).GetMethod("EndRename", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ed, null);

        // "+" adds a tab, makes it active and starts renaming it; a blank name keeps the title.
        Add().PerformClick();
        Assert.Equal(2, w.Tabs.Count);
        Assert.Equal(1, w.ActiveTab);
        // A new tab's default title carries its 1-based position, 2 here.
        Assert.Equal("تاب 2", w.Tabs[1].Title);
        rename.Text = "   ";
        endRename();
        Assert.Equal("تاب 2", w.Tabs[1].Title);
        rename.Visible = true;
        // The surrounding spaces are trimmed before the title is stored.
        rename.Text = " مهام ";
        endRename();
        Assert.Equal("مهام", w.Tabs[1].Title);

        // Typing writes into the active tab.
        body.Text = "اشتري عيش";
        Assert.Equal("اشتري عيش", w.Tabs[1].Text);

        // A tab's menu renames it and shows its own text, so typing can't overwrite it.
        Button Tab(int i) => all.OfType<FlowLayoutPanel>().First().Controls.OfType<Button>().ElementAt(i);
        Tab(0).ContextMenuStrip.Items[0].PerformClick();
        Assert.Equal("نص", body.Text);
        endRename();
        // Two quick clicks on a tab start renaming it.
        Tab(1).PerformClick();
        // Two clicks in a row count as a double click on the same tab.
        Tab(1).PerformClick();
        Assert.True(rename.Visible);
        endRename();

        // Deleting the only tab resets it instead of removing it.
        w.Tabs.RemoveAt(0);
        // After the direct removal one tab is left, and ActiveTab is pointed back at it.
        w.ActiveTab = 0;
        var menu = all.OfType<FlowLayoutPanel>().First().Controls.OfType<Button>().First().ContextMenuStrip;
        // Items[1] of a tab's menu is delete; Items[0] is rename.
        menu.Items[1].PerformClick();
        Assert.Single(w.Tabs);
        Assert.Equal("", w.Tabs[0].Text);

        // Closing saves the config and calls back.
        w.Tabs[0].Text = "محفوظ";
        ed.Close();
        Assert.True(done);
        Assert.Contains("محفوظ", Ui.Saved());
    }

    /// <summary>
    /// Returns the control itself first, then each child's subtree depth-first.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Control> Descend(Control c)
    {
        return new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Descend));
    }

    /// <summary>
    /// The event coordinates stay at (5,5) and only Cursor.Position changes, so the window measures
    /// the drag from the screen cursor.
    /// </summary>
    class DragWidget : WidgetWindow
    {
        public DragWidget(WidgetCfg w) : base(w) { }
        public void Drag(Point from, Point to)
        {
            Cursor.Position = from;
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Cursor.Position = to;
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, 5, 5, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        }
    }

    [Fact]
    public void WidgetDragSavesItsPlaceButAShakyClickDoesNot()
    {
        var cfg = Ui.Fresh();
        var w = cfg.Widgets.First(x => x.Type == "calendar");
        w.X = 100; w.Y = 100;
        var win = new DragWidget(w);
        win.Show();
        // Waits until the window sits at the saved X and Y before dragging.
        Ui.Pump(() => win.Location == new Point(100, 100));
        // A move of 3 by 2 pixels counts as a click, so the stored position stays at 100.
        win.Drag(new Point(110, 110), new Point(113, 112));
        Assert.Equal(100, w.X);
        win.Drag(new Point(110, 110), new Point(310, 260));
        // A move of 200 by 150 from (100,100) gives (300,250).
        Assert.Equal(new Point(300, 250), new Point(w.X, w.Y));
        // Reloading from disk shows the new position was saved when the drag ended.
        Program.Load();
        var saved = Program.Cfg.Widgets.First(x => x.Type == "calendar");
        Assert.Equal(new Point(300, 250), new Point(saved.X, saved.Y));
        win.Close();
    }
}
