using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

/// <summary>
/// Tidies the user's Desktop into groups by kind of file, and puts everything back on Undo. Each
/// move is recorded in DataDir, so Undo works after a restart too.
/// </summary>
static class Organizer
{
    private static readonly string[][] Kinds =
    {
        new[] { "البرامج", ".lnk", ".url", ".exe", ".msi", ".bat", ".cmd", ".appref-ms" },
        new[] { "المستندات", ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf", ".odt", ".ods", ".csv", ".md" },
        new[] { "الصور", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".svg", ".ico", ".heic", ".tif", ".tiff" },
        new[] { "الفيديو والصوت", ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg" },
        new[] { "المضغوطات", ".zip", ".rar", ".7z", ".tar", ".gz", ".iso" },
    };
    private const string Folders = "الفولدرات", Others = "حاجات تانية";

    private static string LogPath => Path.Combine(Program.DataDir, "organize.json");

    public static bool CanUndo => File.Exists(LogPath);

    public static string Run()
    {
        string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var json = new JavaScriptSerializer();
        // Moves not yet undone stay in the record, so one Undo puts back both runs.
        var moves = CanUndo ? json.Deserialize<List<string[]>>(File.ReadAllText(LogPath)) : new List<string[]>();
        int moved = 0;
        var used = new HashSet<string>();
        foreach (string src in Directory.Exists(desk) ? Directory.GetFileSystemEntries(desk) : new string[0])
        {
            if ((File.GetAttributes(src) & FileAttributes.Hidden) != 0) continue;
            string ext = Path.GetExtension(src).ToLowerInvariant();
            string kind = Directory.Exists(src) ? Folders : Kinds.FirstOrDefault(k => k.Skip(1).Contains(ext))?[0] ?? Others;
            var groups = Program.Cfg.Groups;
            var g = groups.FirstOrDefault(x => x.Name == kind);
            if (g == null)
            {
                g = new GroupCfg { Name = kind, Color = Program.Palette[groups.Count % Program.Palette.Length], Folder = Program.NewGroupFolder(kind) };
                groups.Add(g);
            }
            string dst = Path.Combine(g.Folder, Program.UniqueName(g.Folder, Path.GetFileName(src)));
            try
            {
                if (Directory.Exists(src)) Directory.Move(src, dst);
                else File.Move(src, dst);
            }
            catch { continue; }
            moves.Add(new[] { src, dst });
            used.Add(kind);
            moved++;
        }
        if (moved == 0) return "سطح المكتب مترتب، مفيش حاجة تتنقل";
        File.WriteAllText(LogPath, json.Serialize(moves));
        Program.Save();
        return "اتنقل " + moved + " ملف في " + used.Count + " جروب";
    }

    public static string Undo()
    {
        if (!CanUndo) return "مفيش ترتيب أرجعه";
        var moves = new JavaScriptSerializer().Deserialize<List<string[]>>(File.ReadAllText(LogPath));
        int back = 0, failed = 0;
        for (int i = moves.Count - 1; i >= 0; i--)
        {
            string src = moves[i][0], dst = moves[i][1];
            try
            {
                if (Directory.Exists(dst) && !Directory.Exists(src) && !File.Exists(src)) Directory.Move(dst, src);
                else if (File.Exists(dst) && !File.Exists(src) && !Directory.Exists(src)) File.Move(dst, src);
                else { failed++; continue; }
                back++;
            }
            catch { failed++; }
        }
        File.Delete(LogPath);
        return "رجعت " + back + " ملف لسطح المكتب" + (failed > 0 ? " (" + failed + " مش لاقيهم)" : "");
    }
}
