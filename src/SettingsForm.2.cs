/*
 * Hosts the settings page in a WebView2 control that fills the form. The constructor sizes and
 * themes the window, then starts InitWeb. InitWeb creates the browser environment asynchronously,
 * turns off browser features, serves the page from a local folder, wires OnMessage and sets ready
 * only after navigating. Every post to the page first checks ready and the core object, so posts
 * made earlier are dropped; the start page is instead kept for PushState. While audio is playing,
 * a user close hides the form rather than closing it.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

internal partial class SettingsForm : Form
{
    private readonly WebView2 web = new WebView2();
    /// <summary>
    /// State messages embed an icon data URL for every item, which can exceed the serializer's
    /// default length limit and make Serialize throw.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    private bool ready;
    /// <summary>
    /// Pending page for the next PushState, which sends it once and then clears it.
    /// </summary>
    private string startPage;
    /// <summary>
    /// Maps a local folder path to its virtual host name, compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, string> audioHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public bool AudioPlaying;

    public string StartPage
    {
        set
        {
            // The value is kept even when it is posted at once, so the next state push carries the
            // page again.
            startPage = value;
            if (value != null && ready && web.CoreWebView2 != null)
                web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object> { { "type", "page" }, { "page", value } }));
        }
    }

    public SettingsForm()
    {
        float s = Program.S;
        Text = "Ninja Desktop";
        Icon = Program.AppIcon;
        StartPosition = FormStartPosition.CenterScreen;
        // Sizes scale by Program.S; at 1.5 the client area is 1920 by 1230.
        ClientSize = new Size((int)(1280 * s), (int)(820 * s));
        MinimumSize = new Size((int)(960 * s), (int)(620 * s));
        BackColor = Program.Cfg.Theme == "light" ? Color.FromArgb(243, 245, 249) : Color.FromArgb(13, 15, 21);
        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);
        // InitWeb is async void, so the constructor returns before the browser exists.
        InitWeb();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Native.DarkTitleBar(Handle, Program.Cfg.Theme != "light");
    }

    protected override void WndProc(ref Message m)
    {
        if (ShellMenu.HandleMsg(ref m)) return;
        base.WndProc(ref m);
    }

    private async void InitWeb()
    {
        try
        {
            string dataDir = Path.Combine(Program.DataDir, "WebView2");
            // A null browser folder uses the installed runtime; profile data goes under the app's
            // data folder.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            // Any failure while creating the environment or the control shows a message and closes
            // the form; ready stays false.
            MessageBox.Show("محتاج Microsoft Edge WebView2 Runtime.\n" + ex.Message, "Ninja Desktop");
            Close();
            return;
        }
        CoreWebView2 wv = web.CoreWebView2;
        wv.Settings.AreDefaultContextMenusEnabled = false;
        wv.Settings.IsStatusBarEnabled = false;
        wv.Settings.IsZoomControlEnabled = false;
        wv.Settings.AreBrowserAcceleratorKeysEnabled = false;
        wv.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("NINJA_DEVTOOLS") == "1";
        string uiDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui");
        wv.SetVirtualHostNameToFolderMapping("ninja.app", uiDir, CoreWebView2HostResourceAccessKind.Allow);
        wv.WebMessageReceived += OnMessage;
        // Audio folders are mapped before navigation, so playlist URLs resolve once the state
        // arrives.
        MapAudioFolders();
        wv.Navigate("https://ninja.app/index.html");
        // Set only after navigation starts; PushState and AudioCommand do nothing before this
        // point.
        ready = true;
    }

    public void AudioCommand(string cmd)
    {
        if (ready && web.CoreWebView2 != null)
            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object> { { "type", "audio" }, { "cmd", cmd } }));
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close is intercepted; any other close reason goes through, and the control
        // is then disposed.
        if (AudioPlaying && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            Program.tray.ShowBalloonTip(4000, "Ninja Desktop", "القرآن شغال في الخلفية — من الأيقونة جنب الساعة تقدر توقفه", ToolTipIcon.Info);
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        web.Dispose();
        base.OnFormClosed(e);
    }
}
