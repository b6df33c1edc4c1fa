// Stand-in for Microsoft.Web.WebView2 (the Edge runtime can't be had here). It serves each mapped
// folder over HTTP on 127.0.0.1 (port NINJA_WEBVIEW_PORT, default 8765) so that the page runs in
// a real browser, and injects into served HTML a script that gives the page WebView2's
// window.chrome.webview API: page messages reach WebMessageReceived on the UI thread, and
// PostWebMessageAsJson messages wait until the page polls for them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Ignores both folders and starts no browser, unlike WebView2, which starts its runtime
        /// with them.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// These values are kept but applied to nothing, so menus, zoom, dev tools and accelerator keys
    /// stay as the real browser has them.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2File
    {
        public string Path { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
        /// <summary>
        /// Holds CoreWebView2File objects whose paths point at temp copies of dropped files, not at
        /// the user's own files as in WebView2.
        /// </summary>
        public IReadOnlyList<object> AdditionalObjects { get; internal set; }
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>
        /// Raised on the UI thread captured by EnsureCoreWebView2Async when there was one,
        /// otherwise on a thread-pool thread.
        /// </summary>
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The access kind is ignored.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string host, string folder, CoreWebView2HostResourceAccessKind kind)
        {
            lock (Bridge.Hosts) Bridge.Hosts[host] = folder;
        }

        /// <summary>
        /// Only prints the rewritten address; nothing loads in the control.
        /// </summary>
        public void Navigate(string uri) { Console.WriteLine("settings page: " + Bridge.Rewrite(uri)); }

        public void PostWebMessageAsJson(string json) { Bridge.Post(Bridge.Rewrite(json)); }

        internal void Raise(string json, IReadOnlyList<object> files)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json, AdditionalObjects = files });
        }
    }

    /// <summary>The HTTP side: mapped folders, the injected script and the two message queues.</summary>
    internal static class Bridge
    {
        internal static readonly Dictionary<string, string> Hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal static CoreWebView2 Current;
        private static SynchronizationContext ui;
        private static HttpListener listener;
        private static string address;
        private static readonly List<string> pending = new List<string>();
        private static int polls;
        private static string page;

        // Each page load sends an id of its own with its polls and posts (see Seen).
        private const string Script = @"(function(){var hs=[],id=Math.random().toString(36).slice(2);
function post(m,files){return fetch('/__webview/post?id='+id+(files?'&files='+encodeURIComponent(files.join('\n')):''),{method:'POST',body:JSON.stringify(m)});}
function poll(){fetch('/__webview/poll?id='+id).then(function(r){return r.json();}).then(function(a){a.forEach(function(d){hs.forEach(function(h){h({data:d});});});poll();},function(){setTimeout(poll,1000);});}
window.chrome=window.chrome||{};
window.chrome.webview={postMessage:function(m){post(m);},
postMessageWithAdditionalObjects:function(m,objs){Promise.all(Array.prototype.map.call(objs,function(f){return fetch('/__webview/file?name='+encodeURIComponent(f.name),{method:'POST',body:f}).then(function(r){return r.text();});})).then(function(p){post(m,p);});},
addEventListener:function(t,h){if(t==='message')hs.push(h);},
removeEventListener:function(t,h){hs=hs.filter(function(x){return x!==h;});}};
addEventListener('DOMContentLoaded',poll);})();";

        internal static void Start(CoreWebView2 core)
        {
            Current = core;
            ui = SynchronizationContext.Current;
            if (listener != null) return;
            address = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("NINJA_WEBVIEW_PORT") ?? "8765") + "/";
            listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            new Thread(() => { while (true) { var c = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(c)); } }) { IsBackground = true }.Start();
        }

        /// <summary>Points https://host/ addresses of mapped folders at this server.</summary>
        internal static string Rewrite(string text)
        {
            lock (Hosts)
                foreach (string host in Hosts.Keys)
                    text = text.Replace("https://" + host + "/", address + host + "/");
            return text;
        }

        internal static void Post(string json)
        {
            lock (pending) { pending.Add(json); Monitor.PulseAll(pending); }
        }

        private static void Serve(HttpListenerContext c)
        {
            var res = c.Response;
            try
            {
                string path = c.Request.Url.AbsolutePath;
                byte[] body;
                if (path == "/__webview/post")
                {
                    string json = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    string files = c.Request.QueryString["files"];
                    var objs = files == null ? null : files.Split('\n').Select(f => (object)new CoreWebView2File { Path = f }).ToList();
                    Seen(c.Request.QueryString["id"]);
                    var core = Current;
                    if (core != null)
                    {
                        if (ui != null) ui.Post(_ => core.Raise(json, objs), null);
                        else core.Raise(json, objs);
                    }
                    body = new byte[0];
                }
                else if (path == "/__webview/file")
                {
                    // A browser gives dropped files no path, so their bytes are saved to a folder of
                    // their own and that path is handed on.
                    string dir = Path.Combine(Path.GetTempPath(), "webview-drop", Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(dir);
                    string file = Path.Combine(dir, Path.GetFileName(c.Request.QueryString["name"] ?? "file"));
                    using (var fs = File.Create(file)) c.Request.InputStream.CopyTo(fs);
                    body = Encoding.UTF8.GetBytes(file);
                }
                else if (path == "/__webview/poll")
                {
                    string[] msgs;
                    string id = c.Request.QueryString["id"];
                    lock (pending)
                    {
                        // Only the newest poll of the newest page takes messages: an older one may
                        // belong to a page that has gone, and would lose them.
                        int me = ++polls;
                        page = id;
                        Monitor.PulseAll(pending);
                        var until = DateTime.Now.AddSeconds(20);
                        while (pending.Count == 0 && me == polls && id == page && DateTime.Now < until)
                            Monitor.Wait(pending, Math.Max(1, (int)(until - DateTime.Now).TotalMilliseconds));
                        bool newest = me == polls && id == page;
                        msgs = newest ? pending.ToArray() : new string[0];
                        if (newest) pending.Clear();
                    }
                    res.ContentType = "application/json; charset=utf-8";
                    body = Encoding.UTF8.GetBytes("[" + string.Join(",", msgs) + "]");
                }
                else
                {
                    body = ServeFile(path, res);
                }
                res.ContentLength64 = body.Length;
                res.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception ex)
            {
                try { res.StatusCode = 500; Console.WriteLine("webview stand-in: " + ex.Message); } catch { }
            }
            try { res.Close(); } catch { }
        }

        /// <summary>
        /// A post or poll from another page load makes that page the newest and wakes the old page's
        /// poll, which then answers empty: after a reload, the old poll still waits on a gone browser.
        /// </summary>
        private static void Seen(string id)
        {
            lock (pending)
                if (id != page) { page = id; Monitor.PulseAll(pending); }
        }

        private static byte[] ServeFile(string path, HttpListenerResponse res)
        {
            string[] parts = path.TrimStart('/').Split(new[] { '/' }, 2);
            string folder;
            lock (Hosts) Hosts.TryGetValue(parts[0], out folder);
            string rel = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            string file = folder == null ? null : Path.GetFullPath(Path.Combine(folder, rel));
            if (file == null || !file.StartsWith(Path.GetFullPath(folder)) || !File.Exists(file))
            {
                res.StatusCode = 404;
                return new byte[0];
            }
            string ext = Path.GetExtension(file).ToLowerInvariant();
            res.ContentType = ext switch
            {
                ".html" => "text/html; charset=utf-8", ".js" => "text/javascript; charset=utf-8",
                ".css" => "text/css; charset=utf-8", ".json" => "application/json; charset=utf-8",
                ".svg" => "image/svg+xml", ".png" => "image/png", ".mp3" => "audio/mpeg", ".m4a" => "audio/mp4",
                ".wav" => "audio/wav", ".ogg" => "audio/ogg", ".aac" => "audio/aac", _ => "application/octet-stream"
            };
            if (ext != ".html") return File.ReadAllBytes(file);
            string html = File.ReadAllText(file);
            int at = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
            at = at < 0 ? 0 : at + 6;
            return Encoding.UTF8.GetBytes(html.Insert(at, "<script>" + Script + "</script>"));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Ignores the environment and completes at once, and each call replaces the CoreWebView2
        /// and the bridge's target.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 = new CoreWebView2();
            Bridge.Start(CoreWebView2);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Paints a note where WebView2 would show the page.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            using (var b = new SolidBrush(Color.Gray))
                e.Graphics.DrawString("The page runs in a browser: see the address printed at start.", Font, b, 20, 20);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Bridge.Current == CoreWebView2) Bridge.Current = null;
            base.Dispose(disposing);
        }
    }
}
