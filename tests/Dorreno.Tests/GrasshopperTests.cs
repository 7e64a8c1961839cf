/*
 * Drives the Grasshopper side of the Dorreno plug-in from tests inside a running Rhino host. Most
 * tests send grasshopperApi requests through Api, which calls GrasshopperBridge.HandleRequest on
 * the UI thread. Api then waits for one Rhino idle pass, so the next call reads solved values.
 * Helpers build requests, such as component specs and wires, and read answers back into instance
 * guids, values or canvas objects through Find. Other tests type commands and menu clicks through
 * TestHost, or run script in the chat page through SiteFixture.
 */
extern alias rh;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Xunit;
using GrasshopperBridge = rh::Dorreno.Rhino.GrasshopperBridge;

namespace DorrenoTests
{
    /// <summary>
    /// Grasshopper as the host starts it (`_Grasshopper`), the Rhino plug-in's Grasshopper menu, and
    /// each grasshopperApi action sent as the chat panel sends it.
    /// </summary>
    public class GrasshopperTests
    {
        /// <summary>
        /// Each test gets its own instance, so Grasshopper is started before every test and the
        /// active canvas that Find and the bridge use already exists.
        /// </summary>
        public GrasshopperTests() { TestHost.Type("_Grasshopper"); }

        // What RhinoChatWebView does with a grasshopperApi request: HandleRequest on the UI thread and
        // the answer serialized with Json.NET; an exception's message is what the page's promise is
        // rejected with. The solve the request scheduled for Rhino's idle time has run on return.
        static JObject Api(object request)
        {
            // A string request is passed on unchanged, so the bad-request theories can send
            // single-quoted JSON, which JObject.Parse accepts. Any other object is serialized with
            // Json.NET first.
            string json = request as string ?? JsonConvert.SerializeObject(request);
            var answer = TestHost.OnUi(() =>
            {
                // Serializing the result and parsing it again yields the same JSON shape the page
                // would receive, whatever type HandleRequest returns.
                try { return JObject.Parse(JsonConvert.SerializeObject(GrasshopperBridge.HandleRequest(JObject.Parse(json)))); }
                catch (Exception ex) { return new JObject { ["rejected"] = ex.Message }; }
            });
            // The handler takes itself off RhinoApp.Idle before signalling, so it fires for
            // exactly one idle pass. It is attached on the UI thread only after HandleRequest has
            // returned.
            var idle = new ManualResetEventSlim();
            // The handler is declared as null first so the lambda can refer to itself when it
            // unsubscribes.
            EventHandler once = null;
            once = (s, e) => { RhinoApp.Idle -= once; idle.Set(); };
            TestHost.OnUi(() => { RhinoApp.Idle += once; return 0; });
            // If no idle pass happens within 20 seconds, the test fails here and does not hang.
            Assert.True(idle.Wait(20000));
            // The answer is the one captured before the idle pass, so values it holds predate the
            // solve. Tests that need solved values read them with a later request.
            return answer;
        }

        /// <summary>
        /// Returns the instance guids in spec order, which lets callers index them as ids[0],
        /// ids[1].
        /// </summary>
        static string[] Create(params object[] specs) =>
            Api(new { action = "createComponents", components = specs })["created"].Select(c => (string)c["instanceGuid"]).ToArray();

        /// <summary>
        /// Creates one Python script component from a single spec and returns only its instance
        /// guid.
        /// </summary>
        static string Python(object spec) => (string)Api(new { action = "createPythonScriptComponents", components = new[] { spec } })["created"][0]["instanceGuid"];

        /// <summary>
        /// Builds the connection shape that both connectComponents and disconnectComponents take.
        /// </summary>
        static object Wire(string from, string fromParam, string to, string toParam) =>
            new { from = new { component = from, param = fromParam }, to = new { component = to, param = toParam } };

        static JToken Values(string guid) => Api(new { action = "readComponentValues", instanceGuids = new[] { guid } })["components"][0];

        /// <summary>
        /// First throws when no output has that name, so a renamed output fails the test here.
        /// </summary>
        static JToken Output(string guid, string name) => Values(guid)["outputs"].First(o => (string)o["name"] == name)["values"];

        /// <summary>
        /// The as-cast yields null for an object that is absent or of another type, which is what
        /// the deletion test relies on.
        /// </summary>
        static T Find<T>(string guid) where T : class => TestHost.OnUi(() => Instances.ActiveCanvas.Document.FindObject(Guid.Parse(guid), true) as T);

        [Fact]
        public void GrasshopperCommandLoadsThePluginsComponentsAndAddsTheDorrenoMenuOnce()
        {
            // The constructor has already run _Grasshopper once. Running it a second time checks
            // that the menu is still added only once, which Assert.Single below enforces.
            Assert.Contains("Command: Grasshopper", TestHost.Type("_Grasshopper"));
            var names = Instances.ComponentServer.ObjectProxies.Select(p => p.Desc.Name).ToList();
            foreach (var name in new[] { "Dorreno", "Upload Image", "Image Preview Grid", "Projected Texture", "Save Viewport", "Load GLBs from URLs" })
                Assert.Contains(name, names);
            var menus = TestHost.OnUi(() => Instances.DocumentEditor.MainMenuStrip.Items.OfType<ToolStripMenuItem>().ToList());
            var dorreno = Assert.Single(menus, m => m.Text == "Dorreno");
            // The Dorreno menu must sit immediately before Help.
            Assert.Equal("Help", menus[menus.IndexOf(dorreno) + 1].Text);
            Assert.Equal(new[] { "Get An API Key", "Set API Key" }, dorreno.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
        }

        // The page's own route: window.DorrenoBridge.grasshopperApi -> RhinoChatWebView -> HandleRequest -> the promise.
        [Fact]
        public void ThePagesGrasshopperApiCreatesAndReadsAComponentAndABadRequestRejectsItsPromise()
        {
            // In the page script, b is the bridge. The script creates a Panel, waits for the
            // solve, reads the Panel back, and then sends readComponentValues without
            // instanceGuids. The rejection handler turns that failed promise into an ordinary
            // result, so both the read values and the error message come back in one JSON object.
            var answer = JObject.Parse(SiteFixture.RunAgent(
                "return b.grasshopperApi({ action: 'createComponents', components: [{ name: 'Panel', value: 'from the page' }] }).then(function (r) {\n" +
                "  return new Promise(function (solved) { setTimeout(solved, 500); }).then(function () {\n" + // the solve runs when Rhino is idle
                "    return b.grasshopperApi({ action: 'readComponentValues', instanceGuids: [r.created[0].instanceGuid] }); }); }).then(function (r) {\n" +
                "  return b.grasshopperApi({ action: 'readComponentValues' }).then(null, function (e) { return { values: r.components[0].values, rejected: e.message }; }); });"));
            Assert.Equal(new[] { "from the page" }, answer["values"].Values<string>());
            Assert.Equal("Missing 'instanceGuids' array", (string)answer["rejected"]);
        }

        [Fact]
        public void SetApiKeyStoresTheTypedKeyWhereComponentsAndTheNextStartReadIt()
        {
            // Set API Key reads the key from standard input, so Console.In is swapped for each
            // click and restored in finally. That keeps later tests on the real input.
            var stdin = Console.In;
            try
            {
                // An empty line must leave the key unset, so no confirmation text appears.
                Console.SetIn(new StringReader("\n"));
                Assert.DoesNotContain("API Key Set", TestHost.Type("Click Dorreno>Set API Key"));
                Console.SetIn(new StringReader("sk-typed-42\n"));
                Assert.Contains("API Key Set & Saved", TestHost.Type("Click Dorreno>Set API Key"));
            }
            finally { Console.SetIn(stdin); }
            // The key is stored in the grasshopper_kernel settings file under
            // DorrenoComponent:ApiKey, where a newly created Dorreno component finds it.
            Assert.Equal("sk-typed-42", new GH_SettingsServer("grasshopper_kernel").GetValue("DorrenoComponent:ApiKey", null));
            var dorreno = Find<IGH_Component>(Create(new { name = "Dorreno" })[0]);
            Assert.Equal("API Key loaded from GH settings", dorreno.Message);
        }

        /// <summary>
        /// Only the prefix is checked, because the rest of the message is the exception text from
        /// the host.
        /// </summary>
        [Fact]
        public void GetApiKeyReportsWhyTheSignUpPageCouldNotOpen()
        {
            // Mono 6.8 cannot shell-execute a URL on Linux, so the plug-in's own catch reports it.
            Assert.Contains("Failed to open browser: ", TestHost.Type("Click Dorreno>Get An API Key"));
        }

        [Fact]
        public void CreateComponentsSetsSliderPanelAndToggleValuesThatReadComponentValuesReadsBack()
        {
            // There are four specs. The slider is chosen by name with its range, value and canvas
            // position. The second component is chosen by its type guid, and the answer reports it
            // as a Panel. The toggle uses the lowercase short name "toggle". The unknown name
            // gives an error entry instead of rejecting the whole request.
            var created = Api(new { action = "createComponents", components = new object[] {
                new { id = "s", name = "Number Slider", min = 10, max = 20, value = 15, x = 5, y = 7 },
                new { id = "p", guid = "59e0b89a-e487-49f8-bab8-b5bab16be14c", value = "hello" },
                new { id = "t", name = "toggle", value = true },
                new { id = "n", name = "Nope" } } })["created"];
            // Entries come back in request order, and the failed spec keeps its slot at index 3.
            Assert.Equal(new[] { "Number Slider", "Panel", "Boolean Toggle" }, created.Take(3).Select(c => (string)c["name"]));
            Assert.Equal("Component not found: Nope", (string)created[3]["error"]);
            var read = Api(new { action = "readComponentValues", instanceGuids = created.Take(3).Select(c => c["instanceGuid"]) })["components"];
            // The exact serialization pins the types: the slider value is a double (15.0), the
            // panel value a string, and the toggle value a boolean.
            Assert.Equal("[[15.0],[\"hello\"],[true]]", JsonConvert.SerializeObject(read.Select(r => r["values"])));
            // The x and y of the spec become the pivot of the slider's attributes.
            Assert.Equal(new System.Drawing.PointF(5, 7), Find<IGH_Param>((string)created[0]["instanceGuid"]).Attributes.Pivot);
        }

        [Fact]
        public void ConnectWiresAPanelIntoAPanelAndDisconnectRemovesTheWire()
        {
            var ids = Create(new { name = "Panel", value = "hello" }, new { name = "Panel" });
            // A Panel is a standalone parameter, so both ends of the wire are named after the
            // Panel itself, and the answer reports the target as "Panel.Panel".
            var connected = Api(new { action = "connectComponents", connections = new[] { Wire(ids[0], "Panel", ids[1], "Panel") } });
            Assert.Equal("Panel.Panel", (string)connected["connections"][0]["to"]);
            Assert.Equal(new[] { "hello" }, Values(ids[1])["values"].Values<string>());
            Api(new { action = "disconnectComponents", connections = new[] { Wire(ids[0], "Panel", ids[1], "Panel") } });
            // Once the wire is removed, the downstream panel yields one empty string, not an empty
            // list.
            Assert.Equal(new[] { "" }, Values(ids[1])["values"].Values<string>());
            Assert.Equal(0, Find<IGH_Param>(ids[1]).SourceCount);
        }

        [Theory]
        [InlineData("FIRST", 0)]  // names ignore case
        [InlineData("f", 0)]      // nickname
        [InlineData("0", 1)]      // a parameter named "0" wins over index 0
        [InlineData("1", 1)]      // index
        [InlineData("2", -1)]     // index out of range
        [InlineData("x", -1)]     // the default name was replaced
        public void ConnectFindsTheInputByNameNicknameThenIndex(string param, int index)
        {
            // The Python inputs replace the default one. The first is named "first" with nickname
            // "f". The second is named "0", which collides with the index form.
            var slider = Create(new { name = "Number Slider" })[0];
            var py = Python(new { code = "a = f", inputs = new[] { new { name = "first", nickName = "f" }, new { name = "0", nickName = "zero" } } });
            // The slider end accepts any parameter name, because the slider is its own output.
            var result = Api(new { action = "connectComponents", connections = new[] { Wire(slider, "any name: a slider is its own output", py, param) } })["connections"][0];
            var inputs = Find<IGH_Component>(py).Params.Input;
            // Expected source counts per input: index 0 gives [1,0], index 1 gives [0,1], and -1
            // gives [0,0], meaning no wire was made.
            Assert.Equal(new[] { index == 0 ? 1 : 0, index == 1 ? 1 : 0 }, inputs.Select(p => p.SourceCount));
            if (index < 0) Assert.Equal($"Input param '{param}' not found on Python 3 Script", (string)result["error"]);
        }

        [Fact]
        public void PythonScriptComponentsAreCreatedWithTypedParametersAndUpdatedInPlace()
        {
            // The first spec has typed inputs, one with list access, two named outputs and a
            // position. The second has no code, so it gets an error entry while the first is still
            // created.
            var created = Api(new { action = "createPythonScriptComponents", components = new object[] {
                new { id = "py", nickName = "Double", code = "a = x * 2\ntotal = sum(items or [])", x = 40, y = 50,
                      inputs = new object[] { new { name = "x", typeHint = "int" }, new { name = "items", access = "list", typeHint = "float" } },
                      outputs = new[] { new { name = "a" }, new { name = "total" } } },
                new { id = "empty" } } })["created"];
            var py = (string)created[0]["instanceGuid"];
            Assert.Equal("embedded", (string)created[0]["sourceMode"]);
            // An input given no access is reported with item access.
            Assert.Equal("x:item:int items:list:float", string.Join(" ", created[0]["inputs"].Select(p => $"{p["name"]}:{p["access"]}:{p["typeHint"]}")));
            // The outputs begin with "out" before the declared ones.
            Assert.Equal(new[] { "out", "a", "total" }, created[0]["outputs"].Select(p => (string)p["name"]));
            Assert.Equal("Missing 'code' for Python script component.", (string)created[1]["error"]);

            var slider = Create(new { name = "Number Slider", min = 0, max = 10, value = 2.6 })[0];
            // The same slider value 2.6 feeds both inputs. x takes it as an int, and items takes
            // it as a one-item float list.
            Api(new { action = "connectComponents", connections = new[] { Wire(slider, "0", py, "x"), Wire(slider, "0", py, "items") } });
            Assert.Equal(new[] { 6 }, Output(py, "a").Values<int>());       // the int hint rounds 2.6 to 3
            // total is sum([2.6]) = 2.6, because the float hint keeps the fraction.
            Assert.Equal(new[] { 2.6 }, Output(py, "total").Values<double>());

            // Passing the existing instance guid as id updates that component in place. Since only
            // code is given, "changed" lists only "code".
            var updated = Api(new { action = "createPythonScriptComponents", components = new[] { new { id = py, code = "a = x + 100" } } })["created"][0];
            Assert.Equal(new[] { "code" }, updated["changed"].Values<string>());
            Assert.Equal(new[] { 103.0 }, Output(py, "a").Values<double>()); // inputs not given again keep their hints: int still rounds 2.6 to 3
            Assert.Contains("a = x + 100", Find<RhinoCodePluginGH.Components.Python3Component>(py).Code);
        }

        [Fact]
        public void LongValueListsAreTruncatedAndItemsOfSeveralBranchesCarryTheirPaths()
        {
            // The script yields 25 items, more than the reader returns in full.
            var py = Python(new { code = "a = list(range(25))", inputs = new object[0], outputs = new[] { new { name = "a" } } });
            var values = Output(py, "a");
            // The reader returns 21 entries: the first 20 values, then a marker object that gives
            // the full count of 25.
            Assert.Equal(21, values.Count());
            Assert.Equal(Enumerable.Range(0, 20), values.Take(20).Values<int>());
            Assert.Equal("{\"_truncated\":true,\"totalCount\":25}", values[20].ToString(Formatting.None));

            // The mapping is accepted in lower case and reported as "Graft". The applied entry
            // names the output as out.a.
            var configured = Api(new { action = "configureComponents", components = new[] { new { instanceGuid = py, outputs = new[] { new { param = "a", mapping = "graft" } } } } });
            Assert.Equal(new[] { "out.a.mapping=Graft" }, configured["results"][0]["applied"].Values<string>());
            // Grafting puts each item on its own branch, so each value carries its path. Item 3
            // sits at {0;3}.
            Assert.Equal("{\"path\":\"{0;3}\",\"value\":3}", Output(py, "a")[3].ToString(Formatting.None));
            // The graft set earlier stays in place. Simplify drops the leading index that all
            // paths share, so {0;3} becomes {3}.
            Api(new { action = "configureComponents", components = new[] { new { instanceGuid = py, outputs = new[] { new { param = "a", simplify = true } } } } });
            Assert.Equal("{\"path\":\"{3}\",\"value\":3}", Output(py, "a")[3].ToString(Formatting.None));
        }

        [Fact]
        public void ConfigureComponentsSetsEnabledPreviewReverseAndReportsWhatItCannotDo()
        {
            var py = Python(new { code = "a = [1, 2, 3]", inputs = new object[0], outputs = new[] { new { name = "a" } } });
            // One request mixes valid settings with failing ones. The preview and reverse settings
            // on a are applied. The bake on a component that cannot bake, the reverse on an
            // unknown output zz, and the unknown mapping each add an error without stopping the
            // rest.
            var results = Api(new { action = "configureComponents", components = new[] { new {
                instanceGuid = py, preview = false, bake = true,
                outputs = new object[] { new { param = "a", reverse = true }, new { param = "zz", reverse = true }, new { param = "a", mapping = "Sideways" } } } } })["results"][0];
            Assert.Equal(new[] { "preview=False", "out.a.reverse=True" }, results["applied"].Values<string>());
            // The errors are listed in the order asserted here: the unknown output, then the bad
            // mapping, then bake.
            Assert.Equal(new[] { "output param 'zz' not found on Python 3 Script",
                                 "out.a.mapping: expected 'None' | 'Flatten' | 'Graft', got 'Sideways'", "bake: object is not bakeable" },
                         results["error"].Values<string>());
            Assert.True(Find<IGH_PreviewObject>(py).Hidden);
            // Reverse turns [1, 2, 3] into [3, 2, 1].
            Assert.Equal(new[] { 3, 2, 1 }, Output(py, "a").Values<int>());

            // enabled=false locks the component, and after the solve its output is empty.
            Api(new { action = "configureComponents", components = new[] { new { instanceGuid = py, enabled = false } } });
            Assert.True(Find<IGH_Component>(py).Locked);
            Assert.Empty(Output(py, "a"));
        }

        [Fact]
        public void ConfigureBakeAddsTheMeshesOfLoadGlbsToTheRhinoDocument()
        {
            // The Panel holds the URL of a test file with two meshes, served by the site fixture.
            // The loader is chosen by the name "LoadGLBs".
            var ids = Create(new { name = "Panel", value = SiteFixture.Url + "/files/two_meshes.glb" }, new { name = "LoadGLBs" });
            Api(new { action = "connectComponents", connections = new[] { Wire(ids[0], "Panel", ids[1], "URLs") } });
            // Loading is asynchronous, so this polls for up to 200 × 100 ms, which is 20 seconds,
            // until both meshes are on the output.
            for (int i = 0; i < 200 && Output(ids[1], "Meshes").Count() < 2; i++) Thread.Sleep(100);
            int before = TestHost.OnUi(() => RhinoDoc.ActiveDoc.Objects.Count);
            var results = Api(new { action = "configureComponents", components = new[] { new { instanceGuid = ids[1], bake = true } } })["results"][0];
            // Baking reports the number of objects it added, and the next assertion checks that
            // the document grew by that many.
            Assert.Equal(new[] { "baked (2 objects)" }, results["applied"].Values<string>());
            Assert.Equal(before + 2, TestHost.OnUi(() => RhinoDoc.ActiveDoc.Objects.Count));
        }

        [Fact]
        public void DeleteComponentsRemovesObjectsWithTheirWires()
        {
            var ids = Create(new { name = "Panel", value = "gone" }, new { name = "Panel" });
            Api(new { action = "connectComponents", connections = new[] { Wire(ids[0], "Panel", ids[1], "Panel") } });
            // The source panel is deleted. The checks below confirm its wire went with it and the
            // downstream panel fell back to one empty string.
            var results = Api(new { action = "deleteComponents", instanceGuids = new[] { ids[0] } })["results"];
            Assert.True((bool)results[0]["deleted"]);
            Assert.Null(Find<IGH_DocumentObject>(ids[0]));
            Assert.Equal(0, Find<IGH_Param>(ids[1]).SourceCount);
            Assert.Equal(new[] { "" }, Values(ids[1])["values"].Values<string>());
        }

        [Fact]
        public void ApplyLayoutMovesObjectsAndReadCanvasListsThemWithWiresAndGroups()
        {
            var slider = Create(new { name = "Number Slider" })[0];
            var py = Python(new { code = "a = x", inputs = new[] { new { name = "x" } } });
            var panel = Create(new { name = "Panel" })[0];
            // The panel input is given by index "0". The panel ends up with two sources: the
            // slider and the script's output a.
            Api(new { action = "connectComponents", connections = new[] { Wire(slider, "0", py, "x"), Wire(slider, "0", panel, "0"), Wire(py, "a", panel, "0") } });
            var group = Api(new { action = "groupComponents", instanceGuids = new[] { slider, py }, label = "Pair" })["group"];
            var moved = Api(new { action = "applyLayout", positions = new[] { new { instanceGuid = py, x = 321, y = 654 } } })["results"][0];
            Assert.True((bool)moved["moved"]);
            var canvas = Api(new { action = "readCanvas" });
            var comp = canvas["components"].Single(c => (string)c["instanceGuid"] == py);
            // The position set by applyLayout is read back as floats in the readCanvas entry.
            Assert.Equal(new[] { 321f, 654f }, new[] { (float)comp["x"], (float)comp["y"] });
            Assert.Equal("Python 3 Script", (string)comp["name"]);
            Assert.Equal("slider", (string)canvas["components"].Single(c => (string)c["instanceGuid"] == slider)["category"]);
            Assert.Contains(canvas["connections"], c => (string)c["from"]["component"] == slider && (string)c["to"]["component"] == py && (string)c["to"]["param"] == "x");
            // Wires that end at a standalone param (a Panel), from a param and from a component output.
            Assert.Contains(canvas["connections"], c => (string)c["from"]["component"] == slider && (string)c["to"]["component"] == panel);
            Assert.Contains(canvas["connections"], c => (string)c["from"]["component"] == py && (string)c["from"]["param"] == "a" && (string)c["to"]["component"] == panel);
            // The group lists its members in the order they were given to groupComponents.
            Assert.Equal(new[] { slider, py }, canvas["groups"].Single(g => (string)g["instanceGuid"] == (string)group["instanceGuid"])["instanceGuids"].Values<string>());
        }

        [Fact]
        public void GroupComponentsMakesOneGroupPerSetOfMembers()
        {
            var ids = Create(new { name = "Panel" }, new { name = "Toggle" });
            // A random guid that is not on the canvas is skipped, so the group contains only the
            // two real objects.
            var first = Api(new { action = "groupComponents", instanceGuids = ids.Concat(new[] { Guid.NewGuid().ToString() }), label = "Inputs" });
            Assert.True((bool)first["created"]);
            Assert.Equal("Inputs", (string)first["group"]["nickName"]);
            Assert.Equal(2, (int)first["group"]["contained"]);
            // Grouping a member that already belongs to a group returns that group with created
            // false, instead of making a new one.
            var again = Api(new { action = "groupComponents", instanceGuids = new[] { ids[1] } });
            Assert.False((bool)again["created"]);
            Assert.Equal((string)first["group"]["instanceGuid"], (string)again["group"]["instanceGuid"]);
        }

        [Fact]
        public void ReadSelectionListsTheObjectsSelectedOnTheCanvas()
        {
            var ids = Create(new { name = "Panel" }, new { name = "Toggle" });
            var toggle = Find<IGH_Param>(ids[1]);
            // Selection is set directly on the UI thread, and the finally block clears it so later
            // tests start with nothing selected.
            TestHost.OnUi(() => toggle.Attributes.Selected = true);
            try
            {
                var selection = Api(new { action = "readSelection" });
                Assert.Contains(selection["components"], c => (string)c["instanceGuid"] == ids[1]);
                Assert.DoesNotContain(selection["components"], c => (string)c["instanceGuid"] == ids[0]);
                Assert.Equal(selection["components"].Count(), (int)selection["count"]);
            }
            finally { TestHost.OnUi(() => toggle.Attributes.Selected = false); }
        }

        [Theory]
        [InlineData("dorreno", null, 0, 15, "Dorreno|Image Preview Grid|Load GLBs from URLs|Projected Texture|Save Viewport|Upload Image")] // name 100, category 30, ties by name
        [InlineData("dorreno", null, 1, 2, "Image Preview Grid|Load GLBs from URLs")]
        [InlineData("image", null, 0, 15, "Image Preview Grid|Upload Image|Projected Texture")] // name start 80, name 60, description 10
        [InlineData("slider NUMBER", null, 0, 15, "Number Slider")]
        [InlineData("py3", null, 0, 15, "Python 3 Script")] // nickname
        [InlineData("panel nosuchword", null, 0, 15, "")]   // every word must match
        [InlineData("", "PARAMS", 0, 15, "Boolean Toggle|Number Slider|Panel")]
        public void SearchComponentsRanksMatchesOfEveryWord(string query, string category, int offset, int limit, string expected)
        {
            // The anonymous type takes its property names from the parameters, so null category is
            // sent as JSON null.
            var found = Api(new { action = "searchComponents", query, category, offset, limit });
            Assert.Equal(expected, string.Join("|", found["results"].Select(r => (string)r["name"])));
            // hasMore is true exactly when offset + limit is below totalMatched. For example,
            // "dorreno" with offset 1 and limit 2 matches six components: 1 + 2 = 3 < 6, so
            // hasMore is true, and the results are the second and third names from the ranking in
            // the first row.
            Assert.Equal(offset + limit < (int)found["totalMatched"], (bool)found["hasMore"]);
        }

        [Theory]
        [InlineData("{}", "Missing 'action' field")]
        [InlineData("{'action':'bogus'}", "Unknown action: bogus")]
        [InlineData("{'action':'readComponentValues'}", "Missing 'instanceGuids' array")]
        [InlineData("{'action':'createComponents'}", "Missing 'components' array")]
        [InlineData("{'action':'createPythonScriptComponents'}", "Missing 'components' array")]
        [InlineData("{'action':'connectComponents'}", "Missing 'connections' array")]
        [InlineData("{'action':'disconnectComponents'}", "Missing 'connections' array")]
        [InlineData("{'action':'deleteComponents'}", "Missing 'instanceGuids' array")]
        [InlineData("{'action':'applyLayout'}", "Missing 'positions' array")]
        [InlineData("{'action':'configureComponents'}", "Missing 'components' array")]
        [InlineData("{'action':'groupComponents'}", "Missing 'instanceGuids' array")]
        [InlineData("{'action':'groupComponents','instanceGuids':['00000000-0000-0000-0000-0000000000aa','nonsense']}", "groupComponents: no valid components found for the provided instanceGuids.")]
        public void ABadRequestIsRejectedWithThePluginsError(string request, string error)
        {
            // Each of these requests is rejected as a whole, and the plug-in's exception message
            // comes back as the rejection text.
            Assert.Equal(error, (string)Api(request)["rejected"]);
        }

        [Theory]
        [InlineData("readComponentValues", "{'instanceGuids':['@']}", "components", "Not found")]
        [InlineData("deleteComponents", "{'instanceGuids':['@']}", "results", "Not found")]
        [InlineData("applyLayout", "{'positions':[{'instanceGuid':'@','x':1,'y':2}]}", "results", "Not found")]
        [InlineData("configureComponents", "{'components':[{'instanceGuid':'@','enabled':false}]}", "results", "Not found")]
        [InlineData("connectComponents", "{'connections':[{'from':{'component':'@','param':'a'},'to':{'component':'@','param':'b'}}]}", "connections", "Source component not found: @")]
        [InlineData("disconnectComponents", "{'connections':[{'from':{'component':'@','param':'a'},'to':{'component':'@','param':'b'}}]}", "connections", "Source component not found: @")]
        public void AnUnknownGuidIsReportedInItsOwnEntry(string action, string body, string list, string error)
        {
            // A fresh guid stands in for every @, so it cannot match any object on the canvas.
            // These errors land in the entry of their own list while the request still succeeds.
            string guid = Guid.NewGuid().ToString();
            var request = JObject.Parse(body.Replace("@", guid));
            request["action"] = action;
            // For connect and disconnect, both ends use the unknown guid, and the reported error
            // names the source.
            Assert.Equal(error.Replace("@", guid), (string)Api(request.ToString())[list][0]["error"]);
        }
    }
}
