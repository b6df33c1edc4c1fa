/*
 * Tests for desktop groups. Each group is a GroupCfg whose Folder comes from
 * Program.NewGroupFolder, and the Group helper writes files into that folder and adds the group to
 * Program.Cfg. The tests cover item order, moving and adding items, recycling, the desktop
 * organizer and its undo, auto-arranging, and the GroupTile and GroupPanel windows. Each test
 * starts from Ui.Fresh and reads results from the folder, the config or the saved config.json.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class GroupTests
{
    static GroupCfg Group(string name, params string[] files)
    {
        // Each file's content is its own name, so later checks can read a file to tell which one
        // ended up where.
        var g = new GroupCfg { Name = name, Folder = Program.NewGroupFolder(name) };
        foreach (var f in files) File.WriteAllText(Path.Combine(g.Folder, f), f);
        Program.Cfg.Groups.Add(g);
        return g;
    }

    /// <summary>
    /// File names only, in the order Program.Items returns them.
    /// </summary>
    static string[] Names(GroupCfg g) { return Program.Items(g).Select(Path.GetFileName).ToArray(); }

    [Fact]
    public void ItemsFollowTheOrderThenTheAlphabet()
    {
        Ui.Fresh();
        var g = Group("ترتيب", "b.lnk", "a.lnk", "c.lnk");
        File.SetAttributes(Path.Combine(g.Folder, "a.lnk"), FileAttributes.Normal);
        Assert.Equal(new[] { "a.lnk", "b.lnk", "c.lnk" }, Names(g));
        // Names in Order come first in that order, and a name with no file (gone.lnk) is skipped.
        // Files not in Order (a.lnk) follow alphabetically.
        g.Order = new List<string> { "c.lnk", "gone.lnk", "b.lnk" };
        Assert.Equal(new[] { "c.lnk", "b.lnk", "a.lnk" }, Names(g));
    }

    [Fact]
    public void MoveItemMovesTheFileOrSaysWhyNot()
    {
        Ui.Fresh();
        var from = Group("من", "x.lnk", "same.lnk");
        var to = Group("إلى", "b.lnk", "a.lnk", "same.lnk");
        from.Order.Add("x.lnk");
        // A null result means the move worked; any failure comes back as a message string.
        Assert.Null(Program.MoveItem(from, to, "x.lnk", -1));
        Assert.Equal(new[] { "a.lnk", "b.lnk", "same.lnk", "x.lnk" }, Names(to));
        // The moved name is dropped from the source's Order, and the change is written to
        // config.json.
        Assert.DoesNotContain("x.lnk", from.Order);
        Assert.Contains("x.lnk", Ui.Saved());

        // A name clash returns a message, and the source file keeps its content, so nothing was
        // overwritten.
        Assert.Contains("في الجروب ده بالفعل", Program.MoveItem(from, to, "same.lnk", 0));
        Assert.Equal("same.lnk", File.ReadAllText(Path.Combine(from.Folder, "same.lnk")));
        Assert.Contains("مش موجود", Program.MoveItem(from, to, "none.lnk", 0));
    }

    [Fact]
    public void AddToGroupCopiesShortcutsAndLinksEverythingElse()
    {
        Ui.Fresh();
        var g = Group("برامج", "z.lnk");
        // A GUID-named temp folder keeps the source files apart from every group folder.
        string src = Path.Combine(Path.GetTempPath(), "add-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(src);
        File.WriteAllText(Path.Combine(src, "z.lnk"), "shortcut");
        File.WriteAllText(Path.Combine(src, "برنامج.exe"), "exe");
        // The group already holds z.lnk, so the copied shortcut is named "z 2.lnk" and keeps its
        // content.
        Program.AddToGroup(Path.Combine(src, "z.lnk"), g);
        // A non-shortcut file gets a new .lnk named after its base name, and AddToGroup returns
        // that link's path.
        string made = Program.AddToGroup(Path.Combine(src, "برنامج.exe"), g);
        Assert.Equal(new[] { "z.lnk", "z 2.lnk", "برنامج.lnk" }, Names(g));
        Assert.Equal("shortcut", File.ReadAllText(Path.Combine(g.Folder, "z 2.lnk")));
        byte[] lnk = File.ReadAllBytes(made);
        // The first four bytes are the header size field of the shell link format.
        Assert.Equal(0x4C, BitConverter.ToInt32(lnk, 0));
        // Comparing hex dumps checks that the target path appears inside the link as UTF-16.
        Assert.Contains(BitConverter.ToString(Encoding.Unicode.GetBytes(Path.Combine(src, "برنامج.exe"))), BitConverter.ToString(lnk));
    }

    [Fact]
    public void RecycleSendsToTheTrashNotToOblivion()
    {
        Ui.Fresh();
        var g = Group("سلة", "old.lnk");
        string file = Path.Combine(g.Folder, "old.lnk");
        Program.Recycle(file);
        Assert.False(File.Exists(file));
        // The trash sits under XDG_DATA_HOME in files and info folders, and each info entry
        // records the original Path.
        string trash = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "Trash");
        Assert.Contains(Directory.GetFiles(Path.Combine(trash, "files")), f => File.ReadAllText(f) == "old.lnk");
        Assert.Contains(Directory.GetFiles(Path.Combine(trash, "info")), f => File.ReadAllText(f).Contains("Path=" + file));
        var info = new Native.SHQUERYRBINFO { cbSize = 24 };
        Native.SHQueryRecycleBin(null, ref info);
        Assert.True(info.i64NumItems >= 1);
    }

    [Fact]
    public void OrganizerMovesTheDesktopIntoGroupsAndUndoPutsItBack()
    {
        var cfg = Ui.Fresh();
        string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(Path.Combine(desk, "مشروع"));
        // One folder and four files of different kinds; the expected message reports 5 items in 5
        // groups, so each goes to its own group.
        foreach (var f in new[] { "تقرير.pdf", "صورة.png", "app.lnk", "x.weird" }) File.WriteAllText(Path.Combine(desk, f), f);
        var before = Directory.GetFileSystemEntries(desk).OrderBy(x => x).ToArray();

        Assert.Equal("اتنقل 5 ملف في 5 جروب", Organizer.Run());
        Assert.Empty(Directory.GetFileSystemEntries(desk));
        Assert.True(Organizer.CanUndo);
        Assert.Contains("تقرير.pdf", Names(cfg.Groups.First(g => g.Name == "المستندات")));
        Assert.Contains("مشروع", Names(cfg.Groups.First(g => g.Name == "الفولدرات")));

        // Undo still works after Load, so the move record is kept in the saved config.
        Program.Load(); // the record survives a restart
        Assert.StartsWith("رجعت 5 ملف", Organizer.Undo());
        // Both listings are sorted, so this checks that every entry is back under its original
        // name.
        Assert.Equal(before, Directory.GetFileSystemEntries(desk).OrderBy(x => x).ToArray());
        Assert.False(Organizer.CanUndo);
    }

    [Fact]
    public void AutoArrangeLinesUpTheShownGroupsAtTheRightEdge()
    {
        var cfg = Ui.Fresh();
        var a = Group("أ"); var hidden = Group("مخفي"); var b = Group("ب");
        // The hidden group gets known coordinates to show that AutoArrange leaves it alone.
        hidden.Hidden = true; hidden.X = 5; hidden.Y = 6;
        Program.AutoArrange();
        var wa = Screen.PrimaryScreen.WorkingArea;
        Assert.Equal(a.X, b.X);
        // Group a ends within one tile width of the work area's right edge.
        Assert.True(a.X + GroupTile.Side <= wa.Right && a.X > wa.Right - 2 * GroupTile.Side);
        // Group b comes below a, so the hidden group between them takes no slot.
        Assert.True(b.Y >= a.Y + GroupTile.Side);
        Assert.Equal(new Point(5, 6), new Point(hidden.X, hidden.Y));
    }

    /// <summary>
    /// Press sends a down and an up at the same point, which counts as a click rather than a drag.
    /// </summary>
    class ClickTile : GroupTile
    {
        public ClickTile(GroupCfg g) : base(g, new Point(0, 0)) { }
        public void Press()
        {
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        }
    }

    [Fact]
    public void TilesShowPerVisibleGroupAndAClickOpensThePanel()
    {
        var cfg = Ui.Fresh();
        var a = Group("أ", "1.lnk", "2.lnk", "3.lnk"); var hidden = Group("مخفي");
        a.X = 300; a.Y = 200; hidden.Hidden = true;
        // Reload opens one tile for each group that is not hidden, placed at its saved X and Y.
        Program.Reload();
        var tiles = Application.OpenForms.OfType<GroupTile>().ToList();
        Assert.Equal(new[] { a }, tiles.Select(t => t.G));
        Assert.Equal(new Point(300, 200), tiles[0].Location);

        cfg.MaxColumns = 2;
        var tile = new ClickTile(a);
        tile.Show();
        tile.Press();
        var panel = Application.OpenForms.OfType<GroupPanel>().Single();
        // Two columns of TileSize, two rows: three items.
        Assert.Equal((int)(14 * 2 + 2 * cfg.TileSize), panel.Width);
        tile.Close();
        // Closing the tile disposes the panel it opened.
        Assert.True(panel.IsDisposed);
        cfg.Groups.Clear();
        // Clearing the groups and reloading closes the tiles, so none stay open for later tests.
        Program.Reload();
    }
}
