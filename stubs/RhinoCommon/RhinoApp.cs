// Stand-in for Rhino (RhinoCommon): RhinoApp (UI thread and queue, command history, command line
// macros), RhinoMath, and the Rhino.ApplicationSettings the plug-ins read.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino
{
    public static class RhinoApp
    {
        static readonly object historyLock = new object();
        static readonly StringBuilder history = new StringBuilder();
        static readonly Queue<Action> queue = new Queue<Action>();
        static readonly AutoResetEvent queued = new AutoResetEvent(false);

        /// <summary>
        /// A fixed 8.0 in this stub, where Rhino reports the version actually running.
        /// </summary>
        public static Version Version { get; } = new Version(8, 0);
        public static event EventHandler Idle;

        // Host hooks: the thread that runs the queue, and what the Grasshopper command starts.
        public static Thread UiThread { get; private set; }
        public static Action GrasshopperStarter { get; set; }

        static bool OnUiThread => UiThread == null || UiThread == Thread.CurrentThread;

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (OnUiThread) { Call(method, args); return; }
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                PostToUiQueue(() =>
                {
                    try { Call(method, args); }
                    catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            error?.Throw();
        }

        static void Call(Delegate method, object[] args)
        {
            try { method.DynamicInvoke(args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
        }

        // Stand-in only: enqueue and return at once, from any thread.
        public static void PostToUiQueue(Action action)
        {
            lock (queue) queue.Enqueue(action);
            queued.Set();
        }

        // Runs everything queued on the calling thread (which becomes the UI thread), then raises
        // Idle once the queue is empty. Returns whether anything ran.
        public static bool ProcessQueue()
        {
            UiThread = Thread.CurrentThread;
            bool ran = RunPending();
            Idle?.Invoke(null, EventArgs.Empty);
            return ran;
        }

        public static void RunUiLoop(Func<bool> stop)
        {
            while (!stop())
            {
                if (!ProcessQueue()) queued.WaitOne(20);
            }
        }

        static bool RunPending()
        {
            bool ran = false;
            while (true)
            {
                Action next;
                lock (queue)
                {
                    if (queue.Count == 0) return ran;
                    next = queue.Dequeue();
                }
                ran = true;
                try { next(); }
                catch (Exception ex) { WriteLine("Exception on the UI thread: " + ex.Message); }
            }
        }

        /// <summary>
        /// Off the UI thread this does nothing, and on it, it only drains the queue. Rhino's Wait
        /// lets the application process its pending window messages.
        /// </summary>
        public static void Wait()
        {
            if (UiThread == Thread.CurrentThread) RunPending();
        }

        public static string CommandHistoryWindowText
        {
            get { lock (historyLock) return history.ToString(); }
        }

        public static void WriteLine(string message)
        {
            lock (historyLock)
            {
                history.Append(message).Append('\n');
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Characters sent without appendReturn are dropped here, and with it they run as a macro
        /// rather than as typed text. Rhino puts them on the command line either way.
        /// </summary>
        public static void SendKeystrokes(string characters, bool appendReturn)
        {
            // Typed text reaches the command line once the current work is done.
            if (appendReturn) PostToUiQueue(() => RunScript(characters, false));
        }

        /// <summary>
        /// The serial number is ignored in this stub: any running command is flagged for cancel,
        /// whatever its document.
        /// </summary>
        public static void PostCancelEvent(uint runtimeDocSerialNumber)
        {
            if (Command.InCommand()) Command.CancelPending = true;
        }

        /// <summary>
        /// documentSerialNumber is ignored, so the macro always runs on the active document.
        /// </summary>
        public static bool RunScript(uint documentSerialNumber, string script, bool echo) => RunScript(script, echo);

        // Runs a macro as the command line does: each command name is followed by the arguments
        // it reads; "Enter" and "!" (cancel) alone do nothing when no command waits for input.
        public static bool RunScript(string script, bool echo)
        {
            var tokens = Tokenize(script);
            int i = 0;
            while (i < tokens.Count)
            {
                string raw = tokens[i++], name = raw.TrimStart('_', '-', '!');
                if (name.Length == 0 || name.Equals("Enter", StringComparison.OrdinalIgnoreCase)) continue;
                if (echo) WriteLine("Command: " + name);
                string Arg() => i < tokens.Count ? tokens[i++] : "";
                bool ok;
                var command = Command.Find(name);
                if (command != null)
                    ok = Command.Run(command, RhinoDoc.ActiveDoc, raw.TrimStart('_').StartsWith("-") ? RunMode.Scripted : RunMode.Interactive) == Result.Success;
                else switch (name.ToLowerInvariant())
                {
                    case "runpythonscript": ok = RunPython(Arg()); break;
                    case "scripteditor": ok = Arg().TrimStart('_').Equals("Run", StringComparison.OrdinalIgnoreCase) && RunPython(Arg()); break;
                    case "import": ok = Import(Arg()); break;
                    case "grasshopper": ok = StartGrasshopper(); break;
                    case "selall": ok = Select(true); break;
                    case "selnone": ok = Select(false); break;
                    // Names other than registered commands and the six cases above stop the macro
                    // with false here. Rhino's command line knows its full set of built-in
                    // commands.
                    default: WriteLine("Unknown command: " + name); return false;
                }
                if (!ok) return false;
            }
            return true;
        }

        internal static readonly string[] BuiltInCommands = { "RunPythonScript", "ScriptEditor", "Import", "Grasshopper", "SelAll", "SelNone" };

        static List<string> Tokenize(string script)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in script ?? "")
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (!quoted && char.IsWhiteSpace(c))
                {
                    if (any) tokens.Add(current.ToString());
                    current.Clear(); any = false;
                }
                else { current.Append(c); any = true; }
            }
            if (any) tokens.Add(current.ToString());
            return tokens;
        }

        static bool Select(bool on)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return false;
            foreach (var obj in doc.Objects) obj.Select(on);
            return true;
        }

        static bool StartGrasshopper()
        {
            if (GrasshopperStarter == null) { WriteLine("Grasshopper is not available."); return false; }
            GrasshopperStarter();
            return true;
        }

        static bool Import(string file)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || !File.Exists(file)) { WriteLine("File not found: " + file); return false; }
            int before = doc.Objects.Count;
            bool? read = FileImportPlugIn.Import(file, doc);
            if (read == null) WriteLine("No importer for " + Path.GetExtension(file) + " files.");
            if (read != true) return false;
            // What the viewport would show: each object the import added.
            foreach (var obj in doc.Objects.Skip(before))
            {
                var a = obj.Attributes;
                var material = a.MaterialIndex >= 0 && a.MaterialIndex < doc.Materials.Count ? doc.Materials[a.MaterialIndex] : null;
                var mesh = obj.Geometry as Geometry.Mesh;
                WriteLine($"Added {(mesh != null ? $"mesh ({mesh.Vertices.Count} vertices, {mesh.Faces.Count} faces)" : obj.Geometry?.GetType().Name)} \"{a.Name}\""
                    + (material == null ? "" : $", material \"{material.Name}\"" + (material.GetBitmapTexture() is DocObjects.Texture t ? " with texture " + t.FileReference?.FullPath : "")));
            }
            RhinoDoc.RaiseEndOpenDocument(doc, file, true);
            return true;
        }

        /// <summary>
        /// The script runs in a separate python3 process, unlike Rhino, which runs it in its own
        /// embedded Python that can use RhinoCommon directly.
        /// </summary>
        static bool RunPython(string file)
        {
            if (!File.Exists(file)) { WriteLine("Script file not found: " + file); return false; }
            var info = new ProcessStartInfo("python3", "\"" + file + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            info.EnvironmentVariables["PYTHONPATH"] = PythonPath();
            info.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            using (var process = new Process { StartInfo = info })
            {
                DataReceivedEventHandler echo = (s, e) => { if (e.Data != null) WriteLine(e.Data); };
                process.OutputDataReceived += echo;
                process.ErrorDataReceived += echo;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }

        // stubs/python: from RHINO_STUB_PYTHONPATH, else found above this assembly or the
        // current directory.
        static string PythonPath()
        {
            var fromEnv = Environment.GetEnvironmentVariable("RHINO_STUB_PYTHONPATH");
            if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;
            foreach (var start in new[] { Path.GetDirectoryName(typeof(RhinoApp).Assembly.Location), Environment.CurrentDirectory })
            {
                for (var dir = start; dir != null; dir = Path.GetDirectoryName(dir))
                {
                    var candidate = Path.Combine(dir, "stubs", "python");
                    if (Directory.Exists(Path.Combine(candidate, "Rhino"))) return candidate;
                }
            }
            return "";
        }
    }

    public static class RhinoMath
    {
        public const float UnsetSingle = -1.234321e+38f;

        public static double Clamp(double value, double bound1, double bound2)
        {
            double min = Math.Min(bound1, bound2), max = Math.Max(bound1, bound2);
            return value < min ? min : value > max ? max : value;
        }
    }
}

namespace Rhino.ApplicationSettings
{
    public enum PaintColor { NormalEnd = 1 }

    public static class AppearanceSettings
    {
        static readonly Dictionary<PaintColor, Color> colors = new Dictionary<PaintColor, Color>
        {
            [PaintColor.NormalEnd] = Color.FromArgb(190, 190, 190),
        };

        /// <summary>
        /// Returns a fixed grey, unlike Rhino, which returns the colour set in its appearance
        /// options.
        /// </summary>
        public static Color GetPaintColor(PaintColor whichColor) => colors[whichColor];
    }

    // The stand-in's Rhino defines no aliases: the table stays empty.
    public static class CommandAliasList
    {
        static readonly Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsAlias(string alias) => aliases.ContainsKey(alias);
        public static string[] GetNames() => aliases.Keys.ToArray();
    }
}
