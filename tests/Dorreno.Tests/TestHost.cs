extern alias rh;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Rhino;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorrenoTests
{
    /// <summary>
    /// Starts the host program once for the whole run, as `RhinoHost.exe` does: a UI thread with
    /// the document, the Eto platform and both plug-ins. Settings and saved scripts go to a
    /// temporary home folder.
    /// </summary>
    public static class TestHost
    {
        /// <summary>The repository's folder, wherever the build puts the test assembly.</summary>
        public static readonly string Repo = typeof(TestHost).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .Cast<System.Reflection.AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "dorreno-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly Lazy<bool> started = new Lazy<bool>(StartOnce);

        public static void Start() => _ = started.Value;

        private static bool StartOnce()
        {
            SiteFixture.Start(); // sets DORRENO_SITE_URL before the plug-in reads it
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            var ready = new ManualResetEventSlim();
            new Thread(() =>
            {
                RhinoHost.Program.Boot(typeof(rh::Dorreno.Rhino.DorrenoRhinoPlugin).Assembly,
                    () => typeof(Dorreno.Grasshopper.DorrenoGhPriority).Assembly, "Millimeters");
                ready.Set();
                RhinoApp.RunUiLoop(() => false);
            }) { IsBackground = true }.Start();
            ready.Wait();
            return true;
        }

        /// <summary>Types a line at the command line (on the UI thread) and returns what it wrote.</summary>
        public static string Type(string line)
        {
            Start();
            int before = RhinoApp.CommandHistoryWindowText.Length;
            RhinoApp.InvokeOnUiThread((Action)(() => RhinoHost.Program.RunLine(line)));
            return RhinoApp.CommandHistoryWindowText.Substring(before);
        }

        public static T OnUi<T>(Func<T> func)
        {
            Start();
            T result = default(T);
            RhinoApp.InvokeOnUiThread((Action)(() => result = func()));
            return result;
        }

        /// <summary>Waits (the UI loop running) until the command history holds the text after a mark.</summary>
        public static string WaitForHistory(int mark, string text, int timeoutMs = 20000)
        {
            for (int waited = 0; waited < timeoutMs; waited += 20)
            {
                string since = RhinoApp.CommandHistoryWindowText.Substring(mark);
                if (since.Contains(text)) return since;
                Thread.Sleep(20);
            }
            throw new TimeoutException("Not seen in the command history: " + text + "\n" + RhinoApp.CommandHistoryWindowText.Substring(mark));
        }

        public static int Mark => RhinoApp.CommandHistoryWindowText.Length;
    }
}
