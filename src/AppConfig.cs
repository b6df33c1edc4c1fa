using System.Collections.Generic;

public class GroupCfg {
    public string Name { get; set; }
    public string Folder { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public string Color { get; set; }
    /// <summary>
    /// Defaults to "" so a new group follows the global AppCfg.PanelStyle.
    /// </summary>
    public string PanelStyle { get; set; } // per-group: "" = inherit global, grid, list, iphone
    public bool Hidden { get; set; }
    /// <summary>
    /// Initialised to an empty list so callers can add to it without a null check.
    /// </summary>
    public List<string> Order { get; set; } // item names in custom order; null/empty = alphabetical

    public GroupCfg() {
        PanelStyle = "";
        Color = "#3B82F6";
        // -1 in X and Y marks a group with no saved position yet.
        X = -1;
        Y = -1;
        Order = new List<string>();
    }
}

public class AppCfg {
    public List<GroupCfg> Groups { get; set; }
    public int TileSize { get; set; }
    public bool ShowLabels { get; set; }
    public string PanelStyle { get; set; }   // grid, list, iphone
    public string Theme { get; set; }        // dark, light, glass
    public bool OpenOnHover { get; set; }    // open group panel on mouse hover (vs click)
    public string Skin { get; set; }         // "ninja" (dark/neon), "apple" (iOS glass)
    public PrayerCfg Prayer { get; set; }
    public List<TaskCfg> Tasks { get; set; }
    public List<QItem> QuranPlaylist { get; set; }
    public int MaxColumns { get; set; }
    public List<WidgetCfg> Widgets { get; set; }

    public AppCfg() {
        Widgets = new List<WidgetCfg>();
        Groups = new List<GroupCfg>();
        TileSize = 96;
        ShowLabels = true;
        PanelStyle = "grid";
        Theme = "dark";
        MaxColumns = 5;
        Skin = "ninja";
        Prayer = new PrayerCfg();
        Tasks = new List<TaskCfg>();
        QuranPlaylist = new List<QItem>();
    }
}

public class WidgetCfg {
    public string Type { get; set; }     // clock, calendar, system, note, prayer, recycle, weather, network, pomodoro, island
    public bool Enabled { get; set; }
    public string Color { get; set; }
    public string Variant { get; set; }  // clock: "analog" or digital; pomodoro: minutes; island: "media" or clock
    public bool ShowSeconds { get; set; }
    public string Text { get; set; }
    public string City { get; set; }     // weather
    public int X { get; set; }
    public int Y { get; set; }
    public List<NoteTab> Tabs { get; set; }
    public int ActiveTab { get; set; }

    private static int placed;

    public WidgetCfg() {
        Color = "#38BDF8";
        Variant = "";
        Text = "";
        City = "القاهرة";
        Tabs = new List<NoteTab>();
        // Each new widget gets the next cell of a 3x3 grid on the primary screen's working area.
        var wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
        int i = placed++;
        X = wa.Left + 40 + i % 3 * 360;
        Y = wa.Top + 40 + i / 3 % 3 * 320;
    }
}

public class NoteTab {
    public string Title { get; set; }
    public string Text { get; set; }

    public NoteTab() {
        Title = "ملاحظات";
        Text = "";
    }
}

public class PrayerCfg {
    public bool Enabled { get; set; }
    public string City { get; set; }
    public int Before { get; set; }      // minutes before the prayer for the first alert
    public string SoundBefore { get; set; }
    public bool AtTime { get; set; }
    public string SoundAt { get; set; }
    public List<string> Prayers { get; set; } // keys of Prayer.Keys that alert

    public PrayerCfg() {
        City = "القاهرة";
        Before = 10;
        SoundBefore = "";
        AtTime = true;
        SoundAt = "";
        Prayers = new List<string> { "fajr", "dhuhr", "asr", "maghrib", "isha" };
    }
}

public class TaskCfg {
    public string Id { get; set; }
    public string Title { get; set; }
    public string Time { get; set; }     // HH:mm
    public string Repeat { get; set; }   // once, daily, days
    public string Date { get; set; }     // yyyy-MM-dd, for once
    public List<int> Days { get; set; }  // DayOfWeek numbers, for days
    public bool Notify { get; set; }
    public bool PlaySound { get; set; }
    public string SoundPath { get; set; }
    public bool Enabled { get; set; }
    public string LastFired { get; set; } // yyyy-MM-dd of the last firing

    public TaskCfg() {
        Id = System.Guid.NewGuid().ToString("N");
        Title = "";
        Time = "09:00";
        Repeat = "once";
        Date = System.DateTime.Today.ToString("yyyy-MM-dd");
        Days = new List<int>();
        Notify = true;
        PlaySound = true;
        SoundPath = "";
        Enabled = true;
        LastFired = "";
    }
}

// Design tokens — ninja after-dark or apple glassy.
internal static class Tokens {
    /// <summary>
    /// False until Program.Cfg is loaded, so the ninja look applies before config exists or for any
    /// other skin value.
    /// </summary>
    public static bool Apple { get { return Program.Cfg != null && Program.Cfg.Skin == "apple"; } }

    public readonly static System.Drawing.Color Accent =
        System.Drawing.Color.FromArgb(56, 189, 248);   // ninja cyan

    /// <summary>
    /// Any theme other than "light" or "glass", including null or a misspelt name, gets the dark
    /// colours, so every out value is always assigned.
    /// </summary>
    public static void Panel(string theme, out System.Drawing.Color bg,
        out System.Drawing.Color fg, out System.Drawing.Color hover,
        out System.Drawing.Color border) {
        switch (theme) {
            case "light":
                // Four-argument FromArgb takes alpha first, so 248 makes the light panel nearly
                // opaque white and hover/border are faint dark tints.
                bg = System.Drawing.Color.FromArgb(248, 255, 255, 255);
                fg = System.Drawing.Color.FromArgb(20, 24, 33);
                hover = System.Drawing.Color.FromArgb(18, 15, 23, 42);
                border = System.Drawing.Color.FromArgb(34, 15, 23, 42);
                break;
            case "glass":
                // Alpha 172 of 255 leaves the glass panel roughly two-thirds opaque so the desktop
                // shows through.
                bg = System.Drawing.Color.FromArgb(172, 17, 26, 43);
                fg = System.Drawing.Color.FromArgb(236, 239, 245);
                hover = System.Drawing.Color.FromArgb(40, 255, 255, 255);
                border = System.Drawing.Color.FromArgb(64, 255, 255, 255);
                break;
            default: // dark — deep ninja navy
                bg = System.Drawing.Color.FromArgb(246, 19, 22, 30);
                fg = System.Drawing.Color.FromArgb(236, 239, 245);
                hover = System.Drawing.Color.FromArgb(30, 255, 255, 255);
                border = System.Drawing.Color.FromArgb(28, 255, 255, 255);
                break;
        }
    }
}
