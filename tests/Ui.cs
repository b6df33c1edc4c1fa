/*
 * Fresh deletes config.json and reloads, so Program.Cfg holds defaults. Pump runs the WinForms
 * message loop until a condition holds or time runs out, and Saved reads the file. All tests share
 * this static state, so parallel runs are turned off.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Test helpers: a fresh config and a message pump for the WinForms windows.</summary>
static class Ui
{
    public static AppCfg Fresh()
    {
        File.Delete(Path.Combine(Program.DataDir, "config.json"));
        Program.Load();
        return Program.Cfg;
    }

    public static void Pump(Func<bool> until, int ms = 5000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!until() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
    }

    public static string Saved() { return File.ReadAllText(Path.Combine(Program.DataDir, "config.json")); }
}
