using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Windows.Media.Control;

/// <summary>
/// Counts down, then pauses media, closes apps and runs the power action (sleep, hibernate,
/// shutdown, restart, lock).
/// </summary>
static class PowerTimer
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)] struct TOKEN_PRIVILEGES { public int Count; public long Luid; public int Attributes; }
    [DllImport("user32.dll")] static extern bool LockWorkStation();
    [DllImport("user32.dll")] static extern bool ExitWindowsEx(uint flags, uint reason);
    [DllImport("powrprof.dll")] static extern bool SetSuspendState(bool hibernate, bool force, bool disableWake);
    [DllImport("advapi32.dll")] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")] static extern bool LookupPrivilegeValue(string system, string name, out long luid);
    [DllImport("advapi32.dll")] static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES p, int len, IntPtr prev, IntPtr ret);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

    public static bool Active { get; private set; }
    public static bool Paused { get; private set; }
    public static string Power = "sleep";
    public static bool PauseMedia, CloseAll, Force;
    public static List<string> Apps = new List<string>();
    public static TimeSpan Total { get; private set; }
    private static DateTime end;
    private static TimeSpan left;
    private static readonly Timer tick = new Timer { Interval = 1000 };

    static PowerTimer() { tick.Tick += (_, _) => { if (Active && !Paused && Remaining <= TimeSpan.Zero) Fire(); }; }

    public static TimeSpan Remaining => !Active ? TimeSpan.Zero : Paused ? left : end - DateTime.Now;

    public static string ActionName => Power switch
    {
        "hibernate" => "إسبات", "shutdown" => "إيقاف التشغيل", "restart" => "إعادة التشغيل", "lock" => "قفل الجهاز", _ => "سكون"
    };

    public static void Start(int seconds)
    {
        Total = TimeSpan.FromSeconds(seconds);
        end = DateTime.Now + Total;
        Active = true;
        Paused = false;
        tick.Start();
    }

    public static void Pause() { if (!Active || Paused) return; left = end - DateTime.Now; Paused = true; }
    public static void Resume() { if (!Active || !Paused) return; end = DateTime.Now + left; Paused = false; }
    public static void Cancel() { Active = Paused = false; tick.Stop(); }

    public static void Add(int seconds)
    {
        if (!Active) return;
        if (Paused) left += TimeSpan.FromSeconds(seconds);
        else end += TimeSpan.FromSeconds(seconds);
        Total += TimeSpan.FromSeconds(seconds);
    }

    /// <summary>Running processes with a main window, this program left out.</summary>
    public static List<Process> WindowedApps()
    {
        int me = Process.GetCurrentProcess().Id;
        return Process.GetProcesses().Where(p => { try { return p.Id != me && p.MainWindowHandle != IntPtr.Zero; } catch { return false; } }).ToList();
    }

    private static async void Fire()
    {
        Cancel();
        if (PauseMedia)
            try
            {
                // Pause, not toggle, so nothing that was stopped starts playing instead.
                var session = (await GlobalSystemMediaTransportControlsSessionManager.RequestAsync()).GetCurrentSession();
                if (session != null) await session.TryPauseAsync();
            }
            catch { }
        var apps = WindowedApps().Where(p => CloseAll || Apps.Contains(p.ProcessName, StringComparer.OrdinalIgnoreCase)).ToList();
        foreach (var p in apps) try { p.CloseMainWindow(); } catch { }
        if (Force) foreach (var p in apps) try { if (!p.WaitForExit(5000)) p.Kill(); } catch { }
        switch (Power)
        {
            case "lock": LockWorkStation(); break;
            case "hibernate": SetSuspendState(true, false, false); break;
            case "shutdown":
            case "restart":
                // Shutting down needs the shutdown privilege enabled on the process token.
                if (OpenProcessToken(Process.GetCurrentProcess().Handle, 0x28, out IntPtr token))
                {
                    var tp = new TOKEN_PRIVILEGES { Count = 1, Attributes = 2 };
                    LookupPrivilegeValue(null, "SeShutdownPrivilege", out tp.Luid);
                    AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                    CloseHandle(token);
                }
                ExitWindowsEx(Power == "restart" ? 0x2u : 0x9u | (Force ? 0x4u : 0), 0);
                break;
            default: SetSuspendState(false, false, false); break;
        }
        Program.NotifySettings();
    }
}
