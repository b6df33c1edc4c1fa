/*
 * Tests for the settings window, driven the way its page would drive it. Page opens a
 * SettingsForm, posts JSON commands over HTTP to the port named by NINJA_WEBVIEW_PORT, then polls
 * for the messages the host sent back. Each reply is a dictionary with a type such as state, toast
 * or apps; State and Toast pick out the last state or the first toast. The tests check both these
 * replies and the side effects on Program.Cfg, the open forms and config.json. Page swaps in a
 * WinForms synchronization context and puts the old one back in Dispose, so every test disposes it
 * with using.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>A settings window whose page is played by the test, through the WebView2 stand-in's HTTP path.</summary>
sealed class Page : IDisposable
{
    /// <summary>
    /// The paths post and poll are appended to this; its port matches the variable set in the
    /// constructor.
    /// </summary>
    const string Base = "http://127.0.0.1:8798/__webview/";
    /// <summary>
    /// The raised MaxJsonLength keeps JavaScriptSerializer from rejecting a large state payload.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// Captured at construction so Dispose can restore the context that was current before.
    /// </summary>
    readonly SynchronizationContext old = SynchronizationContext.Current;
    public readonly SettingsForm Window;
    /// <summary>
    /// The state from the first getState, used to see which page the window opened on.
    /// </summary>
    public readonly Dictionary<string, object> Opened;

    /// <summary>A new window, or with handOver the one that a second start's page opens.</summary>
    public Page(string handOver = null)
    {
        // The port is set before the window is made, so the host listens where Base points.
        Environment.SetEnvironmentVariable("NINJA_WEBVIEW_PORT", "8798");
        // A WindowsFormsSynchronizationContext posts work to this thread's message loop, which
        // Ui.Pump runs.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        if (handOver == null) Window = new SettingsForm();
        else
        {
            // HandOver must return true, and after that the SettingsForm shows up among the open
            // forms.
            Assert.True(Program.HandOver(handOver));
            Ui.Pump(() => Application.OpenForms.OfType<SettingsForm>().Any());
            Window = Application.OpenForms.OfType<SettingsForm>().Single();
        }
        Opened = State("getState");
    }

    /// <summary>Sends a command as the page does; returns what the host posted back, if asked.</summary>
    public List<Dictionary<string, object>> Send(string cmd, object fields = null, bool answer = true)
    {
        // Serializing and then deserializing turns an anonymous object into a dictionary with the
        // same property names, so cmd can be added to it.
        var m = fields == null ? new Dictionary<string, object>() : Json.Deserialize<Dictionary<string, object>>(Json.Serialize(fields));
        m["cmd"] = cmd;
        using (var wc = new WebClient { Encoding = Encoding.UTF8 }) wc.UploadString(Base + "post", Json.Serialize(m));
        // The condition is always false, so this pumps for the full 250 ms, giving the host time
        // to handle the command before the poll.
        Ui.Pump(() => false, 250);
        if (!answer) return null;
        using (var wc = new WebClient { Encoding = Encoding.UTF8 }) return Json.Deserialize<List<Dictionary<string, object>>>(wc.DownloadString(Base + "poll"));
    }

    /// <summary>
    /// When several states are queued, the last one is the newest.
    /// </summary>
    public Dictionary<string, object> State(string cmd, object fields = null) { return Send(cmd, fields).Last(x => (string)x["type"] == "state"); }
    public string Toast(string cmd, object fields = null) { return (string)Send(cmd, fields).First(x => (string)x["type"] == "toast")["text"]; }

    public void Dispose()
    {
        Window.Close();
        Window.Dispose();
        SynchronizationContext.SetSynchronizationContext(old);
    }
}

public class SettingsTests
{
    static Dictionary<string, object> Sub(Dictionary<string, object> state, string key) { return (Dictionary<string, object>)state[key]; }

    [Fact]
    public void GroupsAddRenameMoveAndDelete()
    {
        var cfg = Ui.Fresh();
        using var page = new Page();
        var s = page.State("addGroup");
        // select is 0 after the first add, so the new group is the selected one.
        Assert.Equal(0, s["select"]);
        page.State("addGroup");
        page.Send("updateGroup", new { index = 0, name = "شغل" }, false);
        Assert.Equal("شغل", cfg.Groups[0].Name);
        // The second group's color is Palette[1], so colors follow the group's position.
        Assert.Equal(cfg.Groups[1].Color, Program.Palette[1]);
        File.WriteAllText(Path.Combine(cfg.Groups[0].Folder, "x.lnk"), "");
        File.WriteAllText(Path.Combine(cfg.Groups[1].Folder, "y.lnk"), "");
        s = page.State("moveItem", new { from = 0, to = 1, file = "x.lnk" });
        // JavaScriptSerializer turns JSON arrays inside object-typed values into ArrayList, hence
        // the casts.
        var items = (System.Collections.ArrayList)((Dictionary<string, object>)((System.Collections.ArrayList)s["groups"])[1])["items"];
        Assert.Equal(new[] { "x.lnk", "y.lnk" }, items.Cast<Dictionary<string, object>>().Select(i => (string)i["file"]).OrderBy(f => f));
        File.WriteAllText(Path.Combine(cfg.Groups[0].Folder, "y.lnk"), "");
        Assert.Contains("بالفعل", page.Toast("moveItem", new { from = 0, to = 1, file = "y.lnk" }));
        // Launching a missing file reports an error toast instead of throwing.
        Assert.StartsWith("حصل خطأ: الملف مش موجود", page.Toast("launch", new { path = Path.Combine(cfg.Groups[0].Folder, "gone.lnk") }));
        string folder = cfg.Groups[0].Folder;
        s = page.State("deleteGroup", new { index = 0 });
        Assert.Single(cfg.Groups);
        // Deleting a group removes its folder from disk, and the selection falls back to 0.
        Assert.False(Directory.Exists(folder));
        Assert.Equal(0, s["select"]);
    }

    [Fact]
    public void SecondStartHandsItsPageToTheRunningCopy()
    {
        Ui.Fresh();
        var ui = new Control();
        // The control's handle is created before the control is passed to Listen.
        ui.CreateControl();
        Program.Listen(ui);
        using var page = new Page("timer");
        Assert.Equal("timer", page.Opened["page"]);
    }

    [Fact]
    public void LookUpdatesEveryFieldAndPresetsNeedTheIsland()
    {
        var cfg = Ui.Fresh();
        using var page = new Page();
        // Every look field is sent at once, and they are compared as boxed values, so 120 and true
        // match by value.
        page.Send("updateLook", new { tileSize = 120, panelStyle = "list", theme = "glass", maxColumns = 3, showLabels = false, openOnHover = true, autostart = true }, false);
        Assert.Equal(new object[] { 120, "list", "glass", 3, false, true, true },
            new object[] { cfg.TileSize, cfg.PanelStyle, cfg.Theme, cfg.MaxColumns, cfg.ShowLabels, cfg.OpenOnHover, Autostart.Enabled });
        // Sending only theme turns OpenOnHover and autostart off, so boolean fields missing from
        // updateLook are read as false.
        page.Send("updateLook", new { theme = "dark" }, false);
        Assert.False(cfg.OpenOnHover);
        Assert.False(Autostart.Enabled);
        cfg.Widgets.First(w => w.Type == "island").Enabled = false;
        // The preset sets the skin and a light theme and enables the island again.
        var s = page.State("applyPreset", new { name = "apple" });
        Assert.Equal("apple", Sub(s, "look")["skin"]);
        Assert.Equal("light", cfg.Theme);
        Assert.True(cfg.Widgets.First(w => w.Type == "island").Enabled);
        Assert.Contains("\"Skin\":\"apple\"", Ui.Saved());
        cfg.Widgets.RemoveAll(w => w.Type == "island");
        // With the island widget gone from the list, the preset fails with an error toast and Skin
        // keeps its old value.
        Assert.StartsWith("حصل خطأ", page.Toast("applyPreset", new { name = "glass" }));
        Assert.Equal("apple", cfg.Skin);
        Program.Load();
        // Reloading the saved config and the widgets puts back the island and its windows for
        // later tests.
        Program.ReloadWidgets();
    }

    [Fact]
    public void WidgetsChangeAndReload()
    {
        var cfg = Ui.Fresh();
        using var page = new Page();
        page.Send("updateWidget", new { type = "clock", variant = "analog", showSeconds = true, color = "#EF4444" }, false);
        var clock = Application.OpenForms.OfType<WidgetWindow>().Single(w => w.W.Type == "clock");
        // The analog clock is 210 units wide, scaled by Program.S, so the change reopened its
        // window.
        Assert.Equal((int)(210 * Program.S), clock.Width);
        // Enabling weather opens its window carrying the new city.
        page.Send("updateWidget", new { type = "weather", enabled = true, city = "أسوان" }, false);
        Assert.Equal("أسوان", Application.OpenForms.OfType<WidgetWindow>().Single(w => w.W.Type == "weather").W.City);
        Assert.Contains("\"Variant\":\"analog\"", Ui.Saved());
        foreach (var w in cfg.Widgets) w.Enabled = false;
        // Turning all widgets off closes their windows for later tests.
        Program.ReloadWidgets();
    }

    [Fact]
    public void TimerStartsPausesAndCancels()
    {
        Ui.Fresh();
        using var page = new Page();
        var t = Sub(page.State("timerStart", new { seconds = 120, power = "lock", pauseMedia = true, apps = new[] { "notepad" } }), "timer");
        Assert.Equal(new object[] { true, false, "قفل الجهاز", true }, new[] { t["active"], t["paused"], t["actionName"], t["pauseMedia"] });
        // The range allows for the time spent between starting and reading: 120 s gives 119000 to
        // 120000 ms.
        Assert.InRange(Convert.ToInt64(t["leftMs"]), 119000, 120000);
        Assert.True((bool)Sub(page.State("timerPause"), "timer")["paused"]);
        // timerAdd on the paused timer adds 300000 ms: 120000 becomes 420000.
        Assert.InRange(Convert.ToInt64(Sub(page.State("timerAdd"), "timer")["leftMs"]), 419000, 420000);
        Assert.False((bool)Sub(page.State("timerCancel"), "timer")["active"]);
        // listApps answers with a message of type apps.
        Assert.Equal("apps", page.Send("listApps")[0]["type"]);
    }

    [Fact]
    public void PrayerSettingsAndTasks()
    {
        var cfg = Ui.Fresh();
        using var page = new Page();
        var p = Sub(page.State("updatePrayer", new { enabled = true, city = "أسوان", before = 5, prayers = new[] { "fajr", "isha" } }), "prayer");
        Assert.Equal("أسوان", p["city"]);
        // today holds six entries even though only two prayers are selected.
        Assert.Equal(6, ((System.Collections.ArrayList)p["today"]).Count);
        Assert.Equal(new List<string> { "fajr", "isha" }, cfg.Prayer.Prayers);

        page.State("saveTask", new { title = "دوا", time = "21:30", repeat = "days", days = new[] { 0, 3 }, notify = true, sound = false });
        var task = cfg.Tasks.Single();
        Assert.Equal(new List<int> { 0, 3 }, task.Days);
        // Saving with an existing id edits that task in place, so only one task remains.
        page.State("saveTask", new { id = task.Id, title = "دوا الضغط", time = "21:45", repeat = "daily" });
        Assert.Equal("دوا الضغط", cfg.Tasks.Single().Title);
        page.State("toggleTask", new { id = task.Id, enabled = false });
        Assert.False(task.Enabled);
        page.State("deleteTask", new { id = task.Id });
        Assert.Empty(cfg.Tasks);
    }

    [Fact]
    public void QuranPlaylistAddsAndRemovesAndMapsLocalFiles()
    {
        var cfg = Ui.Fresh();
        string dir = Path.Combine(Path.GetTempPath(), "quran-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // A local file is added before the page opens, so it shows up in the first state.
        cfg.QuranPlaylist.Add(new QItem { Title = "الملك", Path = Path.Combine(dir, "الملك 67.mp3") });
        using var page = new Page();
        var s = page.State("quranAdd", new { title = "يس", url = "https://example.org/36.mp3" });
        var list = ((System.Collections.ArrayList)Sub(s, "quran")["playlist"]).Cast<Dictionary<string, object>>().ToList();
        // A local file is offered through the page's own port under its escaped file name, while a
        // remote URL is passed through unchanged.
        Assert.Equal("http://127.0.0.1:8798/u0.ninja/" + Uri.EscapeDataString("الملك 67.mp3"), list[0]["url"]);
        Assert.Equal("https://example.org/36.mp3", list[1]["url"]);
        page.State("quranRemove", new { i = 0 });
        Assert.Equal("يس", cfg.QuranPlaylist.Single().Title);

        // While the page plays, closing only hides the window; the tray's stop reaches the page.
        Program.tray = new NotifyIcon();
        page.Send("audioState", new { playing = true }, false);
        page.Window.Show();
        page.Window.Close();
        Assert.False(page.Window.IsDisposed);
        Assert.False(page.Window.Visible);
        page.Window.AudioCommand("stop");
        // The stop command from AudioCommand is waiting at the next poll as the first message.
        Assert.Equal("stop", page.Send("audioState", new { playing = false })[0]["cmd"]);
        Program.tray.Dispose();
        // The tray icon is disposed and cleared so later tests start without it.
        Program.tray = null;
    }
}
