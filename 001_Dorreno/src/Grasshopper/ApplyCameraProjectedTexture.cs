using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;
using Dorreno.Templates; // Base classes and RequestState
using Dorreno.Grasshopper.Properties;

namespace Dorreno.Grasshopper
{
    /// <summary>
    /// Grasshopper component to apply texture coordinates based on the active camera view
    /// and optionally download an image texture from a URL.
    /// </summary>
    public class ApplyCameraProjectedTexture : GH_Component_HTTPAsync
    {
        // --- Fields for Async Operation & State ---
        private Mesh _inputMeshCache;
        private string _imageUrl; // Stores the currently processed URL input
        private string _lastProcessedImageUrl; // Stores the URL actually downloaded/processed

        // --- Fields for Download Data & Results ---
        private string _tempTextureFile; // Path to the *saved* temp image
        private Mesh _outputMesh; // The mesh with UVs applied
        private DisplayMaterial _outputMaterial; // Material from the downloaded image
        private byte[] _downloadedBytes; // Store raw downloaded bytes
        private string _resultInfo; // Store status/error info for output hint or bake message

        // --- Cancellation Token Source ---
        private CancellationTokenSource _cts;

        /// <summary>
        /// Constructor for the ApplyCameraProjectedTexture component.
        /// </summary>
        public ApplyCameraProjectedTexture()
          : base("Projected Texture", "ProjTex",
            "Applies texture coordinates to a mesh based on the active camera. " +
            "Optionally downloads an image URL and applies it as a material.",
            "Dorreno", "Utils")
        {
        }

        /// <summary>
        /// GUID for this component. Keep consistent.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4efb27fa-c09b-4710-9a67-7d9f7ce057b1");

        /// <summary>
        /// Sets the exposure of the component in the UI.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Gets the icon for the component.
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                // Each access decodes a new Bitmap from the embedded resource bytes. The copy keeps
                // its own pixels, so it outlives the stream it was decoded from.
                using (var stream = new MemoryStream(Properties.Resources.ProjectIcon))
                using (var decoded = new Bitmap(stream))
                {
                    return new Bitmap(decoded);
                }
            }
        }

        /// <summary>
        /// Registers input parameters.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Mesh to apply texture coordinates and material to", GH_ParamAccess.item);
            pManager.AddTextParameter("Image URL", "Url", "Optional URL of the texture image to download and apply", GH_ParamAccess.item);
            // Make URL optional for UV-only mode
            pManager[1].Optional = true;
        }

        /// <summary>
        /// Registers output parameters.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
             // Output order and names must match the DA.SetData("Mesh"/"Material") calls.
             pManager.AddMeshParameter("Mesh", "M", "Mesh with projected texture coordinates", GH_ParamAccess.item);
             pManager.AddGenericParameter("Material", "Mat", "DisplayMaterial created from the downloaded image (if URL provided)", GH_ParamAccess.item);
        }

        /// <summary>
        /// This method is called when the component needs to compute.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // --- 1. Get Inputs & Detect Changes ---
            Mesh currentMesh = null;
            string currentImageUrl = null;

            // The mesh is required. Without it the solve ends and outputs are left unset.
            if (!DA.GetData("Mesh", ref currentMesh)) return; // Essential
            DA.GetData("Image URL", ref currentImageUrl); // Optional

            // True when nothing is cached yet, the input is null, or the input differs from the
            // cached mesh.
            bool meshChanged = _inputMeshCache == null || currentMesh == null || !GeometryBase.GeometryEquals(_inputMeshCache, currentMesh);
            bool urlChanged = _imageUrl != currentImageUrl;
            bool inputMeshBecameNull = currentMesh == null;

            // Use inherited _currentState
            if (meshChanged || urlChanged || inputMeshBecameNull)
            {
                // Reset state on any relevant input change
                RhinoApp.WriteLine($"ProjectedTexture: Input change detected (Mesh: {meshChanged}, URL: {urlChanged}, Cleared: {inputMeshBecameNull}). Resetting.");
                // Cancel before clearing so the pending continuation sees the token as cancelled
                // and leaves the state alone instead of storing bytes for an old URL.
                _cts?.Cancel(); // Cancel any ongoing download
                _cts?.Dispose();
                _cts = null;
                bool hadOutputs = _outputMesh != null || _outputMaterial != null;
                // This deletes the temp texture file as well as dropping the cached mesh and
                // material.
                ClearResultsAndFiles(clearMesh: true); // Clear previous outputs
                _currentState = RequestState.Off;
                _lastProcessedImageUrl = null;
                _resultInfo = null;
                Message = "Input Changed";
                ClearRuntimeMessages();

                // Update cache values AFTER clearing
                _inputMeshCache = currentMesh?.DuplicateMesh();
                _imageUrl = currentImageUrl;

                // Don't solve yet if mesh is null
                if (inputMeshBecameNull || currentMesh == null || !currentMesh.IsValid) {
                     AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input mesh is missing or invalid.");
                     // Asks for a reset pass only if outputs existed, scheduled after this solution
                     // because a component must not expire itself while it is being solved.
                     _shouldExpire = hadOutputs; // Expire only if something was cleared
                     if (_shouldExpire) OnPingDocument()?.ScheduleSolution(1, d => ExpireSolution(false));
                     return;
                }
                _shouldExpire = true; // Expire now to restart async process if needed
            }

            // Use inherited _shouldExpire
            if (_shouldExpire) {
                // Async results are read only on a solve that was flagged for expiry, either by
                // the continuation or by an input reset. True means the outputs for this pass are
                // already set.
                bool requestCompleted = ProcessAsyncState(DA);
                _shouldExpire = false; // Reset flag after handling
                if (requestCompleted) return; // Stop if async request finished/errored
            }

             // Use inherited _currentState
             if (_currentState == RequestState.Requesting || _currentState == RequestState.Working) {
                Message = $"{_currentState.ToString()}...";
                if (_outputMesh != null) DA.SetData("Mesh", _outputMesh);
                if (_outputMaterial != null) DA.SetData("Material", new GH_Material(_outputMaterial));
                // Clearing the flag here means a solve during a download never re-enters
                // ProcessAsyncState. Only the continuation sets it again.
                _shouldExpire = false; // Only expire if not controlled by ProcessAsyncState
                return; // Output cached data while processing
             }

            // --- 3. Perform UV Calculation ---
            // Compute UVs based on current input mesh, regardless of URL state
            if (_inputMeshCache == null || !_inputMeshCache.IsValid) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input mesh is missing or invalid.");
                return;
            }
            _outputMesh = CalculateProjectedUVs(_inputMeshCache);
            if (_outputMesh == null) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to calculate texture coordinates.");
                // Both outputs are cleared so that a failed UV pass never shows an old mesh or
                // material.
                ClearResultsAndFiles(); DA.SetData("Mesh", null); DA.SetData("Material", null); return; // Ensure outputs cleared
            }
            DA.SetData("Mesh", _outputMesh); // Set intermediate result

            // --- 4. Async Operation Management ---
            if (!string.IsNullOrWhiteSpace(_imageUrl) && _currentState == RequestState.Off)
            {
                 // Basic URL validation
                if (!Uri.TryCreate(_imageUrl, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) {
                     AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid URL scheme. Only http and https are supported.");
                     _currentState = RequestState.Error; Message = "Invalid URL";
                     ClearResultsAndFiles(clearMesh: false); DA.SetData("Material", null);
                     return;
                }

                RhinoApp.WriteLine($"ProjectedTexture: Starting download for URL: {_imageUrl}");
                _cts = new CancellationTokenSource();
                // Recorded at request time. Later passes compare it with _imageUrl to decide
                // whether the material still matches the current input.
                _lastProcessedImageUrl = _imageUrl;
                _resultInfo = "Downloading...";
                _currentState = RequestState.Requesting;
                // The flag stays false until ProcessDownloadResult sets it, so intermediate solves
                // only output cached data.
                _shouldExpire = false; // We will expire when the task completes
                Message = "Requesting...";
                ClearRuntimeMessages();

                // Timeout in milliseconds: 30000 ms = 30 s.
                int timeout = 30000; // 30 seconds
                // The continuation gets this request's own token: by the time it runs, an input
                // change may have cancelled and replaced _cts.
                var token = _cts.Token;
                GETBytesAsync(_lastProcessedImageUrl, null, timeout, token)
                   .ContinueWith(task => ProcessDownloadResult(task, token), TaskScheduler.Default);

                // No material is output until the downloaded bytes have been turned into a
                // DisplayMaterial on a later pass.
                DA.SetData("Material", null); // Ensure no material output yet
                return;
            }
             // If already downloaded for this URL or URL is empty, output cached results/state
            else if (_outputMaterial != null && _lastProcessedImageUrl == _imageUrl)
            {
                DA.SetData("Material", new GH_Material(_outputMaterial));
            } else {
                // If URL is empty or state is idle, ensure no stale material is output
                 DA.SetData("Material", null);
            }

            // Reset state if we have nothing else to do
            if (_currentState == RequestState.Off || _currentState == RequestState.Idle) {
                Message = "Ready";
                _currentState = RequestState.Idle;
            }
        }

        /// <summary>
        /// Processes the component's state, typically after an async operation or input change.
        /// Sets final outputs and updates message based on the current state.
        /// </summary>
        /// <param name="DA">The data access object used in the current solve instance.</param>
        /// <returns>True if the current async state means the solve instance should end, false otherwise.</returns>
        private bool ProcessAsyncState(IGH_DataAccess DA)
        {
            // Captured before the switch. A Done result is output only when the URL that produced
            // it equals the current input.
            bool sameUrlResult = _imageUrl == _lastProcessedImageUrl;

            // Handle case where mesh became invalid after async operation might have started
            if (_inputMeshCache == null) {
                ClearResultsAndFiles(true); // Clear everything if input mesh vanished
                DA.SetData("Mesh", null);
                DA.SetData("Material", null);
                Message = "Invalid Mesh";
                _currentState = RequestState.Idle; // Reset state
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input mesh became invalid.");
                return true;
            }

            // Always output the UV mesh if it exists
            if (_outputMesh != null) DA.SetData("Mesh", _outputMesh);
            else DA.SetData("Mesh", null); // Should not happen if input mesh exists

            switch (_currentState) {
                case RequestState.Downloaded:
                    RhinoApp.WriteLine("ProjectedTexture: Processing downloaded image bytes...");
                    // Working is set during the synchronous conversion below. It does not last
                    // past this call.
                    _currentState = RequestState.Working;
                    Message = "Processing...";

                    // Load material from bytes directly
                    _outputMaterial = CreateMaterialFromBytes(_downloadedBytes, _imageUrl);
                    // The raw bytes are dropped whether or not conversion succeeded, so a retry
                    // needs a new download.
                    _downloadedBytes = null; // Clear raw bytes after processing attempt

                    if (_outputMaterial != null) {
                         _resultInfo = "Material created successfully.";
                         _currentState = RequestState.Done;
                         RhinoApp.WriteLine($"ProjectedTexture: Material created from {_lastProcessedImageUrl}");
                         Message = "Done";
                         DA.SetData("Material", new GH_Material(_outputMaterial)); // Set new result
                    } else {
                         _currentState = RequestState.Error;
                         Message = "Error Processing";
                         // CreateMaterialFromBytes stores its own failure reason in _resultInfo.
                         // The fallback text is used only if that reason is null.
                         AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _resultInfo ?? "Failed to create material from downloaded image.");
                         ClearResultsAndFiles(clearMesh: false); // Keep UV mesh, clear material results
                         DA.SetData("Material", null); // Ensure material output is cleared
                    }
                    // False lets SolveInstance go on to recompute UVs and run the remaining steps
                    // for this pass.
                    return false; // Continue solve instance

                case RequestState.Done:
                    Message = "Done";
                    // Only output stale material if it corresponds to the current URL input
                    if (sameUrlResult && _outputMaterial != null) DA.SetData("Material", new GH_Material(_outputMaterial));
                    else {
                        DA.SetData("Material", null); // Clear output if URL mismatch
                        if (!sameUrlResult) Message = "Stale Material"; // Update message
                    }
                    // Returning to Idle means the next ordinary solve will not repeat this branch.
                    _currentState = RequestState.Idle;
                    return true; // Solution complete

                case RequestState.Error:
                    Message = "Error";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _resultInfo ?? "An unknown error occurred.");
                     DA.SetData("Material", null); // Ensure material output is cleared
                    // Going Idle, not Off, means SolveInstance will not restart the download for
                    // the same URL until an input change resets the state to Off.
                    _currentState = RequestState.Idle; // Ready for retry
                    return true; // Solution complete

                 case RequestState.Canceled:
                    Message = "Canceled";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _resultInfo ?? "Operation canceled.");
                    DA.SetData("Material", null); // Ensure material output is cleared
                    _currentState = RequestState.Idle;
                    return true; // Solution complete

                default:
                    // For Idle, Off, Requesting, Working states, do nothing here, handled in SolveInstance
                    return false; // Continue solve instance processing
            }
        }

        /// <summary>
        /// Processes the result of the GETBytesAsync task. Called from ContinueWith.
        /// </summary>
        private void ProcessDownloadResult(Task<byte[]> task, CancellationToken token)
        {
            // A cancel comes from an input change or a removal, which has already reset the state
            // and may have started a newer download that owns it now, so a cancelled download
            // leaves it alone.
            if (token.IsCancellationRequested) return;
            try
            {
                // Checked before the task status, so a cancellation requested through the token
                // since the check above is reported as Canceled, even if the task also faulted.
                if (token.IsCancellationRequested)
                {
                     _resultInfo = "Download canceled.";
                     _currentState = RequestState.Canceled;
                     RhinoApp.WriteLine($"ProjectedTexture: Download Canceled for URL: {_lastProcessedImageUrl}");
                     ClearResultsAndFiles(clearMesh: false); // Keep UVs
                }
                else if (task.IsCanceled)
                {
                     _resultInfo = "Download task canceled.";
                     _currentState = RequestState.Canceled;
                     RhinoApp.WriteLine($"ProjectedTexture: Download Task Canceled (Task Status) for URL: {_lastProcessedImageUrl}");
                     ClearResultsAndFiles(clearMesh: false);
                }
                else if (task.IsFaulted)
                {
                     // GetBaseException unwraps the AggregateException so the message shows the
                     // HTTP or socket error instead of the wrapper.
                     var ex = task.Exception?.GetBaseException() ?? task.Exception ?? new Exception("Unknown download error");
                     _resultInfo = $"Download Error: {ex.Message}";
                     _currentState = RequestState.Error;
                     RhinoApp.WriteLine($"ProjectedTexture: Download Faulted for URL: {_lastProcessedImageUrl}\nError: {task.Exception}");
                     ClearResultsAndFiles(clearMesh: false);
                }
                else
                {
                    // Reading Result is safe here because the faulted and cancelled cases were
                    // handled above.
                    _downloadedBytes = task.Result;

                    // A zero-length body counts as an error, because there is nothing to save as
                    // an image.
                    if (_downloadedBytes == null || _downloadedBytes.Length == 0)
                    {
                        _resultInfo = "Download Error: Received empty response.";
                        _currentState = RequestState.Error;
                        RhinoApp.WriteLine($"ProjectedTexture: Download Error - Empty response for URL: {_lastProcessedImageUrl}");
                        ClearResultsAndFiles(clearMesh: false);
                    }
                    else
                    {
                         RhinoApp.WriteLine($"ProjectedTexture: Download complete ({_downloadedBytes.Length} bytes) for URL: {_lastProcessedImageUrl}. Ready to process.");
                         _resultInfo = "Download complete.";
                         // Downloaded is picked up by ProcessAsyncState on the re-solve triggered
                         // in finally.
                         _currentState = RequestState.Downloaded;
                        // No temp file needed here, handled in ProcessAsyncState
                    }
                }
            } catch (Exception ex) {
                _resultInfo = $"Internal Continuation Error: {ex.Message}";
                _currentState = RequestState.Error;
                ClearResultsAndFiles(clearMesh: false);
                RhinoApp.WriteLine($"ProjectedTexture: Internal Error in Continuation for URL: {_lastProcessedImageUrl}\nError: {ex}");
            } finally {
                // Only dispose the source if it still belongs to this download. A newer request
                // may have replaced _cts, and its source must stay live.
                if (_cts != null && _cts.Token == token) {
                    _cts.Dispose();
                    _cts = null;
                }
                // Setting the flag before expiring makes the next SolveInstance go through
                // ProcessAsyncState and pick up the state set above.
                _shouldExpire = true;
                // Ensure the solution expires on the UI thread after setting _shouldExpire
                RhinoApp.InvokeOnUiThread((Action)(() => ExpireSolution(true)));
            }
        }

        /// <summary>
        /// Calculates UV coordinates for a mesh based on the active Rhino camera view.
        /// </summary>
        /// <param name="inputMesh">The mesh to calculate UVs for.</param>
        /// <returns>A new mesh with UVs, or null if calculation fails.</returns>
        private Mesh CalculateProjectedUVs(Mesh inputMesh) {
            // Returns a new mesh and leaves the input untouched. Null means failure, with the
            // reason kept in _resultInfo.
            if (inputMesh == null || !inputMesh.IsValid) return null;

            // Get the active view more defensively
            var activeView = RhinoDoc.ActiveDoc?.Views?.ActiveView;
             if (activeView == null) {
                 _resultInfo = "No active Rhino view found for UV projection.";
                 return null;
             }
            var viewport = activeView.ActiveViewport;
             if (viewport == null) {
                 _resultInfo = "Could not get viewport details from the active view.";
                 return null;
            }

            System.Drawing.Rectangle screenPort;
            try {
                 screenPort = viewport.Bounds;
                 // Width and height are divisors below, so zero would give infinite or NaN UVs.
                 if (screenPort.Width <= 0 || screenPort.Height <= 0) {
                     _resultInfo = "Active viewport has zero width or height.";
                     return null;
                 }
            } catch (Exception ex) {
                 _resultInfo = "Failed to get viewport bounds: " + ex.Message;
                 return null;
            }

            var mesh = inputMesh.DuplicateMesh();
            mesh.TextureCoordinates.Clear();
            // Setting capacity up front avoids repeated growth while one coordinate per vertex is
            // added.
            mesh.TextureCoordinates.Capacity = mesh.Vertices.Count;

            float width = screenPort.Width;
            float height = screenPort.Height;
            bool calculationOk = true;

            for (int i = 0; i < mesh.Vertices.Count; i++) {
                try {
                    Point3d pt = mesh.Vertices[i];
                    Point2d screenPoint = viewport.WorldToClient(pt);
                    // Screen pixels are mapped to the 0..1 range. For example, x=200 in an 800 px
                    // wide viewport gives s=0.25.
                    double s = screenPoint.X / width;
                    // Client Y grows downward while texture t grows upward. For example, y=150 in
                    // a 600 px high viewport gives t=1-0.25=0.75.
                    double t = 1.0 - (screenPoint.Y / height); // Flip Y for UV

                    // Vertices outside the view are pinned to the texture edge instead of getting
                    // coordinates outside 0..1.
                    s = Math.Max(0.0, Math.Min(1.0, s)); // Clamp
                    t = Math.Max(0.0, Math.Min(1.0, t));

                    mesh.TextureCoordinates.SetTextureCoordinate(i, new Point2f((float)s, (float)t));
                } catch (Exception ex) {
                     _resultInfo = $"Error calculating UV for vertex {i}: {ex.Message}";
                     calculationOk = false;
                     // One failing vertex abandons the whole mesh, so a partly filled UV set is
                     // never returned.
                     break;
                }
            }

             // The message is reset here whether or not the loop succeeded.
             _resultInfo = null;
             if (!calculationOk) return null;

             return mesh;
        }

        /// <summary>
        /// Creates a DisplayMaterial from image byte data by saving to temp file.
        /// Returns null if bytes are invalid or processing fails.
        /// </summary>
        private DisplayMaterial CreateMaterialFromBytes(byte[] imageBytes, string sourceUrl) {
            // Null or empty data yields null, and no temp file is created.
            if (imageBytes == null || imageBytes.Length == 0) {
                 _resultInfo = "Cannot create material: Image data is empty.";
                 return null;
            }
            string fullTempPath = null;
            try {
                // Only one temp texture is kept per component. The previous one is deleted before
                // a new one is written.
                DisposeTemporaryFile(); // Remove previous temp file first

                // Determine extension (simple check)
                string extension = GetExtensionFromUrlOrBytes(sourceUrl, imageBytes);
                // The GUID makes the name unique, so several components or repeated downloads
                // never overwrite each other's file.
                string filename = $"gh_proj_tex_{Guid.NewGuid()}{extension}";
                fullTempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), filename);

                RhinoApp.WriteLine($"ProjectedTexture: Attempting to save raw bytes ({imageBytes.Length}) directly to: {fullTempPath}");
                // The bytes are saved unchanged, with no decoding or re-encoding. The extension is
                // the only format hint Rhino gets.
                File.WriteAllBytes(fullTempPath, imageBytes); // Save raw bytes

                // Verified after writing so that a missing or empty file fails here rather than
                // silently inside SetBitmapTexture.
                if (!File.Exists(fullTempPath) || new FileInfo(fullTempPath).Length == 0) {
                     throw new IOException("Failed to write image data correctly to '" + fullTempPath + "'. File missing or empty.");
                }
                // The path is stored only after a successful write, so DisposeTemporaryFile and
                // bake never see a half-written file.
                _tempTextureFile = fullTempPath; // Store successful temp path
                RhinoApp.WriteLine($"ProjectedTexture: Successfully saved raw image to: {_tempTextureFile}");

                // Now try setting the texture using the saved file path
                var dispMat = new DisplayMaterial();
                // On failure, a material is still returned so the mesh previews. Magenta with no
                // shine marks the texture as not loaded.
                if (!dispMat.SetBitmapTexture(_tempTextureFile, true)) {
                     RhinoApp.WriteLine($"ProjectedTexture Warning: Rhino's SetBitmapTexture failed for file: {_tempTextureFile}. The image format might be unsupported by Rhino Materials, even if saved.");
                     _resultInfo = $"Material created, but texture failed to load: {_tempTextureFile}. Format unsupported?";
                     dispMat.Diffuse = System.Drawing.Color.Magenta; // Indicate failure
                     dispMat.Shine = 0;
                } else {
                    // The texture is shown over the diffuse colour, so white leaves the image
                    // colours unchanged.
                    dispMat.Diffuse = System.Drawing.Color.White; // Use white diffuse for better texture display
                    dispMat.Shine = 30; // Add some reasonable shine
                     _resultInfo = "Material created."; // Success
                }
                return dispMat;
            } catch (IOException ioEx) {
                _resultInfo = $"File system error creating material image: {ioEx.Message}";
                RhinoApp.WriteLine($"ProjectedTexture IO Error creating material: {ioEx.GetType().Name} - {ioEx.Message}");
                if (!string.IsNullOrEmpty(fullTempPath)) RhinoApp.WriteLine($" ---> Failed path was: {fullTempPath}");
                // A partly written file is removed too, since no path to it is kept.
                if (!string.IsNullOrEmpty(fullTempPath) && File.Exists(fullTempPath)) { try { File.Delete(fullTempPath); } catch { /* ignore */ } }
                _tempTextureFile = null; // Ensure path cleared on error
                return null;
            } catch (Exception ex) {
                 _resultInfo = $"Failed to create material from image data: {ex.Message}";
                 RhinoApp.WriteLine($"ProjectedTexture Error creating material: {ex.GetType().Name} - {ex.Message}");
                 if (!string.IsNullOrEmpty(fullTempPath)) RhinoApp.WriteLine($" ---> Failed path was: {fullTempPath}");
                  // Best-effort removal. A delete failure must not replace the original error
                  // message.
                  if (!string.IsNullOrEmpty(fullTempPath) && File.Exists(fullTempPath)) { try { File.Delete(fullTempPath); } catch { /* ignore */ } }
                  _tempTextureFile = null; // Ensure path cleared on error
                 return null;
            }
        }

         /// <summary>
         /// Attempts to determine a file extension from URL or byte content.
         /// </summary>
         private string GetExtensionFromUrlOrBytes(string url, byte[] bytes) {
             // Try URL first (use simple extension check)
             try {
                 // The URL path is tried first. Query strings are not part of AbsolutePath, so
                 // "a.png?x=1" still yields ".png".
                 if (!string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri)) {
                     string ext = System.IO.Path.GetExtension(uri.AbsolutePath)?.ToLowerInvariant();
                     if (!string.IsNullOrEmpty(ext)) {
                         // Rhino SetBitmapTexture likely needs specific supported formats
                         if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp" || ext == ".gif" || ext == ".tif" || ext == ".tiff") {
                              RhinoApp.WriteLine($"ProjectedTexture Debug: Using extension '{ext}' from URL.");
                            return ext;
                         }
                     }
                }
             } catch { /* Ignore URI parsing errors */ }

             // Fallback to simple byte signature check
            if (bytes != null && bytes.Length > 4) {
                 // Order matters only for speed. The signatures tested below do not overlap.
                 if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) { RhinoApp.WriteLine("ProjectedTexture Debug: Detected JPG from bytes."); return ".jpg"; } // JPG
                 if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) { RhinoApp.WriteLine("ProjectedTexture Debug: Detected PNG from bytes."); return ".png"; } // PNG
                 if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38) { RhinoApp.WriteLine("ProjectedTexture Debug: Detected GIF from bytes."); return ".gif"; } // GIF
                 if (bytes[0] == 0x42 && bytes[1] == 0x4D) { RhinoApp.WriteLine("ProjectedTexture Debug: Detected BMP from bytes."); return ".bmp"; } // BMP ("BM")
                 if ((bytes[0] == 0x49 && bytes[1] == 0x49 && bytes[2] == 0x2A && bytes[3] == 0x00) || // TIFF LSB
                     (bytes[0] == 0x4D && bytes[1] == 0x4D && bytes[2] == 0x00 && bytes[3] == 0x2A)) { RhinoApp.WriteLine("ProjectedTexture Debug: Detected TIFF from bytes."); return ".tif"; } // TIFF
            }

             // Unknown format: ".imgtmp" signifies an unknown extension.
             RhinoApp.WriteLine("ProjectedTexture Debug: Could not determine specific extension. Using fallback '.imgtmp'.");
             // With this fallback, SetBitmapTexture may reject the file, which leads to the
             // magenta material.
             return ".imgtmp";
        }

        /// <summary>
        /// Clears results like the UV mesh, material, and temporary files.
        /// </summary>
        /// <param name="clearMesh">Whether to also clear the mesh with UVs. Set to false on some errors.</param>
        private void ClearResultsAndFiles(bool clearMesh = true) {
            // The UV mesh can be kept because it depends only on the mesh and view, not on the
            // download.
            if(clearMesh) _outputMesh = null;
            _outputMaterial = null;
            _downloadedBytes = null; // Clear raw data too
            DisposeTemporaryFile();
        }

        /// <summary>
        /// Deletes the temporary file if it exists.
        /// </summary>
        private void DisposeTemporaryFile() {
            if (!string.IsNullOrEmpty(_tempTextureFile)) {
                string fileToDelete = _tempTextureFile;
                // The path is cleared before deleting, so a failed delete is logged once and never
                // retried or reused.
                _tempTextureFile = null; // Clear path first
                try {
                   if (File.Exists(fileToDelete)) {
                        File.Delete(fileToDelete);
                        RhinoApp.WriteLine("ProjectedTexture: Deleted temp file: " + fileToDelete);
                    }
                } catch (Exception ex) {
                    RhinoApp.WriteLine("ProjectedTexture Warning: Failed to delete temp file '" + fileToDelete + "': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Clean up any temporary files when removed from document.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            RhinoApp.WriteLine("ProjectedTexture: Component removed. Cleaning up...");
            // Cancelling makes the pending continuation leave the cleared state alone.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            ClearResultsAndFiles(clearMesh: true); // Clear all temp files and results
            base.RemovedFromDocument(document);
        }

        // --- Other Methods (DrawViewportMeshes, Bake) ---

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            // Nothing is drawn while Requesting, Working, Error or Canceled.
            if (_currentState == RequestState.Done || _currentState == RequestState.Idle) // Use _currentState
            {
                // Draw the mesh with UVs
                 if (_outputMesh != null && _outputMesh.IsValid) {
                     DisplayMaterial materialToUse = null;
                     // A material from a different URL is never shown, even though it is still
                     // cached.
                     if (_outputMaterial != null && _imageUrl == _lastProcessedImageUrl) { // Only use image material if URL matches
                         materialToUse = _outputMaterial;
                     } else {
                         materialToUse = args.ShadeMaterial; // Fallback to document shade material if no valid image material
                     }
                     if (materialToUse != null) {
                        args.Display.DrawMeshShaded(_outputMesh, materialToUse);
                     } else {
                         // This is reached only when the preview args supply no shade material.
                         args.Display.DrawMeshWires(_outputMesh, args.WireColour); // Last resort draw wires
                     }
                 }
            }
        }

        public override void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            if (_outputMesh == null || !_outputMesh.IsValid) {
                RhinoApp.WriteLine("ProjectedTexture Bake: No valid mesh data to bake.");
                return;
            }
             if (doc == null) {
                 RhinoApp.WriteLine("ProjectedTexture Bake Error: Rhino document is null.");
                 return; // Cannot bake without a document
             }

            RhinoApp.WriteLine("ProjectedTexture Bake: Starting bake for mesh.");

            // Used when the caller passes no attributes, so the mesh still gets document defaults.
            ObjectAttributes bakeAttributes = att ?? doc.CreateDefaultAttributes();
            int materialIndex = -1;

            // Bake the downloaded image as a material if available and processed for the correct URL
            if (_outputMaterial != null && !string.IsNullOrEmpty(_tempTextureFile) && File.Exists(_tempTextureFile) && _imageUrl == _lastProcessedImageUrl) {
                var bakedMaterial = new Rhino.DocObjects.Material {
                    Name = "ProjectedTexture_" + System.IO.Path.GetFileNameWithoutExtension(_tempTextureFile) // Use temp file name as hint
                };
                // Copy relevant properties from DisplayMaterial
                bakedMaterial.DiffuseColor = _outputMaterial.Diffuse;
                bakedMaterial.SpecularColor = _outputMaterial.Specular;
                bakedMaterial.EmissionColor = _outputMaterial.Emission;
                // Scales the DisplayMaterial shine by 255/100 into 0..255. For example, a shine of
                // 30 becomes 76.5.
                bakedMaterial.Shine = RhinoMath.Clamp(_outputMaterial.Shine * (255.0 / 100.0), 0, 255);
                bakedMaterial.Transparency = _outputMaterial.Transparency;

                // The component deletes its temp file when an input changes or it is removed, so
                // the baked material gets a copy of its own.
                string bakedTextureFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GrasshopperBakedProjectedTextures", System.IO.Path.GetFileName(_tempTextureFile));
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(bakedTextureFile));
                File.Copy(_tempTextureFile, bakedTextureFile, true);
                // Add the texture bitmap file path *BEFORE* adding to doc
                if (!bakedMaterial.SetBitmapTexture(bakedTextureFile)) {
                    RhinoApp.WriteLine("ProjectedTexture Bake Warning: Failed to set texture '" + System.IO.Path.GetFileName(_tempTextureFile) + "' on baked material '" + bakedMaterial.Name + "'.");
                } else {
                    materialIndex = doc.Materials.Add(bakedMaterial);
                     if (materialIndex < 0) RhinoApp.WriteLine("ProjectedTexture Bake Error: Failed to add material '" + bakedMaterial.Name + "' to Rhino document.");
                     else RhinoApp.WriteLine($"ProjectedTexture Bake: Added Rhino material '{doc.Materials[materialIndex].Name}' (Index: {materialIndex}).");
                }

            } else if (!string.IsNullOrEmpty(_imageUrl)) {
                 RhinoApp.WriteLine($"ProjectedTexture Bake Warning: Material associated with URL '{_imageUrl}' is not available or does not match. Baking mesh without material.");
            }

            // Set material attributes
            if (materialIndex >= 0) {
                bakeAttributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                bakeAttributes.MaterialIndex = materialIndex;
            } else {
                 bakeAttributes.MaterialSource = ObjectMaterialSource.MaterialFromLayer; // Default
                 bakeAttributes.MaterialIndex = -1;
            }

            // Add the mesh (which contains the UVs)
            Guid bakedMeshId = doc.Objects.AddMesh(_outputMesh, bakeAttributes);

            // Guid.Empty signals that the mesh was not added, so no id is reported back to
            // Grasshopper.
            if (bakedMeshId != Guid.Empty) {
                obj_ids.Add(bakedMeshId);
                RhinoApp.WriteLine($"ProjectedTexture Bake: Successfully baked mesh with ID {bakedMeshId}.");
            } else {
                RhinoApp.WriteLine("ProjectedTexture Bake Error: Failed to add mesh to the Rhino document.");
            }
        }

    }
}
