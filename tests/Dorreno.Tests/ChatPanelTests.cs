extern alias rh;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Xunit;
using BridgeEncoding = rh::Dorreno.Rhino.BridgeEncoding;
using ChatView = rh::Dorreno.Rhino.RhinoChatWebView;

namespace DorrenoTests
{
    /// <summary>
    /// The chat panel (`Dorreno`): a page served by the site stand-in calls window.DorrenoBridge,
    /// RhinoChatWebView answers; each test's page script is written by SiteFixture.RunAgent.
    /// </summary>
    public class ChatPanelTests
    {
        public ChatPanelTests() => TestHost.Start();

        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;
        private static string Glb => Path.Combine(SiteFixture.Files, "two_meshes.glb");

        private static JObject Send(object request) =>
            JObject.Parse(SiteFixture.RunAgent("return b.sendToBridge(" + JsonConvert.SerializeObject(request) + ");"));

        private static void EnsureObjects()
        {
            if (TestHost.OnUi(() => Doc.Objects.Count) == 0) TestHost.Type($"_-Import \"{Glb}\"");
        }

        [Fact]
        public void LoadFromBridgeGivesTheDocumentNameAndTheSelectedObjects()
        {
            TestHost.Type($"_-Import \"{Glb}\"");
            TestHost.Type("SelAll");
            var ids = TestHost.OnUi(() => Doc.Objects.Select(o => o.Id.ToString()).ToList());
            var load = JObject.Parse(SiteFixture.RunAgent("return b.loadFromBridge();"));
            Assert.Equal(JTokenType.Null, load["documentName"].Type); // an untitled document has no name
            Assert.Equal(ids, load["selectedObjects"].Values<string>());
            Assert.Equal(ids.Count, (int)load["objectCount"]);
        }

        [Theory]
        [InlineData("python3", "print('from', 'python3')", "from python3", "CPython script executed successfully.")]
        [InlineData(null, "#! python 3\nprint('from', 'the directive')", "from the directive", "CPython script executed successfully.")]
        [InlineData("python", "print('from', 'python')", "from python", "Python script executed successfully from temporary file.")]
        public void RunScriptRunsPythonAndAnswersItsOutput(string language, string script, string printed, string message)
        {
            var answer = Send(new { type = "runScript", language, script });
            Assert.True((bool)answer["success"], answer.ToString());
            Assert.Equal(message, (string)answer["message"]);
            Assert.Contains("\n" + printed + "\n", (string)answer["console_output"]);
        }

        [Fact]
        public void RunScriptThatRaisesAnswersFailureWithThePythonError()
        {
            var answer = Send(new { type = "runScript", language = "python3", script = "raise ValueError('bad value')" });
            Assert.False((bool)answer["success"]);
            Assert.Equal("Python script raised: bad value (see console output for the traceback)", (string)answer["message"]);
            Assert.Contains("PYTHON ERROR: bad value\n", (string)answer["console_output"]);
        }

        [Fact]
        public void RunScriptWithWorkflowAndLabelSavesNumberedVersions()
        {
            string workflow = "Flow " + Guid.NewGuid().ToString("N").Substring(0, 8);
            for (int i = 0; i < 2; i++)
                Assert.True((bool)Send(new { type = "runScript", language = "python3", script = $"print({i})", workflowName = workflow, label = "a/b" })["success"]);
            string dir = Path.Combine(rh::Dorreno.Rhino.DorrenoRhinoPlugin.GetScriptsDirectory(), workflow);
            Assert.Equal("print(0)", File.ReadAllText(Path.Combine(dir, workflow + "_a_b_v1.py")));
            Assert.Equal("print(1)", File.ReadAllText(Path.Combine(dir, workflow + "_a_b_v2.py")));
            Assert.Equal(workflow, (string)JObject.Parse(File.ReadAllText(Path.Combine(dir, ".dorreno-meta.json")))["workflowName"]);
        }

        [Theory]
        [InlineData("_SelNone", true, "Rhino command script executed successfully.")]
        [InlineData("_SelAl", false, "'SelAl' is not a command in this Rhino — nothing was run. Did you mean: SelAll?")]
        [InlineData("Dorrenno", false, "'Dorrenno' is not a command in this Rhino — nothing was run. Did you mean: Dorreno?")]
        [InlineData("-Xyzzyq 3", false, "'Xyzzyq' is not a command in this Rhino — nothing was run. Check the exact spelling in Rhino's command line.")]
        public void RunScriptRunsAMacroOrNamesTheClosestCommands(string macro, bool runs, string message)
        {
            EnsureObjects();
            TestHost.Type("SelAll");
            int all = TestHost.OnUi(() => Doc.Objects.Count);
            var answer = Send(new { type = "runScript", script = macro });
            Assert.Equal(runs, (bool)answer["success"]);
            Assert.Equal(message, (string)answer["message"]);
            Assert.Equal(runs ? 0 : all, TestHost.OnUi(() => Doc.Objects.GetSelectedObjects(false, false).Count()));
        }

        [Fact]
        public void ImportGlbAddsTheMeshesAndMaterialsOfTheServedFile()
        {
            int objects = TestHost.OnUi(() => Doc.Objects.Count), materials = TestHost.OnUi(() => Doc.Materials.Count), mark = TestHost.Mark;
            var answer = Send(new { type = "importGlb", url = SiteFixture.Url + "/files/two_meshes.glb" });
            Assert.Equal("Starting GLB import from: two_meshes.glb...", (string)answer["message"]);
            TestHost.WaitForHistory(mark, "[GLB Import] Final Result: Import successful.");
            Assert.Equal(objects + 2, TestHost.OnUi(() => Doc.Objects.Count));
            Assert.Equal(materials + 2, TestHost.OnUi(() => Doc.Materials.Count));
        }

        [Fact]
        public void ImportSvgDownloadsTheFileAndHandsItToImport()
        {
            string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\"><line x1=\"0\" y1=\"0\" x2=\"5\" y2=\"5\"/></svg>\n";
            File.WriteAllText(Path.Combine(SiteFixture.Files, "shape.svg"), svg);
            int mark = TestHost.Mark;
            var answer = Send(new { type = "importSvg", url = SiteFixture.Url + "/files/shape.svg" });
            Assert.Equal("Starting SVG import from: shape.svg...", (string)answer["message"]);
            string log = TestHost.WaitForHistory(mark, "[SVG Import] Final Result:");
            Assert.Equal(svg, File.ReadAllText(Regex.Match(log, @"Saved to temporary file: (\S+)").Groups[1].Value)); // deleted 10 s later
            // The stand-in's Import reads .glb only: it received the downloaded file.
            Assert.Contains("[SVG Import] Triggering scripted import command\nNo importer for .svg files.\n", log);
        }

        [Fact]
        public void CaptureViewportAnswersAPngOfTheActiveViewWithTheRequestIdEchoed()
        {
            var answer = JObject.Parse(SiteFixture.RunAgent(
                "var echoed, resolve = b._resolveScreenshot;\n" +
                "b._resolveScreenshot = function (image, id) { echoed = id; resolve.apply(b, arguments); };\n" +
                "var capture = b.captureViewport(), sent = b._nextId;\n" +
                "return capture.then(function (r) { return { png: r.base64Image, sent: sent, echoed: echoed }; });"));
            Assert.Equal((int)answer["sent"], (int)answer["echoed"]);
            byte[] png = Convert.FromBase64String((string)answer["png"]);
            using (var image = new System.Drawing.Bitmap(new MemoryStream(png)))
            {
                Assert.Equal(ImageFormat.Png, image.RawFormat);
                Assert.Equal(TestHost.OnUi(() => Doc.Views.ActiveView.ClientRectangle.Size), image.Size);
            }
        }

        [Fact]
        public void CaptureSvgAnswersTheSvgOfTheDocument()
        {
            EnsureObjects();
            string svg = (string)JObject.Parse(SiteFixture.RunAgent("return b.captureSvg();"))["svgContent"];
            string expected = Path.Combine(TestHost.Home, Guid.NewGuid() + ".svg");
            TestHost.OnUi(() => Doc.Export(expected));
            Assert.Equal(File.ReadAllText(expected), svg);
            Assert.Contains("<polygon ", svg);
        }

        [Fact]
        public void ReadConsoleAnswersTheLastLinesOfTheCommandHistory()
        {
            string text = JsonConvert.DeserializeObject<string>(SiteFixture.RunAgent("return b.readConsole(4);"));
            Assert.Equal(4, text.Split('\n').Length);
            Assert.EndsWith("\n", text); // every history line ends with a line break
            Assert.Contains(text, RhinoApp.CommandHistoryWindowText);
        }

        [Fact]
        public void DownloadImageSavesTheServedImageWhereTheSaveDialogSays()
        {
            string served = Path.Combine(SiteFixture.Files, "picture.png"), target = Path.Combine(TestHost.Home, "downloaded.png");
            using (var image = new System.Drawing.Bitmap(3, 2)) image.Save(served, ImageFormat.Png);
            var typed = EtoHeadless.HeadlessPlatform.ReadLine;
            EtoHeadless.HeadlessPlatform.ReadLine = () => target;
            try
            {
                int mark = TestHost.Mark;
                SiteFixture.RunAgent($"b.downloadImage('{SiteFixture.Url}/files/picture.png', 'picture.png');");
                TestHost.WaitForHistory(mark, "[Dorreno] Image saved to: " + target);
            }
            finally { EtoHeadless.HeadlessPlatform.ReadLine = typed; }
            Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(target));
        }

        [Fact]
        public void PanelButtonsOpenSavedScriptsAndReloadWithTheBridgeAgain()
        {
            SiteFixture.RunAgent("return 1;");
            var before = SiteFixture.ChatWebView;
            var chat = (Eto.Forms.Control)Rhino.UI.Panels.OpenPanels.OfType<rh::Dorreno.Rhino.DorrenoWebView>().Single();
            // Close the script browser an earlier test may have opened, so only the click can open it.
            var opened = (System.Collections.IDictionary)typeof(Rhino.UI.Panels).GetField("opened", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            TestHost.OnUi(() => { opened.Remove(rh::Dorreno.Rhino.DorrenoScriptBrowser.PanelId); return 0; });
            Assert.True(EtoHeadless.UserActions.Click(chat, "Saved Scripts"));
            Assert.Contains(Rhino.UI.Panels.OpenPanels, p => p is rh::Dorreno.Rhino.DorrenoScriptBrowser);
            var load = JObject.Parse(SiteFixture.RunAgent("return b.loadFromBridge();")); // clicks "Reload Dorreno"
            Assert.NotSame(before, SiteFixture.ChatWebView);
            Assert.NotNull(load["selectedObjects"]);
        }

        [Fact]
        public void DorrenoDebugThenDorrenoLogsTheDebugProbes()
        {
            if (!ChatView.DebugMode) TestHost.Type("DorrenoDebug");
            try
            {
                int mark = TestHost.Mark;
                SiteFixture.RunAgent("return 1;");
                TestHost.WaitForHistory(mark, "[Dorreno:Diag] Browser info: gpu=no-webgl&dpr=1&innerSize=400x600&hwConcurrency=");
                TestHost.WaitForHistory(0, "[Dorreno] WebView: Mozilla/5.0 "); // once per panel
            }
            finally { TestHost.Type("DorrenoDebug"); }
        }

        [Fact]
        public void RequestsFromAPageNotOnTheSiteAreIgnored()
        {
            SiteFixture.RunAgent("return 1;");
            string page = Path.Combine(SiteFixture.Dir, "elsewhere.html");
            File.WriteAllText(page, "<html><body><script>" + SiteFixture.AgentScript("return b.loadFromBridge();") + "</script></body></html>");
            int mark = TestHost.Mark;
            TestHost.OnUi(() => SiteFixture.ChatWebView.Url = new Uri(page));
            Func<int> rings = () => int.TryParse(SiteFixture.Eval("return window.DorrenoBridge ? window.DorrenoBridge._ringCount : 0;"), out int n) ? n : 0;
            for (int i = 0; i < 100 && rings() < 3; i++) Thread.Sleep(50); // rung again each second while not taken
            Assert.True(rings() >= 3);
            Assert.Equal("1", SiteFixture.Eval("return window.DorrenoBridge._outbox.length;"));
            Assert.DoesNotContain("HandleLoadFromRhino", RhinoApp.CommandHistoryWindowText.Substring(mark));
        }

        [Fact]
        public void OneDrainOfTheOutboxAnswersEveryQueuedRequest()
        {
            var answers = JArray.Parse(SiteFixture.RunAgent("return Promise.all([b.loadFromBridge(), b.readConsole(1), " +
                "b.sendToBridge({ type: 'runScript', language: 'python3', script: 'print(\"h\\u00e9llo \\u2713 ~~~???\")' })]);"));
            Assert.NotNull(answers[0]["selectedObjects"]);
            Assert.Equal(JTokenType.String, answers[1].Type);
            Assert.Contains("\nhéllo ✓ ~~~???\n", (string)answers[2]["console_output"]);
        }

        [Fact]
        public void CorruptedRequestsAreRefusedAndNothingRuns()
        {
            int mark = TestHost.Mark;
            string refused = SiteFixture.RunAgent(
                "return new Promise(function (resolve, reject) {\n" +
                "  b._enqueue('sendToBridge', 'data=YWJjZ&id=' + b._begin('save', 10000, 'no answer', resolve, reject));\n" +
                "}).catch(function (e) {\n" +
                "  b._takeOutbox = function () { this._outbox = []; return 'YWJjZ'; };\n" +
                "  b._enqueue('loadFromBridge');\n" +
                "  return e.message;\n" +
                "});");
            Assert.StartsWith("Rhino received a corrupted request from Dorreno (", JsonConvert.DeserializeObject<string>(refused));
            TestHost.WaitForHistory(mark, "[Dorreno] Could not read requests from Dorreno: Rhino received a corrupted request from Dorreno (");
            Assert.DoesNotContain("HandleLoadFromRhino", RhinoApp.CommandHistoryWindowText.Substring(mark));
        }

        [Theory]
        [InlineData("YQ", "a")]               // two characters over: "==" restored
        [InlineData("YWI", "ab")]             // three over: "=" restored
        [InlineData("fn5-Pz8_", "~~~???")]    // '-' and '_' stand for '+' and '/'
        public void BridgeEncodingDecodesUrlSafeBase64(string encoded, string text) =>
            Assert.Equal(text, BridgeEncoding.DecodeUrlSafeBase64(encoded));

        [Fact]
        public void NextScriptVersionFollowsTheHighestSavedOneOfThatName()
        {
            string dir = Directory.CreateDirectory(Path.Combine(TestHost.Home, Guid.NewGuid().ToString("N"))).FullName;
            Assert.Equal(1, ChatView.GetNextVersion(Path.Combine(dir, "missing"), "W_s"));
            foreach (var name in new[] { "W_s_v2.py", "W_s_v10.py", "W_s_vx.py", "W_s_b_v30.py", "W_t_v40.py", "W_s_v50.txt" })
                File.WriteAllText(Path.Combine(dir, name), "");
            Assert.Equal(11, ChatView.GetNextVersion(dir, "W_s"));
        }

        [Theory]
        [InlineData("Roof/Walls", "Roof_Walls")]
        [InlineData("  ", "_")]
        public void SanitizeFileNameReplacesWhatAFileNameCannotHold(string name, string safe) =>
            Assert.Equal(safe, ChatView.SanitizeFileName(name));
    }
}
