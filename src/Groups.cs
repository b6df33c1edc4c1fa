using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

static partial class Program
{
    private static readonly List<GroupTile> tiles = new List<GroupTile>();

    /// <summary>
    /// Full paths of the group's files and folders: names in g.Order first, in that order, then the
    /// rest alphabetically. Hidden files (desktop.ini) are left out.
    /// </summary>
    public static List<string> Items(GroupCfg g)
    {
        if (string.IsNullOrEmpty(g.Folder) || !Directory.Exists(g.Folder)) return new List<string>();
        var order = g.Order ?? new List<string>();
        return Directory.GetFileSystemEntries(g.Folder)
            .Where(p => (File.GetAttributes(p) & FileAttributes.Hidden) == 0)
            .OrderBy(p => { int i = order.IndexOf(Path.GetFileName(p)); return i < 0 ? int.MaxValue : i; })
            .ThenBy(p => Path.GetFileName(p), StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static string IconDataUrl(string path)
    {
        using (var bmp = Native.ShellIcon(path, 48))
        using (var ms = new MemoryStream())
        {
            if (bmp == null) return "";
            bmp.Save(ms, ImageFormat.Png);
            return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
        }
    }

    public static string NewGroupFolder(string name)
    {
        string root = Path.Combine(DataDir, "Groups");
        string dir = Path.Combine(root, UniqueName(root, string.Concat(name.Split(Path.GetInvalidFileNameChars()))));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// "name", or "name 2", "name 3"… (before the extension) until nothing in folder has it.
    /// </summary>
    public static string UniqueName(string folder, string name)
    {
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name), n = name;
        for (int i = 2; File.Exists(Path.Combine(folder, n)) || Directory.Exists(Path.Combine(folder, n)); i++) n = stem + " " + i + ext;
        return n;
    }

    /// <summary>Sends a file or folder to the recycle bin; never deletes it for good.</summary>
    public static void Recycle(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path) && !Directory.Exists(path)) return;
        // FO_DELETE with ALLOWUNDO | NOCONFIRMATION | SILENT | NOERRORUI; the list ends in two nulls.
        var op = new Native.SHFILEOPSTRUCT { wFunc = 3, pFrom = Path.GetFullPath(path) + "\0", fFlags = 0x40 | 0x10 | 0x4 | 0x400 };
        Native.SHFileOperation(ref op);
    }

    public static void SetOrder(GroupCfg g, List<string> names)
    {
        g.Order = names;
        Save();
    }

    /// <summary>
    /// Moves a file between two groups' folders and puts it at index of the target's order (-1 =
    /// end). Returns null, or why it could not.
    /// </summary>
    public static string MoveItem(GroupCfg from, GroupCfg to, string file, int index)
    {
        if (from == to) return null;
        string src = Path.Combine(from.Folder, file), dst = Path.Combine(to.Folder, file);
        if (!File.Exists(src) && !Directory.Exists(src)) return "الملف «" + file + "» مش موجود";
        if (File.Exists(dst) || Directory.Exists(dst)) return "فيه ملف اسمه «" + file + "» في الجروب ده بالفعل";
        try
        {
            if (Directory.Exists(src)) Directory.Move(src, dst);
            else File.Move(src, dst);
        }
        catch (Exception ex) { return "معرفتش أنقل «" + file + "»: " + ex.Message; }
        PlaceInOrder(to, file, index);
        from.Order.Remove(file);
        Save();
        return null;
    }

    /// <summary>
    /// Shortcut files are copied into the group's folder; anything else gets a shortcut to it
    /// there. The new name goes at the end of the group's order. Returns the new item's path.
    /// </summary>
    public static string AddToGroup(string path, GroupCfg g)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        bool copy = ext == ".lnk" || ext == ".url";
        string name = UniqueName(g.Folder, copy ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path) + ".lnk");
        string dst = Path.Combine(g.Folder, name);
        if (copy) File.Copy(path, dst);
        else WriteShortcut(dst, Path.GetFullPath(path));
        PlaceInOrder(g, name, -1);
        return dst;
    }

    /// <summary>
    /// Writes out the group's order with name at index (-1 = end). An empty order means
    /// alphabetical, so the current order is written out rather than name alone.
    /// </summary>
    public static void PlaceInOrder(GroupCfg g, string name, int index)
    {
        var order = Items(g).Select(Path.GetFileName).Where(n => n != name).ToList();
        order.Insert(index < 0 || index > order.Count ? order.Count : index, name);
        g.Order = order;
    }

    /// <summary>
    /// Writes a shell link (.lnk, the MS-SHLLINK format) to a local file or folder: a header, a
    /// LinkInfo with the target's path, and its folder as the working directory.
    /// </summary>
    private static void WriteShortcut(string lnk, string target)
    {
        bool dir = Directory.Exists(target);
        byte[] ansi = Encoding.Default.GetBytes(target + "\0"), wide = Encoding.Unicode.GetBytes(target + "\0");
        const int header = 0x24, volume = 17;
        int basePath = header + volume, suffix = basePath + ansi.Length, baseWide = suffix + 1, suffixWide = baseWide + wide.Length;
        using (var w = new BinaryWriter(File.Create(lnk)))
        {
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(0x02 | 0x10 | 0x80);                // HasLinkInfo | HasWorkingDir | IsUnicode
            w.Write(dir ? 0x10 : 0x20);                   // directory or archive
            w.Write(new byte[24]);                        // creation, access and write times
            w.Write(0); w.Write(0); w.Write(1);           // file size, icon index, SW_SHOWNORMAL
            w.Write((short)0); w.Write((short)0); w.Write(0); w.Write(0);
            w.Write(suffixWide + 2);                      // LinkInfo size
            w.Write(header); w.Write(1);                  // VolumeIDAndLocalBasePath
            w.Write(header); w.Write(basePath); w.Write(0); w.Write(suffix); w.Write(baseWide); w.Write(suffixWide);
            w.Write(volume); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0); // fixed drive, empty label
            w.Write(ansi); w.Write((byte)0); w.Write(wide); w.Write((short)0);
            string work = Path.GetDirectoryName(target) ?? "";
            w.Write((short)work.Length); w.Write(Encoding.Unicode.GetBytes(work));
            w.Write(0);                                   // terminal block
        }
    }

    /// <summary>
    /// Opens a file, folder, program or shell: location as Explorer would. A missing file throws
    /// (the settings page shows it); a launch that fails is told in a balloon.
    /// </summary>
    public static void Launch(string path)
    {
        bool shell = path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase) || path.StartsWith("::");
        if (!shell && !File.Exists(path) && !Directory.Exists(path)) throw new FileNotFoundException("الملف مش موجود: " + Path.GetFileName(path));
        try
        {
            Process.Start(shell ? new ProcessStartInfo("explorer.exe", path)
                                : new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) ?? "" });
        }
        catch (Exception ex)
        {
            if (tray != null) tray.ShowBalloonTip(4000, "Ninja Desktop", "معرفتش أفتح " + Path.GetFileName(path) + ": " + ex.Message, ToolTipIcon.Warning);
        }
    }

    /// <summary>Rebuilds the desktop group tiles, closing any open panel.</summary>
    public static void Reload()
    {
        foreach (var t in tiles) t.Close();
        tiles.Clear();
        var shown = Cfg.Groups.Where(g => !g.Hidden).ToList();
        for (int i = 0; i < shown.Count; i++)
        {
            var t = new GroupTile(shown[i], ArrangedPlace(i));
            tiles.Add(t);
            t.Show();
        }
    }

    public static void RedrawTiles()
    {
        foreach (var t in tiles) t.Redraw();
    }

    /// <summary>Places every shown group in columns from the right edge of the working area.</summary>
    public static void AutoArrange()
    {
        var shown = Cfg.Groups.Where(g => !g.Hidden).ToList();
        for (int i = 0; i < shown.Count; i++)
        {
            var p = ArrangedPlace(i);
            shown[i].X = p.X;
            shown[i].Y = p.Y;
        }
    }

    /// <summary>
    /// The i-th place of the arrangement: down the right edge, then the next column to the left.
    /// </summary>
    public static Point ArrangedPlace(int i)
    {
        var wa = Screen.PrimaryScreen.WorkingArea;
        int step = (int)(GroupTile.Side * S) + (int)(16 * S), margin = (int)(24 * S);
        int perColumn = Math.Max(1, (wa.Height - margin) / step);
        return new Point(wa.Right - margin - (i / perColumn + 1) * step + (int)(16 * S), wa.Top + margin + i % perColumn * step);
    }
}
