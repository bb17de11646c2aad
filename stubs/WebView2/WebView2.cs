/*
 * Stand-in for the WebView2 runtime (Microsoft Edge's renderer) and its .NET wrapper, used off
 * Windows where neither exists. On Windows the desktop references the real Microsoft.Web.WebView2
 * package instead.
 *
 * Only the members that ZenriVikDesktop calls are here. The WebView2 control shows the loaded
 * page's text; Navigate fetches the URL over HTTP off the UI thread and raises NavigationCompleted
 * on the UI thread; ExecuteScriptAsync evaluates a script against the loaded page with
 * AngleSharp.Js and returns the result as JSON, as WebView2 does. It renders nothing and opens no
 * new windows.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Scripting;
using Jint;
using Jint.Native;
using Jint.Native.Json;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2EnvironmentOptions
    {
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        /// <summary>The stand-in's own version, in place of the installed Edge runtime's.</summary>
        public static string GetAvailableBrowserVersionString()
        {
            return "AngleSharp.Js " + typeof(JsScriptingService).Assembly.GetName().Version + " (stand-in)";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception error)
        {
            InitializationException = error;
        }

        public bool IsSuccess { get { return InitializationException == null; } }
        public Exception InitializationException { get; private set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success)
        {
            IsSuccess = success;
        }

        public bool IsSuccess { get; private set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly Control host;
        private readonly Action<string> showText;
        private IDocument document;

        internal CoreWebView2(Control host, Action<string> showText)
        {
            this.host = host;
            this.showText = showText;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        /// <summary>Declared for the callers; the stand-in opens no new windows.</summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void Navigate(string uri)
        {
            Task.Run(delegate { return Load(uri); }).ContinueWith(delegate(Task<IDocument> loaded)
            {
                host.BeginInvoke((MethodInvoker)delegate
                {
                    bool success = loaded.Status == TaskStatus.RanToCompletion;
                    if (success)
                    {
                        document = loaded.Result;
                        StringBuilder text = new StringBuilder();
                        if (document.Body != null) AppendText(document.Body, text);
                        showText(text.ToString().Trim());
                    }
                    EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = NavigationCompleted;
                    if (handler != null) handler(this, new CoreWebView2NavigationCompletedEventArgs(success));
                });
            });
        }

        /// <summary>The page's text, a line for each block element, in place of the rendered page.</summary>
        private static void AppendText(INode node, StringBuilder text)
        {
            if (node.NodeType == NodeType.Text) text.Append(node.TextContent);
            foreach (INode child in node.ChildNodes) AppendText(child, text);
            IElement element = node as IElement;
            if (element != null && element.LocalName != "a" && element.LocalName != "span" && element.LocalName != "b") text.Append("\r\n");
        }

        /// <summary>Fetches the page and parses it; a status outside 2xx throws.</summary>
        private Task<IDocument> Load(string uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Proxy = null;
            string html;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                html = reader.ReadToEnd();
            }
            return BrowsingContext.New(Configuration.Default.WithJs()).OpenAsync(delegate(AngleSharp.Io.VirtualResponse page) { page.Content(html).Address(uri); });
        }

        /// <summary>Evaluates the script against the loaded page; the result comes back as JSON text.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            if (document == null) document = BrowsingContext.New(Configuration.Default.WithJs()).OpenNewAsync().Result;
            Engine engine = document.Context.GetService<JsScriptingService>().GetOrCreateJint(document);
            // innerText needs layout, which the stand-in does not do; the text content stands in.
            engine.Execute("Array.prototype.forEach.call(document.querySelectorAll('*'), function (element) {"
                + " var proto = Object.getPrototypeOf(element); if (!('innerText' in proto))"
                + " Object.defineProperty(proto, 'innerText', { get: function () { return this.textContent; } }); });");
            JsValue value = engine.Evaluate(javaScript);
            JsValue json = new JsonSerializer(engine).Serialize(value, JsValue.Undefined, JsValue.Undefined);
            return Task.FromResult(json.IsUndefined() ? "null" : json.AsString());
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>The control: shows the loaded page's text in place of the rendered page.</summary>
    public class WebView2 : Control
    {
        private string pageText = string.Empty;

        public WebView2()
        {
            ResizeRedraw = true;
        }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, pageText, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, delegate(string text) { pageText = text; Invalidate(); });
            EventHandler<CoreWebView2InitializationCompletedEventArgs> handler = CoreWebView2InitializationCompleted;
            if (handler != null) handler(this, new CoreWebView2InitializationCompletedEventArgs(null));
            return Task.FromResult(0);
        }
    }
}
