// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.Core and .WinForms): the real control needs
// the Edge runtime on Windows, and the studio page is a remote web app. In place of the page it shows a plain one:
// the address, a box for the JSON that the page posts, a button that posts it from the current address, and a
// read-only box with what the host posted back.
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // The profile folder is made as the browser makes it; the stand-in keeps nothing in it.
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2
    {
        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        internal event Action<string> MessagePosted;

        public void PostWebMessageAsJson(string webMessageAsJson) => MessagePosted?.Invoke(webMessageAsJson);

        /// <summary>
        /// A message posted by the page at source, as its script posts it to the host.
        /// </summary>
        public void PostMessageFromPage(string source, string webMessageAsJson) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, webMessageAsJson));

        // The page changes only when no NavigationStarting handler cancels the navigation.
        internal bool Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) return false;
            Source = uri;
            return true;
        }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
        }

        public string Source { get; }
        public string WebMessageAsJson { get; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox _address = new TextBox { Name = "address", Dock = DockStyle.Top, ReadOnly = true };
        private readonly TextBox _message = new TextBox { Name = "message", Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
        private readonly Button _post = new Button { Name = "post", Dock = DockStyle.Bottom, Height = 32, Text = "由页面发送" };
        private readonly TextBox _replies = new TextBox { Name = "replies", Dock = DockStyle.Bottom, Height = 160, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public WebView2()
        {
            // The filling box comes first so that the docked edges are laid out around it.
            Controls.AddRange(new Control[] { _message, _post, _replies, _address });
            _post.Click += (_, __) => CoreWebView2?.PostMessageFromPage(CoreWebView2.Source, _message.Text);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);
            set
            {
                EnsureCoreWebView2Async(null);
                if (CoreWebView2.Navigate(value.AbsoluteUri)) _address.Text = CoreWebView2.Source;
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.MessagePosted += json => _replies.AppendText(json + Environment.NewLine);
                _address.Text = CoreWebView2.Source;
            }
            return Task.CompletedTask;
        }
    }
}
