extern alias rh;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Eto.Forms;

namespace DorrenoTests
{
    /// <summary>
    /// Starts the Dorreno site stand-in (stubs/DorrenoSite) once per test run on a free port and
    /// points the plug-ins at it: DORRENO_SITE_URL and DORRENO_APP_SERVICE_URL are read by static
    /// fields (RhinoChatWebView, DorreNoComponent), so Start runs before anything touches those
    /// classes (TestHost.Start calls it first). The dashboard's script is <see cref="AgentFile"/>,
    /// read again on every page load; /files/ serves <see cref="Files"/>, which starts with the
    /// samples of tests/data/make_glb.py (two_meshes.glb, node_transform.glb).
    /// </summary>
    public static class SiteFixture
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "dorreno-site-" + Guid.NewGuid().ToString("N"));
        public static string Files => Path.Combine(Dir, "files");
        public static string AgentFile => Path.Combine(Dir, "agent.js");
        public static string Url { get; private set; }
        /// <summary>What the site printed: one line per request.</summary>
        public static readonly StringBuilder Log = new StringBuilder();
        private static readonly Lazy<bool> started = new Lazy<bool>(StartOnce);

        public static void Start() => _ = started.Value;

        private static bool StartOnce()
        {
            Directory.CreateDirectory(Files);
            File.WriteAllText(AgentFile, "");
            string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            Run("python3", $"\"{Path.Combine(TestHost.Repo, "tests", "data", "make_glb.py")}\" \"{Files}\"").WaitForExit();
            int port = HttpAsyncTests.FreePort();
            Url = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("DORRENO_SITE_URL", Url);
            Environment.SetEnvironmentVariable("DORRENO_APP_SERVICE_URL", Url);

            // Built beside the tests: <repo>/stubs/DorrenoSite/bin/<config>/<tfm>.
            string tail = Path.Combine(Path.GetFileName(Path.GetDirectoryName(bin)), Path.GetFileName(bin), "DorrenoSite.exe");
            string exe = Path.Combine(TestHost.Repo, "stubs/DorrenoSite/bin", tail);
            if (!File.Exists(exe)) throw new FileNotFoundException("DorrenoSite.exe is not built", exe);
            var listening = new ManualResetEventSlim();
            var site = Run("mono", $"\"{exe}\" --port {port} --agent \"{AgentFile}\" --files \"{Files}\"", line =>
            {
                lock (Log) Log.AppendLine(line);
                if (line.StartsWith("DorrenoSite listening")) listening.Set();
            });
            EventHandler stop = (s, e) => { try { site.Kill(); } catch (Exception) { } };
            AppDomain.CurrentDomain.ProcessExit += stop;
            AppDomain.CurrentDomain.DomainUnload += stop;
            if (!listening.Wait(30000)) throw new InvalidOperationException("The site stand-in did not start:\n" + Log);
            return true;
        }

        private static Process Run(string program, string arguments, Action<string> output = null)
        {
            var process = new Process { StartInfo = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            DataReceivedEventHandler read = (s, e) => { if (e.Data != null) output?.Invoke(e.Data); };
            process.OutputDataReceived += read;
            process.ErrorDataReceived += read;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>The chat panel's current web view; null before `Dorreno` opened the panel.</summary>
        public static WebView ChatWebView => TestHost.OnUi(() =>
        {
            var chat = Rhino.UI.Panels.OpenPanels.OfType<rh::Dorreno.Rhino.DorrenoWebView>().FirstOrDefault()?.Content;
            return chat == null ? null : (WebView)typeof(rh::Dorreno.Rhino.RhinoChatWebView)
                .GetField("webView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(chat);
        });

        /// <summary>Runs a script in the chat panel's page, as Rhino does (a function body).</summary>
        public static string Eval(string script) => TestHost.OnUi(() => ChatWebView?.ExecuteScript(script));

        /// <summary>
        /// A page script that waits for the injected bridge, runs <paramref name="body"/> with it as
        /// <c>b</c>, and keeps the JSON of what it returns (or its promise gives) in window.__agent,
        /// or "error: message" when that fails.
        /// </summary>
        public static string AgentScript(string body) =>
            "(function wait() { if (!window.DorrenoBridge) return setTimeout(wait, 20); var b = window.DorrenoBridge;\n" +
            "Promise.resolve().then(function () {\n" + body + "\n}).then(function (r) { window.__agent = JSON.stringify(r === undefined ? null : r); },\n" +
            "  function (e) { window.__agent = 'error: ' + e.message; }); })();";

        /// <summary>
        /// Serves <see cref="AgentScript"/>(body) as the dashboard, opens the chat panel (`Dorreno`)
        /// or reloads it (its "Reload Dorreno" button), and returns what the agent gave.
        /// </summary>
        public static string RunAgent(string body, int timeoutMs = 30000)
        {
            TestHost.Start();
            File.WriteAllText(AgentFile, AgentScript(body));
            TestHost.Type(ChatWebView == null ? "Dorreno" : "Click Reload Dorreno");
            for (int waited = 0; waited < timeoutMs; waited += 50)
            {
                string result = Eval("return window.__agent ? encodeURIComponent('=' + window.__agent) : '';");
                if (result?.StartsWith("%3D") == true) return Uri.UnescapeDataString(result).Substring(1);
                Thread.Sleep(50);
            }
            throw new TimeoutException("The agent gave nothing:\n" + body);
        }
    }
}
