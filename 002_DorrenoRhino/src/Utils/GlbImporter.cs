/*
 * Imports glTF binary models into a Rhino document, either downloaded over HTTP or read from a
 * local file. Both entry points follow the same path. ParseGlbData parses the bytes on a worker
 * thread into a ParsedModelData holding Rhino meshes, display materials and material names, and
 * writes textures as PNG files into a per-call temporary folder. AddParsedDataToDoc then turns
 * those into document materials and mesh objects. Parsing walks the default scene's node tree,
 * converting each triangle primitive from glTF's Y-up axes into Rhino's Z-up axes, applying the
 * node transforms and scaling from metres. Meshes carry their material choice and name to the
 * document step in their UserDictionary.
 */
#region

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using SharpGLTF.Schema2;
using Mesh = Rhino.Geometry.Mesh;
using Material = SharpGLTF.Schema2.Material;
using Texture = SharpGLTF.Schema2.Texture;

#endregion

namespace Dorreno.Rhino.Utils
{
    /// <summary>
    /// Holds no static fields; each import call creates its own temporary folder, texture cache,
    /// index maps and result lists.
    /// </summary>
    public static class GlbImporter
    {
        // Diagnostic logging helper: writes to Rhino command line when DebugMode is active
        private static void DebugLog(string message)
        {
            if (RhinoChatWebView.DebugMode)
            {
                RhinoApp.WriteLine($@"[GlbImporter:Diag] {message}");
            }
        }

        /// <summary>
        /// Reports every outcome through the returned result rather than by throwing. A null
        /// document, an invalid URL, an empty download, a parse failure or any exception, including
        /// a cancellation during download, comes back as Success = false with a message. Only the
        /// download and the parse run off the calling thread; the document changes are routed
        /// through RhinoApp.InvokeOnUiThread.
        /// </summary>
        public static async Task<GlbImportResult> ImportFromUrlAsync(
            string url,
            RhinoDoc doc,
            CancellationToken token = default)
        {
            if (doc == null)
            {
                DebugLog(@"ImportFromUrlAsync: doc is null, aborting.");
                return new GlbImportResult { Success = false, Message = @"Rhino document is null." };
            }

            // Only absolute URIs pass; a relative path such as 'models/chair.glb' is rejected
            // here, before any temporary folder exists.
            if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                DebugLog($"ImportFromUrlAsync: Invalid URL: {url}");
                return new GlbImportResult { Success = false, Message = @"Invalid URL." };
            }

            // A fresh GUID per call keeps concurrent imports from writing textures into the same
            // folder. The folder is created only after a non-empty download, and the finally block
            // removes it with everything inside.
            var tempDir = Path.Combine(Path.GetTempPath(), $"rhino_glb_import_{Guid.NewGuid()}");
            DebugLog($"ImportFromUrlAsync: URL={url}, TempDir={tempDir}, DocUnits={doc.ModelUnitSystem}");
            var overallTimer = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                RhinoApp.WriteLine($@"[GlbImporter] Downloading from: {url}");
                
                // Download on a background thread
                var downloadTimer = System.Diagnostics.Stopwatch.StartNew();
                // This caller always passes no authorization, so the request goes out with the
                // default credentials; 30000 is the request timeout in milliseconds.
                var glbData = await DownloadBytesAsync(url, null, 30000, token);
                downloadTimer.Stop();
                
                // Stops an empty response body from reaching the GLB reader.
                if (glbData == null || glbData.Length == 0)
                {
                    DebugLog($"Download returned empty data after {downloadTimer.ElapsedMilliseconds}ms.");
                    return new GlbImportResult { Success = false, Message = @"Downloaded data is empty." };
                }
                
                DebugLog($"Download complete: {glbData.Length} bytes ({glbData.Length / 1024.0:F1} KB) in {downloadTimer.ElapsedMilliseconds}ms");

                Directory.CreateDirectory(tempDir);

                // docScale is millimetres per document unit, e.g. 10 for a centimetre document,
                // and is handed down through ParseGlbData into the node walk.
                var docScale = GetDocScale(doc);
                DebugLog($"Doc scale factor: {docScale} (units={doc.ModelUnitSystem})");

                // Parse on background thread
                var parseTimer = System.Diagnostics.Stopwatch.StartNew();
                // Parse failures come back inside parsedModel rather than as exceptions. A token
                // already canceled before Task.Run starts is different: the canceled task throws
                // at the await and lands in the catch below.
                var parsedModel = await Task.Run(() => ParseGlbData(glbData, tempDir, docScale, token), token);
                parseTimer.Stop();
                
                if (!parsedModel.Success)
                {
                    DebugLog($"Parsing failed after {parseTimer.ElapsedMilliseconds}ms: {parsedModel.Message}");
                    return new GlbImportResult { Success = false, Message = parsedModel.Message };
                }
                
                DebugLog($"Parsing complete in {parseTimer.ElapsedMilliseconds}ms: {parsedModel.Meshes.Count} meshes, {parsedModel.Materials.Count} materials");
                RhinoApp.WriteLine($@"[GlbImporter] Parsing complete. Adding {parsedModel.Meshes.Count} meshes to document...");

                // Add to doc on UI thread
                var addTimer = System.Diagnostics.Stopwatch.StartNew();
                // The delegate assigns its list to the captured variable, and the outer lambda
                // returns whatever that variable holds once InvokeOnUiThread returns. The object
                // name base comes from the URL path alone, so a query string is ignored: a path
                // ending in '/models/chair.glb' gives 'chair'.
                var ids = await Task.Run(() =>
                {
                    var list = new List<Guid>();
                    RhinoApp.InvokeOnUiThread((Action)delegate
                    {
                        list = AddParsedDataToDoc(doc, parsedModel, Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath));
                    });
                    return list;
                });
                addTimer.Stop();
                overallTimer.Stop();
                
                DebugLog($"Added {ids.Count} objects to doc in {addTimer.ElapsedMilliseconds}ms. Total import time: {overallTimer.ElapsedMilliseconds}ms");
                RhinoApp.WriteLine($@"[GlbImporter] Successfully added {ids.Count} objects.");
                return new GlbImportResult { Success = true, Message = @"Import successful.", CreatedObjectIds = ids };
            }
            catch (Exception ex)
            {
                overallTimer.Stop();
                DebugLog($"ImportFromUrlAsync exception after {overallTimer.ElapsedMilliseconds}ms: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                return new GlbImportResult { Success = false, Message = $@"Error: {ex.Message}" };
            }
            finally
            {
                // Runs after success, failure or cancellation. By this point AddParsedDataToDoc
                // has already copied each texture it uses out of this folder, so deleting the
                // folder leaves the document materials intact. Deletion errors are swallowed so
                // they cannot replace the result.
                try 
                { 
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Returns how many millimetres make one document unit, with unlisted units treated as
        /// metres. The conversion actually applied to meshes is worked out separately in
        /// ProcessPrimitive, after the node transform.
        /// </summary>
        private static double GetDocScale(RhinoDoc doc)
        {
            // Millimeters is not among the listed units, so it reaches the final return and also
            // yields 1000.
            var units = doc.ModelUnitSystem;
            if (units == UnitSystem.Centimeters)
            {
                return 10.0;
            }
            if (units == UnitSystem.Meters)
            {
                return 1000.0;
            }
            if (units == UnitSystem.Inches)
            {
                return 25.4;
            }
            if (units == UnitSystem.Feet)
            {
                return 304.8;
            }
            return 1000.0;
        }
        
        /// <summary>
        /// Synchronous counterpart of ImportFromUrlAsync: it reads the file, blocks on the same
        /// ParseGlbData work with no cancellation, then calls AddParsedDataToDoc directly on the
        /// calling thread. It returns true whenever parsing succeeds, even if no object reaches the
        /// document, because the ids from AddParsedDataToDoc are discarded.
        /// </summary>
        public static bool ImportLocalFile(string filePath, RhinoDoc doc)
        {
            // A null, empty or missing path returns false before the try block, so no temporary
            // folder is created.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            var tempDir = Path.Combine(Path.GetTempPath(), $"rhino_glb_import_{Guid.NewGuid()}");
            try
            {
                Directory.CreateDirectory(tempDir);
                var glbData = File.ReadAllBytes(filePath);
                var docScale = GetDocScale(doc);
                
                // GetAwaiter().GetResult() blocks the caller until parsing finishes and rethrows
                // an escaping exception directly, not wrapped in an AggregateException.
                var parsedModel = Task.Run(() => ParseGlbData(glbData, tempDir, docScale, CancellationToken.None)).GetAwaiter().GetResult();
                if (!parsedModel.Success)
                {
                    RhinoApp.WriteLine($@"GLB Import Failed: {parsedModel.Message}");
                    return false;
                }

                AddParsedDataToDoc(doc, parsedModel, Path.GetFileNameWithoutExtension(filePath));
                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($@"GLB Import Exception: {ex.Message}");
                return false;
            }
            finally
            {
                try 
                { 
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Runs a blocking HttpWebRequest inside Task.Run so the caller can await it. Cancellation
        /// acts in two ways. A token canceled before the task starts cancels the task. A token
        /// canceled during the request aborts it through the registration below, and the
        /// RequestCanceled filter turns that into OperationCanceledException. Other web errors are
        /// logged and rethrown unchanged.
        /// </summary>
        private static Task<byte[]> DownloadBytesAsync(string url, string authorization, int timeout, CancellationToken cancellationToken)
        {
            return Task.Run(
                () =>
                {
                    DebugLog($@"DownloadBytesAsync: Creating request to {url} (timeout={timeout}ms)");
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = @"GET";
                    request.Timeout = timeout;

                    // The registration is disposed in finally, so a later cancellation cannot call
                    // Abort on a request whose body has already been read.
                    var reg = cancellationToken.Register(() => request.Abort());
                    try
                    {
                        // A non-empty authorization value is sent as a raw header; otherwise the
                        // process's default credentials are attached instead.
                        if (!string.IsNullOrEmpty(authorization))
                        {
                            request.Headers.Add(@"Authorization", authorization);
                            DebugLog(@"DownloadBytesAsync: Using provided authorization header.");
                        }
                        else
                        {
                            request.Credentials = CredentialCache.DefaultCredentials;
                            DebugLog(@"DownloadBytesAsync: Using default credentials.");
                        }

                        DebugLog(@"DownloadBytesAsync: Sending request...");
                        using (var response = (HttpWebResponse)request.GetResponse())
                        {
                            DebugLog($@"DownloadBytesAsync: Response received. Status={response.StatusCode} ({(int)response.StatusCode}), ContentLength={response.ContentLength}, ContentType={response.ContentType}");
                            // Checked once, after the response headers arrive and before the body
                            // is read.
                            cancellationToken.ThrowIfCancellationRequested();

                            using (var rs = response.GetResponseStream())
                            {
                                if (rs == null)
                                {
                                    DebugLog(@"DownloadBytesAsync: Response stream is null!");
                                    throw new IOException(@"Failed to get response stream.");
                                }

                                // ContentLength is -1 when the server sends no length, and
                                // Math.Max turns that into an initial capacity of 0 that grows as
                                // bytes are copied. With a known length, e.g. 2,000,000, the
                                // buffer is sized once up front.
                                using (var ms = new MemoryStream((int)Math.Max(0L, response.ContentLength)))
                                {
                                    rs.CopyTo(ms);
                                    DebugLog($@"DownloadBytesAsync: Read {ms.Length} bytes from stream.");
                                    return ms.ToArray();
                                }
                            }
                        }
                    }
                    catch (WebException webEx) when (webEx.Status == WebExceptionStatus.RequestCanceled)
                    {
                        DebugLog(@"DownloadBytesAsync: Request was canceled.");
                        throw new OperationCanceledException(@"Web request canceled.", webEx, cancellationToken);
                    }
                    catch (WebException webEx)
                    {
                        DebugLog($@"DownloadBytesAsync: WebException — Status={webEx.Status}, Message={webEx.Message}");
                        // HTTP error statuses such as 404 arrive as a WebException with the
                        // response attached; only its status and content type are logged before
                        // rethrowing.
                        if (webEx.Response is HttpWebResponse errResp)
                        {
                            DebugLog($@"DownloadBytesAsync: HTTP error status={errResp.StatusCode} ({(int)errResp.StatusCode}), ContentType={errResp.ContentType}");
                        }
                        throw;
                    }
                    finally
                    {
                        reg.Dispose();
                    }
                },
                cancellationToken);
        }

        /// <summary>
        /// Adds each valid parsed mesh as a document object. Document materials are created lazily,
        /// only for material indices that some mesh actually uses, and each is created at most once
        /// per call. Any exception ends the loop and is written to the command line; the ids added
        /// up to that point are still returned, so callers see a partial list rather than an error.
        /// </summary>
        private static List<Guid> AddParsedDataToDoc(RhinoDoc doc, ParsedModelData modelData, string baseName)
        {
            var ids = new List<Guid>();
            try
            {
                // Maps a position in modelData.Materials to the document material index created
                // for it. Example: two meshes both tagged MaterialIndex 0 add one document
                // material, say at index 5, and the second mesh reuses 5.
                var rhinoMatIndexMap = new Dictionary<int, int>();
                var attr = doc.CreateDefaultAttributes();
                // When ProcessMaterials has run, the last entry of Materials is the default
                // material; here the value serves only as a check that any materials exist at all.
                var defaultMatIndex = modelData.Materials.Any() ? modelData.Materials.Count - 1 : -1;

                foreach (var mesh in modelData.Meshes)
                {
                    // Null or invalid meshes are skipped silently, so the returned list can be
                    // shorter than modelData.Meshes.
                    if (mesh == null || !mesh.IsValid)
                    {
                        continue;
                    }

                    // Each object gets its own copy of the default attributes, so names and
                    // material settings do not carry over from one object to the next.
                    var objAttr = attr.Duplicate();
                    if (mesh.UserDictionary.TryGetString("glTFMeshName", out var gltfMeshName))
                    {
                        // Every primitive of one glTF mesh gets the same object name, e.g.
                        // 'chair_Seat' for all primitives of mesh 'Seat'.
                        objAttr.Name = $@"{baseName}_{gltfMeshName}";
                    }
                    else
                    {
                        objAttr.Name = baseName;
                    }

                    var finalMatIdx = -1;
                    // ProcessPrimitive stores MaterialIndex as a position in modelData.Materials;
                    // the range check stops a stray value from indexing past the list.
                    if (defaultMatIndex != -1 && mesh.UserDictionary.TryGetInteger("MaterialIndex", out var iliIdx) && iliIdx >= 0 && iliIdx < modelData.Materials.Count)
                    {
                        if (rhinoMatIndexMap.TryGetValue(iliIdx, out var dIdx))
                        {
                            finalMatIdx = dIdx;
                        }
                        else
                        {
                            var displayMat = modelData.Materials[iliIdx];
                            var prefName = modelData.MaterialNames.Count > iliIdx
                                ? $@"{baseName}_{modelData.MaterialNames[iliIdx]}"
                                : $@"{baseName}_Mat_{iliIdx}";
                            // The name is made unique against existing document materials, so
                            // importing the same file twice gives 'chair_Wood (1)' on the second
                            // import instead of a duplicate name.
                            var docMat = ConvertDisplayMaterialToDocMaterial(displayMat, prefName, doc);
                            var added = doc.Materials.Add(docMat);
                            // A failed add returns a negative index and is not cached. The next
                            // mesh that uses this material tries again, and this mesh keeps its
                            // default material source.
                            if (added >= 0)
                            {
                                finalMatIdx = added;
                                rhinoMatIndexMap[iliIdx] = added;
                            }
                        }
                    }
                    if (finalMatIdx >= 0)
                    {
                        // The source must also be set to MaterialFromObject; with only the index
                        // set, Rhino would keep taking the material from the layer.
                        objAttr.MaterialIndex = finalMatIdx;
                        objAttr.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                    }
                    // AddMesh returns Guid.Empty when the document does not accept the mesh; such
                    // meshes are left out of the returned ids.
                    var newId = doc.Objects.AddMesh(mesh, objAttr);
                    if (newId != Guid.Empty) ids.Add(newId);
                }
            }
            catch (Exception ex) { RhinoApp.WriteLine($@"Error adding to doc: {ex.Message}"); }
            return ids;
        }

        /// <summary>
        /// Never throws. Cancellation and any other exception become Success = false with a
        /// message, and the meshes and materials gathered before the failure stay in the lists.
        /// Bitmaps decoded for textures are collected in one list and disposed in finally, once
        /// their PNG copies are on disk.
        /// </summary>
        private static ParsedModelData ParseGlbData(byte[] glbData, string tempPath, double docScale, CancellationToken token)
        {
            var result = new ParsedModelData();
            var bitmaps = new List<Bitmap>();
            try
            {
                // Stops right away if the token was canceled while the task waited in the queue.
                token.ThrowIfCancellationRequested();
                if (glbData == null || glbData.Length == 0)
                {
                    throw new InvalidDataException(@"GLB data is empty.");
                }

                DebugLog($@"ParseGlbData: Reading GLB from {glbData.Length} bytes...");
                // Debug: log first 16 bytes as hex for diagnosing GLB magic/header issues
                if (glbData.Length >= 4)
                {
                    var magic = BitConverter.ToUInt32(glbData, 0);
                    DebugLog($@"ParseGlbData: File magic=0x{magic:X8} (expected 0x46546C67 for glTF), first 16 bytes=[{string.Join(@" ", glbData.Take(Math.Min(16, glbData.Length)).Select(b => b.ToString(@"X2")))}]");
                }
                ModelRoot model;
                using (var ms = new MemoryStream(glbData))
                {
                    // Reads the GLB with the library's lenient validation mode rather than strict
                    // validation. Problems the reader cannot get past still throw and end in the
                    // generic catch below.
                    model = ModelRoot.ReadGLB(ms, new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.TryFix });
                }
                DebugLog($@"ParseGlbData: GLB parsed successfully. Scenes={model.LogicalScenes.Count}, Meshes={model.LogicalMeshes.Count}, Materials={model.LogicalMaterials.Count}, Textures={model.LogicalTextures.Count}, Nodes={model.LogicalNodes.Count}");

                // Collects per-texture and per-primitive warnings as newline-separated text; it
                // goes only to the debug log, never into the result message.
                var processingInfo = "";
                // Maps a glTF material's logical index to its position in result.Materials, with
                // key -1 for the default material.
                var gltfMatIndexMap = new Dictionary<int, int>();
                ConvertGltfToRhino(model, result.Meshes, result.Materials, result.MaterialNames, bitmaps, tempPath, gltfMatIndexMap, docScale, ref processingInfo, token);
                if (!string.IsNullOrWhiteSpace(processingInfo))
                {
                    DebugLog($@"ParseGlbData processing info: {processingInfo}");
                }

                result.Success = true;
                result.Message = $@"Parsed {result.Meshes.Count} meshes and {result.Materials.Count} materials.";
            }
            catch (OperationCanceledException)
            {
                result.Success = false;
                result.Message = @"Parsing was canceled.";
                DebugLog(@"ParseGlbData: Canceled.");
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $@"GLB Parsing Failed: {ex.Message}";
                DebugLog($@"ParseGlbData exception: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            }
            finally
            {
                // Each disposal is guarded so that one failing bitmap cannot stop the rest from
                // being released.
                foreach (var bmp in bitmaps)
                {
                    try
                    {
                        bmp.Dispose();
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Materials are converted before any geometry because ProcessPrimitive looks up each
        /// primitive's material in materialIndexMap, which ProcessMaterials fills.
        /// </summary>
        private static void ConvertGltfToRhino(
            ModelRoot model,
            List<Mesh> rhinoMeshes,
            List<DisplayMaterial> rhinoMaterials,
            List<string> rhinoMaterialNames,
            List<Bitmap> bitmapsForThisGltf,
            string tempPath,
            Dictionary<int, int> materialIndexMap,
            double docScale,
            ref string processingInfo,
            CancellationToken token)
        {
            ProcessMaterials(model, rhinoMaterials, rhinoMaterialNames, bitmapsForThisGltf, tempPath, materialIndexMap, ref processingInfo, token);
            token.ThrowIfCancellationRequested();

            // Uses the model's default scene when one is set, otherwise the first scene. A file
            // with no scenes yields no meshes but still parses successfully with its materials.
            var defaultScene = model.DefaultScene ?? model.LogicalScenes.FirstOrDefault();
            if (defaultScene != null)
            {
                foreach (var node in defaultScene.VisualChildren)
                {
                    // Root nodes start from the identity, so each node's world transform is the
                    // product of its ancestors' local transforms and its own.
                    ProcessGltfNode(node, Transform.Identity, model, rhinoMeshes, materialIndexMap, docScale, ref processingInfo, token);
                }
            }
        }

        /// <summary>
        /// Appends one display material and one name per glTF material, in logical order, so
        /// rhinoMaterials and rhinoMaterialNames stay index-aligned. It then appends a dark grey
        /// default at the end and registers it under key -1. Example: a model with materials 0 and
        /// 1 yields list positions 0, 1 and 2, with 2 stored for key -1.
        /// </summary>
        private static void ProcessMaterials(
            ModelRoot model,
            List<DisplayMaterial> rhinoMaterials,
            List<string> rhinoMaterialNames,
            List<Bitmap> bitmaps,
            string tempPath,
            Dictionary<int, int> materialIndexMap,
            ref string processingInfo,
            CancellationToken token)
        {
            // Shared by all materials of one model, so an image used by several materials is
            // decoded and saved only once.
            var textureCache = new Dictionary<int, string>();
            foreach (var mat in model.LogicalMaterials)
            {
                token.ThrowIfCancellationRequested();
                // Unnamed materials are named from their logical index, e.g. 'Material_3'.
                var name = mat.Name ?? $@"Material_{mat.LogicalIndex}";
                var displayMat = ConvertGltfMaterial(mat, textureCache, bitmaps, tempPath, ref processingInfo);
                rhinoMaterials.Add(displayMat);
                rhinoMaterialNames.Add(name);
                materialIndexMap[mat.LogicalIndex] = rhinoMaterials.Count - 1;
            }

            var defaultMat = new DisplayMaterial(Color.DarkGray, 0.0) { Shine = 30 };
            rhinoMaterials.Add(defaultMat);
            rhinoMaterialNames.Add(@"Default GLB Material");
            materialIndexMap[-1] = rhinoMaterials.Count - 1;
        }

        /// <summary>
        /// Approximates glTF metallic-roughness parameters with Rhino's diffuse, shine and specular
        /// model. Missing channels fall back to a white base colour, metallic 1, roughness 1 and
        /// black emission. With those defaults, shine is 0 and the specular colour equals the
        /// diffuse colour.
        /// </summary>
        private static DisplayMaterial ConvertGltfMaterial(
            Material gltfMaterial,
            Dictionary<int, string> textureCache,
            List<Bitmap> bitmaps,
            string tempPath,
            ref string processingInfo)
        {
            var displayMat = new DisplayMaterial();
            var baseColor = gltfMaterial.FindChannel(@"BaseColor")?.Color ?? Vector4.One;
            var metallic = gltfMaterial.FindChannel(@"MetallicRoughness")?.GetFactor(@"MetallicFactor") ?? 1.0f;
            var roughness = gltfMaterial.FindChannel(@"MetallicRoughness")?.GetFactor(@"RoughnessFactor") ?? 1.0f;
            var baseColorTexture = gltfMaterial.FindChannel(@"BaseColor")?.Texture;

            if (baseColorTexture != null)
            {
                var texturePath = LoadTextureFromGltf(baseColorTexture, textureCache, bitmaps, tempPath, ref processingInfo);
                if (!string.IsNullOrEmpty(texturePath))
                {
                    // Only the base colour texture is carried over. The path points into the
                    // temporary folder; ConvertDisplayMaterialToDocMaterial later copies the file
                    // to a persistent location.
                    displayMat.SetBitmapTexture(texturePath, true);
                }
            }

            displayMat.Diffuse = ConvertLinearToSrgbColor(baseColor);
            // Shine is (1 - roughness) × 100 clamped to 0..100, e.g. roughness 0.25 gives 75 and
            // roughness 1 gives 0.
            displayMat.Shine = Math.Max(0.0, Math.Min(100.0, (1.0 - roughness) * 100.0));
            var dielectricSpecular = Color.FromArgb(255, 10, 10, 10);
            var metalSpecular = displayMat.Diffuse;
            // Specular blends from near black towards the diffuse colour by the metallic factor.
            // Example: diffuse (A 255, R 200, G 100, B 50) with metallic 0.5 gives (255, 105, 55,
            // 30).
            displayMat.Specular = InterpolateColor(dielectricSpecular, metalSpecular, metallic);
            var emission = gltfMaterial.FindChannel(@"Emissive")?.Color ?? Vector4.Zero;
            displayMat.Emission = ConvertLinearToSrgbColor(emission);

            return displayMat;
        }

        /// <summary>
        /// Returns the path of a PNG written into tempPath for the texture's primary image. It
        /// returns null when there is no image or when decoding or saving fails. Successes are
        /// cached by image logical index, but failures are not, so another material using the same
        /// image tries again and appends another message to processingInfo.
        /// </summary>
        private static string LoadTextureFromGltf(
            Texture texture,
            Dictionary<int, string> textureCache,
            List<Bitmap> bitmaps,
            string tempPath,
            ref string processingInfo)
        {
            if (texture?.PrimaryImage == null)
            {
                return null;
            }

            var image = texture.PrimaryImage;

            // 1. Check Cache (ImageIndex)
            if (textureCache.TryGetValue(image.LogicalIndex, out var cached))
            {
                return cached;
            }

            try
            {
                // 2. Load Image from Content Bytes
                var content = image.Content;
                Bitmap bmp;
                // The bytes are copied into a fresh stream before decoding. GDI+ may need a
                // decoded image's stream until it is saved, so the Bitmap kept for the PNG save
                // below is a copy with its own pixels, and the stream is then disposed.
                using (var ms = new MemoryStream(content.Content.ToArray()))
                using (var decoded = new Bitmap(ms))
                {
                    bmp = new Bitmap(decoded);
                }

                // Kept only so ParseGlbData can dispose it after parsing; the material refers to
                // the PNG file on disk.
                bitmaps.Add(bmp);

                // 3. Save to Temp
                var fileName = $@"tex_{image.LogicalIndex}_{Guid.NewGuid().ToString(@"N").Substring(0, 8)}.png";
                var tempFile = Path.Combine(tempPath, fileName);
                bmp.Save(tempFile, ImageFormat.Png);

                // Cache
                textureCache[image.LogicalIndex] = tempFile;
                return tempFile;
            }
            catch (Exception ex)
            {
                processingInfo += $"LoadTexErr: {ex.Message}\n";
            }

            return null;
        }

        /// <summary>
        /// Walks the node tree depth first. Rhino transforms act on column vectors, so parent *
        /// local applies the node's own transform first and then its ancestors'. A glTF mesh
        /// referenced by several nodes is converted again for each node, giving separate Rhino
        /// meshes.
        /// </summary>
        private static void ProcessGltfNode(
            Node node,
            Transform parentTransform,
            ModelRoot model,
            List<Mesh> rhinoMeshes,
            Dictionary<int, int> materialIndexMap,
            double docScale,
            ref string processingInfo,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            var localTransform = ConvertMatrix4x4ToRhinoTransform(node.LocalTransform.Matrix);
            var worldTransform = parentTransform * localTransform;

            if (node.Mesh != null)
            {
                var gltfMesh = model.LogicalMeshes[node.Mesh.LogicalIndex];
                foreach (var primitive in gltfMesh.Primitives)
                {
                    ProcessPrimitive(primitive, worldTransform, gltfMesh.Name, node.Name, rhinoMeshes, materialIndexMap, docScale, ref processingInfo, token);
                }
            }

            foreach (var child in node.VisualChildren)
            {
                ProcessGltfNode(child, worldTransform, model, rhinoMeshes, materialIndexMap, docScale, ref processingInfo, token);
            }
        }

        /// <summary>
        /// Converts one primitive, places it with the node's world transform, scales it, and tags
        /// it with its material position and mesh name for AddParsedDataToDoc. A primitive that
        /// cannot be converted is dropped and its reason appended to processingInfo. The notes
        /// returned alongside a successful mesh are not recorded.
        /// </summary>
        private static void ProcessPrimitive(
            MeshPrimitive primitive,
            Transform worldTransform,
            string meshName,
            string nodeName,
            List<Mesh> rhinoMeshes,
            Dictionary<int, int> materialIndexMap,
            double docScale,
            ref string processingInfo,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string primitiveError = null;

            var rhinoMesh = ConvertPrimitiveToRhinoMesh(primitive, ref primitiveError);
            if (rhinoMesh != null)
            {
                // The world transform is applied first, in metres, and the unit scale afterwards
                // about the origin, so node translations are scaled too: a node placed 2 m up
                // lands 2000 units up in a millimetre document.
                rhinoMesh.Transform(worldTransform);
                // Scale mesh from Meters to Rhino Units
                var targetUnitSystem = global::Rhino.RhinoDoc.ActiveDoc.GetUnitSystemName(true, true, true, true);
                double scaleFactor = 1.0; // 1 glTF unit = 1 meter
                // Each factor converts metres, the glTF unit, into the document unit: 1 m is 100
                // cm, 1000 mm, about 39.37 in or about 3.28 ft.
                switch (targetUnitSystem)
                {
                    case "cm": scaleFactor = 100.0; break;
                    case "mm": scaleFactor = 1000.0; break;
                    case "in": scaleFactor = 39.3701; break;
                    case "ft": scaleFactor = 3.280841666667; break;
                    case "m": default: break;
                }

                // Metre documents skip the extra transform, since their factor is exactly 1.
                if (Math.Abs(scaleFactor - 1.0) > 0.000001)
                {
                    rhinoMesh.Transform(Transform.Scale(Point3d.Origin, scaleFactor));
                }
                // Starts from the default material's position stored under key -1; the primitive's
                // own material replaces it when its logical index was mapped.
                var materialIndex = materialIndexMap.ContainsKey(-1) ? materialIndexMap[-1] : 0;
                if (primitive.Material != null && materialIndexMap.TryGetValue(primitive.Material.LogicalIndex, out var mapped))
                {
                    materialIndex = mapped;
                }

                rhinoMesh.UserDictionary.Set(@"MaterialIndex", materialIndex);
                // An unnamed glTF mesh takes its node's name instead, e.g. 'Mesh_from_Wheel'.
                rhinoMesh.UserDictionary.Set(@"glTFMeshName", meshName ?? @"Mesh_from_" + nodeName);
                rhinoMeshes.Add(rhinoMesh);
            }
            else if (!string.IsNullOrWhiteSpace(primitiveError))
            {
                processingInfo += $@"Warn: Failed primitive in '{meshName}': {primitiveError}" + "\n";
            }
        }

        /// <summary>
        /// Builds a staging mesh from an indexed triangle primitive, swapping axes as it goes. It
        /// attaches the per-vertex normals, texture coordinates and colours whose counts match the
        /// vertex count, then compacts away unused vertices and validates the result. On any fatal
        /// problem it returns null with the reason in primitiveError; on success primitiveError
        /// still carries the non-fatal notes gathered along the way.
        /// </summary>
        private static Mesh ConvertPrimitiveToRhinoMesh(MeshPrimitive primitive, ref string primitiveError)
        {
            var errorSb = new System.Text.StringBuilder(primitiveError ?? @"");

            // Any draw mode other than plain triangle lists, strips and fans included, is rejected
            // rather than converted.
            if (primitive.DrawPrimitiveType != PrimitiveType.TRIANGLES)
            {
                errorSb.Append($@"Unsupported primitive type: {primitive.DrawPrimitiveType}. Only TRIANGLES are supported.");
                primitiveError = errorSb.ToString();
                return null;
            }

            var positionsAccessor = primitive.GetVertexAccessor(@"POSITION");
            var positions = positionsAccessor?.AsVector3Array();
            if (positions == null || !positions.Any())
            {
                errorSb.Append(@"Primitive missing POSITION vertex data or data is empty.");
                primitiveError = errorSb.ToString();
                return null;
            }

            var indices = primitive.GetIndexAccessor()?.AsIndicesArray();
            // Non-indexed primitives are rejected here, as is an index count that cannot form
            // whole triangles, e.g. 7 indices.
            if (indices == null || indices.Count == 0 || indices.Count % 3 != 0)
            {
                errorSb.Append($@"Triangle primitive missing valid indices (Accessor found: {(indices != null)},Count: {(indices != null ? indices.Count : 0)}). Index count must be > 0 and a multiple of 3.");
                primitiveError = errorSb.ToString();
                return null;
            }

            var rawMesh = new Mesh();
            try
            {
                // glTF is Y-up and Rhino is Z-up, so each position (x, y, z) becomes (x, -z, y); a
                // point at glTF (0, 1, 0) ends up at Rhino (0, 0, 1).
                rawMesh.Vertices.AddVertices(positions.Select(v => new Point3d(v.X, -v.Z, v.Y)));
            }
            catch (Exception exVerts)
            {
                errorSb.Append($@"Failed to add vertices: {exVerts.Message}");
                primitiveError = errorSb.ToString();
                return null;
            }

            var actualVertexCount = rawMesh.Vertices.Count;
            if (actualVertexCount == 0 && positions.Any())
            {
                errorSb.Append(@"Failed to add vertices to the mesh, vertex count is zero after adding.");
                primitiveError = errorSb.ToString();
                return null;
            }

            var facesAddedCount = 0;
            var facesSkippedInvalidIndex = 0;

            // Indices are read three at a time, and a face is kept only when all three are inside
            // the vertex list and distinct. With 5 vertices, (0, 1, 2) is added, (0, 1, 1) is
            // skipped as degenerate and (0, 1, 7) is skipped as out of range.
            for (var i = 0; i < indices.Count; i += 3)
            {
                var v0 = indices[i];
                var v1 = indices[i + 1];
                var v2 = indices[i + 2];
                if (v0 < (uint)actualVertexCount && v1 < (uint)actualVertexCount && v2 < (uint)actualVertexCount)
                {
                    if (v0 != v1 && v0 != v2 && v1 != v2)
                    {
                        rawMesh.Faces.AddFace((int)v0, (int)v1, (int)v2);
                        facesAddedCount++;
                    }
                    else
                    {
                        facesSkippedInvalidIndex++;
                    }
                }
                else
                {
                    var skippedDetails = @"";
                    if (v0 >= (uint)actualVertexCount)
                    {
                        skippedDetails += $@" v0({v0})";
                    }
                    if (v1 >= (uint)actualVertexCount)
                    {
                        skippedDetails += $@" v1({v1})";
                    }
                    if (v2 >= (uint)actualVertexCount)
                    {
                        skippedDetails += $@" v2({v2})";
                    }
                    // The face number is the triple's position in the index list, i / 3, because
                    // every earlier triple was either added or skipped.
                    errorSb.Append($@" Skipped face {facesAddedCount + facesSkippedInvalidIndex} due to out-of-bounds index/indices:{skippedDetails} (Vertex Count: {actualVertexCount}).");
                    DebugLog($@"Primitive: Skipping face {facesAddedCount + facesSkippedInvalidIndex} with out-of-bounds index ({v0},{v1},{v2} vs {actualVertexCount} vertices). Bad:{skippedDetails}");
                    facesSkippedInvalidIndex++;
                }
            }

            // A primitive whose faces were all rejected returns null, so no empty mesh reaches the
            // document.
            if (facesAddedCount == 0)
            {
                if (indices.Count > 0)
                {
                    errorSb.Append($@" All {indices.Count / 3} faces were skipped due to invalid indices or degeneracy. No valid geometry generated.");
                }
                else
                {
                    errorSb.Append(@" No indices provided for faces.");
                }
                primitiveError = errorSb.ToString();
                return null;
            }
            if (facesSkippedInvalidIndex > 0)
            {
                errorSb.Append($@" Note: {facesSkippedInvalidIndex} face(s) were skipped due to invalid indices or degeneracy.");
                DebugLog($@"Primitive: Skipped {facesSkippedInvalidIndex} degenerate/invalid faces.");
            }

            var normalsAccessor = primitive.GetVertexAccessor(@"NORMAL");
            var normals = normalsAccessor?.AsVector3Array();
            if (normals != null)
            {
                // Normals are used only when there is exactly one per vertex, with the same axis
                // swap as the positions; any face normals already present are dropped.
                if (normals.Count == actualVertexCount)
                {
                    try
                    {
                        rawMesh.Normals.SetNormals(normals.Select(n => new Vector3f(n.X, -n.Z, n.Y)).ToArray());
                        rawMesh.FaceNormals.Clear();
                    }
                    catch (Exception exNormals)
                    {
                        errorSb.Append($@" Error setting normals: {exNormals.Message}.");
                        // On failure the vertex normals are cleared, so the check after compaction
                        // rebuilds them.
                        rawMesh.Normals.Clear();
                    }
                }
                else
                {
                    errorSb.Append($@" Normal count mismatch ({normals.Count} vs {actualVertexCount}). Normals will be rebuilt if necessary.");
                }
            }
            else
            {
                errorSb.Append(@" Normals missing in glTF. Will be rebuilt if necessary.");
            }

            DebugLog($@"Primitive: Checking for TEXCOORD_0 for mesh with {actualVertexCount} vertices...");
            var texCoordAccessor = primitive.GetVertexAccessor(@"TEXCOORD_0");
            if (texCoordAccessor != null)
            {
                DebugLog($@"Primitive: Found TEXCOORD_0 accessor. Count: {texCoordAccessor.Count}");
                if (texCoordAccessor.Count == actualVertexCount)
                {
                    DebugLog($@"Primitive: TEXCOORD_0 count matches vertex count ({actualVertexCount}). Adding texture coordinates.");
                    try
                    {
                        var texCoords = texCoordAccessor.AsVector2Array();
                        if (texCoords != null)
                        {
                            // glTF puts the texture origin at the top of the image while Rhino's V
                            // runs upward, so V is flipped: (0.2, 0.9) becomes (0.2, 0.1).
                            rawMesh.TextureCoordinates.AddRange(texCoords.Select(uv => new Point2f(uv.X, 1.0f - uv.Y)).ToArray());
                            // Texture coordinates that do not end up exactly one per vertex are
                            // dropped entirely rather than kept partially.
                            if (rawMesh.TextureCoordinates.Count == actualVertexCount)
                            {
                                DebugLog($@"Primitive: Successfully added {rawMesh.TextureCoordinates.Count} texture coordinates.");
                            }
                            else
                            {
                                errorSb.Append($@" Added TCs ({rawMesh.TextureCoordinates.Count}) to staging mesh does not match expected count ({actualVertexCount}).");
                                DebugLog($@"Primitive: TC count mismatch after add ({rawMesh.TextureCoordinates.Count} vs {actualVertexCount}), clearing.");
                                rawMesh.TextureCoordinates.Clear();
                            }
                        }
                        else
                        {
                            errorSb.Append(@" Failed to read TEXCOORD_0 data as Vector2Array.");
                            DebugLog(@"Primitive: Failed to read TEXCOORD_0 data as Vector2Array.");
                        }
                    }
                    catch (Exception exTex)
                    {
                        errorSb.Append($@" Error setting texture coordinates: {exTex.Message}.");
                        DebugLog($@"Primitive: Exception setting texture coordinates: {exTex.Message}");
                        rawMesh.TextureCoordinates.Clear();
                    }
                }
                else
                {
                    errorSb.Append($@" Texture coordinate (TEXCOORD_0) count mismatch ({texCoordAccessor.Count} vs {actualVertexCount}). Skipping TC assignment.");
                    DebugLog($@"Primitive: TC count mismatch ({texCoordAccessor.Count} vs {actualVertexCount}), skipping.");
                }
            }
            else
            {
                errorSb.Append(@" Texture coordinates (TEXCOORD_0) not found in glTF primitive.");
                DebugLog(@"Primitive: No TEXCOORD_0 accessor found.");
            }

            var colorAccessor = primitive.GetVertexAccessor(@"COLOR_0");
            // The argument 1f is the alpha used when COLOR_0 holds only RGB components.
            var colors = colorAccessor?.AsColorArray(1f);
            if (colors != null)
            {
                if (colors.Count == actualVertexCount)
                {
                    try
                    {
                        // Each channel is clamped to 0..1 and multiplied by 255 with truncation,
                        // with W going to alpha: 0.5 gives 127 and 1.2 gives 255.
                        rawMesh.VertexColors.SetColors(colors.Select(c => Color.FromArgb((int)(Math.Max(0f, Math.Min(1f, c.W)) * 255f), (int)(Math.Max(0f, Math.Min(1f, c.X)) * 255f), (int)(Math.Max(0f, Math.Min(1f, c.Y)) * 255f), (int)(Math.Max(0f, Math.Min(1f, c.Z)) * 255f))).ToArray());
                    }
                    catch (Exception exCol)
                    {
                        errorSb.Append($@" Error setting vertex colors: {exCol.Message}.");
                        rawMesh.VertexColors.Clear();
                    }
                }
                else
                {
                    errorSb.Append($@" Vertex color (COLOR_0) count mismatch ({colors.Count} vs {actualVertexCount}). Skipping.");
                }
            }

            DebugLog($@"Primitive: Staging mesh V:{rawMesh.Vertices.Count}, F:{rawMesh.Faces.Count}, TC:{rawMesh.TextureCoordinates.Count}, N:{rawMesh.Normals.Count}, VC:{rawMesh.VertexColors.Count}. Compacting...");

            // Compaction builds a new mesh, except when every vertex is already used; in that case
            // the staging mesh itself comes back.
            var mesh = CustomCompactMesh(rawMesh, ref errorSb);
            if (mesh == null || mesh.Faces.Count == 0)
            {
                errorSb.Append(@" Mesh became null or empty after custom compaction.");
                primitiveError = errorSb.ToString(); return null;
            }
            DebugLog($@"Primitive: Compacted V:{mesh.Vertices.Count}, F:{mesh.Faces.Count}, TC:{mesh.TextureCoordinates.Count}, N:{mesh.Normals.Count}, VC:{mesh.VertexColors.Count}");

            // Normals are rebuilt when compaction left none, left the wrong count, or left only
            // zero vectors.
            if (mesh.Normals.Count != mesh.Vertices.Count || mesh.Normals.All(n => n.IsZero))
            {
                if (mesh.Vertices.Count > 0)
                {
                    errorSb.Append(@" Rebuilding normals on compacted mesh.");
                    mesh.RebuildNormals();
                }
            }

            // The final validity check decides whether the mesh is kept; Rhino's log text becomes
            // the reason a rejected primitive is dropped.
            if (!mesh.IsValidWithLog(out var log))
            {
                errorSb.Append($@" Final compacted mesh validation failed: {log}");
                primitiveError = errorSb.ToString();
                DebugLog($@"Primitive: Compacted mesh validation failed: {log}");
                return null;
            }

            primitiveError = errorSb.ToString();
            
            DebugLog($@"Primitive: Success. Vertices={mesh.Vertices.Count}, Faces={mesh.Faces.Count}, TCs={mesh.TextureCoordinates.Count}");
            return mesh;
        }

        /// <summary>
        /// Removes vertices that no face references and renumbers the rest in their original order.
        /// Texture coordinates, normals and colours are carried across only when the input has
        /// exactly one per vertex. Example: five vertices with a single face (0, 2, 4) yield three
        /// vertices renumbered 0→0, 2→1 and 4→2, and the face becomes (0, 1, 2).
        /// </summary>
        private static Mesh CustomCompactMesh(Mesh inputMesh, ref System.Text.StringBuilder errorBuilder)
        {
            // Null or face-less input is returned as is, and the caller treats either as a failed
            // primitive.
            if (inputMesh == null || inputMesh.Faces.Count == 0)
            {
                errorBuilder.Append(@" CustomCompactMesh: Input mesh is null or has no faces. Nothing to compact.");
                return inputMesh;
            }

            var newMesh = new Mesh();

            var vertexIndexMap = new Dictionary<int, int>(); 
            var currentIndexedVertexOutputCount = 0;

            var usedOldVertexIndices = new HashSet<int>();
            foreach (var face in inputMesh.Faces)
            {
                usedOldVertexIndices.Add(face.A);
                usedOldVertexIndices.Add(face.B);
                usedOldVertexIndices.Add(face.C);
                if (face.IsQuad)
                {
                    usedOldVertexIndices.Add(face.D);
                }
            }

            if (usedOldVertexIndices.Count == 0 && inputMesh.Vertices.Count > 0)
            {
                errorBuilder.Append(@" CustomCompactMesh: No vertices are used by faces, but vertices exist. Resulting mesh will be empty.");
                return new Mesh();
            }
            // When every vertex is referenced, the input mesh object itself is returned, so no
            // attributes are copied or renumbered.
            if (usedOldVertexIndices.Count == inputMesh.Vertices.Count)
            {
                errorBuilder.Append(@" CustomCompactMesh: All vertices are already used. No compaction needed beyond object copy.");
                return inputMesh;
            }


            // Walking old indices in ascending order keeps the surviving vertices in their
            // original relative order.
            for (var i = 0; i < inputMesh.Vertices.Count; i++)
            {
                if (usedOldVertexIndices.Contains(i))
                {
                    newMesh.Vertices.Add(inputMesh.Vertices[i]);
                    vertexIndexMap[i] = currentIndexedVertexOutputCount++;
                }
            }

            foreach (var oldFace in inputMesh.Faces)
            {
                // Every face corner was added to usedOldVertexIndices above, so each of these
                // lookups finds an entry.
                var newA = vertexIndexMap[oldFace.A];
                var newB = vertexIndexMap[oldFace.B];
                var newC = vertexIndexMap[oldFace.C];
                if (oldFace.IsTriangle)
                {
                    newMesh.Faces.AddFace(newA, newB, newC);
                }
                else
                {
                    var newD = vertexIndexMap[oldFace.D];
                    newMesh.Faces.AddFace(newA, newB, newC, newD);
                }
            }

            if (inputMesh.TextureCoordinates.Count > 0)
            {
                if (inputMesh.TextureCoordinates.Count == inputMesh.Vertices.Count)
                {
                    // Each new slot starts as a placeholder. Every new vertex came from exactly
                    // one mapped old index, so the loop below overwrites all of them; the normal
                    // and colour blocks work the same way.
                    var newTCs = new List<Point2f>(newMesh.Vertices.Count);
                    for (var i = 0; i < newMesh.Vertices.Count; i++)
                    {
                        newTCs.Add(Point2f.Unset);
                    }
                    foreach (var kvp in vertexIndexMap)
                    {
                        var oldIdx = kvp.Key;
                        var newIdx = kvp.Value;
                        if (oldIdx < inputMesh.TextureCoordinates.Count)
                        {
                            newTCs[newIdx] = inputMesh.TextureCoordinates[oldIdx];
                        }
                    }
                    newMesh.TextureCoordinates.AddRange(newTCs.ToArray());
                }
                else
                {
                    errorBuilder.Append($@" CustomCompactMesh: Texture coordinate count ({inputMesh.TextureCoordinates.Count}) does not match old vertex count ({inputMesh.Vertices.Count}). TCs not transferred.");
                }
            }

            if (inputMesh.Normals.Count > 0)
            {
                if (inputMesh.Normals.Count == inputMesh.Vertices.Count)
                {
                    var newNormals = new List<Vector3f>(newMesh.Vertices.Count);
                    for (var i = 0; i < newMesh.Vertices.Count; i++)
                    {
                        newNormals.Add(Vector3f.Zero); 
                    }
                    foreach (var kvp in vertexIndexMap)
                    {
                        var oldIdx = kvp.Key;
                        var newIdx = kvp.Value;
                        if (oldIdx < inputMesh.Normals.Count)
                        {
                            newNormals[newIdx] = inputMesh.Normals[oldIdx];
                        }
                    }
                    newMesh.Normals.SetNormals(newNormals.ToArray());
                    if (inputMesh.FaceNormals.Count == 0 && newMesh.Faces.Count > 0)
                    {
                        newMesh.FaceNormals.Clear();
                    }
                }
                else
                {
                    errorBuilder.Append($@" CustomCompactMesh: Normal count ({inputMesh.Normals.Count}) does not match old vertex count ({inputMesh.Vertices.Count}). Normals not transferred, consider rebuilding.");
                    // With a mismatched normal count, normals are computed from the compacted
                    // geometry instead of copied.
                    newMesh.RebuildNormals();
                }
            }
            else if (newMesh.Faces.Count > 0)
            {
                // A mesh that arrived with no normals gets them computed here.
                newMesh.RebuildNormals();
            }


            if (inputMesh.VertexColors.Count > 0)
            {
                if (inputMesh.VertexColors.Count == inputMesh.Vertices.Count)
                {
                    var newColors = new List<Color>(newMesh.Vertices.Count);
                    for (var i = 0; i < newMesh.Vertices.Count; i++)
                    {
                        newColors.Add(Color.Transparent);
                    }
                    foreach (var kvp in vertexIndexMap)
                    {
                        var oldIdx = kvp.Key;
                        var newIdx = kvp.Value;
                        if (oldIdx < inputMesh.VertexColors.Count)
                        {
                            newColors[newIdx] = inputMesh.VertexColors[oldIdx];
                        }
                    }
                    newMesh.VertexColors.SetColors(newColors.ToArray());
                }
                else
                {
                    errorBuilder.Append($@" CustomCompactMesh: Vertex color count ({inputMesh.VertexColors.Count}) does not match old vertex count ({inputMesh.Vertices.Count}). Colors not transferred.");
                }
            }

            return newMesh;
        }

        /// <summary>
        /// Worked example: a node translated by (0, 2, 0) in glTF, that is 2 up, becomes a Rhino
        /// transform translating by (0, 0, 2). This matches how ConvertPrimitiveToRhinoMesh maps
        /// its vertices, so node transforms and geometry agree.
        /// </summary>
        private static Transform ConvertMatrix4x4ToRhinoTransform(Matrix4x4 m)
        {
            var t = Transform.Identity;

            // System.Numerics stores the translation in M41..M43 under a row-vector convention,
            // while Rhino uses column vectors, so the copy transposes.
            t.M00 = m.M11; t.M01 = m.M21; t.M02 = m.M31; t.M03 = m.M41;
            t.M10 = m.M12; t.M11 = m.M22; t.M12 = m.M32; t.M13 = m.M42;
            t.M20 = m.M13; t.M21 = m.M23; t.M22 = m.M33; t.M23 = m.M43;
            t.M30 = m.M14; t.M31 = m.M24; t.M32 = m.M34; t.M33 = m.M44;

            // The vertices are already in Rhino's Z-up axes, (x, y, z) -> (x, -z, y), so the node
            // transform is taken into those axes too.
            var yUpToZUp = Transform.Identity;
            yUpToZUp.M11 = 0; yUpToZUp.M12 = -1; yUpToZUp.M21 = 1; yUpToZUp.M22 = 0;
            var zUpToYUp = Transform.Identity;
            zUpToYUp.M11 = 0; zUpToYUp.M12 = 1; zUpToYUp.M21 = -1; zUpToYUp.M22 = 0;
            // zUpToYUp first maps a Rhino point back into glTF axes, t applies the glTF transform
            // there, and yUpToZUp maps the result forward again.
            return yUpToZUp * t * zUpToYUp;
        }
        /// <summary>
        /// Approximates the sRGB curve with a plain 2.2 gamma on the colour channels and leaves
        /// alpha linear. Example: a linear channel of 0.5 gives 0.5^(1/2.2) ≈ 0.730, and times 255
        /// that truncates to 186.
        /// </summary>
        private static Color ConvertLinearToSrgbColor(Vector4 c) => Color.FromArgb((int)(c.W * 255f), (int)(Math.Pow(c.X, 1.0 / 2.2) * 255.0), (int)(Math.Pow(c.Y, 1.0 / 2.2) * 255.0), (int)(Math.Pow(c.Z, 1.0 / 2.2) * 255.0));
        /// <summary>
        /// Blends each channel linearly, with amt clamped to 0..1, so 0 returns cA and 1 returns
        /// cB. Results stay within 0..255 because both end colours do.
        /// </summary>
        private static Color InterpolateColor(Color cA, Color cB, float amt)
        {
            amt = Math.Max(0f, Math.Min(1f, amt));
            return Color.FromArgb((byte)(cA.A + ((cB.A - cA.A) * amt)), (byte)(cA.R + ((cB.R - cA.R) * amt)), (byte)(cA.G + ((cB.G - cA.G) * amt)), (byte)(cA.B + ((cB.B - cA.B) * amt)));
        }

        /// <summary>
        /// Copies the display material's colours, transparency and clamped shine into a new
        /// document material with a unique name. It also gives the material a copy of its bitmap
        /// texture in a persistent folder, because the temporary texture folder is deleted at the
        /// end of the import.
        /// </summary>
        private static global::Rhino.DocObjects.Material ConvertDisplayMaterialToDocMaterial(
            DisplayMaterial displayMat,
            string preferredName,
            RhinoDoc doc)
        {
            if (displayMat == null)
            {
                return null;
            }

            var docMat = new global::Rhino.DocObjects.Material();
            var name = preferredName;
            var suffix = 1;
            // Tries 'name (1)', 'name (2)' and so on. If 'name (1)' through 'name (999)' are all
            // taken, it uses a GUID-suffixed name instead of searching further.
            while (doc.Materials.Find(name, true) >= 0)
            {
                name = $@"{preferredName} ({suffix++})";
                if (suffix > 1000)
                {
                    name = $@"{preferredName}_{Guid.NewGuid():N}";
                    break;
                }
            }
            docMat.Name = name;

            docMat.DiffuseColor = displayMat.Diffuse;
            docMat.SpecularColor = displayMat.Specular;
            docMat.EmissionColor = displayMat.Emission;
            docMat.Transparency = displayMat.Transparency;
            docMat.Shine = RhinoMath.Clamp(displayMat.Shine, 0.0, global::Rhino.DocObjects.Material.MaxShine);

            var bitmapTexture = displayMat.GetBitmapTexture(true);
            if (bitmapTexture != null)
            {
                if (!string.IsNullOrEmpty(bitmapTexture.FileReference?.FullPath) && File.Exists(bitmapTexture.FileReference.FullPath))
                {
                    try
                    {
                        // Copies texture files into a folder under the plugin's app data
                        // directory, so the document keeps a valid texture path after the
                        // temporary folder is deleted.
                        var bakedTexDir = Path.Combine(RhinoChatWebView.GetAppDataDirectory(), @"DorrenoRhinoPlugin", @"BakedTextures");
                        Directory.CreateDirectory(bakedTexDir);
                        var texFileName = Path.GetFileName(bitmapTexture.FileReference.FullPath);
                        var bakedTexPath = Path.Combine(bakedTexDir, texFileName);
                        if (!File.Exists(bakedTexPath))
                        {
                            File.Copy(bitmapTexture.FileReference.FullPath, bakedTexPath);
                        }
                        docMat.SetBitmapTexture(bakedTexPath);
                    }
                    catch (Exception ex)
                    {
                        // A failed copy leaves the material without a texture but still returns
                        // it, so the mesh keeps its colours.
                        RhinoApp.WriteLine($@"[GlbImporter] Texture copy error: {ex.Message}");
                    }
                }
            }

            return docMat;
        }

        /// <summary>
        /// Carries results from the worker-thread parse to the document step. Materials and
        /// MaterialNames are index-aligned. Each mesh's UserDictionary holds 'MaterialIndex', a
        /// position in Materials, and 'glTFMeshName'.
        /// </summary>
        private class ParsedModelData
        {
            public List<Mesh> Meshes { get; } = new List<Mesh>();
            public List<DisplayMaterial> Materials { get; } = new List<DisplayMaterial>();
            public List<string> MaterialNames { get; } = new List<string>();
            public bool Success { get; set; }
            public string Message { get; set; }
        }
    }
}
