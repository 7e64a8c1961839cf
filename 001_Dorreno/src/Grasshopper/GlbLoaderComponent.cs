/*
 * Downloads .glb models from a list of URLs one at a time and turns each into Rhino meshes and
 * display materials. These are output as trees with one branch per URL position. SolveInstance is
 * a state machine on _currentState: each solve starts the next queued download, reports progress
 * or publishes results. Each download's continuation stores that URL's results, picks the next
 * state and asks the UI thread for a new solve. The three per-URL lists grow together, so one
 * index gives a URL's meshes, materials and names for output, preview and bake. A changed input
 * cancels the batch, deletes its temp texture folders and starts again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using SharpGLTF.Schema2;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Dorreno.Templates;
using Mesh = Rhino.Geometry.Mesh;

// --- SharpGLTF Usings ---
using SharpGLTF.Validation;
using System.Numerics;
using SharpGLTF.Transforms;
using Grasshopper.Kernel.Data;

// -------------------------

namespace Dorreno.Grasshopper
{
    /// <summary>
    /// Inherits _currentState, _shouldExpire and GETBytesAsync from GH_Component_HTTPAsync. All
    /// batch progress is kept in the fields below, which persist from one solve to the next.
    /// </summary>
    public class GlbLoaderComponent : GH_Component_HTTPAsync
    {
        /// <summary>
        /// Token source for the current batch. Each download and its processing observe its token.
        /// An input change cancels it and replaces it, and removal from the document cancels and
        /// disposes it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Non-blank URLs from the last input, in flattened tree order. Each solve compares the new
        /// input against it to detect a change. Its count sizes the layout grid, and its indices
        /// give file names when baking.
        /// </summary>
        private List<string> _inputUrlsSnapshot;
        /// <summary>
        /// URL whose download was started most recently. The continuation sets it back to null when
        /// that URL is finished.
        /// </summary>
        private string _currentlyProcessingUrl;
        /// <summary>
        /// Per-URL folder that receives the PNG textures written while this URL's materials are
        /// converted.
        /// </summary>
        private string _tempDirectoryForCurrentGltf;
        /// <summary>
        /// Number of URLs of this batch that are finished, whether they failed or succeeded. URLs
        /// run strictly one after another, so when a download starts this equals the index of that
        /// URL in the snapshot, and that index picks its grid cell.
        /// </summary>
        private int _processedUrlCountForPath;

        // Store results per URL: each list item corresponds to one input URL
        private List<List<Mesh>> _perUrlMeshes = new List<List<Mesh>>();
        /// <summary>
        /// For a successful URL, the inner list holds one material per glTF material in logical
        /// order plus a default material at the end. Failed URLs get an empty list.
        /// </summary>
        private List<List<Rhino.Display.DisplayMaterial>> _perUrlMaterials = new List<List<Rhino.Display.DisplayMaterial>>();
        /// <summary>
        /// Names that run parallel to _perUrlMaterials, index for index. BakeGeometry uses them to
        /// name the document materials it creates.
        /// </summary>
        private List<List<string>> _perUrlMaterialNames = new List<List<string>>();

        /// <summary>
        /// Bitmaps decoded for the URL just processed. The continuation adds them here and its
        /// finally disposes them. Materials refer to the PNG files on disk rather than to these
        /// objects.
        /// </summary>
        private List<Bitmap> _bitmapsForCurrentGltf = new List<Bitmap>();
        /// <summary>
        /// Every per-URL temp folder created in this batch. They are all deleted together on input
        /// change or removal, so texture files stay on disk while their results are still shown.
        /// </summary>
        private List<string> _tempRootDirectories = new List<string>();
        /// <summary>
        /// One line per processed URL. After the batch ends this text is shown as a single runtime
        /// message, whose level depends on the final state.
        /// </summary>
        private StringBuilder _aggregatedInfo = new StringBuilder();
        /// <summary>
        /// URLs not yet started. Its reference also marks the batch: a continuation compares the
        /// queue it captured with this field to tell whether a newer batch has replaced its own.
        /// </summary>
        private Queue<string> _urlProcessingQueue = new Queue<string>();
        /// <summary>
        /// Spacing between grid cells. It is applied after unit scaling, so it is in document
        /// units.
        /// </summary>
        private const double DefaultGridCellSize = 1200.0;
        /// <summary>
        /// Factor from glTF metres to document units. It is chosen again on every input change,
        /// from the active document's unit system at that moment.
        /// </summary>
        private double _docScale = 1;

        /// <summary>
        /// The component starts idle and with no pending re-solve, so the first solve only reads
        /// the input and starts a batch.
        /// </summary>
        public GlbLoaderComponent()
          : base("Load GLBs from URLs", "LoadGLBs",
              "Downloads .glb models from a list of URLs and converts them to Rhino meshes and materials, outputting on separate branches.",
              "Dorreno", "Utils")
        {
            _currentState = RequestState.Off;
            _shouldExpire = false;
        }

        /// <summary>
        /// Grasshopper identifies the component type by this GUID in saved definitions, so it has
        /// to stay constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("69f305ae-3d02-417a-a7c7-64f78812b0c9");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                try
                {
                    // The copy keeps its own pixels, so it outlives the stream it was decoded from.
                    using (var ms = new MemoryStream(Properties.Resources.GLBIcon))
                    using (var decoded = new System.Drawing.Bitmap(ms))
                    {
                        return new System.Drawing.Bitmap(decoded);
                    }
                }
                catch
                {
                    // If the embedded resource cannot be decoded, the getter returns no icon
                    // instead of throwing.
                    return null;
                }
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Tree access flattens URLs from any branch layout into one ordered list. Output
            // branches follow that flattened order, not the input paths.
            pManager.AddTextParameter("URLs", "Us", "URLs of the .glb models (processes all valid URLs in the list/tree)", GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Branch {i} holds the meshes of the i-th flattened URL. URLs that loaded nothing get
            // no branch.
            pManager.AddMeshParameter("Meshes", "M", "Loaded meshes (one branch per input URL)", GH_ParamAccess.tree);
            // Materials for branch {i} follow the same index as the meshes. A mesh's
            // "MaterialIndex" user-dictionary value points into this branch.
            pManager.AddGenericParameter("Materials", "Mat", "Loaded materials (one branch per input URL, as Rhino DisplayMaterial objects)", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Each call does at most one step of the batch. It restarts on input change, publishes in
        /// a final state, reports progress while Working, or, when Off, starts one URL or closes
        /// the batch. New solves are requested by ExpireSolution, so the next URL starts only once
        /// the previous one is finished.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Blank and non-string items are dropped, so two inputs that differ only in empty
            // items count as the same list.
            var currentInputUrls = new List<string>();
            GH_Structure<GH_String> tree;
            if (DA.GetDataTree(0, out tree) && tree != null)
            {
                foreach (var goo in tree.AllData(true))
                {
                    var str = goo as GH_String;
                    if (str != null && !string.IsNullOrWhiteSpace(str.Value))
                    {
                        currentInputUrls.Add(str.Value);
                    }
                }
            }

            // The first solve has no snapshot, so it always starts a batch. SequenceEqual is
            // order-sensitive, so reordering the URLs or adding a duplicate also restarts
            // everything.
            if (_inputUrlsSnapshot == null || !_inputUrlsSnapshot.SequenceEqual(currentInputUrls))
            {
                Rhino.RhinoApp.WriteLine("GLB Loader: Input URLs changed. Resetting batch processing.");
                // Cancelling the old token makes an in-flight continuation see cancellation and
                // skip writing into the new batch's fields.
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = new CancellationTokenSource();
                // Deletes the temp folders of the previous results, so their texture files go away
                // with them.
                ClearAggregatedResultsAndTempDirectories();
                _inputUrlsSnapshot = new List<string>(currentInputUrls);
                // Duplicates stay in the queue, so a URL given twice is downloaded and converted
                // twice and gets two branches.
                _urlProcessingQueue = new Queue<string>(_inputUrlsSnapshot);
                _processedUrlCountForPath = 0;

                // Re-initialize placeholders on URL change
                _perUrlMeshes = new List<List<Mesh>>();
                _perUrlMaterials = new List<List<Rhino.Display.DisplayMaterial>>();
                _perUrlMaterialNames = new List<List<string>>();

                _aggregatedInfo = new StringBuilder();
                // Prints to the command line the same unit name string that the switch below
                // compares against.
                Rhino.RhinoApp.WriteLine(Rhino.RhinoDoc.ActiveDoc.GetUnitSystemName(true, true, true, true));
                // glTF coordinates are in metres, and this factor scales them into document units.
                // For example, in a millimetre document 1 m becomes 1000. Units not listed count
                // as metres.
                switch (Rhino.RhinoDoc.ActiveDoc.GetUnitSystemName(true, true, true, true))
                {
                    case "cm": _docScale = 100; break;
                    case "mm": _docScale = 1000; break;
                    // One metre is 39.3701 inches, so in an inch document a 2 m edge becomes about
                    // 78.74.
                    case "in": _docScale = 39.3701; break;
                    // One metre is about 3.2808 feet.
                    case "ft": _docScale = 3.280841666667; break;
                    default: _docScale = 1; break;
                }

                // With no URLs the batch ends right here with empty outputs and a warning, and no
                // download is started.
                if (!_inputUrlsSnapshot.Any())
                {
                    _currentState = RequestState.Done;
                    this.Message = "No URLs";
                    DA.SetDataTree(0, new GH_Structure<IGH_Goo>()); // Empty tree
                    DA.SetDataTree(1, new GH_Structure<IGH_Goo>()); // Empty tree
                    this.ClearRuntimeMessages();

                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input URLs are missing.");
                    _shouldExpire = false;
                    return;
                }
                else
                {
                    // There is no return in this branch, so the same solve falls through to the
                    // Off block below and starts the first download at once.
                    _currentState = RequestState.Off;
                    this.Message = "URLs Changed";
                    this.ClearRuntimeMessages();
                }
            }

            // A final state only republishes stored results. The trees are rebuilt from the
            // per-URL lists on every solve in this state.
            if (_currentState == RequestState.Done || _currentState == RequestState.Error || _currentState == RequestState.Canceled)
            {
                this.Message = _currentState.ToString();
                // Done alone can still mean every URL failed. This case checks whether any URL
                // produced at least one mesh.
                if (_currentState == RequestState.Done && (!_perUrlMeshes.Any(list => list != null && list.Any()) && _inputUrlsSnapshot.Any()))
                {
                    // No meshes, but we had input URLs
                    this.Message = "No geometry loaded";
                }

                // Create trees for meshes and materials, separated by branch
                var meshTree = new GH_Structure<GH_Mesh>();
                var materialTree = new GH_Structure<GH_Material>();

                // Runs over the URLs handled so far. After a halted batch this can be fewer than
                // the inputs, and paths still use the URL's position.
                for (int i = 0; i < _perUrlMeshes.Count; i++)
                {
                    // Create path for this branch
                    var path = new GH_Path(i);

                    // Add meshes for this branch
                    if (_perUrlMeshes[i] != null && _perUrlMeshes[i].Any())
                    {
                        meshTree.AppendRange(_perUrlMeshes[i].Select(m => new GH_Mesh(m)), path);
                    }

                    // Add materials for this branch
                    if (_perUrlMaterials[i] != null && _perUrlMaterials[i].Any())
                    {
                        materialTree.AppendRange(_perUrlMaterials[i].Select(m => new GH_Material(m)), path);
                    }
                }

                DA.SetDataTree(0, meshTree);
                DA.SetDataTree(1, materialTree);

                // Trim drops the trailing newline left by the last AppendLine, so an empty log
                // adds no message.
                string finalInfo = _aggregatedInfo.ToString().Trim();
                if (!string.IsNullOrEmpty(finalInfo))
                {
                    // The message level follows the final state: Error for a halted batch, Warning
                    // for a cancelled one, Remark when Done.
                    if (_currentState == RequestState.Error)
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, finalInfo);
                    else if (_currentState == RequestState.Canceled)
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Operation Canceled. " + finalInfo);
                    else
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, finalInfo);
                }

                // Cleared once the outputs are published, so this solve requests no further one.
                _shouldExpire = false;
                return;
            }

            // Solves that arrive while a download is running, for example after a redraw, only
            // refresh the counter and never start a second download.
            if (_currentState == RequestState.Working)
            {
                // The null fallback keeps the message well-formed if no snapshot exists yet.
                int totalInput = _inputUrlsSnapshot?.Count ?? 0;
                this.Message = $"Working ({_processedUrlCountForPath}/{totalInput})";
                _shouldExpire = false;
                return;
            }

            if (_currentState == RequestState.Off)
            {
                // Each solve in the Off state takes exactly one URL off the queue.
                if (_urlProcessingQueue.Any())
                {
                    _currentlyProcessingUrl = _urlProcessingQueue.Dequeue();

                    // URL Validation
                    Uri uriResult;
                    // Only absolute http and https URLs are downloaded. A relative path or a file:
                    // URI is logged and skipped.
                    if (!Uri.TryCreate(_currentlyProcessingUrl, UriKind.Absolute, out uriResult) || (uriResult.Scheme != Uri.UriSchemeHttp && uriResult.Scheme != Uri.UriSchemeHttps))
                    {
                        string invalidUrlMsg = $"Invalid URL: '{_currentlyProcessingUrl}'. Skipping.";
                        _aggregatedInfo.AppendLine(invalidUrlMsg);
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, invalidUrlMsg);
                        Rhino.RhinoApp.WriteLine($"GLB Loader: {invalidUrlMsg}");

                        // Add empty placeholders for failed URLs to maintain index alignment
                        _perUrlMeshes.Add(new List<Mesh>());
                        _perUrlMaterials.Add(new List<Rhino.Display.DisplayMaterial>());
                        _perUrlMaterialNames.Add(new List<string>());

                        // The invalid URL still counts as processed. Staying Off and expiring
                        // makes the next solve take the following URL, or close the batch if none
                        // is left.
                        _processedUrlCountForPath++;
                        _currentState = RequestState.Off;
                        _shouldExpire = true;
                        ExpireSolution(true);
                        return;
                    }

                    // Create temp directory
                    _tempDirectoryForCurrentGltf = Path.Combine(Path.GetTempPath(), "gh_glb_" + Guid.NewGuid().ToString());
                    try
                    {
                        Directory.CreateDirectory(_tempDirectoryForCurrentGltf);
                        // The folder is recorded only after it was created, so later cleanup never
                        // tries to delete a path that never existed.
                        _tempRootDirectories.Add(_tempDirectoryForCurrentGltf);
                    }
                    catch (Exception dirEx)
                    {
                        // Failing to create a folder stops the whole batch instead of only this
                        // URL. The queue is emptied and the state set to Error, so the next solve
                        // publishes whatever finished before.
                        string dirErrMsg = $"FATAL: Could not create temp directory '{_tempDirectoryForCurrentGltf}' for '{_currentlyProcessingUrl}'. Error: {dirEx.Message}. Halting batch.";
                        _aggregatedInfo.AppendLine(dirErrMsg);
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, dirErrMsg);

                        // Add empty placeholders for failed URLs to maintain index alignment
                        _perUrlMeshes.Add(new List<Mesh>());
                        _perUrlMaterials.Add(new List<Rhino.Display.DisplayMaterial>());
                        _perUrlMaterialNames.Add(new List<string>());

                        _processedUrlCountForPath++;
                        _urlProcessingQueue.Clear();
                        _currentState = RequestState.Error;
                        _shouldExpire = true;
                        ExpireSolution(true);
                        return;
                    }

                    // Clears the list the continuation will fill. The previous URL's bitmaps were
                    // already disposed in its finally.
                    _bitmapsForCurrentGltf.Clear();
                    // Working is set before the download starts, so solves that arrive meanwhile
                    // take the progress-only branch.
                    _currentState = RequestState.Working;
                    this.Message = $"Working ({_processedUrlCountForPath}/{_inputUrlsSnapshot.Count})";
                    Rhino.RhinoApp.WriteLine($"GLB Loader: Starting download for URL: {_currentlyProcessingUrl}");

                    // Allows 30 seconds per download. No auth token is passed.
                    const int downloadTimeoutMs = 30000;
                    string authTokenOpt = null;

                    // The download runs with the batch token, so an input change or removal can
                    // cancel it.
                    var downloadTask = this.GETBytesAsync(_currentlyProcessingUrl, authTokenOpt, downloadTimeoutMs, _cts.Token);
                    // The URL, its place in the input, the folder, the token and the batch's queue
                    // are copied into locals because the continuation runs later on another
                    // thread, after the fields may have been cleared or moved on.
                    string urlForTask = _currentlyProcessingUrl;
                    int urlIndexForTask = _processedUrlCountForPath;
                    string tempDirForTask = _tempDirectoryForCurrentGltf;
                    CancellationToken tokenForTask = _cts.Token;
                    Queue<string> queueForTask = _urlProcessingQueue;

                    // ContinueWith without options runs after any outcome of the download.
                    // TaskScheduler.Default runs parsing and conversion on a thread-pool thread,
                    // away from the UI.
                    downloadTask.ContinueWith(delegate (Task<byte[]> task) {
                        ModelProcessingOutput itemResult;
                        var tokenForContinuation = tokenForTask;
                        bool replaced = false;
                        // Error is the starting outcome, so any path that does not set another
                        // state reports failure.
                        itemResult = new ModelProcessingOutput { OutcomeState = RequestState.Error };

                        try
                        {
                            // The batch token is checked before the task status, so a download
                            // that completed after cancellation is still labelled Canceled and its
                            // bytes are not parsed.
                            if (tokenForContinuation.IsCancellationRequested)
                            {
                                itemResult.Info = "Canceled (token).";
                                itemResult.OutcomeState = RequestState.Canceled;
                            }
                            else if (task.IsCanceled)
                            {
                                itemResult.Info = "Canceled (task status).";
                                itemResult.OutcomeState = RequestState.Canceled;
                            }
                            else if (task.IsFaulted)
                            {
                                // GetBaseException unwraps the AggregateException, so the message
                                // shown is the underlying download error.
                                var ex = task.Exception?.GetBaseException() ?? task.Exception;
                                itemResult.Info = $"Download Error: {ex.Message}";
                            }
                            else
                            {
                                // Canceled and faulted tasks were handled above, so reading Result
                                // here does not throw.
                                var glbData = task.Result;
                                // Parsing and Processing
                                itemResult = ProcessDownloadedBytes(glbData, tokenForContinuation, tempDirForTask);
                                // itemResult.OutcomeState is set to Done, Error or Canceled within ProcessDownloadedBytes.
                            }

                            // An input change cancelled this download and started a new batch,
                            // which owns the fields now, so the old download only frees its bitmaps.
                            // It is asked on the UI thread, where that change runs to its end.
                            if (tokenForContinuation.IsCancellationRequested) Rhino.RhinoApp.InvokeOnUiThread(new Action(() => replaced = queueForTask != _urlProcessingQueue));
                            // When replaced, this continuation's finally does nothing, so the
                            // bitmaps it decoded are disposed here.
                            if (replaced) { itemResult.LoadedBitmapsForThisGltf?.ForEach(b => b.Dispose()); return; }

                            // Apply grid translation if the operation was successful and we have meshes
                            if (itemResult.OutcomeState == RequestState.Done && itemResult.Meshes != null && itemResult.Meshes.Any())
                            {
                                // The URL's own place in the input snapshot, so a URL given twice
                                // gets two grid cells.
                                int originalUrlIndex = urlIndexForTask;

                                if (originalUrlIndex != -1)
                                {
                                    // With 5 URLs the grid has ceil(sqrt(5)) = 3 columns, so the
                                    // fifth URL, at index 4, lands in column 1, row 1 and moves by
                                    // (1200, 1200, 0).
                                    var gridTransform = GetGridTranslation(
                                        originalUrlIndex,
                                        _inputUrlsSnapshot.Count,
                                        DefaultGridCellSize
                                    );

                                    // Transform the meshes in this result set
                                    foreach (var mesh in itemResult.Meshes)
                                    {
                                        // The grid offset is applied after the unit scaling in
                                        // ProcessPrimitive, so the 1200 spacing is in
                                        // document units, not metres.
                                        mesh?.Transform(gridTransform);
                                    }
                                }
                            }

                            // Add to per-URL collections regardless of success/failure to maintain index alignment
                            if (itemResult.OutcomeState == RequestState.Done && itemResult.Meshes != null)
                            {
                                _perUrlMeshes.Add(itemResult.Meshes);
                                _perUrlMaterials.Add(itemResult.Materials);
                                _perUrlMaterialNames.Add(itemResult.MaterialNames);

                                _aggregatedInfo.AppendLine($"Successfully processed '{Path.GetFileName(urlForTask)}'. {itemResult.Info}");
                                Rhino.RhinoApp.WriteLine($"GLB Loader: Successfully processed {urlForTask}.");
                            }
                            else
                            {
                                // Add empty lists for failed URLs to maintain index alignment
                                _perUrlMeshes.Add(new List<Mesh>());
                                _perUrlMaterials.Add(new List<Rhino.Display.DisplayMaterial>());
                                _perUrlMaterialNames.Add(new List<string>());

                                _aggregatedInfo.AppendLine($"Failed/Canceled '{Path.GetFileName(urlForTask)}': {itemResult.Info}");
                                string failMsg = $"Failed '{Path.GetFileName(urlForTask)}': {itemResult.Info}";
                                // The runtime message is posted to the UI thread, since this code
                                // runs on a thread-pool thread.
                                Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                                    this.AddRuntimeMessage(itemResult.OutcomeState == RequestState.Canceled ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Error, failMsg)));
                            }

                            // Keep track of bitmaps
                            if (itemResult.LoadedBitmapsForThisGltf != null)
                            {
                                // The bitmaps are handed to the field so the finally below
                                // disposes them together, after their PNG files have been written.
                                _bitmapsForCurrentGltf.AddRange(itemResult.LoadedBitmapsForThisGltf);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception anywhere above ends up here. Empty lists are added for
                            // this URL, and the finally still moves the batch on.
                            itemResult.Info = $"Internal Continuation Error: {ex.Message}";

                            // Add empty lists for failed URLs to maintain index alignment
                            _perUrlMeshes.Add(new List<Mesh>());
                            _perUrlMaterials.Add(new List<Rhino.Display.DisplayMaterial>());
                            _perUrlMaterialNames.Add(new List<string>());
                        }
                        finally
                        {
                            // The finally always advances the counter, frees the bitmaps and picks
                            // the next state, so the batch cannot stall on an exception. A new
                            // batch that replaced this one owns the fields and is left alone.
                            if (!replaced)
                            {
                                // Counting the URL here means the next download's index and the
                                // progress text both move on, whatever the outcome was.
                                _processedUrlCountForPath++;
                                DisposeAndClearBitmapsForCurrentGltf();
                                _currentlyProcessingUrl = null;

                                if (!tokenForContinuation.IsCancellationRequested)
                                {
                                    // Off makes the next solve start the following URL. With
                                    // nothing left the state goes straight to Done, and the next
                                    // solve publishes.
                                    _currentState = _urlProcessingQueue.Any() ? RequestState.Off : RequestState.Done;
                                }
                                else
                                {
                                    // After a removal cancelled the download, the remaining
                                    // URLs are dropped rather than processed.
                                    _currentState = RequestState.Canceled;
                                    _urlProcessingQueue.Clear();
                                }

                                _shouldExpire = true;
                                // ExpireSolution must run on the UI thread. It triggers the solve
                                // that acts on the state set just above.
                                Rhino.RhinoApp.InvokeOnUiThread(new Action(() => ExpireSolution(true)));
                            }
                        }
                    }, TaskScheduler.Default);
                }
                else // Batch processing finished (or was canceled)
                {
                    _currentState = RequestState.Done;
                    this.Message = _inputUrlsSnapshot.Any() ? "All Complete" : "No URLs";
                    // Adds a closing line to the log so the final message tells whether any
                    // geometry was loaded.
                    if (!_perUrlMeshes.Any(list => list != null && list.Any()) && _inputUrlsSnapshot.Any())
                        _aggregatedInfo.AppendLine("Batch complete. No geometry loaded.");
                    else if (_inputUrlsSnapshot.Any())
                        _aggregatedInfo.AppendLine("Batch complete.");

                    _shouldExpire = true;
                    // Requests one more solve, which takes the Done branch and publishes the
                    // trees.
                    ExpireSolution(true);
                }
            }
        }

        /// <summary>
        /// Parses one GLB byte array and converts it, without throwing. Cancellation becomes
        /// Canceled. Schema and other exceptions become Error with their message in Info. Only a
        /// full conversion sets Done. The returned lists are new ones filled by ConvertGltfToRhino,
        /// and the bitmaps it decoded are handed back to the caller for disposal.
        /// </summary>
        private ModelProcessingOutput ProcessDownloadedBytes(byte[] glbData, CancellationToken token, string uniqueTempPathForThisGltf)
        {
            var output = new ModelProcessingOutput
            {
                Meshes = new List<Mesh>(),
                Materials = new List<Rhino.Display.DisplayMaterial>(),
                MaterialNames = new List<string>(),
                LoadedBitmapsForThisGltf = new List<Bitmap>(),
                Info = "",
                OutcomeState = RequestState.Error // Default to error
            };
            var infoBuilder = new StringBuilder();
            // Maps a glTF material's logical index to its position in Materials. The key -1 holds
            // the default material used for primitives without a mapped material.
            var materialIndexMap = new Dictionary<int, int>();

            try
            {
                // Checked before parsing, so a batch cancelled during the download does no further
                // work.
                token.ThrowIfCancellationRequested();
                if (glbData == null || glbData.Length == 0)
                {
                    throw new InvalidDataException("Empty data.");
                }

                ModelRoot gltfModel;
                using (var stream = new MemoryStream(glbData))
                {
                    // Parsing uses SharpGLTF's lenient validation mode, which tries to repair
                    // model issues. Problems it cannot handle surface as SchemaException, caught
                    // below.
                    gltfModel = ModelRoot.ReadGLB(stream, new ReadSettings { Validation = ValidationMode.TryFix });
                }
                infoBuilder.AppendLine("Parsed.");

                string convertSpecificInfo = "";
                ConvertGltfToRhino(gltfModel, output.Meshes, output.Materials, output.MaterialNames, output.LoadedBitmapsForThisGltf, uniqueTempPathForThisGltf, materialIndexMap, ref convertSpecificInfo, token);

                // The minus one leaves out the default material added at the end. A model with 3
                // materials holds 4 entries and reports 3.
                infoBuilder.AppendLine($"Loaded {output.Meshes.Count} meshes, {output.Materials.Count - 1} materials.");
                if (!string.IsNullOrWhiteSpace(convertSpecificInfo)) infoBuilder.AppendLine(convertSpecificInfo);

                output.Info = infoBuilder.ToString().Trim();
                output.OutcomeState = RequestState.Done;
            }
            catch (OperationCanceledException) { output.Info = "Canceled."; output.OutcomeState = RequestState.Canceled; }
            catch (SharpGLTF.Validation.SchemaException ex) { output.Info = "Schema Error: " + ex.Message; } // Keep as Error
            catch (Exception ex) { output.Info = "Processing Error: " + ex.Message; } // Keep as Error
            return output;
        }

        /// <summary>
        /// Fills the given lists from the model. Materials are converted first so the index map is
        /// complete before any primitive looks up its material. Geometry then comes from the
        /// default scene, or the first scene, walked from its root nodes with the identity
        /// transform. A model without scenes falls back to converting every logical mesh with no
        /// node transforms.
        /// </summary>
        private void ConvertGltfToRhino(ModelRoot model,
                                           List<Mesh> rhinoMeshes,
                                           List<Rhino.Display.DisplayMaterial> rhinoMaterials,
                                           List<string> rhinoMaterialNames,
                                           List<Bitmap> bitmapsForThisGltf,
                                           string uniqueTempPathForThisGltf,
                                           Dictionary<int, int> materialIndexMap,
                                           ref string processingInfo,
                                           CancellationToken token)
        {
            // A null model leaves the lists empty, and the caller then reports Done with 0 meshes.
            if (model == null) return;
            token.ThrowIfCancellationRequested();
            ProcessMaterials(model, rhinoMaterials, rhinoMaterialNames, bitmapsForThisGltf, uniqueTempPathForThisGltf, materialIndexMap, ref processingInfo, token);
            token.ThrowIfCancellationRequested();
            // Only one scene is converted. Other scenes in the file are not read.
            var scene = model.DefaultScene ?? model.LogicalScenes.FirstOrDefault();
            if (scene != null)
            {
                foreach (var node in scene.VisualChildren)
                {
                    token.ThrowIfCancellationRequested();
                    ProcessGltfNode(node, Rhino.Geometry.Transform.Identity, model, rhinoMeshes, rhinoMaterials, materialIndexMap, ref processingInfo, token);
                }
            }
            else
            {
                processingInfo += "No scene.\n";
                // Meshes converted here get the identity transform, so they sit in their own mesh
                // coordinates, scaled only by the document factor.
                if (model.LogicalMeshes.Any())
                {
                    foreach (var gltfMesh in model.LogicalMeshes)
                    {
                        token.ThrowIfCancellationRequested();
                        string meshName = gltfMesh.Name ?? $"Mesh_{gltfMesh.LogicalIndex}";
                        foreach (var primitive in gltfMesh.Primitives)
                        {
                            token.ThrowIfCancellationRequested();
                            ProcessPrimitive(primitive, Rhino.Geometry.Transform.Identity, meshName, "NoNode", rhinoMeshes, rhinoMaterials, materialIndexMap, ref processingInfo, token);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends one display material per glTF material in logical order, then a dark gray
        /// default with key -1 in the index map. Materials 0 and 1 give the map {0→0, 1→1, -1→2}.
        /// So for every successful URL the last material is the default, which the preview and bake
        /// also fall back to.
        /// </summary>
        private void ProcessMaterials(ModelRoot model,
                                        List<Rhino.Display.DisplayMaterial> rhinoMaterials,
                                        List<string> rhinoMaterialNames,
                                        List<Bitmap> bitmapsForThisGltf,
                                        string uniqueTempPathForThisGltf,
                                        Dictionary<int, int> materialIndexMap,
                                        ref string processingInfo,
                                        CancellationToken token)
        {
            // Maps an image's logical index to its saved PNG path, so an image shared by several
            // materials is written once per model.
            var textureCache = new Dictionary<int, string>();
            foreach (var gltfMat in model.LogicalMaterials)
            {
                token.ThrowIfCancellationRequested();
                // Unnamed materials are called Material_{index}, so every entry in the names list
                // is non-null.
                string gltfMatName = gltfMat.Name ?? $"Material_{gltfMat.LogicalIndex}";
                string matInfo = "";
                var rhinoMat = ConvertGltfMaterial(gltfMat, textureCache, bitmapsForThisGltf, uniqueTempPathForThisGltf, ref matInfo);
                if (!string.IsNullOrWhiteSpace(matInfo)) processingInfo += $"Mat '{gltfMatName}':\n{matInfo}\n";
                rhinoMaterials.Add(rhinoMat);
                rhinoMaterialNames.Add(gltfMatName);
                // The slot just added is Count - 1, so the map value always matches the material's
                // position in the list.
                materialIndexMap[gltfMat.LogicalIndex] = rhinoMaterials.Count - 1;
            }
            var defaultMat = new Rhino.Display.DisplayMaterial(Color.DarkGray, 0.0) { Shine = 30.0 };
            rhinoMaterials.Add(defaultMat);
            rhinoMaterialNames.Add("Default GLB Material");
            materialIndexMap[-1] = rhinoMaterials.Count - 1;
            textureCache.Clear();
        }

        /// <summary>
        /// Maps glTF PBR values onto a Rhino display material. Base colour, converted from linear
        /// to sRGB, becomes Diffuse, and a base-colour texture is attached if it loads. Roughness
        /// sets Shine, metallic blends Specular toward the diffuse colour, and alpha sets
        /// Transparency for MASK and BLEND. Emissive colour sets Emission. Other texture channels
        /// are written to disk but only noted in processingInfo.
        /// </summary>
        private Rhino.Display.DisplayMaterial ConvertGltfMaterial(SharpGLTF.Schema2.Material gltfMaterial,
                                                                        Dictionary<int, string> textureCache,
                                                                        List<Bitmap> bitmapsForThisGltf,
                                                                        string uniqueTempPathForThisGltf,
                                                                        ref string processingInfo)
        {
            var rhinoMat = new Rhino.Display.DisplayMaterial();
            // White stands in when there is no base-colour channel. Metallic and roughness default
            // to 1, which is also the glTF default for these factors.
            var baseCol = gltfMaterial.FindChannel("BaseColor")?.Color ?? System.Numerics.Vector4.One;
            float metF = gltfMaterial.FindChannel("MetallicRoughness")?.GetFactor("MetallicFactor") ?? 1.0f;
            float rouF = gltfMaterial.FindChannel("MetallicRoughness")?.GetFactor("RoughnessFactor") ?? 1.0f;
            var bcTex = gltfMaterial.FindChannel("BaseColor")?.Texture;
            var mrTex = gltfMaterial.FindChannel("MetallicRoughness")?.Texture;
            string texPath = null;

            // Diffuse is set on every path below, so the colour factor is kept even when no
            // texture could be attached.
            if (bcTex != null)
            {
                texPath = LoadTextureFromGltf(bcTex, textureCache, bitmapsForThisGltf, uniqueTempPathForThisGltf, ref processingInfo);
                if (!string.IsNullOrEmpty(texPath))
                {
                    try
                    {
                        // The texture is referenced by the PNG path in the temp folder. That file
                        // has to exist as long as the material is drawn or baked.
                        rhinoMat.SetBitmapTexture(texPath, true);
                        rhinoMat.Diffuse = ConvertLinearToSrgbColor(baseCol);
                    }
                    catch (Exception bmpEx)
                    {
                        processingInfo += $"TexErr: {bmpEx.Message}\n";
                        // After a texture error the base colour is still used, and the cleared
                        // path shows that no texture is attached.
                        texPath = null;
                        rhinoMat.Diffuse = ConvertLinearToSrgbColor(baseCol);
                    }
                }
                else { rhinoMat.Diffuse = ConvertLinearToSrgbColor(baseCol); }
            }
            else { rhinoMat.Diffuse = ConvertLinearToSrgbColor(baseCol); }
            // Roughness 0.25 gives Shine (1 - 0.25) * 100 = 75. The clamp keeps out-of-range
            // factors within 0 to 100.
            rhinoMat.Shine = Math.Max(0, Math.Min(100, (1.0 - rouF) * 100.0));
            var specBase = Color.FromArgb(255, 10, 10, 10);
            var diffC = rhinoMat.Diffuse;
            // Metallic 0 gives a near-black specular of (10, 10, 10). Metallic 1 gives a specular
            // equal to the diffuse colour, and values in between blend linearly.
            rhinoMat.Specular = InterpolateColor(specBase, diffC, metF);
            rhinoMat.Transparency = 0.0;
            // OPAQUE keeps Transparency 0. MASK and BLEND both use 1 - alpha, so a base alpha of
            // 0.4 gives 0.6.
            switch (gltfMaterial.Alpha)
            {
                case SharpGLTF.Schema2.AlphaMode.MASK:
                case SharpGLTF.Schema2.AlphaMode.BLEND:
                    rhinoMat.Transparency = 1.0 - baseCol.W;
                    break;
            }

            // A material without an emissive channel gets black emission.
            var emCol = gltfMaterial.FindChannel("Emissive")?.Color ?? System.Numerics.Vector4.Zero;
            rhinoMat.Emission = ConvertLinearToSrgbColor(emCol);
            if (gltfMaterial.FindChannel("Emissive")?.Texture != null)
            {
                // The emissive image is still decoded and saved to the temp folder, but only a
                // warning is recorded and the material does not use it.
                string emPath = LoadTextureFromGltf(gltfMaterial.FindChannel("Emissive").Value.Texture, textureCache, bitmapsForThisGltf, uniqueTempPathForThisGltf, ref processingInfo);
                if (!string.IsNullOrEmpty(emPath))
                    processingInfo += "Warn: EmissiveTex Ignored\n";
            }
            if (mrTex != null)
            {
                string mrPath = LoadTextureFromGltf(mrTex, textureCache, bitmapsForThisGltf, uniqueTempPathForThisGltf, ref processingInfo);
                if (!string.IsNullOrEmpty(mrPath)) processingInfo += "Info: MRTex Ignored\n";
            }
            if (gltfMaterial.FindChannel("Normal")?.Texture != null)
                processingInfo += "Info: NormalMap Ignored.\n";
            if (gltfMaterial.FindChannel("Occlusion")?.Texture != null)
                processingInfo += "Info: OcclusionMap Ignored.\n";
            return rhinoMat;
        }

        /// <summary>
        /// Decodes the texture's primary image and saves it as a PNG in this URL's temp folder. It
        /// returns that path, or null when there is no image, the data is empty, or anything fails,
        /// with the error noted. A cached path is reused while its file exists, and a stale entry
        /// is dropped and the image written again. Each saved file gets a fresh random suffix.
        /// </summary>
        private string LoadTextureFromGltf(SharpGLTF.Schema2.Texture texture, Dictionary<int, string> textureCache, List<Bitmap> bitmapsForThisGltf, string uniqueTempPathForThisGltf, ref string processingInfo)
        {
            if (texture?.PrimaryImage == null) return null;
            var gltfImage = texture.PrimaryImage;
            string imgName = gltfImage.Name ?? $"Image_{gltfImage.LogicalIndex}";
            if (textureCache.TryGetValue(gltfImage.LogicalIndex, out string cachedPath))
            {
                // The cache check also confirms the file is still on disk. A deleted file leads to
                // a new save instead of returning a dead path.
                if (File.Exists(cachedPath)) return cachedPath;
                else textureCache.Remove(gltfImage.LogicalIndex);
            }

            Bitmap rhinoBitmap = null;
            string loadedTempPath = null;
            try
            {
                var imageData = gltfImage.Content;
                // Empty image content counts as "no texture" and returns null without a note.
                if (imageData.IsEmpty) return null;
                // The saved bitmap is a copy with its own pixels: GDI+ may need a decoded image's
                // source stream until it is saved, and the stream is disposed here.
                using (var ms = new MemoryStream(imageData.Content.ToArray()))
                using (var decoded = new Bitmap(ms))
                    rhinoBitmap = new Bitmap(decoded);

                if (rhinoBitmap == null) throw new Exception("Bitmap null.");
                // The bitmap is registered before saving, so the list owns it even if Save throws.
                // The catch below then leaves it for the list's own disposal.
                bitmapsForThisGltf.Add(rhinoBitmap);
                // The eight-character suffix is the start of a hyphen-free GUID, so images with
                // the same index never overwrite each other's files.
                loadedTempPath = Path.Combine(uniqueTempPathForThisGltf, $"tex_{gltfImage.LogicalIndex}_{Guid.NewGuid().ToString("N").Substring(0, 8)}.png");
                rhinoBitmap.Save(loadedTempPath, System.Drawing.Imaging.ImageFormat.Png);
                // The path is cached only after Save succeeded, so a failed write never becomes a
                // cache entry.
                textureCache[gltfImage.LogicalIndex] = loadedTempPath;
                return loadedTempPath;
            }
            catch (Exception ex)
            {
                processingInfo += $"LoadTexErr {imgName}: {ex.Message}\n";
                // Only a bitmap not yet owned by the list is disposed here. One already in the
                // list is disposed later with the others.
                if (rhinoBitmap != null && !bitmapsForThisGltf.Contains(rhinoBitmap))
                {
                    try { rhinoBitmap.Dispose(); } catch { }
                }
                // Removes a partly written file, so the folder holds no unreadable texture.
                if (!string.IsNullOrEmpty(loadedTempPath) && File.Exists(loadedTempPath))
                {
                    try { File.Delete(loadedTempPath); } catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Walks the node tree depth-first. Each node's world transform is the parent's transform
        /// times its own local one, so with Rhino's column vectors the local transform applies
        /// first. A failure in one node's mesh is noted, and its children are still visited with
        /// the same world transform.
        /// </summary>
        private void ProcessGltfNode(SharpGLTF.Schema2.Node node,
                                       Rhino.Geometry.Transform parentTransform,
                                       ModelRoot model,
                                       List<Mesh> rhinoMeshes,
                                       List<Rhino.Display.DisplayMaterial> rhinoMaterials,
                                       Dictionary<int, int> materialIndexMap,
                                       ref string processingInfo,
                                       CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string nodeName = node.Name ?? $"Node_{node.LogicalIndex}";
            // ConvertMatrix4x4 returns the local transform already in the Z-up axes the vertices
            // are converted into, so the two line up.
            Rhino.Geometry.Transform currentLocalTransform = ConvertMatrix4x4(node.LocalTransform.Matrix);
            Rhino.Geometry.Transform worldTransform = parentTransform * currentLocalTransform;

            if (node.Mesh != null)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // The node's mesh is read from the model's logical mesh list through its
                    // logical index.
                    var gltfMesh = model.LogicalMeshes[node.Mesh.LogicalIndex];
                    string meshName = gltfMesh.Name ?? $"Mesh_{gltfMesh.LogicalIndex}";
                    foreach (var primitive in gltfMesh.Primitives)
                    {
                        token.ThrowIfCancellationRequested();
                        ProcessPrimitive(primitive, worldTransform, meshName, nodeName, rhinoMeshes, rhinoMaterials, materialIndexMap, ref processingInfo, token);
                    }
                }
                catch (Exception ex)
                { processingInfo += $"NodeMeshErr '{nodeName}': {ex.Message}\n"; }
            }
            if (node.VisualChildren.Any())
            {
                foreach (var child in node.VisualChildren)
                {
                    ProcessGltfNode(child, worldTransform, model, rhinoMeshes, rhinoMaterials, materialIndexMap, ref processingInfo, token);
                }
            }
        }

        /// <summary>
        /// Converts one primitive, then moves it by the node's world transform and scales it about
        /// the origin into document units, in that order. The scale therefore also scales node
        /// translations: in a millimetre document a 2 m offset becomes 2000. The mesh's material
        /// index and name go into its user dictionary, where the preview and bake read them.
        /// </summary>
        private void ProcessPrimitive(SharpGLTF.Schema2.MeshPrimitive primitive,
                                        Rhino.Geometry.Transform worldTransform,
                                        string meshName,
                                        string nodeName,
                                        List<Mesh> rhinoMeshes,
                                        List<Rhino.Display.DisplayMaterial> rhinoMaterials,
                                        Dictionary<int, int> materialIndexMap,
                                        ref string processingInfo,
                                        CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Mesh rhinoMesh = null;
            string primConvErr = null;
            try { rhinoMesh = ConvertPrimitiveToRhinoMesh(primitive, ref primConvErr); }
            catch (Exception ex) { primConvErr = "PrimConvEx: " + ex.Message; }

            if (rhinoMesh != null && rhinoMesh.IsValid)
            {
                rhinoMesh.Transform(worldTransform);
                // In a metre document the factor is 1, and the extra transform is skipped.
                if (Math.Abs(_docScale - 1.0) > 1e-6)
                {
                    rhinoMesh.Transform(Rhino.Geometry.Transform.Scale(Rhino.Geometry.Point3d.Origin, _docScale));
                }
                // After ProcessMaterials the map always holds -1, so primitives without a
                // material, or with an unmapped one, get the default material index.
                int materialIndex = materialIndexMap.ContainsKey(-1) ? materialIndexMap[-1] : 0;
                if (primitive.Material != null && materialIndexMap.TryGetValue(primitive.Material.LogicalIndex, out int mappedIndex))
                    materialIndex = mappedIndex;
                else if (primitive.Material != null)
                    processingInfo += $"Warn: UnknownMatIdx {primitive.Material.LogicalIndex} in '{meshName}'.\n";

                // "MaterialIndex" points into this URL's material list. DrawViewportMeshes and
                // BakeGeometry both read it back and check its range.
                rhinoMesh.UserDictionary.Set("MaterialIndex", materialIndex);
                rhinoMesh.UserDictionary.Set("glTFMeshName", meshName);
                rhinoMeshes.Add(rhinoMesh);
            }
            else
            {
                // A failed primitive is only noted. The other primitives of the same mesh are
                // still converted.
                processingInfo += $"Warn: Failed primitive in '{meshName}'. {primConvErr ?? "Unknown"}\n";
            }
        }

        /// <summary>
        /// Removes vertices no face uses and renumbers the faces. Texture coordinates, normals and
        /// colours are carried over only when their count matches the old vertex count. With 5
        /// vertices and faces using 0, 2 and 4, the map is {0→0, 2→1, 4→2}. When every vertex is
        /// used, the input instance itself is returned. Notes are appended to errorBuilder.
        /// </summary>
        private Mesh CustomCompactMesh(Mesh inputMesh, ref StringBuilder errorBuilder)
        {
            if (inputMesh == null || inputMesh.Faces.Count == 0)
            {
                errorBuilder.Append(" CustomCompactMesh: Input mesh is null or has no faces. Nothing to compact.");
                return inputMesh;
            }

            var newMesh = new Mesh();
            var oldToNewVertexMap = new Dictionary<int, int>();
            int newVertexIndexCounter = 0;

            var usedOldVertexIndices = new HashSet<int>();
            // A quad adds its fourth index as well. For a triangle only A, B and C are used.
            foreach (var face in inputMesh.Faces)
            {
                usedOldVertexIndices.Add(face.A);
                usedOldVertexIndices.Add(face.B);
                usedOldVertexIndices.Add(face.C);
                if (face.IsQuad) usedOldVertexIndices.Add(face.D);
            }

            if (usedOldVertexIndices.Count == 0 && inputMesh.Vertices.Count > 0)
            {
                errorBuilder.Append(" CustomCompactMesh: No vertices are used by faces, but vertices exist. Resulting mesh will be empty.");
                return new Mesh();
            }
            // When all vertices are used, the input is returned unchanged, attributes included.
            if (usedOldVertexIndices.Count == inputMesh.Vertices.Count)
            {
                errorBuilder.Append(" CustomCompactMesh: All vertices are already used. No compaction needed beyond object copy.");
                return inputMesh;
            }


            // Walking the old indices in ascending order keeps the surviving vertices in their
            // original relative order.
            for (int i = 0; i < inputMesh.Vertices.Count; ++i)
            {
                if (usedOldVertexIndices.Contains(i))
                {
                    newMesh.Vertices.Add(inputMesh.Vertices[i]);
                    oldToNewVertexMap[i] = newVertexIndexCounter++;
                }
            }

            // Every face index comes from usedOldVertexIndices, so each lookup in the map finds an
            // entry.
            foreach (var face in inputMesh.Faces)
            {
                int v1 = oldToNewVertexMap[face.A];
                int v2 = oldToNewVertexMap[face.B];
                int v3 = oldToNewVertexMap[face.C];
                if (face.IsTriangle)
                {
                    newMesh.Faces.AddFace(v1, v2, v3);
                }
                else
                {
                    int v4 = oldToNewVertexMap[face.D];
                    newMesh.Faces.AddFace(v1, v2, v3, v4);
                }
            }

            // Every new vertex has exactly one old index in the map, so each Unset placeholder is
            // overwritten.
            if (inputMesh.TextureCoordinates.Count > 0)
            {
                if (inputMesh.TextureCoordinates.Count == inputMesh.Vertices.Count)
                {
                    var newTextureCoords = new List<Point2f>(newMesh.Vertices.Count);
                    for (int i = 0; i < newMesh.Vertices.Count; ++i) newTextureCoords.Add(Point2f.Unset);
                    foreach (var map in oldToNewVertexMap)
                    {
                        int oldIdx = map.Key;
                        int newIdx = map.Value;
                        if (oldIdx < inputMesh.TextureCoordinates.Count) newTextureCoords[newIdx] = inputMesh.TextureCoordinates[oldIdx];
                    }
                    newMesh.TextureCoordinates.AddRange(newTextureCoords.ToArray());
                }
                else
                {
                    errorBuilder.Append($" CustomCompactMesh: Texture coordinate count ({inputMesh.TextureCoordinates.Count}) does not match old vertex count ({inputMesh.Vertices.Count}). TCs not transferred.");
                }
            }

            if (inputMesh.Normals.Count > 0)
            {
                if (inputMesh.Normals.Count == inputMesh.Vertices.Count)
                {
                    var newNormalsList = new List<Vector3f>(newMesh.Vertices.Count);
                    // Zero vectors are placeholders that the map then fills for every kept vertex.
                    for (int i = 0; i < newMesh.Vertices.Count; ++i) newNormalsList.Add(Vector3f.Zero);
                    foreach (var map in oldToNewVertexMap)
                    {
                        int oldIdx = map.Key;
                        int newIdx = map.Value;
                        if (oldIdx < inputMesh.Normals.Count) newNormalsList[newIdx] = inputMesh.Normals[oldIdx];
                    }
                    newMesh.Normals.SetNormals(newNormalsList.ToArray());
                    if (inputMesh.FaceNormals.Count == 0 && newMesh.Faces.Count > 0) newMesh.FaceNormals.Clear();
                }
                else
                {
                    errorBuilder.Append($" CustomCompactMesh: Normal count ({inputMesh.Normals.Count}) does not match old vertex count ({inputMesh.Vertices.Count}). Normals not transferred, consider rebuilding.");
                    // When the normal count does not match, the normals are rebuilt from the
                    // compacted faces instead of copied.
                    newMesh.RebuildNormals();
                }
            }
            else if (newMesh.Faces.Count > 0) { newMesh.RebuildNormals(); }

            if (inputMesh.VertexColors.Count > 0)
            {
                if (inputMesh.VertexColors.Count == inputMesh.Vertices.Count)
                {
                    var newColorsList = new List<Color>(newMesh.Vertices.Count);
                    // Transparent is a placeholder that the map replaces for every kept vertex.
                    for (int i = 0; i < newMesh.Vertices.Count; ++i) newColorsList.Add(Color.Transparent);
                    foreach (var map in oldToNewVertexMap)
                    {
                        int oldIdx = map.Key;
                        int newIdx = map.Value;
                        if (oldIdx < inputMesh.VertexColors.Count) newColorsList[newIdx] = inputMesh.VertexColors[oldIdx];
                    }
                    newMesh.VertexColors.SetColors(newColorsList.ToArray());
                }
                else
                {
                    errorBuilder.Append($" CustomCompactMesh: Vertex color count ({inputMesh.VertexColors.Count}) does not match old vertex count ({inputMesh.Vertices.Count}). Colors not transferred.");
                }
            }
            return newMesh;
        }
        /// <summary>
        /// Builds a Rhino mesh from one indexed TRIANGLES primitive. Positions and normals go from
        /// glTF's Y-up axes to Z-up as (x, y, z) → (x, -z, y), and V is flipped. Faces come from
        /// index triples, skipping out-of-range or degenerate ones. Normals, UVs and colours are
        /// kept only when there is one per vertex. The mesh is then compacted, gets normals rebuilt
        /// if needed, and is validated. On failure it returns null, with the reason in
        /// primitiveError.
        /// </summary>
        private Mesh ConvertPrimitiveToRhinoMesh(SharpGLTF.Schema2.MeshPrimitive primitive, ref string primitiveError)
        {
            // Starts from any text already in primitiveError, so notes from this call are appended
            // to it.
            var errorBuilder = new StringBuilder(primitiveError ?? "");

            if (primitive.DrawPrimitiveType != SharpGLTF.Schema2.PrimitiveType.TRIANGLES)
            {
                errorBuilder.Append($"Unsupported primitive type: {primitive.DrawPrimitiveType}. Only TRIANGLES are supported.");
                primitiveError = errorBuilder.ToString();
                return null;
            }
            var positionAccessor = primitive.GetVertexAccessor("POSITION");
            var positions = positionAccessor?.AsVector3Array();
            if (positions == null || !positions.Any())
            {
                errorBuilder.Append("Primitive missing POSITION vertex data or data is empty.");
                primitiveError = errorBuilder.ToString();
                return null;
            }
            var indicesAccessor = primitive.GetIndexAccessor();
            var indicesOpt = indicesAccessor?.AsIndicesArray();
            // Only indexed geometry is accepted. A primitive without an index accessor, or with a
            // count that is not a multiple of 3, is rejected.
            if (indicesOpt == null || indicesOpt.Count == 0 || indicesOpt.Count % 3 != 0)
            {
                errorBuilder.Append($"Triangle primitive missing valid indices (Accessor found: {(indicesOpt != null)},Count: {(indicesOpt != null ? indicesOpt.Count : 0)}). Index count must be > 0 and a multiple of 3.");
                primitiveError = errorBuilder.ToString();
                return null;
            }

            var mesh = new Mesh();

            try
            {
                // The glTF position (1, 2, 3) becomes the Rhino point (1, -3, 2). Glb up along +Y
                // becomes Rhino up along +Z.
                mesh.Vertices.AddVertices(positions.Select(v => new Point3d(v.X, -v.Z, v.Y)));
            }
            catch (Exception ex_add_v)
            {
                errorBuilder.Append("Failed to add vertices: " + ex_add_v.Message);
                primitiveError = errorBuilder.ToString();
                return null;
            }

            int rhVertexCount = mesh.Vertices.Count;
            if (rhVertexCount == 0 && positions.Any())
            {
                errorBuilder.Append("Failed to add vertices to the mesh, vertex count is zero after adding.");
                primitiveError = errorBuilder.ToString();
                return null;
            }

            int facesAdded = 0;
            int facesSkippedByIndex = 0;
            var validGltfIndices = indicesOpt;
            // Reads indices in triples. The indices [0, 1, 1] repeat a vertex, so that face is
            // counted as skipped and not added.
            for (int i = 0; i < validGltfIndices.Count; i += 3)
            {
                uint glTFI0 = validGltfIndices[i + 0]; uint glTFI1 = validGltfIndices[i + 1]; uint glTFI2 = validGltfIndices[i + 2];
                if (glTFI0 < rhVertexCount && glTFI1 < rhVertexCount && glTFI2 < rhVertexCount)
                {
                    // A triangle that uses a vertex twice has no area, so it is left out.
                    if (glTFI0 == glTFI1 || glTFI0 == glTFI2 || glTFI1 == glTFI2) { facesSkippedByIndex++; }
                    else { mesh.Faces.AddFace((int)glTFI0, (int)glTFI1, (int)glTFI2); facesAdded++; }
                }
                else
                {
                    string badIndexStr = "";
                    if (glTFI0 >= rhVertexCount) badIndexStr += $" v0({glTFI0})";
                    if (glTFI1 >= rhVertexCount) badIndexStr += $" v1({glTFI1})";
                    if (glTFI2 >= rhVertexCount) badIndexStr += $" v2({glTFI2})";
                    // The face number counts every triple read so far, so it matches the
                    // triangle's position in the glTF index list.
                    errorBuilder.Append($" Skipped face {facesAdded + facesSkippedByIndex} due to out-of-bounds index/indices:{badIndexStr} (Vertex Count: {rhVertexCount}).");
                    Rhino.RhinoApp.WriteLine($"GLB Primitive Convert Warning: Skipping face {facesAdded + facesSkippedByIndex} with out-of-bounds index ({glTFI0},{glTFI1},{glTFI2} vs {rhVertexCount} vertices). Bad:{badIndexStr}");
                    facesSkippedByIndex++;
                }
            }

            // With at least one index triple present, the first branch is the one that applies.
            // The primitive yields no mesh when every triangle was dropped.
            if (facesAdded == 0)
            {
                if (validGltfIndices.Count > 0) errorBuilder.Append($" All {validGltfIndices.Count / 3} faces were skipped due to invalid indices or degeneracy. No valid geometry generated.");
                else errorBuilder.Append(" No indices provided for faces.");
                primitiveError = errorBuilder.ToString();
                return null;
            }
            if (facesSkippedByIndex > 0)
            {
                errorBuilder.Append($" Note: {facesSkippedByIndex} face(s) were skipped due to invalid indices or degeneracy.");
                Rhino.RhinoApp.WriteLine($"GLB Primitive Convert Info: Skipped {facesSkippedByIndex} faces for this primitive.");
            }

            var normalsAccessor = primitive.GetVertexAccessor("NORMAL");
            var glTFNormals = normalsAccessor?.AsVector3Array();
            if (glTFNormals != null)
            {
                if (glTFNormals.Count == rhVertexCount)
                {
                    try
                    {
                        // Normals get the same axis swap as positions, so they stay attached to
                        // the rotated geometry.
                        mesh.Normals.SetNormals(glTFNormals.Select(n => new Vector3f(n.X, -n.Z, n.Y)).ToArray());
                        mesh.FaceNormals.Clear();
                    }
                    catch (Exception ex_set_n)
                    {
                        errorBuilder.Append($" Error setting normals: {ex_set_n.Message}.");
                        // When setting the normals fails, they are cleared, and normals are
                        // rebuilt after compaction.
                        mesh.Normals.Clear();
                    }
                }
                else { errorBuilder.Append($" Normal count mismatch ({glTFNormals.Count} vs {rhVertexCount}). Normals will be rebuilt if necessary."); }
            }
            else { errorBuilder.Append(" Normals missing in glTF. Will be rebuilt if necessary."); }

            // Texture Coordinate processing
            Rhino.RhinoApp.WriteLine($"GLB Primitive Convert: Checking for TEXCOORD_0 for mesh with {rhVertexCount} vertices...");
            var uvAccessor = primitive.GetVertexAccessor("TEXCOORD_0");
            if (uvAccessor != null)
            {
                Rhino.RhinoApp.WriteLine($"GLB Primitive Convert: Found TEXCOORD_0 accessor. Count: {uvAccessor.Count}");
                if (uvAccessor.Count == rhVertexCount)
                {
                    Rhino.RhinoApp.WriteLine($"GLB Primitive Convert: TEXCOORD_0 count ({uvAccessor.Count}) matches vertex count ({rhVertexCount}). Attempting to add.");
                    try
                    {
                        var glTFUVs = uvAccessor.AsVector2Array();
                        if (glTFUVs != null)
                        {
                            // V is flipped because glTF puts the UV origin at the top-left of the
                            // image and Rhino at the bottom-left. A glTF v of 0.2 becomes 0.8.
                            mesh.TextureCoordinates.AddRange(glTFUVs.Select(uv => new Point2f(uv.X, 1.0f - uv.Y)).ToArray());

                            if (mesh.TextureCoordinates.Count == rhVertexCount)
                            {
                                Rhino.RhinoApp.WriteLine($"GLB Primitive Convert: Successfully added {mesh.TextureCoordinates.Count} texture coordinates to staging mesh.");
                            }
                            else
                            {
                                errorBuilder.Append($" Added TCs ({mesh.TextureCoordinates.Count}) to staging mesh does not match expected count ({rhVertexCount}).");
                                Rhino.RhinoApp.WriteLine($"GLB Primitive Convert Warning: Added TCs ({mesh.TextureCoordinates.Count}) to staging mesh does not match expected count ({rhVertexCount}).");
                                // A mismatched count after adding clears all UVs, so no vertex
                                // keeps a partial coordinate.
                                mesh.TextureCoordinates.Clear();
                            }
                        }
                        else
                        {
                            errorBuilder.Append(" Failed to read TEXCOORD_0 data as Vector2Array.");
                            Rhino.RhinoApp.WriteLine($"GLB Primitive Convert Error: Failed to read TEXCOORD_0 data as Vector2Array.");
                        }
                    }
                    catch (Exception ex_tc) { errorBuilder.Append($" Error setting texture coordinates: {ex_tc.Message}."); Rhino.RhinoApp.WriteLine($"GLB Primitive Convert Error: Exception setting texture coordinates: {ex_tc.Message}"); mesh.TextureCoordinates.Clear(); }
                }
                else { errorBuilder.Append($" Texture coordinate (TEXCOORD_0) count mismatch ({uvAccessor.Count} vs {rhVertexCount}). Skipping TC assignment."); Rhino.RhinoApp.WriteLine($"GLB Primitive Convert Warning: Texture coordinate count mismatch ({uvAccessor.Count} vs {rhVertexCount}). Skipping TC assignment."); }
            }
            else { errorBuilder.Append(" Texture coordinates (TEXCOORD_0) not found in glTF primitive."); Rhino.RhinoApp.WriteLine($"GLB Primitive Convert Info: Texture coordinates (TEXCOORD_0) accessor not found in glTF primitive."); }


            var colorsAccessor = primitive.GetVertexAccessor("COLOR_0");
            // The argument 1.0 is used as alpha when the colour accessor holds only RGB.
            var glTFColors = colorsAccessor?.AsColorArray(1.0f);
            if (glTFColors != null)
            {
                if (glTFColors.Count == rhVertexCount)
                {
                    try
                    {
                        // Each channel is clamped to 0..1, multiplied by 255 and truncated, so 0.5
                        // becomes 127. Vector X, Y, Z and W map to red, green, blue and alpha.
                        mesh.VertexColors.SetColors(glTFColors.Select(c =>
                            System.Drawing.Color.FromArgb(
                                (int)(Math.Max(0, Math.Min(1, c.W)) * 255.0f),
                                (int)(Math.Max(0, Math.Min(1, c.X)) * 255.0f),
                                (int)(Math.Max(0, Math.Min(1, c.Y)) * 255.0f),
                                (int)(Math.Max(0, Math.Min(1, c.Z)) * 255.0f))).ToArray());
                    }
                    catch (Exception ex_vc) { errorBuilder.Append($" Error setting vertex colors: {ex_vc.Message}."); mesh.VertexColors.Clear(); }
                }
                else { errorBuilder.Append($" Vertex color (COLOR_0) count mismatch ({glTFColors.Count} vs {rhVertexCount}). Skipping."); }
            }

            Rhino.RhinoApp.WriteLine($"GLB Primitive Convert: Staging mesh created. V:{mesh.Vertices.Count}, F:{mesh.Faces.Count}, TC:{mesh.TextureCoordinates.Count}, N:{mesh.Normals.Count}, VC:{mesh.VertexColors.Count}. Attempting custom compact.");
            // Compaction drops vertices used only by the skipped faces, together with their
            // attributes.
            Mesh compactedMesh = CustomCompactMesh(mesh, ref errorBuilder);


            if (compactedMesh == null || compactedMesh.Faces.Count == 0)
            {
                errorBuilder.Append(" Mesh became null or empty after custom compaction.");
                primitiveError = errorBuilder.ToString();
                return null;
            }
            Rhino.RhinoApp.WriteLine($"GLB Primitive Convert: Custom compact done. V:{compactedMesh.Vertices.Count}, F:{compactedMesh.Faces.Count}, TC:{compactedMesh.TextureCoordinates.Count}, N:{compactedMesh.Normals.Count}, VC:{compactedMesh.VertexColors.Count}");

            // Normals are rebuilt when the count does not match, or when all of them are zero, as
            // the compaction placeholders are if nothing was copied.
            if (compactedMesh.Normals.Count != compactedMesh.Vertices.Count || compactedMesh.Normals.All(n => n.IsZero))
            {
                if (compactedMesh.Vertices.Count > 0)
                {
                    errorBuilder.Append(" Rebuilding normals on compacted mesh.");
                    compactedMesh.RebuildNormals();
                }
            }

            string validationInfo;
            // IsValidWithLog gives Rhino's own validity report. It is recorded, and the primitive
            // is dropped.
            if (!compactedMesh.IsValidWithLog(out validationInfo))
            {
                errorBuilder.Append(" Final compacted mesh validation failed: " + validationInfo);
                primitiveError = errorBuilder.ToString();
                Rhino.RhinoApp.WriteLine("GLB Primitive Convert Error: Compacted mesh validation failed: " + validationInfo);
                return null;
            }

            primitiveError = errorBuilder.ToString();

            Rhino.RhinoApp.WriteLine($"GLB Primitive Convert: Success. Vertices={compactedMesh.Vertices.Count}, Faces={compactedMesh.Faces.Count}, TCs={compactedMesh.TextureCoordinates.Count}");
            return compactedMesh;
        }

        private Rhino.Geometry.Transform ConvertMatrix4x4(System.Numerics.Matrix4x4 matrix)
        {
            Rhino.Geometry.Transform rhinoTransform = Rhino.Geometry.Transform.Identity;
            // System.Numerics uses row vectors (translation in M41..M43) and Rhino column vectors,
            // so the copy transposes; then the transform is taken into the Z-up axes the vertices
            // are already in, (x, y, z) -> (x, -z, y).
            rhinoTransform.M00 = matrix.M11; rhinoTransform.M01 = matrix.M21; rhinoTransform.M02 = matrix.M31; rhinoTransform.M03 = matrix.M41;
            rhinoTransform.M10 = matrix.M12; rhinoTransform.M11 = matrix.M22; rhinoTransform.M12 = matrix.M32; rhinoTransform.M13 = matrix.M42;
            rhinoTransform.M20 = matrix.M13; rhinoTransform.M21 = matrix.M23; rhinoTransform.M22 = matrix.M33; rhinoTransform.M23 = matrix.M43;
            rhinoTransform.M30 = matrix.M14; rhinoTransform.M31 = matrix.M24; rhinoTransform.M32 = matrix.M34; rhinoTransform.M33 = matrix.M44;
            // yUpToZUp maps (x, y, z) to (x, -z, y), and zUpToYUp is its inverse. Wrapping the
            // matrix between them gives the same motion in Z-up axes. A glTF translation of (0, 5,
            // 0) becomes (0, 0, 5).
            var yUpToZUp = Rhino.Geometry.Transform.Identity;
            yUpToZUp.M11 = 0; yUpToZUp.M12 = -1; yUpToZUp.M21 = 1; yUpToZUp.M22 = 0;
            var zUpToYUp = Rhino.Geometry.Transform.Identity;
            zUpToYUp.M11 = 0; zUpToYUp.M12 = 1; zUpToYUp.M21 = -1; zUpToYUp.M22 = 0;
            return yUpToZUp * rhinoTransform * zUpToYUp;
        }

        /// <summary>
        /// Applies the sRGB transfer curve to one clamped linear channel and rounds it to a byte.
        /// Linear 0.5 gives about 0.7354, which rounds to 188. Values up to 0.0031308 use the
        /// linear segment, so 0.002 gives 7.
        /// </summary>
        private byte LinearToSRgb(float linear)
        {
            linear = Math.Max(0.0f, Math.Min(1.0f, linear));
            float srgb = (linear <= 0.0031308f) ? (linear * 12.92f) : (1.055f * (float)Math.Pow(linear, 1.0 / 2.4) - 0.055f);
            return (byte)(Math.Max(0.0f, Math.Min(1.0f, srgb)) * 255.0f + 0.5f);
        }

        private Color ConvertLinearToSrgbColor(System.Numerics.Vector4 linearColor)
        {
            byte r = LinearToSRgb(linearColor.X);
            byte g = LinearToSRgb(linearColor.Y);
            byte b = LinearToSRgb(linearColor.Z);
            // Alpha is only clamped and rounded, not curved, since the transfer curve applies to
            // colour channels only.
            byte a = (byte)(Math.Max(0.0f, Math.Min(1.0f, linearColor.W)) * 255.0f + 0.5f);
            return Color.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// Blends each channel linearly with amt clamped to 0..1, and the byte cast truncates.
        /// Mixing (10, 10, 10) toward (200, 100, 0) at 0.5 gives (105, 55, 5).
        /// </summary>
        private Color InterpolateColor(Color cA, Color cB, float amt)
        {
            amt = Math.Max(0.0f, Math.Min(1.0f, amt));
            return Color.FromArgb((byte)(cA.A + (cB.A - cA.A) * amt), (byte)(cA.R + (cB.R - cA.R) * amt), (byte)(cA.G + (cB.G - cA.G) * amt), (byte)(cA.B + (cB.B - cA.B) * amt));
        }

        /// <summary>
        /// Empties the per-URL results and the log, and deletes every recorded temp folder together
        /// with its textures. A folder that cannot be deleted is logged and skipped, and the list
        /// of folders is emptied either way.
        /// </summary>
        private void ClearAggregatedResultsAndTempDirectories()
        {
            _perUrlMeshes?.Clear();
            _perUrlMaterials?.Clear();
            _perUrlMaterialNames?.Clear();
            _aggregatedInfo?.Clear();

            if (_tempRootDirectories != null && _tempRootDirectories.Any())
            {
                Rhino.RhinoApp.WriteLine($"GLB Loader: Deleting {_tempRootDirectories.Count} temp GLB folders...");
                // Iterates over a copy, so the loop never runs over a list that is being changed.
                foreach (var tempDirPath in _tempRootDirectories.ToList())
                {
                    try { if (Directory.Exists(tempDirPath)) Directory.Delete(tempDirPath, true); }
                    catch (Exception ex) { Rhino.RhinoApp.WriteLine($"Err del temp dir '{tempDirPath}': {ex.Message}"); }
                }
                _tempRootDirectories.Clear();
            }

            // Ensure lists are always initialized (even if empty)
            _perUrlMeshes = _perUrlMeshes ?? new List<List<Mesh>>();
            _perUrlMaterials = _perUrlMaterials ?? new List<List<Rhino.Display.DisplayMaterial>>();
            _perUrlMaterialNames = _perUrlMaterialNames ?? new List<List<string>>();
            _aggregatedInfo = _aggregatedInfo ?? new StringBuilder();
            _tempRootDirectories = _tempRootDirectories ?? new List<string>();
        }

        /// <summary>
        /// Disposes the bitmaps of the last processed URL and empties the list. A bitmap that fails
        /// to dispose is ignored, so the list is always emptied.
        /// </summary>
        private void DisposeAndClearBitmapsForCurrentGltf()
        {
            if (_bitmapsForCurrentGltf != null && _bitmapsForCurrentGltf.Any())
            {
                foreach (var bmp in _bitmapsForCurrentGltf)
                {
                    try { bmp?.Dispose(); } catch { }
                }
                _bitmapsForCurrentGltf.Clear();
            }
            _bitmapsForCurrentGltf = _bitmapsForCurrentGltf ?? new List<Bitmap>();
        }
        /// <summary>
        /// Cancels any running download and deletes the temp folders and bitmaps when the component
        /// leaves the document, so no texture files remain from its batches.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            ClearAggregatedResultsAndTempDirectories();
            DisposeAndClearBitmapsForCurrentGltf();
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Draws during Working as well as Done, so URLs finished so far appear while later ones
        /// are still downloading. Each mesh uses its stored material index when that index lies
        /// within its URL's list, and otherwise the last entry, the default material.
        /// </summary>
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (_currentState == RequestState.Done || _currentState == RequestState.Working)
            {
                if (_perUrlMeshes != null && _perUrlMaterials != null)
                {
                    for (int i = 0; i < _perUrlMeshes.Count; i++)
                    {
                        var meshesForThisUrl = _perUrlMeshes[i];
                        var materialsForThisUrl = _perUrlMaterials[i];

                        if (meshesForThisUrl != null && materialsForThisUrl != null && meshesForThisUrl.Any())
                        {
                            // The last index holds the default material that ProcessMaterials
                            // appends. -1 marks a URL without materials.
                            int defaultMatIdx = materialsForThisUrl.Any() ? Math.Max(0, materialsForThisUrl.Count - 1) : -1;

                            for (int j = 0; j < meshesForThisUrl.Count; j++)
                            {
                                var mesh = meshesForThisUrl[j];
                                if (mesh != null && mesh.IsValid)
                                {
                                    Rhino.Display.DisplayMaterial mat = null;
                                    if (defaultMatIdx != -1)
                                    {
                                        int matIdx = defaultMatIdx;
                                        if (mesh.UserDictionary.TryGetInteger("MaterialIndex", out int storedMatIdx) && storedMatIdx >= 0 && storedMatIdx < materialsForThisUrl.Count)
                                        {
                                            matIdx = storedMatIdx;
                                        }
                                        mat = materialsForThisUrl[matIdx];
                                    }
                                    else
                                    {
                                        // Fallback if materialsForThisUrl is empty - use default material
                                        mat = args.ShadeMaterial;
                                    }

                                    args.Display.DrawMeshShaded(mesh, mat);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places model files on a square-ish grid, filled row by row with ceil(sqrt(n)) columns.
        /// With 10 files there are 4 columns, so file 9 sits in column 1, row 2 and moves by (1200,
        /// 2400, 0). A single file, or an invalid index or total, gets no offset.
        /// </summary>
        private static Rhino.Geometry.Transform GetGridTranslation(int modelFileIndex, int totalModelFiles, double spacing)
        {
            if (totalModelFiles <= 0 || modelFileIndex < 0) return Rhino.Geometry.Transform.Identity;
            if (totalModelFiles == 1) return Rhino.Geometry.Transform.Identity;

            int gridColsPerRow = (int)Math.Ceiling(Math.Sqrt(totalModelFiles));
            // Guards the division in the modulo and quotient below.
            if (gridColsPerRow == 0) gridColsPerRow = 1;

            int col = modelFileIndex % gridColsPerRow;
            int row = modelFileIndex / gridColsPerRow;

            double translationX = col * spacing;
            double translationY = row * spacing;

            return Rhino.Geometry.Transform.Translation(new Rhino.Geometry.Vector3d(translationX, translationY, 0));
        }

        /// <summary>
        /// Runs only when the batch is Done and at least one mesh exists. Each mesh becomes a
        /// document object named from its glTF mesh name. A document material is created once per
        /// (URL index, material index) pair and shared by every mesh using that pair. Meshes whose
        /// material could not be added take their material from the layer.
        /// </summary>
        public override void BakeGeometry(Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, List<Guid> obj_ids)
        {
            if (_currentState != RequestState.Done || _perUrlMeshes == null || _perUrlMaterials == null || _perUrlMaterialNames == null || !_perUrlMeshes.Any(list => list != null && list.Any()))
            {
                Rhino.RhinoApp.WriteLine("GLB Loader Bake: No valid data to bake.");
                return;
            }

            Rhino.DocObjects.ObjectAttributes parentObjectAttrs = att ?? doc.CreateDefaultAttributes();
            // Keys look like "2_0", meaning URL index 2 and material index 0, so equal material
            // indices from different files never share a document material.
            var sharedRhinoMaterialIndices = new Dictionary<string, int>();

            // Process each "file"/batch result
            for (int fileBatchIndex = 0; fileBatchIndex < _perUrlMeshes.Count; fileBatchIndex++)
            {
                var meshesForThisFile = _perUrlMeshes[fileBatchIndex];
                var materialsForThisFile = _perUrlMaterials[fileBatchIndex];
                var materialNamesForThisFile = _perUrlMaterialNames[fileBatchIndex];

                if (meshesForThisFile == null || !meshesForThisFile.Any()) continue;

                // The last entry is the default material, used when a mesh's stored index is
                // missing or out of range.
                int defaultMatIdx = materialsForThisFile != null && materialsForThisFile.Any() ? Math.Max(0, materialsForThisFile.Count - 1) : -1;

                for (int meshIdx = 0; meshIdx < meshesForThisFile.Count; meshIdx++)
                {
                    var mesh = meshesForThisFile[meshIdx];
                    if (mesh == null || !mesh.IsValid) continue;

                    int finalRhinoMatIndex = -1;

                    if (defaultMatIdx != -1)
                    {
                        int matIdxFromMeshDict = defaultMatIdx;
                        if (mesh.UserDictionary.TryGetInteger("MaterialIndex", out int storedMatIdx) && storedMatIdx >= 0 && storedMatIdx < materialsForThisFile.Count)
                        {
                            matIdxFromMeshDict = storedMatIdx;
                        }

                        string cacheKey = $"{fileBatchIndex}_{matIdxFromMeshDict}";
                        if (sharedRhinoMaterialIndices.TryGetValue(cacheKey, out int cachedIdx))
                        {
                            finalRhinoMatIndex = cachedIdx;
                        }
                        else
                        {
                            var displayMat = materialsForThisFile[matIdxFromMeshDict];
                            string preferredName = materialNamesForThisFile.Count > matIdxFromMeshDict
                                ? materialNamesForThisFile[matIdxFromMeshDict]
                                : $"Baked_GLB{fileBatchIndex}_Mat_{matIdxFromMeshDict}";

                            // Get the filename from the original input URL
                            string fileName = "GLB";
                            // Takes the file name from the URL path without extension, so a path
                            // ending in chair.glb gives "chair". Without a parsable URL the prefix
                            // stays "GLB".
                            if (fileBatchIndex < _inputUrlsSnapshot.Count && Uri.TryCreate(_inputUrlsSnapshot[fileBatchIndex], UriKind.Absolute, out Uri fileUri))
                            {
                                fileName = Path.GetFileNameWithoutExtension(fileUri.AbsolutePath);
                            }

                            // A material named Wood from that file becomes chair_Wood.
                            preferredName = fileName + "_" + preferredName;

                            var rhinoMat = ConvertDisplayMaterialToDocMaterial(displayMat, preferredName, doc);
                            if (rhinoMat != null)
                            {
                                // A failed Add leaves finalRhinoMatIndex at -1 and caches nothing,
                                // so the next mesh with the same key tries again.
                                int newMatIdInDoc = doc.Materials.Add(rhinoMat);
                                if (newMatIdInDoc >= 0)
                                {
                                    finalRhinoMatIndex = newMatIdInDoc;
                                    sharedRhinoMaterialIndices[cacheKey] = finalRhinoMatIndex;
                                }
                            }
                        }
                    }

                    // Each mesh gets its own copy, so setting a name or material never changes the
                    // caller's attributes or another mesh's.
                    var currentMeshAttrs = parentObjectAttrs.Duplicate();
                    if (mesh.UserDictionary.TryGetString("glTFMeshName", out string gltfMeshName))
                        currentMeshAttrs.Name = gltfMeshName;
                    else
                    {
                        // Fallback name with file info and mesh index
                        if (fileBatchIndex < _inputUrlsSnapshot.Count && Uri.TryCreate(_inputUrlsSnapshot[fileBatchIndex], UriKind.Absolute, out Uri fileUri))
                        {
                            string fileName = Path.GetFileNameWithoutExtension(fileUri.AbsolutePath);
                            currentMeshAttrs.Name = fileName + $"_Mesh_{meshIdx}";
                        }
                    }

                    if (finalRhinoMatIndex >= 0)
                    {
                        currentMeshAttrs.MaterialIndex = finalRhinoMatIndex;
                        currentMeshAttrs.MaterialSource = Rhino.DocObjects.ObjectMaterialSource.MaterialFromObject;
                    }
                    else
                    {
                        currentMeshAttrs.MaterialSource = Rhino.DocObjects.ObjectMaterialSource.MaterialFromLayer;
                    }

                    Guid id = doc.Objects.AddMesh(mesh, currentMeshAttrs);
                    // Only objects actually added are reported back, as Grasshopper records these
                    // IDs as the baked objects.
                    if (id != Guid.Empty) obj_ids.Add(id);
                }
            }
        }

        /// <summary>
        /// Copies colours, transparency and shine into a new document material with a name not yet
        /// in the document. Shine goes from the display range 0..100 to 0..255, so 75 becomes
        /// 191.25. An existing texture file is copied to a shared temp folder, away from the
        /// per-batch folders deleted on input change, and the material points at the copy.
        /// </summary>
        private Rhino.DocObjects.Material ConvertDisplayMaterialToDocMaterial(Rhino.Display.DisplayMaterial displayMat, string preferredName, Rhino.RhinoDoc doc)
        {
            if (displayMat == null) return null;
            var newDocMat = new Rhino.DocObjects.Material();
            string actualMatName = preferredName;
            int suffix = 1;
            // Tries the suffixes "(1)", "(2)" and so on. Past 1000 it switches to an
            // eight-character random suffix and stops looking.
            while (doc.Materials.Find(actualMatName, true) >= 0)
            {
                actualMatName = $"{preferredName} ({suffix++})";
                if (suffix > 1000) { actualMatName = preferredName + "_" + Guid.NewGuid().ToString("N").Substring(0, 8); break; }
            }
            newDocMat.Name = actualMatName;

            newDocMat.DiffuseColor = displayMat.Diffuse;
            newDocMat.SpecularColor = displayMat.Specular;
            newDocMat.EmissionColor = displayMat.Emission;
            newDocMat.Transparency = displayMat.Transparency;
            newDocMat.Shine = Rhino.RhinoMath.Clamp(displayMat.Shine * 2.55, 0, 255);
            // The argument true asks for the texture of the front material, where
            // ConvertGltfMaterial attached it.
            var bitmapTexture = displayMat.GetBitmapTexture(true);

            if (bitmapTexture != null)
            {
                // Check if the texture has a valid file path (not in memory)
                if (!string.IsNullOrEmpty(bitmapTexture.FileReference?.FullPath) && File.Exists(bitmapTexture.FileReference.FullPath))
                {
                    // Save texture to actual file and update the Rhino document's texture path
                    string texturePath = bitmapTexture.FileReference.FullPath;
                    try
                    {
                        // Create a texture directory in the temp folder
                        string textureDir = Path.Combine(Path.GetTempPath(), "GrasshopperBakedGlbTextures");
                        Directory.CreateDirectory(textureDir);

                        // Copy texture to the new location
                        string originalFileName = Path.GetFileName(texturePath);
                        string newTexturePath = Path.Combine(textureDir, originalFileName);
                        // The copy keeps the temp file name and overwrites a file of the same name
                        // left by an earlier bake.
                        File.Copy(texturePath, newTexturePath, true);

                        // Set the texture path to the new location
                        newDocMat.SetBitmapTexture(newTexturePath);
                    }
                    catch (Exception texEx)
                    {
                        // A failed copy is only logged. The material is still returned without a
                        // texture.
                        Rhino.RhinoApp.WriteLine($"GLB Bake TexCopyErr '{Path.GetFileName(texturePath)}': {texEx.Message}");
                    }
                }
            }
            return newDocMat;
        }
        /// <summary>
        /// Requests a new solve of this component.
        /// </summary>
        private void af()
        {
            ExpireSolution(true);
        }
    }
}
