using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Dorreno.Grasshopper.Properties; // For the icon
using Dorreno.Templates; // Required for GH_Component_HTTPAsync and RequestState
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography; // Added for hashing
using System.Text; // Added for string builder
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Dorreno.Grasshopper
{
    public class SimpleImageDownloaderComponent : GH_Component_HTTPAsync, IDisposable
    {
        private bool _disposedValue;
        private string _tempImageDirectory; // Store the path to the temp directory

        // Store bitmaps per URL. The per-URL dictionaries ignore case, as the input's dedupe and
        // diff do.
        internal Dictionary<string, Bitmap> _componentBitmaps = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        // Store cancellation tokens per URL
        public Dictionary<string, CancellationTokenSource> _activeCts = new Dictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);
        // Store state per URL
        public Dictionary<string, RequestState> _urlStates = new Dictionary<string, RequestState>(StringComparer.OrdinalIgnoreCase);
        // Track the order of URLs processed
        public List<string> _processedUrls = new List<string>();
        private List<string> _lastInvalidFormatMessages = new List<string>(); // To store messages about invalid URL formats
        // Store paths of successfully saved images
        internal Dictionary<string, string> _savedImagePaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SimpleImageDownloaderComponent()
          : base("Image Preview Grid", "Images",
              "Downloads multiple images from a list of URLs, displays them, and saves them to a temp directory.",
              "Dorreno", "Utils")
        {
            _currentState = RequestState.Off;
            InitializeTempDirectory(); // Create the temp directory on instantiation
        }

        private void InitializeTempDirectory()
        {
            try
            {
                // Use a unique subfolder within the standard temp path
                string baseTempPath = Path.Combine(Path.GetTempPath(), "Dorreno_ImageDownloader");
                if (!Directory.Exists(baseTempPath))
                {
                    Directory.CreateDirectory(baseTempPath);
                }
                // Each instance gets its own GUID subfolder under a shared base, so two components
                // never overwrite each other's files, and Dispose can delete the whole folder.
                _tempImageDirectory = Path.Combine(baseTempPath, Guid.NewGuid().ToString());
                Directory.CreateDirectory(_tempImageDirectory);
            }
            catch (Exception ex)
            {
                // Null marks a failed setup. Later code checks for it and skips disk saves, but
                // still downloads and displays images.
                _tempImageDirectory = null; // Ensure it's null if creation failed
                RhinoApp.WriteLine($"FATAL: Could not create temporary directory for ImageDownloader: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the hex SHA-1 of the UTF-8 URL, which is always 40 characters. Any URL becomes a
        /// valid file name, and the same URL always maps to the same file.
        /// </summary>
        private string SanitizeFileName(string url)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hashBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(url));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hashBytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public override Guid ComponentGuid => new Guid("4b321f82-d291-4574-a945-8b01537926ef");
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The copy keeps its own pixels, so it outlives the stream it was decoded from.
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(Dorreno.Grasshopper.Properties.Resources.ImageIcon))
                using (var decoded = new System.Drawing.Bitmap(ms))
                {
                    return new System.Drawing.Bitmap(decoded);
                }
            }
        }
        public override GH_Exposure Exposure => GH_Exposure.primary;

        public override void CreateAttributes()
        {
            m_attributes = new ImageBelowComponentAttributes(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Clear memory data (bitmaps, tasks, etc.)
                    ClearAllImageData(false); // Use false to avoid triggering expire during dispose

                    // Delete the temporary directory and its contents
                    if (!string.IsNullOrEmpty(_tempImageDirectory))
                    {
                        try
                        {
                            if (Directory.Exists(_tempImageDirectory))
                            {
                                // The recursive delete removes every saved PNG at once. If a file
                                // is locked, the error is logged and disposal continues.
                                Directory.Delete(_tempImageDirectory, true); // true = recursive delete
                            }
                        }
                        catch (IOException ioEx)
                        {
                            // Log IO exceptions, but don't crash Dispose
                            RhinoApp.WriteLine($"Warning: Could not delete temp directory {_tempImageDirectory}. It might be in use or require manual cleanup. Error: {ioEx.Message}");
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine($"Error deleting temp image directory {_tempImageDirectory}: {ex.Message}");
                        }
                        _tempImageDirectory = null;
                    }
                }

                // Null out fields
                _componentBitmaps = null; 
                _activeCts = null;
                _urlStates = null;
                _processedUrls = null;
                _lastInvalidFormatMessages = null;
                _savedImagePaths = null;
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        
        // The finalizer
        ~SimpleImageDownloaderComponent()
        {
            // The finalizer path frees no managed objects; it only sets the fields to null.
            Dispose(disposing: false);
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("URLs", "U", "List of image URLs to download", GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Image Paths", "P", "File paths of successfully downloaded and saved images", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // --- Add check for initial temp directory creation failure ---
            if (string.IsNullOrEmpty(_tempImageDirectory) && _activeCts != null) // Check if directory creation failed
            {
                // Check if the message is missing before adding
                bool hasTempDirError = false;
                foreach (string msg in RuntimeMessages(GH_RuntimeMessageLevel.Error))
                {
                    if (msg.Contains("Failed to create temp directory"))
                    {
                        hasTempDirError = true;
                        break;
                    }
                }
                if (!hasTempDirError)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create temp directory. Images will not be saved to disk.");
                }
            }
            // The list is cleared on every solve, including the early returns below, so warnings
            // from older input never remain.
            _lastInvalidFormatMessages.Clear(); // Clear previous invalid format messages
            // --- End check ---

            // --- Input Handling ---
            GH_Structure<GH_String> urlTree;
            // With no input, every download is cancelled, the images and files are cleared, and
            // the output is set to an empty list.
            if (!DA.GetDataTree(0, out urlTree))
            {
                if (_processedUrls.Any() || _componentBitmaps.Any() || _activeCts.Any())
                {
                    ClearAllImageData(true);
                    _currentState = RequestState.Off;
                }
                ClearRuntimeMessages(); // Clear all messages if URLs removed
                _processedUrls.Clear();
                Message = "No URL input";
                UpdateOverallStateAndMessage();
                OnDisplayExpired(true);
                DA.SetDataList(0, new List<GH_String>()); // Clear output
                return;
            }

            // Check if any data is actually present
            if (urlTree == null || urlTree.IsEmpty)
            {
                if (_processedUrls.Any() || _componentBitmaps.Any() || _activeCts.Any())
                {
                    ClearAllImageData(true);
                    _currentState = RequestState.Off;
                }
                ClearRuntimeMessages(); // Clear all messages if URLs removed
                _processedUrls.Clear();
                Message = "URLs input is empty";
                UpdateOverallStateAndMessage();
                OnDisplayExpired(true);
                DA.SetDataList(0, new List<GH_String>()); // Clear output
                return;
            }

            // --- Read and Validate current URLs from input tree ---
            List<string> currentUrlsFromInput = urlTree.AllData(true)
                                              .Select(ghString => { string u; ghString.CastTo<string>(out u); return u; })
                                              .Where(u => !string.IsNullOrWhiteSpace(u))
                                              .ToList();
            List<string> validCurrentUrls = new List<string>();

            foreach (string url in currentUrlsFromInput.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
                {
                    validCurrentUrls.Add(url);
                }
                else
                {
                    _lastInvalidFormatMessages.Add($"Invalid URL format (ignored): {url}");
                }
            }
            // --- End Validation ---

            // --- Compare validated input list with previously processed list ---
            List<string> currentUrls = validCurrentUrls;
            List<string> previousUrls = _processedUrls ?? new List<string>();

            // All three sets use the same case-insensitive comparer as the dedupe above. Otherwise
            // a change in case alone would count as a removal plus an addition.
            List<string> urlsToAdd = currentUrls.Except(previousUrls, StringComparer.OrdinalIgnoreCase).ToList();
            List<string> urlsToRemove = previousUrls.Except(currentUrls, StringComparer.OrdinalIgnoreCase).ToList();
            List<string> urlsToKeep = currentUrls.Intersect(previousUrls, StringComparer.OrdinalIgnoreCase).ToList();

            bool stateChanged = false;

            // --- Remove data/tasks ---
            foreach (string url in urlsToRemove)
            {
                CancelTaskForUrl(url);
                RemoveImageDataForUrl(url);
                stateChanged = true;
            }

            // --- Identify URLs needing retry ---
            List<string> urlsToRetry = new List<string>();
            // A kept URL is restarted only if it has no state, or if it is Done but its bitmap is
            // gone; a saved file that vanished drops the URL's record, so it has no state. A
            // failed save keeps the bitmap and is not retried. URLs in the Error state stay failed
            // until they leave the input and come back.
            foreach (string url in urlsToKeep)
            {
                // Don't retry if already active
                if (_activeCts.ContainsKey(url)) continue;

                // Add to retry list only if it is NOT already marked for addition in this solve cycle
                // and it either has no recorded state or finished but its data/file is missing.
                // Failed downloads are not retried.
                if (!urlsToAdd.Contains(url, StringComparer.OrdinalIgnoreCase))
                {
                    RequestState prevState;
                    if (_urlStates.TryGetValue(url, out prevState))
                    {
                        // If Done but data missing, retry
                        if (prevState == RequestState.Done &&
                                 !_componentBitmaps.ContainsKey(url))
                        {
                            urlsToRetry.Add(url);
                        }
                    }
                    else // No previous state recorded, but not in urlsToAdd (shouldn't happen often, but safety check)
                    {
                        urlsToRetry.Add(url);
                    }
                }
            }
            // Add retries to the main add list
            foreach (string url in urlsToRetry.Distinct())
            {
                if (!urlsToAdd.Contains(url, StringComparer.OrdinalIgnoreCase))
                {
                    urlsToAdd.Add(url);
                }
            }

            // --- Start Tasks for new or retried URLs ---
            int timeout = 15000;
            // Any stale source, bitmap, state and file are cleared first, then the URL is marked
            // Working and registered in _activeCts before the download starts. Later passes rely
            // on that entry to see the URL as active and not start it twice.
            foreach (string currentUrl in urlsToAdd)
            {
                if (!_activeCts.ContainsKey(currentUrl))
                {
                    // If starting while an old state exists, clear it.
                    CancelTaskForUrl(currentUrl); 
                    RemoveImageDataForUrl(currentUrl);

                    _urlStates[currentUrl] = RequestState.Working;
                    stateChanged = true;
                    CancellationTokenSource cts = new CancellationTokenSource();
                    CancellationToken token = cts.Token;
                    _activeCts[currentUrl] = cts;
                    // The URL is copied into a local so each continuation keeps its own URL and
                    // not the loop variable.
                    string url = currentUrl;

                    // The continuation runs on a pool thread, so all dictionary access is
                    // marshalled to the UI thread; the dictionaries are not synchronized and are
                    // only touched there.
                    GETBytesAsync(url, null, timeout, token).ContinueWith(task =>
                    {
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            // Dispose has dropped every record; nothing is left to update.
                            if (_disposedValue) return;
                            // A URL removed and added again has a newer download, which owns the
                            // entry, its state and its file.
                            if (_activeCts.TryGetValue(url, out CancellationTokenSource newerCts) && newerCts.Token != token) return;
                            // A result is discarded if its source is gone from _activeCts or was
                            // cancelled, which happens when the URL was removed or restarted
                            // before this download finished. Checking both the captured token and
                            // the current entry keeps a stale result from overwriting a newer one.
                            if (!_activeCts.TryGetValue(url, out CancellationTokenSource currentCts) || currentCts.IsCancellationRequested || token.IsCancellationRequested)
                            {
                                if (_activeCts.ContainsKey(url))
                                {
                                    _activeCts[url].Dispose();
                                    _activeCts.Remove(url);
                                }
                                _urlStates.Remove(url);
                                // Attempt cleanup on cancellation if needed, though file might not exist yet
                                if(_savedImagePaths.TryGetValue(url, out string cancelledPath)) { _savedImagePaths.Remove(url); try { if(File.Exists(cancelledPath)) File.Delete(cancelledPath); } catch {} }
                                task.Dispose();
                                UpdateOverallStateAndMessage();
                                ExpireSolution(true);
                                return;
                            }

                            byte[] imageBytes = null;
                            RequestState finalUrlState = RequestState.Error;
                            Bitmap loadedBitmap = null;

                            try
                            {
                                if (task.IsFaulted)
                                {
                                    // A faulted download counts as an error with no retry; no
                                    // message is kept.
                                    finalUrlState = RequestState.Error;
                                    string errorMsg = task.Exception?.Flatten().InnerExceptions.FirstOrDefault()?.Message;
                                }
                                else if (task.IsCompleted)
                                {
                                    imageBytes = task.Result;
                                    if (imageBytes == null || imageBytes.Length == 0)
                                    {
                                        finalUrlState = RequestState.Error;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Image.FromStream needs its stream open for the
                                            // image's lifetime, so the image is copied into a
                                            // separate Bitmap before the stream is closed. Data
                                            // that is not an image throws ArgumentException, which
                                            // is handled as an error.
                                            using (var ms = new MemoryStream(imageBytes))
                                            using (Image img = Image.FromStream(ms))
                                            {
                                                if (img.Width <= 0 || img.Height <= 0) throw new ArgumentException("Invalid image dimensions");
                                                loadedBitmap = new Bitmap(img);
                                            }
                                            if (loadedBitmap != null)
                                            {
                                                finalUrlState = RequestState.Done;
                                            }
                                        }
                                        catch (ArgumentException)
                                        {
                                            finalUrlState = RequestState.Error;
                                            loadedBitmap?.Dispose();
                                            loadedBitmap = null;
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                finalUrlState = RequestState.Error;
                                loadedBitmap?.Dispose();
                                loadedBitmap = null;
                            }
                            finally
                            {
                                // The source is disposed and removed here whatever the outcome, so
                                // after this point the URL is no longer counted as loading.
                                task.Dispose();
                                if (_activeCts.TryGetValue(url, out CancellationTokenSource ctsToDispose))
                                {
                                    ctsToDispose.Dispose();
                                    _activeCts.Remove(url);
                                }
                            }

                            _urlStates[url] = finalUrlState;

                            if (finalUrlState == RequestState.Done && loadedBitmap != null)
                            {
                                // Any bitmap already cached for this URL is disposed before it is
                                // replaced, so it does not leak.
                                if (_componentBitmaps.TryGetValue(url, out Bitmap oldBitmap)) { oldBitmap?.Dispose(); }
                                _componentBitmaps[url] = loadedBitmap; // Cache the bitmap

                                // --- SAVE IMAGE TO DISK ---
                                if (!string.IsNullOrEmpty(_tempImageDirectory))
                                {
                                    string safeFileName = SanitizeFileName(url) + ".png";
                                    string filePath = Path.Combine(_tempImageDirectory, safeFileName);

                                    try
                                    {
                                        // The copy is saved, not the cached bitmap, so an error
                                        // during saving cannot affect the bitmap being displayed.
                                        using (Bitmap bmpToSave = new Bitmap(loadedBitmap)) // Save a copy
                                        {
                                            bmpToSave.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);
                                        }
                                        _savedImagePaths[url] = filePath; // Store the successful save path
                                    }
                                    catch (Exception saveEx)
                                    {
                                        // Log saving error, but don't set the overall component state to error.
                                        // The image bitmap is still cached and displayed.
                                        RhinoApp.WriteLine($"Error saving image {url} to {filePath}: {saveEx.Message}");
                                        // If saving fails, the URL stays Done without a path and
                                        // keeps its bitmap, so it is shown with a warning and not
                                        // downloaded again.
                                        _savedImagePaths.Remove(url); // Ensure old path is removed if save fails
                                    }
                                }
                                // --- END SAVE IMAGE ---
                            }
                            else
                            {
                                // Cleanup on error or no bitmap
                                if (_componentBitmaps.ContainsKey(url))
                                {
                                    _componentBitmaps[url]?.Dispose();
                                    _componentBitmaps.Remove(url);
                                }
                                loadedBitmap?.Dispose();
                                // Remove potentially stale save path if download failed now
                                if(_savedImagePaths.TryGetValue(url, out string oldPath)) 
                                { 
                                    _savedImagePaths.Remove(url);
                                    // Delete the old file since the download failed now
                                    try { if(File.Exists(oldPath)) File.Delete(oldPath); } catch(Exception delEx) { RhinoApp.WriteLine($"Error deleting old file {oldPath} for failed URL {url}: {delEx.Message}"); }
                                }
                            }

                            UpdateOverallStateAndMessage();
                            // Expiring the solution runs SolveInstance again, which rebuilds the
                            // output paths from the updated dictionaries.
                            _shouldExpire = true;
                            ExpireSolution(true);
                        }));
                    }, TaskContinuationOptions.PreferFairness);
                }
            }

            // _processedUrls is replaced only after the diff so the next pass compares against
            // this input. Its order follows the input and sets the order of the output paths.
            _processedUrls = new List<string>(currentUrls);
            UpdateOverallStateAndMessage();
            UpdateRuntimeMessages();

            // --- SET OUTPUTS ---
            List<GH_String> outputPaths = new List<GH_String>();
            // Output holds only URLs that are Done and have a file on disk, in input order, so its
            // indices need not line up with the input list. Entries whose file has vanished are
            // dropped here with their record, and the next pass restarts that URL.
            if (!string.IsNullOrEmpty(_tempImageDirectory))
            {
                // Iterate based on processed URLs to maintain order correspondence
                foreach (string url in _processedUrls)
                {
                    RequestState state;
                    string savedPath;
                    // Check if the URL was successfully processed and saved
                    if (_urlStates.TryGetValue(url, out state) && 
                        state == RequestState.Done && 
                        _savedImagePaths.TryGetValue(url, out savedPath))
                    {
                        // Verify file existence before adding to output
                        if (File.Exists(savedPath))
                        {
                            outputPaths.Add(new GH_String(savedPath));
                        }
                        else
                        {
                            // File got deleted somehow, remove from tracking
                            RhinoApp.WriteLine($"Warning: Image file for {url} (path: {savedPath}) not found during output. Removing stale record.");
                            _savedImagePaths.Remove(url);
                            RemoveImageDataForUrl(url);
                        }
                    } 
                    // Only paths of successfully saved images are output.
                }
            }
            DA.SetDataList(0, outputPaths);
            // --- END SET OUTPUTS ---
            
            if (stateChanged || urlsToAdd.Any() || urlsToRemove.Any() || _lastInvalidFormatMessages.Any())
            {
                OnDisplayExpired(true);
            }
        }

        // Updates both the overall state and the component message
        private void UpdateOverallStateAndMessage()
        {
            // Second check on the line after the return is always false here, because the guard
            // already requires the list to be empty.
            if (!_processedUrls.Any() && !_lastInvalidFormatMessages.Any())
            {
                _currentState = RequestState.Off;
                Message = this.NickName;
                if (_lastInvalidFormatMessages.Any()) Message = "Invalid URLs";
                return;
            }

            bool hasActiveTasks = _activeCts.Any();
            int errorCount = _urlStates.Count(kvp => kvp.Value == RequestState.Error);
            int successCount = _componentBitmaps.Count;

            if (hasActiveTasks)
            {
                _currentState = RequestState.Working;
                Message = $"Loading ({_activeCts.Count})...";
            }
            else if (errorCount > 0 || _lastInvalidFormatMessages.Any())
            {
                _currentState = RequestState.Error;
                List<string> messageParts = new List<string>();
                if (errorCount > 0) messageParts.Add($"{errorCount} DL Error(s)");
                if (_lastInvalidFormatMessages.Any()) messageParts.Add($"{_lastInvalidFormatMessages.Count} Invalid Fmt");
                Message = string.Join("; ", messageParts);
            }
            else if (successCount > 0 && successCount == _processedUrls.Count(url => _urlStates.ContainsKey(url) && _urlStates[url] == RequestState.Done))
            {
                _currentState = RequestState.Done;
                Message = null;
            }
            else if (_processedUrls.Any() && successCount < _processedUrls.Count && errorCount == 0 && !_lastInvalidFormatMessages.Any())
            {
                _currentState = RequestState.Working;
                Message = "Processing...";
            }
            else
            {
                _currentState = RequestState.Off;
                Message = "No images loaded";
                if(!_processedUrls.Any() && _lastInvalidFormatMessages.Any()) Message = "Invalid URLs";
            }
        }

        private void UpdateRuntimeMessages()
        {
            // All runtime messages are rebuilt from current state each time, so fixed errors
            // vanish without tracking them one by one.
            ClearRuntimeMessages();
            // Add temp directory error if it failed initialization
            if (string.IsNullOrEmpty(_tempImageDirectory))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create temp directory. Images will not be saved to disk.");
            }
            // Add warnings for invalid URL formats from last input read
            if (_lastInvalidFormatMessages != null)
            {
                foreach (string msg in _lastInvalidFormatMessages)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, msg);
                }
            }
            // Add warnings/errors for processed URLs
            if (_processedUrls != null)
            {
                foreach (string url in _processedUrls)
                {
                    RequestState state;
                    if (_urlStates.TryGetValue(url, out state))
                    {
                        if (state == RequestState.Error)
                        {
                            // Log specific download error
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error loading: {url}");
                        }
                        else if (state == RequestState.Done && !_componentBitmaps.ContainsKey(url))
                        {
                            // Should not happen if logic in download task is correct
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"State mismatch (Done but no image data): {url}");
                        }
                        else if (state == RequestState.Done && _componentBitmaps.ContainsKey(url) && 
                                 !string.IsNullOrEmpty(_tempImageDirectory) && 
                                 !_savedImagePaths.ContainsKey(url))
                        {
                            // This case happens if download succeeded but saving failed.
                            // The specific error is logged in SolveInstance, but add a general runtime warning too.
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Image displayed but failed to save to disk: {url}");
                        }
                    }
                }
            }
        }

        // Helper to cancel task for a specific URL
        private void CancelTaskForUrl(string url)
        {
            CancellationTokenSource cts;
            if (_activeCts.TryGetValue(url, out cts))
            {
                try
                {
                    // An already-disposed source throws ObjectDisposedException and is ignored.
                    // The entry and its state are still removed in the finally block, so the URL
                    // can start fresh.
                    if (!cts.IsCancellationRequested) cts.Cancel();
                    cts.Dispose();
                }
                catch (ObjectDisposedException) { }
                catch (Exception ex) { RhinoApp.WriteLine($"Error canceling task for {url}: {ex.Message}"); }
                finally
                {
                    _activeCts.Remove(url);
                    _urlStates.Remove(url); // Also reset state when canceling
                }
            }
        }

        // Helper to remove image data for a specific URL
        private void RemoveImageDataForUrl(string url)
        {
            Bitmap bmp;
            if (_componentBitmaps.TryGetValue(url, out bmp))
            {
                _componentBitmaps.Remove(url);
                try { bmp?.Dispose(); } catch { }
            }
            // Delete corresponding saved file
            string filePath;
            // The null check covers calls after Dispose has set the dictionary to null.
            if (_savedImagePaths != null && _savedImagePaths.TryGetValue(url, out filePath))
            {
                _savedImagePaths.Remove(url);
                try { if (File.Exists(filePath)) File.Delete(filePath); } catch (Exception ex) { RhinoApp.WriteLine($"Error deleting temp file {filePath} for URL {url}: {ex.Message}"); }
            }
            _urlStates.Remove(url);
        }

        // Cancels all tasks, clears data, optionally expires solution
        private void ClearAllImageData(bool expire)
        {
            // Keys are copied with ToList because CancelTaskForUrl removes entries while the loop
            // runs.
            foreach (string url in _activeCts.Keys.ToList()) { CancelTaskForUrl(url); }
            _activeCts.Clear();
            foreach (var bmp in _componentBitmaps.Values) { try { bmp?.Dispose(); } catch { } }
            _componentBitmaps.Clear();
            // Delete all saved files
            if (_savedImagePaths != null)
            {
                foreach (string path in _savedImagePaths.Values) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception ex) { RhinoApp.WriteLine($"Error deleting temp file {path} during ClearAll: {ex.Message}"); } }
                _savedImagePaths.Clear();
            }
            _urlStates.Clear();
            _processedUrls?.Clear();
            _lastInvalidFormatMessages?.Clear(); // Clear format messages
            // The expire call is posted to the UI thread instead of being run directly, so it does
            // not re-enter the solve that is calling this method.
            if (expire) { RhinoApp.InvokeOnUiThread(new Action(() => ExpireSolution(true))); }
        }
    }
}
