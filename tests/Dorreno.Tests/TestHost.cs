extern alias rh;
using System;
using System.IO;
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
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "dorreno-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly Lazy<bool> started = new Lazy<bool>(StartOnce);

        public static void Start() => _ = started.Value;

        private static bool StartOnce()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            string repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            Environment.SetEnvironmentVariable("RHINO_STUB_PYTHONPATH", Path.Combine(repo, "stubs/python"));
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
