/*
 * The plugin class imports .glb files through GlbImporter, stores a scripts-directory override in
 * its settings, and adds Grasshopper menu items for getting and setting an API key. Its
 * constructor wires the assembly resolver's logging before installing it. On load, it first looks
 * for a newer version folder beside its own and refuses to load if one is found. Otherwise it
 * registers two panels and subscribes once to Grasshopper canvas creation, which builds the menu.
 * Shutdown disposes the web panel's resources and removes that subscription.
 */
namespace Dorreno.Rhino
{
    using Grasshopper;
    using Grasshopper.GUI.Canvas;
    using global::Rhino;
    using global::Rhino.PlugIns;
    using global::Rhino.UI;
    using Dorreno.Rhino.Utils;
    using Dorreno.Shared;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Windows.Forms;

    public class DorrenoRhinoPlugin : FileImportPlugIn
    {
        /// <summary>
        /// The API key is written to this user-level environment variable and also to Grasshopper
        /// settings under GH_SETTING_NAME.
        /// </summary>
        private const string ENV_VAR_NAME = "DORRENO_API_KEY";
        private const string GH_SETTING_NAME = "DorrenoComponent:ApiKey";
        /// <summary>
        /// Key in the plugin's own settings store that holds the scripts-directory override read by
        /// GetScriptsDirectory.
        /// </summary>
        private const string SCRIPTS_DIR_SETTING = "ScriptsDirectory";

        public DorrenoRhinoPlugin()
        {
            Instance = this;
            // Both callbacks are set before Install so that messages raised during resolution have
            // a target; routine messages print only in debug mode, while errors print regardless.
            DorrenoAssemblyResolver.Log = msg =>
            {
                if (RhinoChatWebView.DebugMode) RhinoApp.WriteLine("[Dorreno:Resolver] " + msg);
            };
            DorrenoAssemblyResolver.LogError = msg =>
            {
                RhinoApp.WriteLine("[Dorreno] Dependency load problem: " + msg);
            };
            DorrenoAssemblyResolver.Install();
        }

        /// <summary>Singleton instance for the currently-loaded plugin. Null before plugin load.</summary>
        public static DorrenoRhinoPlugin Instance { get; private set; }

        /// <summary>Returns the configured scripts directory, or the default if not overridden.</summary>
        public static string GetScriptsDirectory()
        {
            // Before the plugin is constructed, Instance is null, so the saved override is skipped
            // and only the default path is built.
            if (Instance != null)
            {
                var saved = Instance.Settings.GetString(SCRIPTS_DIR_SETTING, null);
                if (!string.IsNullOrWhiteSpace(saved))
                    return saved;
            }
            var appData = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData);
            // Fallback order is ApplicationData, then UserProfile plus .config, then HOME or the
            // temp folder plus .config; with only home "/home/u", the result is
            // "/home/u/.config/DorrenoRhinoPlugin/Scripts".
            if (string.IsNullOrEmpty(appData))
            {
                var home = Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile);
                if (string.IsNullOrEmpty(home))
                {
                    home = Environment.GetEnvironmentVariable("HOME")
                        ?? Path.GetTempPath();
                }
                appData = Path.Combine(home, ".config");
            }
            return Path.Combine(appData, "DorrenoRhinoPlugin", "Scripts");
        }

        /// <summary>Persists a custom scripts-directory path. Pass null to reset to default.</summary>
        public static void SetScriptsDirectory(string path)
        {
            // Without a loaded plugin there is no settings store, so the call does nothing.
            if (Instance == null) return;
            // A blank or whitespace path removes the key, which makes GetScriptsDirectory fall
            // back to the default path.
            if (string.IsNullOrWhiteSpace(path))
                Instance.Settings.DeleteItem(SCRIPTS_DIR_SETTING);
            else
                Instance.Settings.SetString(SCRIPTS_DIR_SETTING, path);
            // Saves at once, so the change persists without waiting for shutdown.
            Instance.SaveSettings();
        }

        // -- .glb file import -------------------------------------------------------
        // Handles File > Open and File > Import for Khronos glTF Binary (.glb) files.
        // The format is auto-detected via Rhino's plugin mechanism — no user prompt needed.

        protected override bool ReadFile(string filename, int index, RhinoDoc doc, global::Rhino.FileIO.FileReadOptions options)
        {
            // The importer's boolean result tells Rhino whether the read succeeded.
            return GlbImporter.ImportLocalFile(filename, doc);
        }

        protected override void OnShutdown()
        {
            // A disposal error is caught and printed, so the canvas handler below is still removed
            // and base shutdown still runs.
            try { DorrenoWebView.Instance?.DisposeResources(); }
            catch (Exception ex) { RhinoApp.WriteLine("[Dorreno] Error disposing web panel resources: " + ex.Message); }
            // This covers the case where no canvas was ever created, because the handler removes
            // itself only after it first runs.
            Instances.CanvasCreated -= OnCanvasCreated;
            base.OnShutdown();
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            // Returning ErrorNoDialog here ends loading before any panel or handler is registered,
            // and the banner explains the restart.
            if (IsNewerVersionAvailable(v))
            {
                RhinoApp.WriteLine("");
                RhinoApp.WriteLine("*******************************************************");
                RhinoApp.WriteLine("  DORRENO: A new version has been downloaded.");
                RhinoApp.WriteLine("  If you hit a Plugin ID Already in Use warning");
                RhinoApp.WriteLine("  Please ignore and restart Rhino to complete the update.");
                RhinoApp.WriteLine("*******************************************************");
                RhinoApp.WriteLine("");
                errorMessage = "A newer version of Dorreno is available. Please restart Rhino.";
                return LoadReturnCode.ErrorNoDialog;
            }

            RhinoApp.WriteLine($"[Dorreno] Version {v}");
            // Only the main panel is registered as a system panel; the scripts browser uses the
            // default panel type.
            Panels.RegisterPanel(this, typeof(DorrenoWebView), "Dorreno", Properties.Resources.Dorreno_Icon, PanelType.System);
            Panels.RegisterPanel(this, typeof(DorrenoScriptBrowser), "Dorreno Scripts", Properties.Resources.Dorreno_Icon);
            // Menu items are added when Grasshopper creates its canvas, because the editor's menu
            // strip is reached through Grasshopper's document editor.
            Instances.CanvasCreated += OnCanvasCreated;
            return LoadReturnCode.Success;
        }

        private bool IsNewerVersionAvailable(Version currentVersion)
        {
            try
            {
                // The assembly's folder is assumed to sit inside a parent that also holds
                // version-named folders; with current 1.2.0 and a sibling "1.3.0", the check
                // returns true, while names that do not parse as versions are skipped.
                var dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var pluginUpdateRoot = Path.GetDirectoryName(dllDir);
                if (dllDir == null || pluginUpdateRoot == null)
                    return false;

                foreach (var dir in Directory.GetDirectories(pluginUpdateRoot))
                {
                    if (Version.TryParse(Path.GetFileName(dir), out var downloaded) && downloaded > currentVersion)
                        return true;
                }
            }
            catch { }
            return false;
        }

        private void OnCanvasCreated(GH_Canvas canvas)
        {
            AddGrasshopperMenuItems();
            // Unsubscribing after the first call keeps later canvases from appending the items
            // again.
            Instances.CanvasCreated -= OnCanvasCreated;
        }

        private void AddGrasshopperMenuItems()
        {
            try
            {
                var mainForm = Instances.DocumentEditor;
                // A null editor casts to null and the ?. gives no strip, so nothing is added.
                var menuStrip = ((Form)mainForm)?.MainMenuStrip;
                if (menuStrip == null) return;

                ToolStripMenuItem dorrenoMenu = null;
                // An existing top-level menu with the same text is reused rather than a second one
                // being created.
                foreach (ToolStripItem item in menuStrip.Items)
                {
                    if (item is ToolStripMenuItem menu && menu.Text == "Dorreno")
                    {
                        dorrenoMenu = menu;
                        break;
                    }
                }

                if (dorrenoMenu == null)
                {
                    dorrenoMenu = new ToolStripMenuItem("Dorreno");
                    // Inserts before the last top-level item; with 5 items the new menu goes to
                    // index 4, and with none it goes to index 0.
                    int insertIndex = Math.Max(0, menuStrip.Items.Count - 1);
                    menuStrip.Items.Insert(insertIndex, dorrenoMenu);
                }

                // Items are appended on every call, even when the menu was reused.
                AddMenuItem(dorrenoMenu, "Get An API Key", OnGetApiKeyClicked);
                AddMenuItem(dorrenoMenu, "Set API Key", OnSetApiKeyClicked);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Failed to add Dorreno menu: " + ex.Message);
            }
        }

        private void ShowApiKeyDialog()
        {
            string key = "";
            // The prompt starts empty and does not accept an empty answer; the key is saved only
            // when Rhino reports Success.
            if (global::Rhino.Input.RhinoGet.GetString("Enter API Key", false, ref key) == global::Rhino.Commands.Result.Success)
            {
                try
                {
                    // Saving takes three steps in order: Grasshopper setting, flush to disk, user
                    // environment variable. If the last step throws, the first two stay saved and
                    // only the error is printed.
                    Instances.Settings.SetValue(GH_SETTING_NAME, key);
                    Instances.Settings.WritePersistentSettings();
                    Environment.SetEnvironmentVariable(ENV_VAR_NAME, key, EnvironmentVariableTarget.User);
                    RhinoApp.WriteLine("API Key Set & Saved, please restart Rhino");
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Failed to save API key to environment: " + ex.Message);
                }
            }
        }

        private void AddMenuItem(ToolStripMenuItem parent, string text, EventHandler clickHandler)
        {
            var menuItem = new ToolStripMenuItem(text);
            // The handler is attached before the item is added to its parent's drop-down list.
            menuItem.Click += clickHandler;
            parent.DropDownItems.Add(menuItem);
        }

        private void OnSetApiKeyClicked(object sender, EventArgs e)
        {
            ShowApiKeyDialog();
        }


        private void OnGetApiKeyClicked(object sender, EventArgs e)
        {
            try
            {
                // UseShellExecute must be true for a web address to open in the default browser,
                // because .NET Core defaults it to false.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://dorreno.example/signup/grasshopper",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Failed to open browser: " + ex.Message);
            }
        }

        /// <summary>
        /// Declares the single glb extension, so Rhino routes the Open and Import of such files to
        /// ReadFile above.
        /// </summary>
        protected override global::Rhino.PlugIns.FileTypeList AddFileTypes(global::Rhino.FileIO.FileReadOptions options) {
            var list = new global::Rhino.PlugIns.FileTypeList();
            list.AddFileType("Dorreno GLB (*.glb)", "glb");
            return list;
        }
    }
}
