using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// The background checks: prayer alerts and tasks, about twice a minute. An alert fires within two
/// minutes of its time, so one that was missed while the program was off does not fire late.
/// </summary>
static class Alerts
{
    private static readonly HashSet<string> fired = new HashSet<string>();
    private static Timer timer;

    public static void Start()
    {
        timer = new Timer { Interval = 30000 };
        timer.Tick += (_, _) => Check(DateTime.Now);
        timer.Start();
        Check(DateTime.Now);
    }

    private static bool Due(DateTime now, DateTime at) { return now >= at && now < at.AddMinutes(2); }

    public static void Check(DateTime now)
    {
        var p = Program.Cfg.Prayer;
        if (p.Enabled)
        {
            var times = Prayer.Times(now, p.City);
            foreach (string k in p.Prayers.Where(times.ContainsKey))
            {
                DateTime t = times[k];
                string day = t.ToString("yyyy-MM-dd|") + k, name = Prayer.Names[k];
                // Each alert fires once per prayer per day.
                if (p.Before > 0 && Due(now, t.AddMinutes(-p.Before)) && fired.Add(day + "|before"))
                    Program.Alert("🕌 فاضل " + p.Before + " دقيقة على " + name, name + " الساعة " + t.ToString("h:mm"), true, true, p.SoundBefore);
                if (p.AtTime && Due(now, t) && fired.Add(day + "|at"))
                    Program.Alert("🕌 حان وقت صلاة " + name, p.City, true, true, p.SoundAt);
            }
        }
        string today = now.ToString("yyyy-MM-dd");
        foreach (var t in Program.Cfg.Tasks)
        {
            if (!t.Enabled || t.LastFired == today || !DateTime.TryParseExact(t.Time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var hm)) continue;
            // Repeat: "once" on its Date, "daily", or "days" on the chosen DayOfWeek numbers.
            bool day = t.Repeat == "daily" || t.Repeat == "days" && t.Days.Contains((int)now.DayOfWeek) || t.Repeat == "once" && t.Date == today;
            if (!day || !Due(now, now.Date + hm.TimeOfDay)) continue;
            t.LastFired = today;
            if (t.Repeat == "once") t.Enabled = false;
            Program.Save();
            Program.Alert("⏰ " + t.Title, "الساعة " + t.Time, t.Notify, t.PlaySound, t.SoundPath);
            Program.NotifySettings();
        }
    }
}

static partial class Program
{
    /// <summary>
    /// The title on the notch (when the island is on), a balloon when notify, a sound when sound
    /// (a system sound when soundPath is empty).
    /// </summary>
    public static void Alert(string title, string body, bool notify, bool sound, string soundPath)
    {
        if (Notch != null && !Notch.IsDisposed) Notch.ShowMessage(title, 10);
        if (notify && tray != null) tray.ShowBalloonTip(8000, title, body, ToolTipIcon.Info);
        if (sound) Sound.Play(string.IsNullOrEmpty(soundPath) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "Alarm01.wav") : soundPath);
    }
}

/// <summary>One sound at a time (mp3, wav, m4a, wma) through MCI.</summary>
static class Sound
{
    [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "mciSendStringW")] static extern int mciSendString(string cmd, StringBuilder ret, int len, IntPtr callback);

    public static void Play(string path)
    {
        Stop();
        if (string.IsNullOrEmpty(path)) return;
        mciSendString("open \"" + path + "\" type mpegvideo alias alert", null, 0, IntPtr.Zero);
        mciSendString("play alert", null, 0, IntPtr.Zero);
    }

    public static void Stop() { mciSendString("close alert", null, 0, IntPtr.Zero); }
}
