using System;
using System.Drawing;
using System.Drawing.Imaging; // For ImageFormat.Png
using System.IO; // For File and Path operations
using System.Net.Http;
using System.Text;
using System.Windows.Forms; // For Clipboard
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters; // Added for Param_FilePath
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Newtonsoft.Json;
using Rhino;
using Rhino.Display;
using Rhino.Render;
using Rhino.Geometry;
using Dorreno.Grasshopper.Properties; // Add this using for Resources
using SWF = System.Windows.Forms;
using COLOR = System.Drawing.Color;
using Dorreno.Templates; // Added for Templates
using System.Linq; // For Enumerable.All

namespace Dorreno.Grasshopper
{
    /// <summary>
    /// Grasshopper component that posts one local JPG or PNG as Base64 JSON to the upload service
    /// and outputs the returned URL. Response handling runs on a later solve, when the base class
    /// has set _shouldExpire.
    /// </summary>
    public class UploadImageComponent : GH_Component_HTTPAsync
    {
        // String to store the API key
        private string _apiKey;
        /// <summary>
        /// Kept as a fallback source: the key is also written here on save and read only when the
        /// Grasshopper setting is empty.
        /// </summary>
        private const string ENV_VAR_NAME = "DORRENO_API_KEY";
        /// <summary>
        /// Saved with the document in Write and restored in Read, so the URL output survives
        /// reopening. Cleared on every failed or new upload.
        /// </summary>
        private string _lastUploadedUrl;
        private const string GH_SETTING_NAME = "DorrenoComponent:ApiKey"; // Setting key

        public UploadImageComponent()
            : base("Upload Image", "UploadImage",
                "Uploads an image from the local filesystem to Dorreno",
                "Dorreno", "Utils")
        {
            // The key is read again in Read, so a component loaded from a file also picks up a key
            // saved in settings.
            LoadApiKey(); // Load API key on creation
        }

        /// <summary>
        /// Grasshopper identifies saved components by this GUID; changing it breaks existing
        /// documents that contain this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("18ba202a-ff1a-4e93-867d-7c27fc836f5c");
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                using (var ms = new System.IO.MemoryStream(Resources.UploadIcon))
                using (var decoded = new System.Drawing.Bitmap(ms))
                {
                    // GDI+ may need the source stream for a decoded bitmap's lifetime, so a copy
                    // with its own pixels is returned and the stream can be disposed.
                    return new System.Drawing.Bitmap(decoded);
                }
            }
        }
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        // Base URL of the upload service
        private static readonly string SITE_URL = Environment.GetEnvironmentVariable("DORRENO_APP_SERVICE_URL") ?? "https://app-service.example";

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "File Path", "Path", "Path to the local file to upload", GH_ParamAccess.item);
            // Add boolean trigger for the upload
            pManager.AddBooleanParameter("Upload", "U", "Set to true to trigger the viewport capture and upload", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("URL", "Url", "URL of the uploaded image", GH_ParamAccess.item);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);

            Menu_AppendSeparator(menu);

            // An empty key saved from the menu is not null, so it shows as "Current Key: ********"
            // rather than offering the sign-up link.
            if (_apiKey != null)
            {
                // Show masked API key if set, non-clickable
                Menu_AppendItem(menu, "Current Key: " + GetMaskedApiKey(_apiKey), null, false);
            }
            else
            {
                // Add entry that opens the sign-up page to get a key
                Menu_AppendItem(menu, "Get an API Key", (s, e) => {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://app-service.example/signup/grasshopper", UseShellExecute = true });
                });
            }

            Menu_AppendTextItem(menu, "Set API Key", (sender, e) => {
                // The key is taken only on Enter, not on every keystroke, so settings and the
                // environment variable are written once per entry.
                if (e.KeyCode == Keys.Enter)
                {
                    if (sender is GH_MenuTextBox textBox)
                    {
                        // The in-memory key changes even if saving fails below, so uploads in this
                        // session still use it.
                        _apiKey = textBox.Text;
                        try {
                            // Save to Grasshopper settings
                            Instances.Settings.SetValue(GH_SETTING_NAME, _apiKey);
                            // Force persistence to registry
                            Instances.Settings.WritePersistentSettings(); 
                            // Keep writing to environment variable as a fallback/initial source
                            Environment.SetEnvironmentVariable(ENV_VAR_NAME, _apiKey, EnvironmentVariableTarget.User);
                            Message = "API Key Set & Saved";
                        }
                        catch (Exception ex) {
                            // Both the registry-backed setting and the user environment variable
                            // share this one try, so a failure in either ends up here.
                            Message = "API Key Set (Failed to Save)";
                            RhinoApp.WriteLine($"Failed to save API key to environment: {ex.Message}");
                        }
                        // Re-solving refreshes the "Ready" or "Set API Key" message with the new
                        // key.
                        ExpireSolution(true); 
                    }
                }
            }, (sender, e) => { } 
            , true);
        }

        private string GetMaskedApiKey(string key)
        {
            // Below 8 characters, showing the first and last 4 would reveal the whole key, so it
            // is fully masked. Example: "abcd1234wxyz" gives "abcd...wxyz".
            if (string.IsNullOrEmpty(key) || key.Length < 8) { // Ensure key has enough parts to mask
                return "********";
            }
            return key.Substring(0, 4) + "..." + key.Substring(key.Length - 4);
        }

        /// <summary>
        /// Order matters: a finished response is handled first, then an in-flight request, and only
        /// then are inputs read. Reading inputs first could start a second upload while one is
        /// pending.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Handle response processing state FIRST
            if (_shouldExpire)
            {
                // Only these three states come back from the base class here; any other state just
                // clears _shouldExpire.
                switch (_currentState)
                {
                    case RequestState.Done:
                        try
                        {
                            // A null or empty response deserializes to null; the null-conditional
                            // checks below send that to the "Invalid response" branch.
                            var response = JsonConvert.DeserializeObject<UploadResponse>(_response);
                            if (!string.IsNullOrEmpty(response?.url))
                            {
                                _lastUploadedUrl = response.url;
                                // A URL takes precedence: if the server sends both url and error,
                                // the error is ignored.
                                DA.SetData("URL", _lastUploadedUrl);
                                Message = "Upload Complete!";
                            }
                            else if (!string.IsNullOrEmpty(response?.error))
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "API Error: " + response.error);
                                Message = "API Error";
                                _lastUploadedUrl = null; // Ensure old URL isn't used
                            }
                            else
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Upload failed: Invalid response from server.");
                                Message = "Upload Failed";
                                _lastUploadedUrl = null; // Ensure old URL isn't used
                            }
                        }
                        catch (Exception ex)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to parse response: " + ex.Message);
                            Message = "Response Error";
                            _lastUploadedUrl = null; // Ensure old URL isn't used
                        }
                        // Returning to Idle lets the next solve with Upload still true start a new
                        // request.
                        _currentState = RequestState.Idle; // Reset state after processing
                        break; // End of Done case

                    case RequestState.Error:
                        Message = "ERROR";
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Network/Request Error: " + _response);
                        _currentState = RequestState.Idle; // Reset state
                        _lastUploadedUrl = null; // Ensure no old URL is used after error
                        break; // End of Error case

                    case RequestState.Off:
                        Message = "Inactive";
                        _currentState = RequestState.Idle; // Reset state
                        // Don't clear _lastUploadedUrl here, we want to keep it if inactivated
                        break; // End of Off case
                }
                
                _shouldExpire = false; // Done processing the response state
                // Without this return, an Upload input still set to true would immediately start
                // another upload on the same solve that reports the result.
                return; // <<< IMPORTANT: Return here to avoid the logic below on the processing cycle
            }
            
            // Only execute the rest of the logic if we're NOT processing a response
            
            // Handle requesting state SECOND (UI feedback)
            if (_currentState == RequestState.Requesting)
            {
                // Keep showing the last URL while the request is in flight
                if (_lastUploadedUrl != null) DA.SetData("URL", _lastUploadedUrl); 
                Message = "Uploading...";
                
                return; // <<< IMPORTANT: Return here while request is in-flight
            }


            // Trigger on the Upload input
            bool uploadTrigger = false;
            string filePath = null; // Variable to store the file path
            // Both inputs must be read before any upload. A missing value stops the solve without
            // changing state or the message.
            if (!DA.GetData("Upload", ref uploadTrigger)) return;
            if (!DA.GetData("File Path", ref filePath)) return; // Get the file path


            if (!uploadTrigger) // If trigger is false
            {
                // Deactivate if trigger is false
                if (_lastUploadedUrl != null) DA.SetData("URL", _lastUploadedUrl); // Maintain last URL
                if (!string.IsNullOrEmpty(_apiKey)) Message = "Ready";
                else Message = "Set API Key";
                // A false trigger also clears a stuck state, so the next true starts a fresh
                // upload.
                _currentState = RequestState.Idle; // Set state to idle, as it won't expire
                return; // Don't proceed with upload if trigger is false
            }

            // == Trigger is TRUE, proceed with upload ==

            // --- Proceed with upload logic ---
            
            // Validate API Key
            if (string.IsNullOrEmpty(_apiKey))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "API Key not set. Please set it in the right-click menu.");
                // State is left unchanged so the earlier state is kept until the key is set.
                return; // Don't reset state here
            }

            // Validate file path
            if (string.IsNullOrWhiteSpace(filePath))
            {
                 AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "File path is empty.");
                 if (_lastUploadedUrl != null) DA.SetData("URL", _lastUploadedUrl); // Maintain last URL
                 Message = "No File Path";
                 _currentState = RequestState.Idle; 
                 return; 
            }
            
            // Check if file exists
            if (!File.Exists(filePath))
            {
                 AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"File not found: {filePath}");
                 if (_lastUploadedUrl != null) DA.SetData("URL", _lastUploadedUrl); // Maintain last URL
                 Message = "File Not Found";
                 _currentState = RequestState.Idle; 
                 return; 
            }

            // Only image files are accepted
            string extension = Path.GetExtension(filePath)?.ToLowerInvariant();
            // Only the extension is checked, not the file content. A missing extension gives an
            // empty string, which is rejected.
            if (extension != ".jpg" && extension != ".jpeg" && extension != ".png")
            {
                 AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid file type. Only JPG, JPEG, and PNG images are supported.");
                 Message = "Unsupported File Type";
                 _currentState = RequestState.Idle;
                 return;
            }

            // --- Read File Content and Convert to Base64 ---
            string base64ImageData;
            string originalFilenameFromPath; // Declare here
            try
            {
                 byte[] fileBytes = File.ReadAllBytes(filePath);
                 base64ImageData = Convert.ToBase64String(fileBytes);
                 // Get filename *before* sanitizing
                 originalFilenameFromPath = Path.GetFileName(filePath); 
            }
            catch (Exception ex)
            {
                 AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error reading file: {ex.Message}");
                 if (_lastUploadedUrl != null) DA.SetData("URL", _lastUploadedUrl); // Maintain last URL
                 Message = "File Read Error";
                 _currentState = RequestState.Idle;
                 return;
            }

             // This only happens for a zero-byte file, since Base64 of any non-empty array is
             // non-empty.
             if(string.IsNullOrEmpty(base64ImageData))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to convert file content to Base64 (file might be empty or unreadable).");
                if (_lastUploadedUrl != null) DA.SetData("URL", _lastUploadedUrl); // Maintain last URL
                Message = "Conversion Failed";
                _currentState = RequestState.Idle; 
                return; 
            }

            // Sanitize the original filename from the path
            string processedFilename = SanitizeFilenameForUpload(originalFilenameFromPath);

            // Construct the URL using the constants
            string url = $"{SITE_URL}/api/upload/supabase";

            // The key goes in the Authorization header, not in the JSON body.
            string bearer = $"Bearer {_apiKey}";

            // Create request object/payload *before* starting the request
            UploadRequest requestPayload = new UploadRequest
            {
                base64Image = base64ImageData,
                filename = processedFilename // Send the sanitized name
            };
            // The whole file is inlined as Base64, so the payload is about 4/3 the file size; for
            // example, a 3 MB image becomes about 4 MB of JSON.
            string jsonPayload = JsonConvert.SerializeObject(requestPayload);

            // Update state and message BEFORE starting the request
            _currentState = RequestState.Requesting;
            // Requesting must be set before POSTAsync, so a re-solve during the request takes the
            // in-flight branch instead of uploading again.
            Message = "Uploading...";
            _lastUploadedUrl = null; // Clear last URL when starting a new upload
            // Clearing the output prevents downstream components from using the previous URL as
            // the result of this upload.
            DA.SetData("URL", null); // Explicitly clear the output parameter

            // Start the asynchronous POST request using the base class method
            POSTAsync(url, jsonPayload, "application/json", bearer, 180000); // Pass Auth header via bearer

        }

        // Helper to sanitize filename specifically for this upload process
        private string SanitizeFilenameForUpload(string originalFilenameFromPath)
        {
            // Any character other than a word character, dot or hyphen becomes "_". For example,
            // "my photo (1).png" becomes "my_photo__1_.png".
            if (string.IsNullOrWhiteSpace(originalFilenameFromPath))
            {
                // Provide a generic fallback
                return $"unknown_file_{DateTime.Now:yyyyMMdd_HHmmss}.dat";
            }
            // Basic sanitization: Replace invalid characters with underscores (Keep original first part)
            string sanitized = System.Text.RegularExpressions.Regex.Replace(originalFilenameFromPath, @"[^\w\.-]", "_");
            // Replace names that are empty or consist only of underscores
            if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(sanitized)) || Path.GetFileNameWithoutExtension(sanitized).All(c => c == '_'))
            {
                 // The extension is kept so the fallback name still carries the image type. For
                 // example, "@@@.png" becomes "file_yyyyMMdd_HHmmss.png".
                 string ext = Path.GetExtension(sanitized);
                 sanitized = $"file_{DateTime.Now:yyyyMMdd_HHmmss}{ext}";
            }
            return sanitized;
        }

        // Method to load the API key from Grasshopper settings or the environment variable
        private void LoadApiKey()
        {
            // --- Load from Grasshopper Settings FIRST ---
            string savedKey = Instances.Settings.GetValue(GH_SETTING_NAME, string.Empty);
            if (!string.IsNullOrEmpty(savedKey))
            {
                // The Grasshopper setting takes precedence over the environment variable.
                _apiKey = savedKey;
                Message = "API Key loaded from GH settings";
                return;
            }

            // --- If not in GH settings, try Environment Variable (for migration) ---
            try
            {
                // Reading the user-level environment scope can throw, so it sits in a try;
                // failures fall through to "not set".
                string apiKeyFromEnv = Environment.GetEnvironmentVariable(ENV_VAR_NAME, EnvironmentVariableTarget.User);
                if (!string.IsNullOrEmpty(apiKeyFromEnv))
                {
                    _apiKey = apiKeyFromEnv;
                    Message = "API Key migrated from env";
                    // Save the migrated key to GH settings
                    Instances.Settings.SetValue(GH_SETTING_NAME, _apiKey);
                    // After migration, later loads find the key in settings and skip the
                    // environment.
                    Instances.Settings.WritePersistentSettings();
                    return;
                }
            }
            catch (Exception)
            {
            }

            // Key not found in either location
            Message = "API Key not set";
            RhinoApp.WriteLine("Dorreno API key not found. Please add it via the component right-click menu.");
        }

        /// <summary>
        /// Captures the active Rhino viewport using CaptureToBitmap.
        /// </summary>
        /// <param name="width">Target width (currently ignored by CaptureToBitmap, uses viewport size)</param>
        /// <param name="height">Target height (currently ignored by CaptureToBitmap, uses viewport size)</param>
        /// <returns>Bitmap of the viewport, or null on error.</returns>
        private Bitmap CaptureActiveViewport(int width, int height)
        {
            // Declared outside the try so the catch can name the viewport.
            RhinoView view = null; // Declare view variable outside try block
            try
            {
                view = RhinoDoc.ActiveDoc?.Views?.ActiveView; // Assign to the outer variable
                if (view == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No active Rhino view found.");
                    return null;
                }

                // Use Rhino's built-in capture at the current viewport size
                Bitmap bitmap = view.CaptureToBitmap();

                // A zero-size capture is treated like a failure, and the bitmap is disposed here
                // so the caller only receives null or a usable image.
                if (bitmap == null || bitmap.Width == 0 || bitmap.Height == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "CaptureToBitmap returned null or an empty image. Ensure view is valid and Rhino window is visible/active.");
                    bitmap?.Dispose(); // Dispose if invalid before returning null
                    return null;
                }

                return bitmap;
            }
            catch (Exception ex)
            {
                // Use the outer variable 'view' inside the catch block
                string viewportName = view?.ActiveViewport?.Name ?? "Unknown";
                RhinoApp.WriteLine($"Error capturing viewport '{viewportName}': {ex.Message}\n{ex.StackTrace}");
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error capturing viewport '{viewportName}'. See Rhino command line for details.");
                return null;
            }
        }

        // --- Helper: Convert Bitmap to Base64 String ---
        private string ConvertBitmapToBase64(Bitmap bitmap)
        {
            // Returns null on null input or on any encoding failure, never throws.
            if (bitmap == null) return null;
            try
            {
                using (var ms = new MemoryStream())
                {
                    // Always encodes PNG, whatever the source format.
                    bitmap.Save(ms, ImageFormat.Png); // Save as PNG format
                    byte[] imageBytes = ms.ToArray();
                    return Convert.ToBase64String(imageBytes);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error converting bitmap to Base64: {ex.Message}");
                return null;
            }
        }
        // --- END Helper ---

        // --- Helper: Sanitize Filename (Basic Example) ---
        private string SanitizeFilename(string inputFilename)
        {
             // The allowed set is narrower than in SanitizeFilenameForUpload: ASCII letters,
             // digits, '-', '_' and '.'.
             if (string.IsNullOrWhiteSpace(inputFilename))
            {
                // Default filename if none provided
                return $"RhinoView_{DateTime.Now:yyyyMMdd_HHmmss}.png";
            }
            // Basic sanitization: Replace invalid characters
            string sanitized = System.Text.RegularExpressions.Regex.Replace(inputFilename, @"[^a-zA-Z0-9-_\.]", "_");
             // Force .png unless the name already ends with an image extension
             if (!sanitized.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && 
                 !sanitized.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) &&
                 !sanitized.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
             {
                 // Replaces any other extension. For example, "view.bmp" becomes "view.png".
                 sanitized = System.IO.Path.GetFileNameWithoutExtension(sanitized) + ".png";
             }
            return sanitized;
        }
        // --- END Helper ---

        // --- Add Write/Read Overrides ---
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // A null URL is written too, so a reopened document keeps the cleared state.
            writer.SetString("LastUploadedUrl", _lastUploadedUrl);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (reader.ItemExists("LastUploadedUrl"))
            {
                _lastUploadedUrl = reader.GetString("LastUploadedUrl");
            }
            // The key comes from settings, not from the file, so documents never carry the key.
            LoadApiKey(); // Ensure API key is loaded/checked on read
            if (string.IsNullOrEmpty(_apiKey))
            {
                 Message = "Set API Key";
            }
            return base.Read(reader);
        }
        // --- End Read/Write ---

        #region Nested Classes

        // Class to deserialize the successful response
        private class UploadResponse
        {
            /// <summary>
            /// Lower-case names match the JSON fields exactly when deserializing.
            /// </summary>
            public string url { get; set; }
            public string error { get; set; }
        }

        // Class to define the request payload structure
        private class UploadRequest
        {
            /// <summary>
            /// Serialized as-is, these property names form the request JSON keys.
            /// </summary>
            public string base64Image { get; set; }
            public string filename { get; set; }
        }

        #endregion
    }
}
