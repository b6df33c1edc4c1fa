// Members whose issues are still open; each issue replaces its own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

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
