// Stand-in for the Edge WebView2 control and its runtime (the Microsoft.Web.WebView2 package),
// compiled instead of the package when the program is not built on Windows: the runtime is a
// renderer these machines lack. Only the members the program calls are here.
//
// It can't run a page's script, so it stands in for the page's side of the channel: each message
// the window posts shows as a line in a read-only log, and the line of text below it hands what is
// typed to the window, on Enter, as the page's message.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson)
        {
            WebMessageAsJson = webMessageAsJson;
        }

        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private readonly Action<string> _show;

        internal CoreWebView2(Action<string> show)
        {
            _show = show;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            _show(webMessageAsJson);
        }

        internal void ReceiveFromPage(string webMessageAsJson)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly RichTextBox _log;
        private readonly TextBox _pageMessage;

        public WebView2()
        {
            // A RichTextBox: Mono docks a multiline TextBox at one line's height.
            _log = new RichTextBox { ReadOnly = true, WordWrap = false, Dock = DockStyle.Fill };
            _pageMessage = new TextBox { Dock = DockStyle.Bottom };
            _pageMessage.KeyDown += OnPageMessageKeyDown;
            // Added last, so it docks first and the log fills what is left above it.
            Controls.Add(_log);
            Controls.Add(_pageMessage);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(Show);
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent)
        {
            Show("page of " + htmlContent.Length + " characters loaded; type its messages below");
            _pageMessage.Focus();
        }

        private void Show(string line)
        {
            _log.AppendText(line + Environment.NewLine);
        }

        private void OnPageMessageKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
            e.SuppressKeyPress = true;
            string message = _pageMessage.Text;
            _pageMessage.Clear();
            CoreWebView2.ReceiveFromPage(message);
        }
    }
}
