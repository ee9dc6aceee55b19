using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share the user's config file, the registry and one listener.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PririNix.Tests
{
    /// <summary>
    /// The tests' own listener on 127.0.0.1, standing for the license server and the update feed.
    /// The program is pointed at it before anything reads the address settings.
    /// </summary>
    internal static class TestServer
    {
        private static readonly HttpListener Listener = new HttpListener();
        private static int _status = 403;
        private static string _body = "{\"error\":\"invalid key\"}";
        private static int _requests;

        public static readonly string Url;

        static TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            Listener.Prefixes.Add(Url);
            Listener.Start();
            Environment.SetEnvironmentVariable("PRIRINIX_LICENSE_URL", Url);
            Environment.SetEnvironmentVariable("PRIRINIX_UPDATE_URL", Url + "update.json");
            Task.Run(Serve);
        }

        public static int Requests => Volatile.Read(ref _requests);

        /// <summary>Every request from now on gets this answer; the request count starts again.</summary>
        public static void Answer(int status, string body)
        {
            _status = status;
            _body = body;
            Interlocked.Exchange(ref _requests, 0);
        }

        private static async Task Serve()
        {
            while (true)
            {
                var context = await Listener.GetContextAsync();
                Interlocked.Increment(ref _requests);
                byte[] data = Encoding.UTF8.GetBytes(_body);
                context.Response.StatusCode = _status;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }
    }

    internal static class TestSupport
    {
        public static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PririNix", "config.json");

        /// <summary>No config file and no stored license: a first start on Free.</summary>
        public static void FreshInstall(string configJson = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            if (configJson == null) File.Delete(ConfigPath);
            else File.WriteAllText(ConfigPath, configJson);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\PririNix\License", false);
            TestServer.Answer(403, "{\"error\":\"invalid key\"}");
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// PRO as only a test may set it: the service's own flag, past the token check that no key
        /// made here can pass.
        /// </summary>
        public static void GrantPro(SmoothScrollService service, string email = "user@example.com")
        {
            typeof(SmoothScrollService).GetField("proActivated", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, true);
            typeof(SmoothScrollService).GetProperty("ProEmail").SetValue(service, email);
            typeof(SmoothScrollService).GetProperty("ProKey").SetValue(service, "KEY-1");
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>Runs the message loop until the condition holds.</summary>
        public static void PumpUntil(Func<bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(15);
            while (!done())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Calls open, which shows modal windows, and hands each window that comes up, in turn, to
        /// the next step. A failed step closes its window and fails the test once open returns.
        /// </summary>
        public static void WhileShown(Action open, params Action<Form>[] steps)
        {
            int next = 0;
            Exception failure = null;
            var handled = new List<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && !handled.Contains(f));
                if (form == null || next >= steps.Length) return;
                handled.Add(form);
                timer.Stop();
                try { steps[next++](form); }
                catch (Exception ex)
                {
                    failure = failure ?? ex;
                    form.Close();
                }
                timer.Start();
            };
            timer.Start();
            try { open(); }
            finally { timer.Dispose(); }
            if (failure != null) throw new Exception("A window step failed", failure);
            Assert.Equal(steps.Length, next);
        }
    }

    /// <summary>
    /// The page's side of a window's WebView2 stand-in: what the window posted, read from its log,
    /// and messages typed into its line with Enter.
    /// </summary>
    internal sealed class Page
    {
        private static readonly MethodInfo OnKeyDown =
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);

        private readonly RichTextBox _log;
        private readonly TextBox _line;

        public Page(Form window)
        {
            var web = window.Controls.OfType<WebView2>().Single();
            _log = web.Controls.OfType<RichTextBox>().Single();
            _line = web.Controls.OfType<TextBox>().Single();
            TestSupport.PumpUntil(() => _log.Text.Contains("page of"));
        }

        public void Post(string json)
        {
            _line.Text = json;
            OnKeyDown.Invoke(_line, new object[] { new KeyEventArgs(Keys.Enter) });
        }

        public List<JObject> Received =>
            _log.Lines.Where(l => l.StartsWith("{")).Select(JObject.Parse).ToList();

        /// <summary>The last message of the type, waiting for it while the window runs.</summary>
        public JObject Last(string type, int count = 1)
        {
            TestSupport.PumpUntil(() => Received.Count(m => (string)m["type"] == type) >= count);
            return Received.Last(m => (string)m["type"] == type);
        }
    }
}
