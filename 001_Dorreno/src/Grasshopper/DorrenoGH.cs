/*
 * Two Grasshopper pieces share this file: a loader hook that routes dependency-resolver errors to
 * the Rhino command line before installing the resolver, and a component that saves the active
 * viewport as a PNG. When its Save input is true, the component captures the active view through
 * the Rhino UI thread, writes a timestamped PNG to the system temp directory, and outputs that
 * path. The last successful path is kept in one field, which later solves re-output and which
 * Write and Read carry through the saved document. A context-menu item opens the temp folder.
 */
using Dorreno.Shared;
using System;
using System.IO; // Required for Path and File operations
using System.Linq; // Required for LINQ methods like OfType
using System.Threading.Tasks; // Required for Task and async operations
using System.Drawing.Imaging; // Required for ImageFormat
using System.Windows.Forms;
using System.Drawing;
using Newtonsoft.Json;
using Rhino;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Grasshopper.Kernel.Data;
using GH_IO.Serialization;
using SharpGLTF.Schema2;
using System.Drawing.Drawing2D;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI;

namespace Dorreno.Grasshopper
{
    public class DorrenoGhPriority : GH_AssemblyPriority
    {
        /// <summary>
        /// LogError is assigned before Install, so any error that Install reports already reaches
        /// this handler. Loading continues with Proceed either way.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            // Wire log errors (not just warnings) to command line for debugging
            DorrenoAssemblyResolver.LogError = msg =>
            {
                Rhino.RhinoApp.WriteLine($"[Dorreno] Dependency load problem: {msg}");
            };
            DorrenoAssemblyResolver.Install();
            return GH_LoadingInstruction.Proceed;
        }
    }

    public class SaveScreenshotComponent : GH_Component
    {
        /// <summary>
        /// A null value means no save has succeeded or been restored yet. SolveInstance outputs
        /// this value whenever it is not saving, and Write and Read persist it.
        /// </summary>
        private string _lastSavedFilePath = null; // Store path for UI display

        public SaveScreenshotComponent()
          : base("Save Viewport", "SaveView",
              "Captures the active Rhino viewport and saves it to a temporary local directory.",
              "Dorreno", "Utils")
        {
            this.Message = "Ready";
        }

        /// <summary>
        /// Grasshopper matches saved components by this GUID, so changing it would orphan existing
        /// definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("fe4ab5cc-52ec-48dc-b3be-1c14b5be65ce");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The copy keeps its own pixels, so it outlives the stream it was decoded from.
                using (var ms = new System.IO.MemoryStream(Dorreno.Grasshopper.Properties.Resources.CameraIcon))
                using (var decoded = new System.Drawing.Bitmap(ms))
                {
                    return new System.Drawing.Bitmap(decoded);
                }
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Save", "S", "Set to true to trigger viewport capture and save", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("FilePath", "Path", "Path to the saved screenshot file", GH_ParamAccess.item);
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendItem(menu, "Open Temporary Files Folder", (s, e) =>
            {
                try
                {
                    // With UseShellExecute set, the folder path goes to the shell, which opens it
                    // in its file browser instead of trying to run it.
                    var psi = new System.Diagnostics.ProcessStartInfo(System.IO.Path.GetTempPath()) { UseShellExecute = true };
                    System.Diagnostics.Process.Start(psi);
                }
                catch (Exception ex)
                {
                    Rhino.RhinoApp.WriteLine($"Error opening temp folder: {ex.Message}");
                    System.Windows.Forms.MessageBox.Show($"Error opening temp folder: {ex.Message}", "Error",
                                                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            });
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool save = false;
            // If Save cannot be read, the solve ends here with no output set.
            if (!DA.GetData<bool>("Save", ref save)) return;

            if (save)
            {
                // Each branch below replaces this with a final status.
                this.Message = "Saving...";

                System.Drawing.Bitmap viewportBitmap = null;
                // Use InvokeOnUiThread to ensure CaptureActiveViewport runs on the Rhino UI thread
                Rhino.RhinoApp.InvokeOnUiThread((Action)(() => {
                    viewportBitmap = CaptureActiveViewport();
                }));


                if (viewportBitmap != null)
                {
                    try
                    {
                        // Get the system's temporary directory
                        string tempDirectory = System.IO.Path.GetTempPath();

                        // Generate filename - using RhinoScreenshot for clarity
                        string fileName = $"RhinoScreenshot_{DateTime.Now:yyyyMMdd_HHmmssfff}.png";
                        // The fff millisecond field gives two saves within the same second
                        // different names, and the folder is the per-user temp path that the menu
                        // item opens.
                        string filePath = System.IO.Path.Combine(tempDirectory, fileName);

                        viewportBitmap.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);

                        // The path is stored only after Save succeeds, so a failed write never
                        // leaves a path to a missing file.
                        _lastSavedFilePath = filePath; // Store the full path
                        DA.SetData("FilePath", _lastSavedFilePath);
                        this.Message = "Saved";
                    }
                    catch (Exception ex)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to save image: {ex.Message}");
                        // A write failure clears the stored path, so later non-saving solves
                        // output null instead of an older file.
                        _lastSavedFilePath = null;
                        DA.SetData("FilePath", null);
                        this.Message = "Save Error";
                    }
                    finally
                    {
                        // Dispose of the bitmap
                        viewportBitmap.Dispose();
                    }
                }
                else
                {
                    // Unlike a write failure, a failed capture keeps any earlier path and outputs
                    // it.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Failed to capture active viewport. Make sure a Rhino window is active and has a viewport.");
                    // Ensure the last known path (if any) is outputted, or null if it was never successful
                    if (_lastSavedFilePath != null) DA.SetData("FilePath", _lastSavedFilePath);
                    else DA.SetData("FilePath", null);
                    this.Message = "Capture Failed";
                }
            }
            else // Not saving, just update output if needed (or output last known state)
            {
                // With Save false, the stored path is output unchanged. This also covers a path
                // restored by Read before any capture in this session.
                if (_lastSavedFilePath != null)
                {
                    DA.SetData("FilePath", _lastSavedFilePath);
                }
                else
                {
                    DA.SetData("FilePath", null);
                }
                this.Message = "Ready";
            }
        }

        /// <summary>
        /// Returns null when there is no active document or view, when capture gives no bitmap or a
        /// zero-sized one, or on any exception. A non-null result belongs to the caller, which
        /// disposes it after saving.
        /// </summary>
        private System.Drawing.Bitmap CaptureActiveViewport()
        {
            Rhino.Display.RhinoView activeView = null;
            try
            {
                // Get the active document and its active view
                var doc = Rhino.RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return null;
                }

                activeView = doc.Views?.ActiveView;
                if (activeView == null)
                {
                    return null;
                }

                // Capture the view to a bitmap
                System.Drawing.Bitmap bitmap = activeView.CaptureToBitmap();

                if (bitmap == null || bitmap.Width == 0 || bitmap.Height == 0)
                {
                    // An empty bitmap is disposed here because the caller only disposes bitmaps it
                    // receives.
                    bitmap?.Dispose();
                    return null;
                }

                return bitmap;
            }
            catch (Exception ex)
            {
                // Use null-conditional and null-coalescing for safety when creating messages
                string viewName = activeView?.ActiveViewport?.Name ?? "Unknown";
                // activeView is still null if the exception came before it was assigned, which
                // yields the name "Unknown". The full stack trace goes to the command line only.
                Rhino.RhinoApp.WriteLine($"Error capturing viewport '{viewName}': {ex.Message}\n{ex.StackTrace}");
                // The component gets a short error as well. The caller still sees null and adds
                // its own capture warning.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error capturing viewport '{viewName}'. See Rhino command line for details.");
                return null;
            }
        }

        // --- Persist data and handle writing/reading of settings ---
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Only save the last known file path
            writer.SetString("LastSavedFilePath", _lastSavedFilePath);
            // The path is written before the base data so Read finds it under the same key.
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Read the last known file path
            if (reader.ItemExists("LastSavedFilePath"))
            {
                // When the key is absent, the field keeps its current value, which is null for a
                // newly created component.
                _lastSavedFilePath = reader.GetString("LastSavedFilePath");
            }
            return base.Read(reader);
        }
    }
}
