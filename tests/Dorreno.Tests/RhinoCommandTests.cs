/*
 * Tests the Dorreno Rhino plug-in end to end: most facts type commands into the single in-process
 * host that TestHost boots and read back the new command-history text, while RunHost starts
 * separate host processes to check loading and persisted settings. Tests share one document and
 * one home folder, so each counts objects before acting and inspects only what follows. NewDir
 * gives every test its own folder under that home, and Where turns the headless UI's description
 * of a panel into click coordinates.
 */
extern alias rh;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino;
using Xunit;

namespace DorrenoTests
{
    public class RhinoCommandTests
    {
        [Fact]
        public void PluginLoadsAndDorrenoDebugTogglesDebugMode()
        {
            TestHost.Start();
            Assert.Contains("[Dorreno] Version ", RhinoApp.CommandHistoryWindowText);
            Assert.Contains("Debug mode enabled", TestHost.Type("DorrenoDebug"));
            // The first DorrenoDebug turns the static flag on, and the second turns it back off,
            // so the test leaves debug mode as it found it.
            Assert.True(rh::Dorreno.Rhino.RhinoChatWebView.DebugMode);
            Assert.Contains("Debug mode disabled", TestHost.Type("DorrenoDebug"));
            // The scripts directory lies under TestHost.Home because TestHost points HOME and
            // XDG_CONFIG_HOME there before the plug-in loads.
            Assert.Contains("config", Path.GetFullPath(rh::Dorreno.Rhino.DorrenoRhinoPlugin.GetScriptsDirectory()));
            Assert.StartsWith(TestHost.Home, rh::Dorreno.Rhino.DorrenoRhinoPlugin.GetScriptsDirectory());
        }

        // A folder named as a newer version beside the plug-in's folder: the host's load is refused
        // with the plug-in's message; an older or unparsable name is skipped.
        [Theory]
        [InlineData("9.9.9", true)]
        [InlineData("latest", false)]
        public void HostRefusesTheLoadWhenANewerVersionFolderSitsBesideThePlugin(string sibling, bool refused)
        {
            // The plug-in runs from a folder named 1.0.0. "9.9.9" parses as newer and triggers the
            // refusal, while "latest" cannot be parsed and is ignored.
            string plugins = NewDir(), own = Path.Combine(plugins, "1.0.0");
            Directory.CreateDirectory(own);
            Directory.CreateDirectory(Path.Combine(plugins, sibling));
            // Copies the whole test output folder so the host executable and the plug-in dll both
            // load from the versioned folder.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(own, Path.GetFileName(file)));
            // A fresh home keeps this process from sharing settings with the in-process host.
            string output = RunHost(Path.Combine(own, "RhinoHost.exe"), $"--plugin \"{Path.Combine(own, "DorrenoRhino.dll")}\"", "DorrenoDebug\nExit\n", NewDir());
            Assert.Equal(refused, output.Contains("Unable to load DorrenoRhino: A newer version of Dorreno is available. Please restart Rhino."));
            Assert.Equal(!refused, output.Contains("[Dorreno] Version ") && output.Contains("Debug mode enabled"));
        }

        [Fact]
        public void ImportGlbAddsOneNamedMeshPerPrimitiveWithDocumentMaterialsAndPngTexture()
        {
            TestHost.Start();
            string glb = Path.Combine(SiteFixture.Files, "two_meshes.glb");
            var doc = TestHost.OnUi(() => RhinoDoc.ActiveDoc);
            int before = doc.Objects.Count, materialsBefore = doc.Materials.Count;
            TestHost.Type($"_-Import \"{glb}\"");
            // New objects are appended after the earlier ones, so skipping the old count leaves
            // only this import's objects.
            var added = doc.Objects.Skip(before).Select(o => o.Attributes).ToList();
            // Each name is the file stem plus the glTF mesh name, one object per primitive.
            Assert.Equal(new[] { "two_meshes_Quad", "two_meshes_Tri" }, added.Select(a => a.Name));
            Assert.Equal(materialsBefore + 2, doc.Materials.Count);
            var textured = doc.Materials[added[0].MaterialIndex];
            Assert.StartsWith("two_meshes_Blue", textured.Name);
            byte[] png = File.ReadAllBytes(textured.GetBitmapTexture().FileReference.FullPath);
            // The texture file written to disk must start with the PNG signature bytes.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png.Take(4));
            Assert.Null(doc.Materials[added[1].MaterialIndex].GetBitmapTexture());
        }

        [Theory]
        [InlineData("", "GLB Import Failed: GLB Parsing Failed: GLB data is empty.")]
        [InlineData("solid cube\nendsolid\n", "GLB Import Failed: GLB Parsing Failed: ")]
        public void ImportOfAFileThatIsNotGltfFailsWithThePluginsMessage(string content, string message)
        {
            string file = Path.Combine(NewDir(), "broken.glb");
            File.WriteAllText(file, content);
            int before = TestHost.OnUi(() => RhinoDoc.ActiveDoc.Objects.Count);
            Assert.Contains(message, TestHost.Type($"_-Import \"{file}\""));
            Assert.Equal(before, TestHost.OnUi(() => RhinoDoc.ActiveDoc.Objects.Count));
            // ImportLocalFile reports a file that does not exist by returning false.
            Assert.False(rh::Dorreno.Rhino.Utils.GlbImporter.ImportLocalFile(file + ".missing", RhinoDoc.ActiveDoc));
        }

        // The script browser: Set Folder (typed path) shows that folder's tiles, the newest script
        // per label of a workflow folder and root scripts under "Other Scripts"; a tile click and
        // the navigator's Run Script run through the wrapper; the folder survives a host restart;
        // Open Folder creates a missing folder.
        [Fact]
        public void DorrenoScriptsBrowsesRunsAndSetsTheScriptsFolder()
        {
            string scripts = NewDir(), workflow = Path.Combine(scripts, "Sun Study");
            Directory.CreateDirectory(workflow);
            // The meta file supplies the workflow title and the date the tile must show.
            File.WriteAllText(Path.Combine(workflow, ".dorreno-meta.json"), "{\"workflowName\": \"Sun Study\", \"lastUpdated\": \"2025-01-02 10:00\"}");
            File.WriteAllText(Path.Combine(workflow, "Sun Study_shademap_v1.py"), "print('shademap one')\n");
            File.WriteAllText(Path.Combine(workflow, "Sun Study_shademap_v2.py"), "import Rhino\nRhino.RhinoApp.WriteLine('shademap two')\n");
            // The shebang asks for Python 3, so the output "report on 3" shows which interpreter
            // ran the script.
            File.WriteAllText(Path.Combine(workflow, "Sun Study_report_v1.py"), "#! python 3\nimport sys\nprint('report on', sys.version_info[0])\n");
            File.WriteAllText(Path.Combine(scripts, "hello.py"), "print('hello root')\n");
            // Set Folder reads the typed path from Console.In, so the real reader is saved here
            // and restored in finally.
            var stdin = Console.In;
            try
            {
                TestHost.Type("DorrenoScripts");
                var browser = TestHost.OnUi(() => Rhino.UI.Panels.OpenPanels.OfType<rh::Dorreno.Rhino.DorrenoScriptBrowser>().Single());
                Console.SetIn(new StringReader(scripts + "\n"));
                Assert.Contains("Scripts folder set to: " + scripts, TestHost.Type("Click Set Folder"));
                // Describe lists each visible element as "text" at x,y, which the checks below and
                // Where rely on.
                string shown = EtoHeadless.UserActions.Describe(browser);
                foreach (var text in new[] { "Sun Study", "2025-01-02 10:00", "shademap", "report", "Other Scripts", "hello" })
                    Assert.Contains($"\"{text}\" at ", shown);
                // The shademap tile must run v2, the newest file for that label.
                Assert.Contains("shademap two", TestHost.Type("Click " + Where(shown, "shademap")));
                Assert.Contains("report on 3", TestHost.Type("Click " + Where(shown, "report")));
                Assert.Contains("hello root", TestHost.Type("Click " + Where(shown, "hello")));

                TestHost.Type("Click Navigator");
                // In the navigator the older v1 is chosen by hand, so Run Script prints v1's
                // output.
                TestHost.Type("Click shademap v1");
                Assert.Contains("shademap one", TestHost.Type("Click Run Script"));
                TestHost.Type("Click Tool Panel");

                // A second process using the same home must show the saved folder on its first
                // DorrenoScripts.
                string restarted = RunHost(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RhinoHost.exe"),
                    $"--plugin \"{typeof(rh::Dorreno.Rhino.DorrenoRhinoPlugin).Assembly.Location}\"", "DorrenoScripts\nExit\n", TestHost.Home);
                Assert.Contains("\"Sun Study\" at ", restarted);

                // Two levels that do not exist yet, so Open Folder has to create parents as well.
                string missing = Path.Combine(NewDir(), "new", "scripts");
                Console.SetIn(new StringReader(missing + "\n"));
                TestHost.Type("Click Set Folder");
                TestHost.Type("Click Open Folder");
                Assert.True(Directory.Exists(missing));
            }
            finally
            {
                Console.SetIn(stdin);
                // Resets the scripts folder so later tests see the default again.
                rh::Dorreno.Rhino.DorrenoRhinoPlugin.SetScriptsDirectory(null);
            }
        }

        static string Where(string shown, string text)
        {
            // For shown text such as "hello" at 40,120 this returns "40,120". If nothing matches,
            // both groups are empty and the result is ",".
            var at = Regex.Match(shown, "\"" + text + "\" at (\\d+),(\\d+)");
            return at.Groups[1].Value + "," + at.Groups[2].Value;
        }

        static string NewDir()
        {
            // A folder such as t1a2b3c4d: the first eight hex digits of a new Guid, placed under
            // the shared home.
            string dir = Path.Combine(TestHost.Home, "t" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Starts the host program as a person does, types the input and returns what it printed.
        static string RunHost(string exe, string args, string input, string home)
        {
            // The host executable is started through mono with its arguments appended.
            var info = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            using (var host = Process.Start(info))
            {
                // Stderr is drained asynchronously while stdin is written and stdout read, so a
                // full pipe cannot block the host.
                var errors = host.StandardError.ReadToEndAsync();
                host.StandardInput.Write(input);
                // Closing stdin ends the typed input, so the host reaches the end of its script.
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                // The test fails if the host has not exited within 60 seconds.
                Assert.True(host.WaitForExit(60000));
                // Returns stdout first, then stderr.
                return output + errors.Result;
            }
        }
    }
}
