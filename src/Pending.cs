// Members whose issues are still open; each issue replaces its own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

static partial class Program
{
    public static void Alert(string title, string body, bool notify, bool sound, string soundPath) { throw new NotImplementedException(); }
}

static class Alerts { public static void Start() { throw new NotImplementedException(); } }
static class Sound
{
    public static void Play(string path) { throw new NotImplementedException(); }
    public static void Stop() { throw new NotImplementedException(); }
}
static class Prayer
{
    public static readonly string[] Keys = { };
    public static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
    public static readonly Dictionary<string, double[]> Cities = new Dictionary<string, double[]>();
    public static Dictionary<string, DateTime> Times(DateTime date, string city) { throw new NotImplementedException(); }
    public static KeyValuePair<string, DateTime> Next(string city) { throw new NotImplementedException(); }
}
static class PowerTimer
{
    public static bool Active, Paused, PauseMedia, CloseAll, Force;
    public static string Power;
    public static List<string> Apps;
    public static TimeSpan Remaining => throw new NotImplementedException();
    public static TimeSpan Total => throw new NotImplementedException();
    public static string ActionName => throw new NotImplementedException();
    public static void Start(int seconds) { throw new NotImplementedException(); }
    public static void Pause() { throw new NotImplementedException(); }
    public static void Resume() { throw new NotImplementedException(); }
    public static void Cancel() { throw new NotImplementedException(); }
    public static void Add(int seconds) { throw new NotImplementedException(); }
    public static List<Process> WindowedApps() { throw new NotImplementedException(); }
}
static class Weather
{
    public class Data { public string Error, Place; public double Temp, Max, Min, Wind; public int Code, Humidity; }
    public static Data Fetch(string city) { throw new NotImplementedException(); }
    public static string Describe(int code) { throw new NotImplementedException(); }
    public static void Icon(Graphics g, int code, RectangleF r) { throw new NotImplementedException(); }
}
static class AudioSessions
{
    public interface IAudioMeterInformation { int GetPeakValue(out float peak); }
    public static IAudioMeterInformation Loudest(out int pid, out float peak) { throw new NotImplementedException(); }
    public static string TitleFor(int pid, out string name, out IntPtr hwnd) { throw new NotImplementedException(); }
    public static string ExePath(int pid) { throw new NotImplementedException(); }
    public static string WindowTitle(int pid, string appName, out IntPtr hwnd) { throw new NotImplementedException(); }
}
