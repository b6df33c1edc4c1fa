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
