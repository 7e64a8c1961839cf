/*
 * Runs Grasshopper components end to end inside a running host: each test starts from an emptied
 * document, places components, feeds them from panels and toggles, and triggers solutions the way
 * canvas edits do. It then polls outputs and runtime messages until the expected state appears.
 * Every read or change of Grasshopper objects goes through TestHost.OnUi so it happens on the UI
 * thread, while the test thread only waits. Helpers write PNGs into the site fixture's files
 * folder and build URLs to them, and a listener that never answers keeps a download pending to
 * show that newer input wins. Write/Read round trips check what a component keeps when it is
 * serialized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Dorreno.Grasshopper;
using Dorreno.Templates;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace DorrenoTests
{
    /// <summary>
    /// The six Grasshopper components placed in the Grasshopper document the host started
    /// (`_Grasshopper`), wired to panels and toggles and solved as the document solves them, against
    /// the site stand-in (SiteFixture).
    /// </summary>
    public class ComponentTests
    {
        /// <summary>
        /// Settings key the tests write and read to control the API key the Dorreno component sees;
        /// it must match the key the component reads.
        /// </summary>
        const string KeySetting = "DorrenoComponent:ApiKey";
        /// <summary>
        /// Read on each use, so it always names the document on the active canvas at that moment
        /// rather than one captured earlier.
        /// </summary>
        static GH_Document Doc => Instances.ActiveCanvas.Document;

        /// <summary>
        /// xUnit builds a new instance for every test, so this opens Grasshopper and empties its
        /// document before each test; no test sees objects left by another.
        /// </summary>
        public ComponentTests()
        {
            TestHost.Type("_Grasshopper");
            // ToList copies the object list first, because removing objects while enumerating
            // Doc.Objects directly would change the collection being walked.
            TestHost.OnUi(() => { foreach (var o in Doc.Objects.ToList()) Doc.RemoveObject(o, false); return 0; });
        }

        /// <summary>
        /// Runs on the UI thread like every other Grasshopper access here; an empty string gives
        /// the "API Key not set" path.
        /// </summary>
        static void SetKey(string key) => TestHost.OnUi(() => { Instances.Settings.SetValue(KeySetting, key); return 0; });

        /// <summary>
        /// Returns the same object it was given, so calls can be nested as in Panel and Toggle.
        /// </summary>
        static T Add<T>(T obj) where T : IGH_DocumentObject => TestHost.OnUi(() => { Doc.AddObject(obj, false, int.MaxValue); return obj; });

        /// <summary>
        /// SetUserText sets the panel's text, which becomes the value any wired input receives on
        /// the next solution.
        /// </summary>
        static GH_Panel Panel(string text) => TestHost.OnUi(() => { var p = Add(new GH_Panel()); p.SetUserText(text); return p; });

        static GH_BooleanToggle Toggle(bool value) => TestHost.OnUi(() => Add(new GH_BooleanToggle { Value = value }));

        /// <summary>
        /// First throws if no parameter has that name, which makes a wrong or not-yet-built
        /// parameter fail the test at once; Dorreno builds its inputs only after the schema
        /// arrives, hence the Until calls before wiring them.
        /// </summary>
        static IGH_Param In(IGH_Component c, string name) => c.Params.Input.First(p => p.Name == name);
        static IGH_Param Out(IGH_Component c, string name) => c.Params.Output.First(p => p.Name == name);

        /// <summary>Runs the change on the UI thread, then a solution, as an edit on the canvas does.</summary>
        static void Change(Action change) => TestHost.OnUi(() => { change(); Doc.NewSolution(false); return 0; });

        /// <summary>
        /// Adds every source to the same input and then solves once, so several panels give one
        /// list input in wiring order, e.g. "hello", "big" into a.
        /// </summary>
        static void Wire(IGH_Component c, string input, params IGH_Param[] sources) => Change(() => { foreach (var s in sources) In(c, input).AddSource(s); });

        /// <summary>
        /// AllData(true) skips null items, so an empty output gives an empty array rather than
        /// nulls; each item is turned into text with ToString.
        /// </summary>
        static string[] Values(IGH_Param p) => TestHost.OnUi(() => p.VolatileData.AllData(true).Select(g => g.ToString()).ToArray());

        /// <summary>
        /// Returns the component's messages of one level only; tests combine levels themselves
        /// where they need more than one.
        /// </summary>
        static IList<string> Messages(IGH_Component c, GH_RuntimeMessageLevel level) => TestHost.OnUi(() => c.RuntimeMessages(level));

        /// <summary>Waits, the UI loop running, until the check made on the UI thread holds.</summary>
        static void Until(Func<bool> check, IGH_Component shown, int timeoutMs = 20000)
        {
            // Checks first, then sleeps 50 ms after each failed check, so a condition already true
            // returns at once; the check runs on the UI thread, so work queued there keeps going
            // between checks.
            for (int waited = 0; waited < timeoutMs; waited += 50, Thread.Sleep(50))
                if (TestHost.OnUi(check)) return;
            // On timeout the exception carries the component's name, its Message and all its
            // error, warning and remark texts in that order, which shows why the expected state
            // never came.
            throw new TimeoutException($"{shown.Name}: message {shown.Message}; " + string.Join("; ", Messages(shown, GH_RuntimeMessageLevel.Error)
                .Concat(Messages(shown, GH_RuntimeMessageLevel.Warning)).Concat(Messages(shown, GH_RuntimeMessageLevel.Remark))));
        }

        /// <summary>
        /// Serializes the component into a loose chunk and reads that chunk into a fresh instance,
        /// as saving and reopening a file does; the copy is not in any document until a test adds
        /// it.
        /// </summary>
        static T WriteRead<T>(T component) where T : IGH_DocumentObject, new()
        {
            var chunk = new GH_LooseChunk("Object");
            var copy = new T();
            // The && makes Read run only when Write returned true.
            TestHost.OnUi(() => component.Write(chunk) && copy.Read(chunk));
            return copy;
        }

        /// <summary>
        /// Writes a PNG filled with one colour into the fixture's files folder so the site serves
        /// it under /files/; the fixed colour lets tests pick pixels from rendered or downloaded
        /// copies.
        /// </summary>
        static string Png(string name, int width, int height, Color color)
        {
            string path = Path.Combine(SiteFixture.Files, name);
            using (var bitmap = new Bitmap(width, height))
            {
                // The Graphics is disposed before Save so all drawing is finished before the
                // bitmap is written.
                using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// Builds the site address of a file written by Png, e.g. "tall.png" gives SiteFixture.Url
        /// + "/files/tall.png".
        /// </summary>
        static string Url(string file) => SiteFixture.Url + "/files/" + file;

        /// <summary>A URL on a listener that takes the request and never answers, so its download stays pending.</summary>
        static string Pending(TcpListener silent, string file) { silent.Start(); return $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/{file}"; }

        [Fact]
        public void DorrenoFetchesTheSchemaRebuildsItsParametersAndRunsOnceTheKeyIsSet()
        {
            // An empty key makes the component show "API Key not set" before anything is wired.
            SetKey("");
            var dorreno = Add(new DorreNoComponent());
            Assert.Equal("API Key not set", dorreno.Message);
            // Wiring the ID starts the schema fetch; the input and output parameters appear only
            // once it returns, so the wait is on parameter a existing.
            Wire(dorreno, "ID", Panel("join-upper"));
            Until(() => dorreno.Params.Input.Any(p => p.Name == "a"), dorreno);
            Assert.Equal(new[] { "a:A", "b:B" }, dorreno.Params.Input.Select(p => p.Name + ":" + p.NickName));
            Assert.Equal(new[] { "text:Text", "words:Words" }, dorreno.Params.Output.Select(p => p.Name + ":" + p.NickName));

            // Two panels into a make a two-item list, which the schema joins with b into one
            // upper-case text and three words.
            Wire(dorreno, "a", Panel("hello"), Panel("big"));
            Wire(dorreno, "b", Panel("world"));
            // With inputs complete but no key, the run is refused with an error instead of a
            // request.
            Until(() => dorreno.RuntimeMessages(GH_RuntimeMessageLevel.Error).Contains("API Key not set. Please set it in the right-click menu."), dorreno);

            // Sets the key through the component's own menu item, which must both store the key in
            // settings and start the run.
            TestHost.Type("ComponentMenu Dorreno \"Set API Key\" test-key-1234");
            // Waiting on the three words is enough, because the text output is written by the same
            // response.
            Until(() => Out(dorreno, "words").VolatileDataCount == 3, dorreno);
            Assert.Equal(new[] { "HELLO BIG WORLD" }, Values(Out(dorreno, "text")));
            Assert.Equal(new[] { "HELLO", "BIG", "WORLD" }, Values(Out(dorreno, "words")));
            // Exactly one remark names the schema, a run number and an instance; later tests
            // compare its last word to track the instance.
            Assert.Matches("^join-upper: run \\d+ of instance \\w+$", Assert.Single(Messages(dorreno, GH_RuntimeMessageLevel.Remark)));
            Assert.Equal("test-key-1234", TestHost.OnUi(() => Instances.Settings.GetValue(KeySetting, null)));
        }

        [Fact]
        public void DorrenoMenuResetsAndLoadsNewAndWriteReadKeepsSchemaIdAndInstance()
        {
            SetKey("test-key-1234");
            var dorreno = Add(new DorreNoComponent());
            var id = Panel("sum");
            Wire(dorreno, "ID", id);
            Until(() => dorreno.Params.Input.Any(p => p.Name == "x"), dorreno);
            Wire(dorreno, "x", Panel("1"), Panel("2.5"));
            Wire(dorreno, "y", Panel("abc"));
            // 'abc' in y cannot become a number, so the sum schema reports it as an error.
            Until(() => dorreno.RuntimeMessages(GH_RuntimeMessageLevel.Error).Contains("sum: 'abc' is not a number"), dorreno);

            // Builds a detached menu, lets the component add its items and keeps only their texts.
            var menu = TestHost.OnUi(() => { var m = new ToolStripDropDownMenu(); dorreno.AppendMenuItems(m); return m.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList(); });
            // Items before "Load New Dorreno" come from Grasshopper itself and separators have
            // empty text, so both are dropped; the key shows as its first and last four
            // characters, e.g. "test-key-1234" as "test...1234".
            Assert.Equal(new[] { "Load New Dorreno", "Reset Dorreno", "Edit Dorreno", "View Gallery", "Open Documentation", "Current Key: test...1234", "Set API Key" },
                menu.Skip(menu.IndexOf("Load New Dorreno")).Where(t => t != ""));

            // Reset refetches the schema, keeps the wires by input name and starts a new history.
            Change(() => In(dorreno, "y").RemoveAllSources());
            Wire(dorreno, "y", Panel("4"));
            // 1 + 2.5 from x plus 4 from y gives 7.5.
            Until(() => Values(Out(dorreno, "sum")).SequenceEqual(new[] { "7.5" }), dorreno);
            string first = Messages(dorreno, GH_RuntimeMessageLevel.Remark).Single();
            TestHost.Type("ComponentMenu Dorreno \"Reset Dorreno\"");
            // The run after Reset must end in a different instance than the first run did; only
            // the last space-separated word of the remark is compared.
            Until(() => dorreno.RuntimeMessages(GH_RuntimeMessageLevel.Remark).Any(m => m.StartsWith("sum: run ") && m.Split(' ').Last() != first.Split(' ').Last()), dorreno);
            Assert.Equal(new[] { "7.5" }, Values(Out(dorreno, "sum")));
            // Saved so the copy below can be checked against the instance after Reset.
            string instance = Messages(dorreno, GH_RuntimeMessageLevel.Remark).Single().Split(' ').Last();

            // The copy gets x and y straight after Read, without fetching the schema again, so the
            // round trip must keep the schema as well as the ID.
            var copy = Add(WriteRead(dorreno));
            Assert.Equal(new[] { "x", "y" }, copy.Params.Input.Select(p => p.Name));
            Wire(copy, "x", Panel("10"));
            Wire(copy, "y", Panel("5"));
            // 10 + 5 = 15 shows the copy runs with its own inputs while sharing the instance.
            Until(() => Values(Out(copy, "sum")).SequenceEqual(new[] { "15" }), copy);
            Assert.EndsWith($" of instance {instance}", Messages(copy, GH_RuntimeMessageLevel.Remark).Single());

            // The panel wired to sum checks that Load New cuts wires on the output side as well.
            var shown = Panel("");
            Change(() => shown.AddSource(Out(dorreno, "sum")));
            TestHost.Type("ComponentMenu Dorreno \"Load New Dorreno\"");
            // Load New leaves only the ID input and no outputs, and does so within the menu call,
            // with no wait.
            Assert.Equal("ID", Assert.Single(dorreno.Params.Input).Name);
            Assert.Empty(dorreno.Params.Output);
            // The parameters it dropped keep no wires to the rest of the document.
            Assert.Empty(TestHost.OnUi(() => id.Recipients.ToList()));
            Assert.Equal(0, shown.SourceCount);
        }

        /// <summary>Stands for the web service's answer: sets what GH_Component_HTTPAsync sets when a response arrives.</summary>
        class Answered : DorreNoComponent
        {
            /// <summary>
            /// Sets the same fields the base class sets when a response arrives and then expires
            /// the component, so the next solve processes this body as if it came from the service.
            /// </summary>
            public void Answer(string body) { _response = body; _currentState = RequestState.Done; _shouldExpire = true; ExpireSolution(true); }
        }

        [Theory]
        [InlineData("{\"metadata\":\"not json\",\"data\":[{\"Id\":\"sum\",\"Data\":[7,8]}]}", "7,8", "Remark: Metadata: not json")]
        [InlineData("{\"metadata\":\"{\\\"errorMessage\\\":\\\"bad run\\\"}\",\"data\":[{\"Id\":\"gone\",\"Data\":1},{\"Id\":\"sum\",\"Data\":5}]}", "5",
            "Error: bad run|Warning: Output parameter 'gone' not found in component.")]
        [InlineData("{\"metadata\":\"{}\"}", "", "Error: Failed to process Dorreno response: Dorreno execution response is not in the expected format.")]
        public void DorrenoResponsesFillOutputsAsListsAndReportBadMetadataAndData(string body, string sum, string messages)
        {
            SetKey("test-key-1234");
            // Answered behaves as the normal component until Answer is called, so first it must
            // complete one real run.
            var dorreno = Add(new Answered());
            Wire(dorreno, "ID", Panel("sum"));
            Until(() => dorreno.Params.Input.Any(p => p.Name == "x"), dorreno);
            Wire(dorreno, "x", Panel("1"));
            Wire(dorreno, "y", Panel("2"));
            // Waiting for Complete! and one sum item ensures the real response is handled before
            // the test replaces it.
            Until(() => Out(dorreno, "sum").VolatileDataCount == 1 && dorreno.Message == "Complete!", dorreno);

            // Injecting the body on the UI thread keeps the field writes and ExpireSolution on the
            // thread that solves.
            TestHost.OnUi(() => { dorreno.Answer(body); return 0; });
            // The real run's "sum: run" remark disappears once the injected body is processed,
            // which separates the second result from the first.
            Until(() => dorreno.Message == "Complete!" && dorreno.RuntimeMessages(GH_RuntimeMessageLevel.Remark).All(m => !m.StartsWith("sum: run")), dorreno);
            // Output items join with commas, so the data [7,8] becomes "7,8", and a body with no
            // data gives "".
            Assert.Equal(sum, string.Join(",", Values(Out(dorreno, "sum"))));
            foreach (var expected in messages.Split('|'))
            {
                // Each expected entry is "Level: text"; the part before the first colon names the
                // message level, e.g. "Warning".
                var level = (GH_RuntimeMessageLevel)Enum.Parse(typeof(GH_RuntimeMessageLevel), expected.Substring(0, expected.IndexOf(':')));
                // The +2 skips the colon and the space after it; StartsWith allows the component
                // to add detail after the expected text.
                Assert.Contains(Messages(dorreno, level), m => m.StartsWith(expected.Substring(expected.IndexOf(':') + 2)));
            }
        }

        /// <summary>Hands ParseDataTreeInputToJson a tree, as a solving component's data access does.</summary>
        class TreeAccess : IGH_DataAccess
        {
            /// <summary>
            /// The single tree every GetDataTree call returns, whatever name is asked for; null
            /// makes that call report failure.
            /// </summary>
            readonly GH_Structure<IGH_Goo> tree;
            public TreeAccess(GH_Structure<IGH_Goo> tree) { this.tree = tree; }
            /// <summary>
            /// A null tree returns false, which the component turns into "{}"; every other
            /// IGH_DataAccess member throws, so a call to any of them would fail the test.
            /// </summary>
            public bool GetDataTree<T>(string name, out GH_Structure<T> result) where T : IGH_Goo { result = tree as GH_Structure<T>; return tree != null; }
            public bool GetDataTree<T>(int index, out GH_Structure<T> result) where T : IGH_Goo => throw new NotSupportedException();
            public bool GetData<T>(int index, ref T destination) => throw new NotSupportedException();
            public bool GetData<T>(string name, ref T destination) => throw new NotSupportedException();
            public bool GetDataList<T>(int index, List<T> list) => throw new NotSupportedException();
            public bool SetData(int index, object data) => throw new NotSupportedException();
            public bool SetData(string name, object data) => throw new NotSupportedException();
            public bool SetDataList(int index, System.Collections.IEnumerable data) => throw new NotSupportedException();
            public bool SetDataList(string name, System.Collections.IEnumerable data) => throw new NotSupportedException();
            public bool SetDataTree(int index, IGH_Structure data) => throw new NotSupportedException();
        }

        [Fact]
        public void DataTreeInputBecomesJsonOfBranchPathsToTextValues()
        {
            var tree = new GH_Structure<IGH_Goo>();
            // A path with two indices becomes a key "0:2"; a wrapper around null becomes JSON null
            // rather than a string.
            tree.AppendRange(new IGH_Goo[] { new GH_Number(5), new GH_String("a"), new GH_ObjectWrapper(null) }, new GH_Path(0, 2));
            tree.AppendRange(new IGH_Goo[] { new GH_Boolean(true), new GH_Number(0.25) }, new GH_Path(1));
            // An empty branch still appears, as "3":[].
            tree.AppendRange(new IGH_Goo[0], new GH_Path(3));
            // Numbers and booleans are written as their text, e.g. GH_Boolean(true) as "True" and
            // 0.25 as "0.25".
            Assert.Equal("{\"0:2\":[\"5\",\"a\",null],\"1\":[\"True\",\"0.25\"],\"3\":[]}", DorreNoComponent.ParseDataTreeInputToJson(new TreeAccess(tree), "x"));
            Assert.Equal("{}", DorreNoComponent.ParseDataTreeInputToJson(new TreeAccess(null), "x"));
        }

        [Fact]
        public void UploadImageUploadsThePngAndKeepsItsUrlWhenUploadTurnsFalseAndThroughWriteRead()
        {
            SetKey("test-key-1234");
            // The space in the file name lets the test check that the uploaded name turns it into
            // an underscore.
            string file = Png("upload me.png", 3, 2, Color.Green);
            var upload = Add(new UploadImageComponent());
            var toggle = Toggle(true);
            Wire(upload, "File Path", Panel(file));
            Wire(upload, "Upload", toggle);
            Until(() => Values(Out(upload, "URL")).Length == 1, upload);
            string url = Values(Out(upload, "URL")).Single();
            // The uploaded name gets a numeric prefix and a dash, and the space becomes an
            // underscore.
            Assert.Matches("/uploads/\\d+-upload_me\\.png$", url);
            // Downloading the returned URL must give back exactly the bytes of the local file.
            Assert.Equal(File.ReadAllBytes(file), new WebClient().DownloadData(url));

            // Turning Upload off must keep the last URL and set the Ready message, not clear the
            // output.
            Change(() => toggle.Value = false);
            Assert.Equal(new[] { url }, Values(Out(upload, "URL")));
            Assert.Equal("Ready", upload.Message);
            // The copy is wired to the same toggle, now false, so its URL can only come from what
            // Write and Read kept.
            var copy = Add(WriteRead(upload));
            Wire(copy, "File Path", Panel(file));
            Wire(copy, "Upload", toggle);
            Assert.Equal(new[] { url }, Values(Out(copy, "URL")));
        }

        [Theory]
        [InlineData("missing.png", "File not found: ")]
        [InlineData("notes.txt", "Invalid file type. Only JPG, JPEG, and PNG images are supported.")]
        [InlineData("text.png", "API Error: base64Image is not a PNG or JPEG image")]
        [InlineData("", "API Key not set. Please set it in the right-click menu.")]
        public void UploadImageReportsAMissingFileAWrongTypeARefusedImageAndAMissingKey(string name, string error)
        {
            // The empty-name case clears the key and uses a valid PNG, so the missing key is the
            // only thing left to report.
            SetKey(name == "" ? "" : "test-key-1234");
            string file = name == "" ? Png("fine.png", 2, 2, Color.White) : Path.Combine(SiteFixture.Files, name);
            // The .txt and .png cases get text content; the .png one passes the local type check
            // and is then refused by the site.
            if (name != "missing.png" && name != "") File.WriteAllText(file, "not an image");
            var upload = Add(new UploadImageComponent());
            Wire(upload, "File Path", Panel(file));
            Wire(upload, "Upload", Toggle(true));
            Until(() => upload.RuntimeMessages(GH_RuntimeMessageLevel.Error).Any(m => m.StartsWith(error)), upload);
            // No URL may be output for any of these failures.
            Assert.Empty(Values(Out(upload, "URL")));
        }

        [Fact]
        public void ImagePreviewGridSavesTheImagesInUrlOrderDrawsThemBelowAndDropsARemovedUrl()
        {
            Png("wide.png", 8, 4, Color.Red);
            Png("tall.png", 4, 8, Color.Blue);
            var grid = Add(new SimpleImageDownloaderComponent());
            var tall = Panel(Url("tall.png"));
            // The middle panel is not a URL; it is skipped with a warning, so two paths come out,
            // in the order of the valid URLs.
            Wire(grid, "URLs", tall, Panel("not a url"), Panel(Url("wide.png")));
            Until(() => Out(grid, "Image Paths").VolatileDataCount == 2, grid);
            var paths = Values(Out(grid, "Image Paths"));
            // Sizes 4x8 then 8x4 show the saved files follow URL order, tall first.
            Assert.Equal(new[] { new Size(4, 8), new Size(8, 4) }, paths.Select(p => { using (var i = Image.FromFile(p)) return i.Size; }));
            Assert.Contains("Invalid URL format (ignored): not a url", Messages(grid, GH_RuntimeMessageLevel.Warning));

            // Below the component, as wide as the component but at least 150: tall (150x300), then wide (150x75).
            using (var canvas = new Bitmap(200, 600))
            {
                // RenderToCanvas is given no canvas, only the Graphics, so drawing lands on the
                // test bitmap; Bounds is read after rendering because they include the images.
                var bounds = TestHost.OnUi(() =>
                {
                    using (var g = Graphics.FromImage(canvas)) grid.Attributes.RenderToCanvas(null, g, Grasshopper.GUI.Canvas.GH_CanvasChannel.Objects);
                    return grid.Attributes.Bounds;
                });
                // From the bottom up: a 4 px gap, wide at 150x75, a gap, tall at 150x300 and a
                // gap, which gives the top edge of the image area.
                float top = bounds.Bottom - 4 - 75 - 4 - 300 - 4;
                Assert.Equal(150, bounds.Width);
                // top + 4 + 150 is halfway down the tall image.
                Assert.Equal(Color.Blue.ToArgb(), canvas.GetPixel(75, (int)top + 4 + 150).ToArgb());
                // top + 308 is where the wide image starts (4 + 300 + 4), and 37 more is about its
                // middle row.
                Assert.Equal(Color.Red.ToArgb(), canvas.GetPixel(75, (int)top + 308 + 37).ToArgb());
            }

            Change(() => In(grid, "URLs").RemoveSource(tall));
            // Removing the tall URL leaves only the wide image's path, and the tall file is
            // deleted from disk.
            Assert.Equal(new[] { paths[1] }, Values(Out(grid, "Image Paths")));
            Assert.False(File.Exists(paths[0]));

            // An image that can't be saved (a folder holds its file name) is shown with a warning
            // and downloaded once, not again on every solve.
            Png("unsaved.png", 2, 2, Color.Green);
            string unsaved = Url("unsaved.png");
            // The lower-case hex SHA-1 of the URL is the file name the component is expected to
            // save that image under.
            string hash = string.Concat(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(unsaved)).Select(b => b.ToString("x2")));
            // A folder at that name in the same directory as the saved images makes the save fail
            // while the download still works.
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(paths[1]), hash + ".png"));
            Wire(grid, "URLs", Panel(unsaved));
            string warning = "Image displayed but failed to save to disk: " + unsaved;
            Until(() => grid.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Contains(warning), grid);
            // One more second of solving must not bring a second request for the image.
            Thread.Sleep(1000);
            Assert.Contains(warning, Messages(grid, GH_RuntimeMessageLevel.Warning));
            // The site's log is locked while read, and exactly one GET for the file must be in it.
            lock (SiteFixture.Log) Assert.Single(Regex.Matches(SiteFixture.Log.ToString(), "GET /files/unsaved.png "));
        }

        [Fact]
        public void ProjectedTextureGivesTheMeshViewportTextureCoordinatesAndAMaterialWithTheImageAndBakesBoth()
        {
            Png("texture.png", 4, 4, Color.Orange);
            var glbs = Add(new GlbLoaderComponent());
            var projected = Add(new ApplyCameraProjectedTexture());
            Wire(glbs, "URLs", Panel(Url("node_transform.glb")));
            // The projected component takes its mesh from the loader's output, so it solves again
            // when the loader finishes.
            Wire(projected, "Mesh", Out(glbs, "Meshes"));
            // A download still pending when the URL changes gives way to the new URL's.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // This URL never answers, so the component stays at Requesting... until the input
            // changes.
            Wire(projected, "Image URL", Panel(Pending(silent, "never.png")));
            Until(() => projected.Message == "Requesting...", projected);
            var textureUrl = Panel(Url("texture.png"));
            // Both edits happen in one Change, so a single solution sees the new URL.
            Change(() => { In(projected, "Image URL").RemoveAllSources(); In(projected, "Image URL").AddSource(textureUrl); });
            Until(() => Values(Out(projected, "Material")).Length == 1, projected);
            // Stopped only after the new texture arrived, so the pending request had no part in
            // the result.
            silent.Stop();

            // All three meshes and materials are read in one UI call, so they come from the same
            // solution.
            var (input, mesh, material) = TestHost.OnUi(() => (((GH_Mesh)Out(glbs, "Meshes").VolatileData.AllData(true).Single()).Value,
                ((GH_Mesh)Out(projected, "Mesh").VolatileData.AllData(true).Single()).Value, ((GH_Material)Out(projected, "Material").VolatileData.AllData(true).Single()).Value));
            var viewport = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
            // One texture coordinate per vertex of the input mesh.
            Assert.Equal(input.Vertices.Count, mesh.TextureCoordinates.Count);
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var client = viewport.WorldToClient(mesh.Vertices[i]);
                // U is the vertex's client X over the viewport width, clamped to [0, 1]; a vertex
                // at X 300 in a 600 wide view gives 0.5.
                Assert.Equal(Math.Max(0, Math.Min(1, client.X / viewport.Size.Width)), mesh.TextureCoordinates[i].X, 5);
                // Client Y grows downward while V grows upward, hence 1 minus the ratio, also
                // clamped.
                Assert.Equal(Math.Max(0, Math.Min(1, 1 - client.Y / viewport.Size.Height)), mesh.TextureCoordinates[i].Y, 5);
            }
            string texture = material.GetBitmapTexture(true).FileReference.FullPath;
            // The material's bitmap texture must be the downloaded orange image.
            using (var image = new Bitmap(texture)) Assert.Equal(Color.Orange.ToArgb(), image.GetPixel(1, 1).ToArgb());

            string baked = TestHost.Type("ComponentMenu ProjTex \"Bake\"");
            // Baking copies the texture into its own temp folder, keeping the file name.
            string bakedTexture = Path.Combine(Path.GetTempPath(), "GrasshopperBakedProjectedTextures", Path.GetFileName(texture));
            // The report names the mesh size, the material built from the texture file name and
            // the copied texture path.
            Assert.Contains($"Baked mesh (3 vertices, 1 faces) \"\", material \"ProjectedTexture_{Path.GetFileNameWithoutExtension(texture)}\" with texture {bakedTexture}", baked);
            // The baked material keeps its texture when the component drops its own file.
            Change(() => In(projected, "Image URL").RemoveAllSources());
            // Removing the URL deletes the component's own texture file, while the baked copy
            // stays.
            Assert.False(File.Exists(texture));
            Assert.True(File.Exists(bakedTexture));
        }

        [Fact]
        public void SaveViewportSavesAPngOfTheActiveViewAndKeepsItsPathWhenSaveTurnsFalseAndThroughWriteRead()
        {
            var save = Add(new SaveScreenshotComponent());
            var toggle = Toggle(true);
            Wire(save, "Save", toggle);
            // No Until is needed: the screenshot is written during the solution Wire runs, so the
            // path is there once Wire returns.
            string path = Values(Out(save, "FilePath")).Single();
            // GetTempPath ends in a separator while GetDirectoryName does not, so one is appended
            // before comparing.
            Assert.Equal(Path.GetFullPath(Path.GetTempPath()), Path.GetDirectoryName(path) + Path.DirectorySeparatorChar);
            // The PNG has the same pixel size as the active viewport.
            using (var image = Image.FromFile(path)) Assert.Equal(RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport.Size, image.Size);

            Change(() => toggle.Value = false);
            // Turning Save off keeps the last path instead of taking a new screenshot or clearing
            // it.
            Assert.Equal(new[] { path }, Values(Out(save, "FilePath")));
            var copy = Add(WriteRead(save));
            Wire(copy, "Save", toggle);
            // The copy, wired to the false toggle, can only show the path kept through Write and
            // Read.
            Assert.Equal(new[] { path }, Values(Out(copy, "FilePath")));
        }

        [Fact]
        public void LoadGlbsGivesMeshesAndMaterialsPerUrlOnAGridInMillimetresAndBakesThemWithTheirMaterials()
        {
            var glbs = Add(new GlbLoaderComponent());
            // A download still pending when the URLs change leaves the new batch alone.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            Wire(glbs, "URLs", Panel(Pending(silent, "never.glb")));
            // While the request is pending the message starts with "Working".
            Until(() => glbs.Message?.StartsWith("Working") == true, glbs);
            var (first, second) = (Panel(Url("node_transform.glb")), Panel(Url("two_meshes.glb")));
            // Replacing the URLs in one solution starts the new batch; the pending download must
            // not put its result into it.
            Change(() => { In(glbs, "URLs").RemoveAllSources(); In(glbs, "URLs").AddSource(first); In(glbs, "URLs").AddSource(second); });
            Until(() => glbs.Message == "Done", glbs);
            silent.Stop();
            var (meshes, materials) = TestHost.OnUi(() => (Out(glbs, "Meshes").VolatileData, Out(glbs, "Materials").VolatileData));
            // One branch per URL in input order: node_transform gives one mesh, two_meshes gives
            // two.
            Assert.Equal(new[] { "{0}:1", "{1}:2" }, meshes.Paths.Select(p => p + ":" + meshes.get_Branch(p).Count));
            // Each branch has one more material than meshes.
            Assert.Equal(new[] { "{0}:2", "{1}:3" }, materials.Paths.Select(p => p + ":" + materials.get_Branch(p).Count)); // the file's and a default
            var quad = ((GH_Mesh)meshes.get_Branch(new GH_Path(1))[0]).Value; // 1 m wide, in the second grid cell
            // 2200 - 1200 = 1000, the 1 m width written in millimetres.
            Assert.Equal(1200, quad.Vertices.Min(v => v.X), 3);
            Assert.Equal(2200, quad.Vertices.Max(v => v.X), 3);

            // Preview: the red Tri, which lies flat, drawn over a grey mesh put under the models; not when hidden.
            var (shown, hidden) = TestHost.OnUi(() =>
            {
                var under = new Mesh();
                // A grey quad at z -10 spanning X 0 to 4500 and Y -1500 to 1500 lies under the
                // loaded models, so the pixel under Tri has a known non-red background.
                foreach (var (x, y) in new[] { (0, -1500), (4500, -1500), (4500, 1500), (0, 1500) }) under.Vertices.Add(new Point3f(x, y, -10));
                under.Faces.AddFace(0, 1, 2, 3);
                RhinoDoc.ActiveDoc.Objects.AddMesh(under, null);
                var view = RhinoDoc.ActiveDoc.Views.ActiveView;
                // Zooming to extents frames both the grey quad and the models, so Tri's centre
                // falls inside the captured view.
                view.ActiveViewport.ZoomExtents();
                var tri = ((GH_Mesh)meshes.get_Branch(new GH_Path(1))[1]).Value;
                // Tri lies flat, so its vertex centroid at z 0 projects onto a pixel of the
                // triangle itself.
                var at = view.ActiveViewport.WorldToClient(new Point3d(tri.Vertices.Average(v => v.X), tri.Vertices.Average(v => v.Y), 0));
                Func<int> pixel = () => { using (var b = view.CaptureToBitmap()) return b.GetPixel((int)at.X, (int)at.Y).ToArgb(); };
                int on = pixel();
                // Hiding the component must remove its preview from the next capture.
                glbs.Hidden = true;
                return (on, pixel());
            });
            Assert.Equal(Color.Red.ToArgb(), shown);
            Assert.NotEqual(Color.Red.ToArgb(), hidden);

            string baked = TestHost.Type("ComponentMenu LoadGLBs \"Bake\"");
            // Each baked mesh keeps its name and gets a material named after the file and its
            // material; node_transform's mesh is "Moved".
            Assert.Contains("Baked mesh (3 vertices, 1 faces) \"Moved\", material \"node_transform_Grey", baked);
            // Quad's material carries a PNG texture, so its bake must also write a texture file.
            Assert.Matches("Baked mesh \\(4 vertices, 2 faces\\) \"Quad\", material \"two_meshes_Blue[^\"]*\" with texture .+\\.png", baked);
            Assert.Contains("Baked mesh (3 vertices, 1 faces) \"Tri\", material \"two_meshes_Red", baked);
        }

        // Issue 7: a node translated by (1, 2, 3) m holding a vertex at its origin lands at (1, -3, 2) m,
        // and in a metre document loaded after that, at (1, -3, 2) again.
        [Fact]
        public void LoadGlbsPlacesANodeTranslatedGlbInCentimetresAndThenInMetres()
        {
            var doc = RhinoDoc.ActiveDoc;
            // The unit system is saved so the finally block can restore it for later tests.
            var units = doc.ModelUnitSystem;
            doc.ModelUnitSystem = UnitSystem.Centimeters;
            try
            {
                var glbs = Add(new GlbLoaderComponent());
                Wire(glbs, "URLs", Panel(Url("node_transform.glb")));
                Until(() => glbs.Message == "Done", glbs);
                var moved = TestHost.OnUi(() => ((GH_Mesh)Out(glbs, "Meshes").VolatileData.AllData(true).Single()).Value);
                // Metres times 100 give (100, -300, 200) in the centimetre document.
                Assert.Contains(moved.Vertices, v => Math.Abs(v.X - 100) < 1e-3 && Math.Abs(v.Y + 300) < 1e-3 && Math.Abs(v.Z - 200) < 1e-3);

                doc.ModelUnitSystem = UnitSystem.Meters;
                // The query makes a URL string that differs from the one already loaded, so the
                // component treats it as a new input.
                var again = Panel(Url("node_transform.glb?again"));
                Change(() => { In(glbs, "URLs").RemoveAllSources(); In(glbs, "URLs").AddSource(again); });
                Until(() => glbs.Message == "Done", glbs);
                moved = TestHost.OnUi(() => ((GH_Mesh)Out(glbs, "Meshes").VolatileData.AllData(true).Single()).Value);
                // Now in metres the same vertex must be at (1, -3, 2), so the scale follows the
                // document's current units rather than those of the first load.
                Assert.Contains(moved.Vertices, v => Math.Abs(v.X - 1) < 1e-6 && Math.Abs(v.Y + 3) < 1e-6 && Math.Abs(v.Z - 2) < 1e-6);
            }
            finally { doc.ModelUnitSystem = units; }
        }

        // Issue 7: wiring in another mesh gives the new mesh, not the first one again.
        [Fact]
        public void ProjectedTextureFollowsANewInputMesh()
        {
            Png("follow.png", 4, 4, Color.Blue);
            var first = Add(new GlbLoaderComponent());
            var second = Add(new GlbLoaderComponent());
            var projected = Add(new ApplyCameraProjectedTexture());
            Wire(first, "URLs", Panel(Url("node_transform.glb")));
            Wire(second, "URLs", Panel(Url("upright.glb")));
            Wire(projected, "Image URL", Panel(Url("follow.png")));
            Wire(projected, "Mesh", Out(first, "Meshes"));
            // Collects the vertices of every mesh in a parameter's data on the UI thread, for
            // comparing one output with another.
            Func<IGH_Param, Point3f[]> vertices = p => TestHost.OnUi(() => p.VolatileData.AllData(true).OfType<GH_Mesh>().SelectMany(m => m.Value.Vertices).ToArray());
            // node_transform's single mesh has three vertices, which marks the first mesh reaching
            // the projected output.
            Until(() => vertices(Out(projected, "Mesh")).Length == 3, projected);
            Assert.Equal(vertices(Out(first, "Meshes")), vertices(Out(projected, "Mesh")));

            Change(() => { In(projected, "Mesh").RemoveAllSources(); In(projected, "Mesh").AddSource(Out(second, "Meshes")); });
            // After rewiring, the output must match the second loader's vertices exactly, in
            // order.
            Until(() => vertices(Out(projected, "Mesh")).SequenceEqual(vertices(Out(second, "Meshes"))), projected);
        }
    }
}
