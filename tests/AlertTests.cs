/*
 * xUnit checks of prayer times, prayer and task alerts, the notch's switch from audio fallback to
 * a media session, and the power timer. They share static state: Program.Notch, the config from
 * Ui.Fresh, and the NINJA_MEDIA variable read by the media stub, whose session is built once per
 * process. NotchWindow's private members are reached by reflection, so renaming them breaks these
 * tests only when they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Windows.Media.Control;
using Xunit;

public class AlertTests
{
    [Fact]
    public void CairoTimesMatchThePublishedOnes()
    {
        // Published for Cairo on 22 March 2025 (UTC+2): Fajr 4:31, Dhuhr 12:03.
        var t = Prayer.Times(new DateTime(2025, 3, 22), "القاهرة");
        // Published local times minus two hours: 4:31 at UTC+2 is 2:31 UTC, with two minutes
        // either way allowed.
        Assert.InRange((t["fajr"].ToUniversalTime() - new DateTime(2025, 3, 22, 2, 31, 0)).TotalMinutes, -2, 2);
        Assert.InRange((t["dhuhr"].ToUniversalTime() - new DateTime(2025, 3, 22, 10, 3, 0)).TotalMinutes, -2, 2);
        // Taken in Prayer.Keys order, the times must already be ascending.
        Assert.Equal(Prayer.Keys.Select(k => t[k]).OrderBy(x => x), Prayer.Keys.Select(k => t[k]));
        // An unknown city is expected to get Cairo's asr.
        Assert.Equal(t["asr"], Prayer.Times(new DateTime(2025, 3, 22), "مدينة مش معروفة")["asr"]);
    }

    [Fact]
    public void NextSkipsSunriseAndRollsOverAfterIsha()
    {
        var day = new DateTime(2025, 3, 22);
        var t = Prayer.Times(day, null);
        // Sunrise is not a prayer, so a minute before it the next one is dhuhr.
        Assert.Equal("dhuhr", Prayer.Next(null, t["sunrise"].AddMinutes(-1)).Key);
        var late = Prayer.Next(null, t["isha"].AddMinutes(1));
        Assert.Equal("fajr", late.Key);
        Assert.Equal(day.AddDays(1), late.Value.Date);
    }

    static string NotchMessage()
    {
        // Reads and then clears msg, so null means no message since the last read.
        var msg = (string)typeof(NotchWindow).GetField("msg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Program.Notch);
        typeof(NotchWindow).GetField("msg", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Program.Notch, null);
        return msg;
    }

    [Fact]
    public void PrayerAlertsFireBeforeAndAtTheTimeOncePerDay()
    {
        var cfg = Ui.Fresh();
        Program.Notch = new NotchWindow(cfg.Widgets.First(w => w.Type == "island"));
        var p = cfg.Prayer;
        p.Enabled = true; p.Before = 10; p.Prayers = new List<string> { "asr" };
        var asr = Prayer.Times(new DateTime(2030, 5, 1), p.City)["asr"];
        // Exactly ten minutes before gives the reminder, and a minute later nothing repeats.
        Alerts.Check(asr.AddMinutes(-10));
        Assert.Equal("🕌 فاضل 10 دقيقة على العصر", NotchMessage());
        Alerts.Check(asr.AddMinutes(-9));
        Assert.Null(NotchMessage());
        // Thirty seconds past the time still counts as on time.
        Alerts.Check(asr.AddSeconds(30));
        Assert.Equal("🕌 حان وقت صلاة العصر", NotchMessage());
        // Late, not chosen, or disabled: nothing.
        Alerts.Check(asr.AddDays(1).AddMinutes(5));
        p.Prayers = new List<string> { "fajr" };
        Alerts.Check(asr.AddDays(2));
        p.Enabled = false; p.Prayers.Add("asr");
        Alerts.Check(asr.AddDays(3));
        // One null check covers all three calls above, since only NotchMessage clears msg.
        Assert.Null(NotchMessage());
        // Cleared so that nothing later posts to a disposed notch.
        Program.Notch.Dispose();
        Program.Notch = null;
    }

    [Fact]
    public void TasksFireOnTheirDaysOnce()
    {
        var cfg = Ui.Fresh();
        // The tasks are due at 9:00, thirty seconds earlier; the 08:50 one is ten minutes late and
        // must not fire.
        var monday = new DateTime(2030, 5, 6, 9, 0, 30); // a Monday
        var once = new TaskCfg { Time = "09:00", Repeat = "once", Date = "2030-05-06" };
        var daily = new TaskCfg { Time = "09:00", Repeat = "daily" };
        var days = new TaskCfg { Time = "09:00", Repeat = "days", Days = { (int)DayOfWeek.Tuesday } };
        var late = new TaskCfg { Time = "08:50", Repeat = "daily" };
        cfg.Tasks.AddRange(new[] { once, daily, days, late });
        Alerts.Check(monday);
        Assert.Equal("2030-05-06", once.LastFired);
        // A once task turns itself off after firing.
        Assert.False(once.Enabled);
        Assert.Equal("2030-05-06", daily.LastFired);
        Assert.Equal("", days.LastFired);
        Assert.Equal("", late.LastFired);

        daily.Title = "مرة واحدة في اليوم";
        Alerts.Check(monday.AddSeconds(30));
        // The firing date is expected to be in the saved config.
        Assert.Contains("\"LastFired\":\"2030-05-06\"", Ui.Saved());
        // On Tuesday the days task and the daily task fire again, while the once task stays at
        // Monday.
        Alerts.Check(monday.AddDays(1));
        Assert.Equal("2030-05-07", days.LastFired);
        Assert.Equal("2030-05-07", daily.LastFired);
        Assert.Equal("2030-05-06", once.LastFired);
    }

    [Fact]
    public void NotchLeavesTheAudioFallbackWhenAMediaSessionHasMedia()
    {
        var cfg = Ui.Fresh();
        var notch = new NotchWindow(cfg.Widgets.First(w => w.Type == "island"));
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        Environment.SetEnvironmentVariable("NINJA_MEDIA", "سورة الكهف|العفاسي");
        // The fallback was showing an app's sound a moment ago.
        typeof(NotchWindow).GetField("viaAudio", flags).SetValue(notch, true);
        typeof(NotchWindow).GetField("lastSound", flags).SetValue(notch, DateTime.Now);
        typeof(NotchWindow).GetMethod("Poll", flags).Invoke(notch, null);
        Assert.False((bool)typeof(NotchWindow).GetField("viaAudio", flags).GetValue(notch));
        Assert.True((bool)typeof(NotchWindow).GetField("hasMedia", flags).GetValue(notch));
        notch.Dispose();
    }

    [Fact]
    public async System.Threading.Tasks.Task PowerTimerCountsPausesAddsAndRunsAtZero()
    {
        Environment.SetEnvironmentVariable("NINJA_MEDIA", "سورة الكهف|العفاسي");
        PowerTimer.Start(60);
        Assert.True(PowerTimer.Active);
        Assert.InRange(PowerTimer.Remaining.TotalSeconds, 58, 60);
        PowerTimer.Pause();
        var frozen = PowerTimer.Remaining;
        System.Threading.Thread.Sleep(300);
        Assert.Equal(frozen, PowerTimer.Remaining);
        // Add extends both what remains and the total: 60 seconds plus 60 gives a 120-second
        // total.
        PowerTimer.Add(60);
        Assert.Equal(frozen + TimeSpan.FromSeconds(60), PowerTimer.Remaining);
        Assert.Equal(TimeSpan.FromSeconds(120), PowerTimer.Total);
        PowerTimer.Resume();
        Assert.False(PowerTimer.Paused);
        PowerTimer.Cancel();
        Assert.False(PowerTimer.Active);
        Assert.Equal(TimeSpan.Zero, PowerTimer.Remaining);

        var session = (await GlobalSystemMediaTransportControlsSessionManager.RequestAsync()).GetCurrentSession();
        Assert.Equal(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing, session.GetPlaybackInfo().PlaybackStatus);
        PowerTimer.Power = "lock";
        PowerTimer.PauseMedia = true;
        Assert.Equal("قفل الجهاز", PowerTimer.ActionName);
        PowerTimer.Start(1);
        // With PauseMedia set, the end of the one-second run is expected to pause the session.
        Ui.Pump(() => !PowerTimer.Active);
        Assert.False(PowerTimer.Active);
        Assert.Equal(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused, session.GetPlaybackInfo().PlaybackStatus);
    }
}
