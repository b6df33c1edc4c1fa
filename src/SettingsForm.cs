/*
 * Connects the settings page to the app's configuration. PushState rebuilds one snapshot of
 * groups, look, widgets, the power timer, prayer times, tasks and the Quran playlist and posts it
 * as JSON. OnMessage parses each page command, changes Program.Cfg or a static service, and
 * records in three flags whether to reload, redraw tiles or push the state again. Local audio
 * files reach the page through virtual hosts that MapAudioFolders creates and AudioUrl turns into
 * URLs. Str, Int and Bool read loosely typed message fields with fallbacks.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Globalization;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

internal partial class SettingsForm : Form
{
    /// <summary>
    /// Requires CoreWebView2 to exist. Safe to call repeatedly: folders that are already mapped are
    /// skipped, so after adding files only the new folders get hosts.
    /// </summary>
    private void MapAudioFolders()
    {
        // An entry whose path starts with "http" is treated as remote and needs no mapping.
        foreach (QItem it in Program.Cfg.QuranPlaylist.Where(i => !i.Path.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
        {
            string dir = Path.GetDirectoryName(it.Path);
            if (dir == null || audioHosts.ContainsKey(dir) || !Directory.Exists(dir)) continue;
            // The name comes from the current count of mapped folders, so the first two folders
            // become u0.ninja and u1.ninja. Entries are never removed here, so names do not
            // repeat.
            string host = "u" + audioHosts.Count + ".ninja";
            web.CoreWebView2.SetVirtualHostNameToFolderMapping(host, dir, CoreWebView2HostResourceAccessKind.Allow);
            audioHosts[dir] = host;
        }
    }

    private string AudioUrl(QItem it)
    {
        if (it.Path.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return it.Path;
        string host;
        // An unmapped folder yields an empty URL; "" is never a key, because MapAudioFolders skips
        // null and nonexistent folders.
        if (!audioHosts.TryGetValue(Path.GetDirectoryName(it.Path) ?? "", out host)) return "";
        return "https://" + host + "/" + Uri.EscapeDataString(Path.GetFileName(it.Path));
    }

    /// <summary>
    /// Rebuilds the full snapshot on every call, including icons and today's prayer times. A
    /// non-null select tells the page which group index to show.
    /// </summary>
    public void PushState(int? select)
    {
        if (!ready || web.CoreWebView2 == null) return;
        var cfg = Program.Cfg;
        var groups = cfg.Groups.Select(g => new Dictionary<string, object>
        {
            { "name", g.Name }, { "color", g.Color }, { "panelStyle", g.PanelStyle ?? "" }, { "hidden", g.Hidden },
            { "items", Program.Items(g).Select(path => (Dictionary<string, object>)new Dictionary<string, object>
                {
                    { "file", Path.GetFileName(path) }, { "name", Path.GetFileNameWithoutExtension(path) },
                    { "path", path }, { "icon", Program.IconDataUrl(path) }
                }).ToList() }
        }).ToList();
        var look = new Dictionary<string, object>
        {
            { "tileSize", cfg.TileSize }, { "panelStyle", cfg.PanelStyle }, { "theme", cfg.Theme },
            { "maxColumns", cfg.MaxColumns }, { "showLabels", cfg.ShowLabels },
            { "openOnHover", cfg.OpenOnHover }, { "autostart", Autostart.Enabled },
            { "skin", cfg.Skin ?? "ninja" }
        };
        var widgets = cfg.Widgets.Select(w => new Dictionary<string, object>
        {
            { "type", w.Type }, { "enabled", w.Enabled }, { "color", w.Color },
            { "variant", w.Variant }, { "showSeconds", w.ShowSeconds }, { "text", w.Text ?? "" }, { "city", w.City ?? "" }
        }).ToList();
        var timer = new Dictionary<string, object>
        {
            { "active", PowerTimer.Active }, { "paused", PowerTimer.Paused },
            { "leftMs", (long)PowerTimer.Remaining.TotalMilliseconds },
            { "totalMs", (long)PowerTimer.Total.TotalMilliseconds },
            { "power", PowerTimer.Power }, { "pauseMedia", PowerTimer.PauseMedia },
            { "closeAll", PowerTimer.CloseAll }, { "force", PowerTimer.Force },
            { "apps", PowerTimer.Apps }, { "actionName", PowerTimer.ActionName }
        };
        var p = cfg.Prayer;
        // Today's times are computed for the configured city from the current local date.
        var today = Prayer.Times(DateTime.Now, p.City);
        var nxt = Prayer.Next(p.City);
        var prayer = new Dictionary<string, object>
        {
            { "enabled", p.Enabled }, { "city", p.City }, { "before", p.Before },
            { "soundBefore", p.SoundBefore ?? "" }, { "atTime", p.AtTime }, { "soundAt", p.SoundAt ?? "" },
            { "prayers", p.Prayers }, { "cities", Prayer.Cities.Keys.ToList() },
            { "next", nxt.Key },
            { "today", Prayer.Keys.Select(k => (Dictionary<string, object>)new Dictionary<string, object>
                {
                    { "key", k }, { "name", Prayer.Names[k] },
                    { "time", today[k].ToString("h:mm tt", new CultureInfo("ar-EG")) }
                }).ToList() }
        };
        var tasks = cfg.Tasks.Select(t => (Dictionary<string, object>)new Dictionary<string, object>
        {
            { "id", t.Id }, { "title", t.Title }, { "time", t.Time }, { "repeat", t.Repeat },
            { "date", t.Date }, { "days", t.Days }, { "notify", t.Notify }, { "sound", t.PlaySound },
            { "soundPath", t.SoundPath ?? "" }, { "enabled", t.Enabled }
        }).ToList();
        var initMsg = new Dictionary<string, object>
        {
            { "type", "state" }, { "groups", groups }, { "look", look }, { "widgets", widgets },
            { "palette", Program.Palette }, { "canUndo", Organizer.CanUndo }, { "timer", timer },
            { "prayer", prayer }, { "tasks", tasks },
            { "quran", new Dictionary<string, object> {
                { "playlist", cfg.QuranPlaylist.Select(q => (Dictionary<string, object>)new Dictionary<string, object>
                    { { "title", q.Title }, { "url", AudioUrl(q) }, { "local", !q.Path.StartsWith("http", StringComparison.OrdinalIgnoreCase) } }).ToList() }
            } }
        };
        if (select.HasValue)
            initMsg["select"] = select.Value;
        // The start page is consumed once: it is sent with this push and then cleared.
        if (startPage != null)
        {
            initMsg["page"] = startPage;
            startPage = null;
        }
        web.CoreWebView2.PostWebMessageAsJson(json.Serialize(initMsg));
    }

    /// <summary>
    /// Assumes the core object exists; every call here comes from OnMessage, which only runs after
    /// the control is ready.
    /// </summary>
    private void Toast(string text)
    {
        web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object>
        { { "type", "toast" }, { "text", text } }));
    }

    /// <summary>
    /// Returns null for a missing or null field; other values become their text, so a number comes
    /// back as digits.
    /// </summary>
    private static string Str(Dictionary<string, object> m, string k)
    {
        object v;
        return m.TryGetValue(k, out v) && v != null ? v.ToString() : null;
    }
    /// <summary>
    /// A fractional number is rounded to the nearest even integer by Convert, so 2.5 becomes 2.
    /// Non-numeric text throws.
    /// </summary>
    private static int Int(Dictionary<string, object> m, string k, int def)
    {
        object v;
        return m.TryGetValue(k, out v) && v != null ? Convert.ToInt32(v) : def;
    }
    /// <summary>
    /// True only for a real boolean true; a missing field, the string "true" or the number 1 all
    /// give false.
    /// </summary>
    private static bool Bool(Dictionary<string, object> m, string k)
    {
        object v;
        return m.TryGetValue(k, out v) && v is bool && (bool)v;
    }

    /// <summary>
    /// Unparseable messages are dropped silently. The index field resolves g, or null when it is
    /// out of range, and group commands stop on null. Exceptions inside the switch become an error
    /// toast, and the flags are still applied afterwards.
    /// </summary>
    private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        Dictionary<string, object> m;
        try { m = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
        catch { return; }
        int index = Int(m, "index", -1);
        List<GroupCfg> groups = Program.Cfg.Groups;
        GroupCfg g = (index >= 0 && index < groups.Count) ? groups[index] : null;
        int? select = null;
        bool reload = false;
        bool redraw = false;
        // Most commands leave this set, so the page gets a fresh snapshot; commands whose result
        // the page already shows clear it.
        bool pushAfter = true;
        try
        {
            switch (Str(m, "cmd"))
            {
                case "getState":
                    break;

                case "updateGroup":
                    if (g == null) break;
                    // A rename redraws but skips the push, and the push stays off even when the
                    // message also carries other fields.
                    if (m.ContainsKey("name")) { g.Name = Str(m, "name"); redraw = true; pushAfter = false; }
                    if (m.ContainsKey("color")) { g.Color = Str(m, "color"); redraw = true; }
                    if (m.ContainsKey("panelStyle")) g.PanelStyle = Str(m, "panelStyle") ?? "";
                    if (m.ContainsKey("hidden")) { g.Hidden = Bool(m, "hidden"); reload = true; }
                    Program.Save();
                    break;

                case "addGroup":
                    // The colour cycles through the palette by the current group count; with 8
                    // colours and 10 groups it takes index 2. The new group is then selected.
                    var ng = new GroupCfg { Name = "جروب جديد", Color = Program.Palette[groups.Count % Program.Palette.Length] };
                    ng.Folder = Program.NewGroupFolder(ng.Name);
                    groups.Add(ng);
                    Program.Save();
                    reload = true;
                    select = groups.Count - 1;
                    break;

                case "deleteGroup":
                    if (g == null) break;
                    groups.Remove(g);
                    Program.Recycle(g.Folder);
                    Program.Save();
                    reload = true;
                    // Selects the previous group, clamped at zero: deleting index 3 selects 2, and
                    // deleting index 0 selects 0.
                    select = Math.Max(0, index - 1);
                    break;

                case "reorderGroups":
                    int gFrom = Int(m, "from", -1), gTo = Int(m, "to", -1);
                    // Out-of-range indices are ignored. Removing first and then inserting puts the
                    // item at final position gTo, so [A,B,C] from 0 to 2 gives [B,C,A].
                    if (gFrom < 0 || gFrom >= groups.Count || gTo < 0 || gTo >= groups.Count) break;
                    var moved = groups[gFrom];
                    groups.RemoveAt(gFrom);
                    groups.Insert(gTo, moved);
                    Program.Save();
                    break;

                case "reorderItems":
                    if (g == null) break;
                    // The order field must be an array; if it is missing, the KeyNotFoundException
                    // ends up as the error toast.
                    Program.SetOrder(g, ((System.Collections.IEnumerable)m["order"]).Cast<object>().Select(o => o.ToString()).ToList());
                    redraw = true; pushAfter = false;
                    break;

                case "moveItem":
                    int a = Int(m, "from", -1), b = Int(m, "to", -1);
                    if (a < 0 || b < 0 || a >= groups.Count || b >= groups.Count) break;
                    // An error string from MoveItem is shown as a toast, and tiles are redrawn
                    // either way.
                    var moveErr = Program.MoveItem(groups[a], groups[b], Str(m, "file"), -1);
                    if (moveErr != null) Toast(moveErr);
                    redraw = true;
                    break;

                case "removeItem":
                    if (g == null) break;
                    // The file name is resolved inside the group's folder and is also dropped from
                    // the group's order list.
                    Program.Recycle(Path.Combine(g.Folder, Str(m, "file")));
                    g.Order.Remove(Str(m, "file"));
                    Program.Save();
                    redraw = true;
                    break;

                case "addFilesDialog":
                    if (g == null) break;
                    using (var dlg = new OpenFileDialog())
                    {
                        dlg.Multiselect = true;
                        // With link dereferencing off, picking a .lnk adds the shortcut file
                        // itself rather than its target.
                        dlg.DereferenceLinks = false;
                        dlg.Title = "اختار برامج أو اختصارات";
                        dlg.Filter = "برامج واختصارات|*.exe;*.lnk;*.url;*.bat;*.cmd|كل الملفات|*.*";
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            foreach (string f in dlg.FileNames)
                                Program.AddToGroup(f, g);
                            Program.Save();
                            redraw = true;
                        }
                    }
                    break;

                case "addFiles": // drag & drop from Explorer
                    // Dropped files arrive as CoreWebView2File objects and any other objects are
                    // skipped; the config is saved and tiles redrawn even if nothing was added.
                    if (g == null || e.AdditionalObjects == null) break;
                    foreach (object o in e.AdditionalObjects)
                    {
                        var file = o as CoreWebView2File;
                        if (file != null) Program.AddToGroup(file.Path, g);
                    }
                    Program.Save();
                    redraw = true;
                    break;

                case "openFolder":
                    if (g != null) Program.Launch(g.Folder);
                    pushAfter = false;
                    break;

                case "launch":
                    Program.Launch(Str(m, "path"));
                    pushAfter = false;
                    break;

                case "contextMenu":
                    string path = Str(m, "path");
                    // The cursor position is captured now, and the menu opens through BeginInvoke
                    // after this handler has returned.
                    var cpt = Cursor.Position;
                    int gi = index;
                    BeginInvoke((Action)(() =>
                    {
                        int sel = ShellMenu.Show(Handle, path, cpt, "شيل من الجروب");
                        // A result of 0 triggers removal. The group index is checked again against
                        // the current list, because it may have changed while the menu was open.
                        if (sel == 0 && gi >= 0 && gi < Program.Cfg.Groups.Count)
                        {
                            GroupCfg gg = Program.Cfg.Groups[gi];
                            Program.Recycle(path);
                            gg.Order.Remove(Path.GetFileName(path));
                            Program.Save();
                            // This path does its own redraw, push and toast, because the handler
                            // already returned with pushAfter cleared.
                            Program.RedrawTiles();
                            PushState(null);
                            Toast("اتشال من الجروب");
                        }
                    }));
                    pushAfter = false;
                    break;

                case "updateWidget":
                    var widgets = Program.Cfg.Widgets;
                    // The widget is found by its type; only the first match is updated.
                    var w = widgets.FirstOrDefault(x => x.Type == Str(m, "type"));
                    if (w == null) break;
                    if (m.ContainsKey("enabled")) w.Enabled = Bool(m, "enabled");
                    if (m.ContainsKey("color")) w.Color = Str(m, "color");
                    if (m.ContainsKey("variant")) w.Variant = Str(m, "variant");
                    if (m.ContainsKey("showSeconds")) w.ShowSeconds = Bool(m, "showSeconds");
                    if (m.ContainsKey("text")) w.Text = Str(m, "text") ?? "";
                    if (m.ContainsKey("city")) w.City = Str(m, "city") ?? "";
                    Program.Save();
                    Program.ReloadWidgets();
                    pushAfter = false;
                    break;

                case "updateLook":
                    var cfg = Program.Cfg;
                    // Missing numbers and strings keep their current values, but missing booleans
                    // turn the options off.
                    cfg.TileSize = Int(m, "tileSize", cfg.TileSize);
                    cfg.PanelStyle = Str(m, "panelStyle") ?? cfg.PanelStyle;
                    cfg.Theme = Str(m, "theme") ?? cfg.Theme;
                    cfg.MaxColumns = Int(m, "maxColumns", cfg.MaxColumns);
                    cfg.ShowLabels = Bool(m, "showLabels");
                    cfg.OpenOnHover = Bool(m, "openOnHover");
                    bool autostart = Bool(m, "autostart");
                    // The autostart setting is written only when it differs from the current
                    // state.
                    if (autostart != Autostart.Enabled) Autostart.Enabled = autostart;
                    // The title bar is refreshed so it follows the new theme.
                    Native.DarkTitleBar(Handle, cfg.Theme != "light");
                    Program.Save();
                    reload = true;
                    pushAfter = false;
                    Program.ReloadWidgets();
                    break;

                case "organize":
                    // Organizer.Run's result text becomes a toast; the state push that follows
                    // carries the new canUndo value.
                    Toast(Organizer.Run());
                    reload = true;
                    break;

                case "addSpecial":
                    if (g == null) break;
                    string item;
                    // The item key must be in ShellItems.Known, and the config is saved and
                    // redrawn only when AddParsingName returns non-null.
                    if (ShellItems.Known.TryGetValue(Str(m, "item") ?? "", out item)
                        && ShellItems.AddParsingName(item, g) != null)
                    {
                        Program.Save();
                        redraw = true;
                    }
                    break;

                case "timerStart":
                    // The power action defaults to "sleep", the app list to empty and the duration
                    // to 0 seconds.
                    PowerTimer.Power = Str(m, "power") ?? "sleep";
                    PowerTimer.PauseMedia = Bool(m, "pauseMedia");
                    PowerTimer.CloseAll = Bool(m, "closeAll");
                    PowerTimer.Force = Bool(m, "force");
                    PowerTimer.Apps = m.ContainsKey("apps") && m["apps"] != null
                        ? ((System.Collections.IEnumerable)m["apps"]).Cast<object>().Select(o => o.ToString()).ToList()
                        : new List<string>();
                    PowerTimer.Start(Int(m, "seconds", 0));
                    break;

                case "updatePrayer":
                    var pr = Program.Cfg.Prayer;
                    if (m.ContainsKey("enabled")) pr.Enabled = Bool(m, "enabled");
                    if (m.ContainsKey("city")) pr.City = Str(m, "city");
                    // A before value that is null keeps the current setting.
                    if (m.ContainsKey("before")) pr.Before = Int(m, "before", pr.Before);
                    if (m.ContainsKey("atTime")) pr.AtTime = Bool(m, "atTime");
                    // The prayer list is replaced as a whole, not merged.
                    if (m.ContainsKey("prayers"))
                        pr.Prayers = ((System.Collections.IEnumerable)m["prayers"]).Cast<object>().Select(o => o.ToString()).ToList();
                    if (m.ContainsKey("soundBefore")) pr.SoundBefore = Str(m, "soundBefore") ?? "";
                    if (m.ContainsKey("soundAt")) pr.SoundAt = Str(m, "soundAt") ?? "";
                    Program.Save();
                    // Prayer changes redraw the widgets without a full reload.
                    Program.RedrawWidgets();
                    break;

                case "pickSound":
                    using (var dlg2 = new OpenFileDialog())
                    {
                        dlg2.Title = "اختار ملف الصوت"; dlg2.Filter = "ملفات صوت|*.mp3;*.wav;*.m4a;*.wma|كل الملفات|*.*";
                        // The chosen path goes back with the page's target echoed, and the page
                        // decides where it goes; the state is not pushed again.
                        if (dlg2.ShowDialog(this) == DialogResult.OK)
                            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object>
                            { { "type", "sound" }, { "target", Str(m, "target") }, { "path", dlg2.FileName } }));
                    }
                    pushAfter = false;
                    break;

                case "playSound":
                    Sound.Play(Str(m, "path"));
                    pushAfter = false;
                    break;

                case "stopSound":
                    Sound.Stop();
                    pushAfter = false;
                    break;

                case "saveTask":
                    var tasks = Program.Cfg.Tasks;
                    string tid = Str(m, "id");
                    // An existing id updates that task; otherwise a new task is appended. Every
                    // save enables the task and clears LastFired.
                    var t = tasks.FirstOrDefault(x => x.Id == tid);
                    if (t == null) { t = new TaskCfg(); tasks.Add(t); }
                    t.Title = Str(m, "title") ?? "";
                    t.Time = Str(m, "time") ?? "09:00";
                    t.Repeat = Str(m, "repeat") ?? "once";
                    // Defaults: time 09:00, repeat once, and today's date in yyyy-MM-dd form.
                    t.Date = Str(m, "date") ?? DateTime.Today.ToString("yyyy-MM-dd");
                    t.Days = m.ContainsKey("days") && m["days"] != null
                        ? ((System.Collections.IEnumerable)m["days"]).Cast<object>().Select(o => Convert.ToInt32(o)).ToList()
                        : new List<int>();
                    t.Notify = Bool(m, "notify");
                    t.PlaySound = Bool(m, "sound");
                    t.SoundPath = Str(m, "soundPath") ?? "";
                    t.Enabled = true;
                    t.LastFired = "";
                    Program.Save();
                    break;

                case "toggleTask":
                    var tt = Program.Cfg.Tasks.FirstOrDefault(x => x.Id == Str(m, "id"));
                    if (tt == null) break;
                    tt.Enabled = Bool(m, "enabled");
                    tt.LastFired = "";
                    Program.Save();
                    break;

                case "deleteTask":
                    // Every task with the id is removed; an unknown id changes nothing.
                    Program.Cfg.Tasks.RemoveAll(x => x.Id == Str(m, "id"));
                    Program.Save();
                    break;

                case "testTask":
                    var ttest = Program.Cfg.Tasks.FirstOrDefault(x => x.Id == Str(m, "id"));
                    // The test alert uses the task's own notify, sound and sound-path settings.
                    if (ttest != null)
                        Program.Alert("⏰ " + ttest.Title, "تجربة التنبيه", ttest.Notify, ttest.PlaySound, ttest.SoundPath);
                    pushAfter = false;
                    break;

                case "testPrayer":
                    Program.Alert("🕌 تجربة تنبيه الصلاة", "كده هيبان التنبيه", true, true, Str(m, "path"));
                    pushAfter = false;
                    break;

                case "audioState":
                    // The page reports playback here; OnFormClosing reads the flag to decide
                    // whether to hide the form.
                    AudioPlaying = Bool(m, "playing");
                    pushAfter = false;
                    break;

                case "quranAdd":
                    // The url field is stored as the item's path, so an http address stays remote.
                    Program.Cfg.QuranPlaylist.Add(new QItem { Title = Str(m, "title"), Path = Str(m, "url") });
                    Program.Save();
                    break;

                case "quranRemove":
                    int qi = Int(m, "i", -1);
                    // Out-of-range indices are ignored; folder mappings already made are kept.
                    if (qi < 0 || qi >= Program.Cfg.QuranPlaylist.Count) break;
                    Program.Cfg.QuranPlaylist.RemoveAt(qi);
                    Program.Save();
                    break;

                case "quranAddFiles":
                    using (var dlgQ = new OpenFileDialog())
                    {
                        dlgQ.Multiselect = true;
                        dlgQ.Title = "اختار ملفات صوت";
                        dlgQ.Filter = "ملفات صوت|*.mp3;*.m4a;*.wav;*.ogg;*.aac|كل الملفات|*.*";
                        if (dlgQ.ShowDialog(this) == DialogResult.OK)
                        {
                            foreach (string f in dlgQ.FileNames)
                                Program.Cfg.QuranPlaylist.Add(new QItem
                                {
                                    Title = Path.GetFileNameWithoutExtension(f), Path = f
                                });
                            Program.Save();
                            // New folders are mapped before the state push, so the new entries get
                            // playable URLs.
                            MapAudioFolders();
                        }
                    }
                    break;

                case "timerPause": PowerTimer.Pause(); break;
                case "timerResume": PowerTimer.Resume(); break;
                case "timerCancel": PowerTimer.Cancel(); break;
                // Adds 300 seconds when the message gives no amount.
                case "timerAdd": PowerTimer.Add(Int(m, "seconds", 300)); break;

                case "listApps":
                    // Windowed processes are grouped by name, ignoring case, and shown once per
                    // name with a count. The path, title and icon come from the first process
                    // only. The processes are disposed once the list is made.
                    var windowed = PowerTimer.WindowedApps();
                    var apps = windowed.GroupBy(p => p.ProcessName, StringComparer.OrdinalIgnoreCase)
                        .Select(gr =>
                        {
                            Process first = gr.First();
                            string exePath = null;
                            string title = "";
                            // Reading the module or the title can throw for processes this one
                            // cannot inspect; the entry then has no icon or no title.
                            try { exePath = first.MainModule.FileName; } catch { }
                            try { title = first.MainWindowTitle; } catch { }
                            return (Dictionary<string, object>)new Dictionary<string, object>
                            {
                                { "name", gr.Key }, { "title", title },
                                { "count", gr.Count() },
                                { "icon", exePath != null ? Program.IconDataUrl(exePath) : "" }
                            };
                        }).OrderBy(d => d["name"].ToString(), StringComparer.OrdinalIgnoreCase).ToList();
                    // ToList has already run, so the processes are no longer read when they are
                    // disposed here.
                    foreach (var p in windowed) p.Dispose();
                    web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object>
                    { { "type", "apps" }, { "list", apps } }));
                    pushAfter = false;
                    break;

                case "undoOrganize":
                    Toast(Organizer.Undo());
                    reload = true;
                    break;

                case "applyPreset":
                    {
                        var pc = Program.Cfg;
                        string preset = Str(m, "name");
                        // First throws when no island widget exists, and that exception ends as
                        // the error toast.
                        WidgetCfg isl = pc.Widgets.First(x => x.Type == "island");
                        switch (preset)
                        {
                            case "apple":
                                pc.Skin = "apple"; pc.Theme = "light"; pc.PanelStyle = "grid"; pc.ShowLabels = true;
                                isl.Enabled = true;
                                break;
                            case "apple-dark":
                                pc.Skin = "apple"; pc.Theme = "dark"; pc.PanelStyle = "grid"; pc.ShowLabels = true;
                                isl.Enabled = true;
                                break;
                            case "glass":
                                pc.Skin = "ninja"; pc.Theme = "glass";
                                break;
                            // Unknown preset names fall back to the dark ninja look. Only the two
                            // apple presets change the panel style, the labels and the island
                            // widget.
                            default:
                                pc.Skin = "ninja"; pc.Theme = "dark";
                                break;
                        }
                        Native.DarkTitleBar(Handle, pc.Theme != "light");
                        Program.Save();
                        Program.ReloadWidgets();
                        reload = true;
                        break;
                    }

                case "autoArrange":
                    Program.AutoArrange();
                    Program.Save();
                    reload = true;
                    pushAfter = false;
                    break;
            }
        }
        catch (Exception ex)
        {
            Toast("حصل خطأ: " + ex.Message);
        }
        // A reload takes precedence over a tile redraw.
        if (reload) Program.Reload();
        else if (redraw) Program.RedrawTiles();
        // A selected index forces a push even when the command cleared pushAfter.
        if (pushAfter || select.HasValue) PushState(select);
    }
}
