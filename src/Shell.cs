using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>Special places a group can hold: key → shell parsing name.</summary>
static class ShellItems
{
    private static readonly string[][] Places =
    {
        new[] { "thispc", "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}", "هذا الكمبيوتر" },
        new[] { "recycle", "::{645FF040-5081-101B-9F08-00AA002F954E}", "سلة المحذوفات" },
        new[] { "control", "::{26EE0668-A00A-44D7-9371-BEB064C98683}", "لوحة التحكم" },
        new[] { "network", "::{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}", "الشبكة" },
        new[] { "documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "المستندات" },
        new[] { "downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), "التنزيلات" },
        new[] { "desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "سطح المكتب" },
    };

    public static readonly Dictionary<string, string> Known = Places.ToDictionary(p => p[0], p => p[1]);

    /// <summary>
    /// Adds an item that opens the place: a shell folder ("::{CLSID}") becomes a folder named
    /// "name.{CLSID}", which Explorer opens as that place; a file-system folder gets a shortcut.
    /// Returns the new item's path, or null.
    /// </summary>
    public static string AddParsingName(string item, GroupCfg g)
    {
        try
        {
            if (!item.StartsWith("::")) return Program.AddToGroup(item, g);
            string path = Path.Combine(g.Folder, Places.First(p => p[1] == item)[2] + "." + item.Substring(2));
            if (Directory.Exists(path)) return null;
            Directory.CreateDirectory(path);
            Program.PlaceInOrder(g, Path.GetFileName(path), -1);
            return path;
        }
        catch { return null; }
    }
}

/// <summary>
/// Explorer's context menu for a file, with one extra entry of ours at the top.
/// </summary>
static class ShellMenu
{
    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellFolder
    {
        void ParseDisplayName(IntPtr hwnd, IntPtr pbc, [MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr eaten, out IntPtr pidl, IntPtr attrs);
        void EnumObjects(IntPtr hwnd, int flags, out IntPtr list);
        void BindToObject(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
        void BindToStorage(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int CompareIDs(IntPtr lParam, IntPtr a, IntPtr b);
        void CreateViewObject(IntPtr hwnd, ref Guid riid, out IntPtr ppv);
        void GetAttributesOf(uint count, IntPtr pidls, ref uint attrs);
        void GetUIObjectOf(IntPtr hwnd, uint count, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] pidls, ref Guid riid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    }

    [ComImport, Guid("000214F4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu2
    {
        [PreserveSig] int QueryContextMenu(IntPtr menu, uint index, uint first, uint last, uint flags);
        void InvokeCommand(ref CMINVOKECOMMANDINFO info);
        void GetCommandString(UIntPtr cmd, uint type, IntPtr reserved, IntPtr name, uint max);
        [PreserveSig] int HandleMenuMsg(int msg, IntPtr w, IntPtr l);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CMINVOKECOMMANDINFO
    {
        public int cbSize, fMask; public IntPtr hwnd, lpVerb, lpParameters, lpDirectory; public int nShow, dwHotKey; public IntPtr hIcon;
    }

    [DllImport("user32.dll")] static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "AppendMenuW")] static extern bool AppendMenu(IntPtr menu, uint flags, UIntPtr id, string text);
    [DllImport("user32.dll")] static extern int TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr owner, IntPtr tpm);
    [DllImport("user32.dll")] static extern bool DestroyMenu(IntPtr menu);
    [DllImport("shell32.dll")] static extern int SHBindToParent(IntPtr pidl, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr folder, out IntPtr last);

    private const int First = 100;
    private static IContextMenu2 active;

    /// <summary>
    /// Forwards the owner-draw messages of an open shell menu (submenus, icons) to it.
    /// </summary>
    public static bool HandleMsg(ref Message m)
    {
        // WM_INITMENUPOPUP, WM_DRAWITEM, WM_MEASUREITEM
        if (active == null || m.Msg != 0x117 && m.Msg != 0x2B && m.Msg != 0x2C) return false;
        try { active.HandleMenuMsg(m.Msg, m.WParam, m.LParam); m.Result = IntPtr.Zero; return true; }
        catch { return false; }
    }

    /// <summary>
    /// Shows the menu at pt. Returns 0 when the extra entry was chosen, -1 otherwise; a chosen shell
    /// verb runs itself.
    /// </summary>
    public static int Show(IntPtr owner, string path, Point pt, string extra)
    {
        IntPtr menu = CreatePopupMenu(), pidl = IntPtr.Zero;
        AppendMenu(menu, 0, (UIntPtr)1, extra);
        AppendMenu(menu, 0x800, UIntPtr.Zero, null); // separator
        IContextMenu2 cm = null;
        try
        {
            if (Native.SHParseDisplayName(path, IntPtr.Zero, out pidl, 0, out _) == 0
                && SHBindToParent(pidl, typeof(IShellFolder).GUID, out IntPtr pf, out IntPtr child) == 0)
            {
                var folder = (IShellFolder)Marshal.GetObjectForIUnknown(pf);
                Marshal.Release(pf);
                var iid = typeof(IContextMenu2).GUID;
                folder.GetUIObjectOf(owner, 1, new[] { child }, ref iid, IntPtr.Zero, out object o);
                cm = (IContextMenu2)o;
                cm.QueryContextMenu(menu, 2, First, 0x7FFF, 0);
            }
        }
        catch { cm = null; }
        active = cm;
        int cmd = TrackPopupMenuEx(menu, 0x100 | 0x2, pt.X, pt.Y, owner, IntPtr.Zero); // RETURNCMD | RIGHTBUTTON
        active = null;
        try
        {
            if (cmd >= First && cm != null)
            {
                var info = new CMINVOKECOMMANDINFO { cbSize = Marshal.SizeOf(typeof(CMINVOKECOMMANDINFO)), hwnd = owner, lpVerb = (IntPtr)(cmd - First), nShow = 1 };
                cm.InvokeCommand(ref info);
            }
        }
        catch { }
        DestroyMenu(menu);
        if (pidl != IntPtr.Zero) Marshal.FreeCoTaskMem(pidl);
        return cmd == 1 ? 0 : -1;
    }
}

/// <summary>Starting with Windows: the program's value under the current user's Run key.</summary>
static class Autostart
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "DesktopGroups";

    public static bool Enabled
    {
        get { using (var k = Registry.CurrentUser.OpenSubKey(Key)) return k?.GetValue(Name) != null; }
        set
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
            {
                if (value) k.SetValue(Name, "\"" + Application.ExecutablePath + "\"");
                else k.DeleteValue(Name, false);
            }
        }
    }
}
