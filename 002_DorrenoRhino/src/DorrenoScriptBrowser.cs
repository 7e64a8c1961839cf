/*
 * Shows a Rhino dockable panel that lists the Python scripts under a configurable scripts
 * directory and runs them inside Rhino. One container swaps between two views. The first is a
 * custom-drawn tile grid, with one section per subfolder holding only the newest version of each
 * script, plus a section for files at the root. The second is a tree with a read-only source
 * preview and a Run button. Each view rescans the disk whenever it is shown, when the panel
 * reappears, or when the folder changes. All run paths end in RunScript, which copies the script
 * to a temp file and runs a small wrapper through a Rhino command; the wrapper executes the copy
 * and prints any exception.
 */
using System;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Rhino;
using Rhino.UI;

namespace Dorreno.Rhino
{
    /// <summary>
    /// A panel that displays saved Dorreno scripts from the _scripts folder.
    /// Users can browse, preview, and run their exported scripts.
    /// </summary>
    [System.Runtime.InteropServices.Guid("a3e7b2c1-4d5f-6e8a-9b0c-1d2e3f4a5b6c")]
    public class DorrenoScriptBrowser : Panel, IPanel
    {
        /// <summary>
        /// Returns the Guid attribute declared on this class, so the id Rhino uses for the panel is
        /// the same value on every call.
        /// </summary>
        public static Guid PanelId => typeof(DorrenoScriptBrowser).GUID;

        /// <summary>
        /// Read afresh on every access, so a folder chosen through PickScriptsFolder is used by the
        /// next refresh without any local caching.
        /// </summary>
        private static string ScriptsDirectory => DorrenoRhinoPlugin.GetScriptsDirectory();

        // UI Controls
        private TreeGridView treeView;
        private TextArea previewArea;
        private Button runButton;
        private Button openFolderButton;
        private Button setFolderButton;
        /// <summary>
        /// Set only when the tree selection is an existing script file and cleared on every tree
        /// rebuild. The Run button reads it, so it is null whenever that button is disabled.
        /// </summary>
        private string selectedFilePath;

        // Toggle + Tool Panel
        private Button toggleButton;
        /// <summary>
        /// Decides which rescan Refresh performs and whether resizes re-lay out the tiles.
        /// ShowToolPanel and ShowNavigator assign it themselves, so it stays in step with the view
        /// actually shown.
        /// </summary>
        private bool showingToolPanel = true;
        private Scrollable toolPanelScroll;
        private Drawable toolPanelDrawable;
        private Panel viewContainer;
        private Control navigatorContainer;

        // Tool Panel custom drawing
        private struct ScriptTile
        {
            public string Label;
            public string FilePath;
        }

        /// <summary>
        /// Date stays null for the root "Other Scripts" section, and painting then skips the
        /// subtitle line.
        /// </summary>
        private struct ToolPanelSection
        {
            public string Header;
            public string Date;
            public System.Collections.Generic.List<ScriptTile> Tiles;
        }

        /// <summary>
        /// Rebuilt from disk by RefreshToolPanel and read by the height calculation, painting and
        /// hit testing. Its order is the on-screen order from top to bottom.
        /// </summary>
        private System.Collections.Generic.List<ToolPanelSection> toolPanelSections = new System.Collections.Generic.List<ToolPanelSection>();

        /// <summary>
        /// Each tile takes a cell of TileSize + 2 × TilePadding = 84 pixels. Cards start at x = 6,
        /// 90, 174 and so on, which leaves 12 pixels between neighbouring 72-pixel cards.
        /// </summary>
        private const int TileSize = 72;
        private const int TilePadding = 6;
        private const int SectionHeaderHeight = 36;
        private const int SectionSpacing = 12;
        private const float TileCornerRadius = 6f;

        /// <summary>
        /// Shared by all instances and filled lazily by LoadTileIcon.
        /// </summary>
        private static Bitmap tileIcon;

        /// <summary>
        /// The controls must exist before Refresh runs, because both rescans write into them.
        /// </summary>
        public DorrenoScriptBrowser()
        {
            BuildUI();
            Refresh();
        }

        private void BuildUI()
        {
            var controlHeight = 22;

            // Toolbar – toggle + actions in one row
            toggleButton = new Button { Text = "Navigator", Height = controlHeight, Font = new Font(SystemFont.Default, 9) };
            toggleButton.Click += (s, e) => ToggleView();

            openFolderButton = new Button { Text = "Open Folder", Height = controlHeight, Font = new Font(SystemFont.Default, 9) };
            openFolderButton.Click += (s, e) => OpenScriptsFolder();

            setFolderButton = new Button { Text = "Set Folder", Height = controlHeight, Font = new Font(SystemFont.Default, 9) };
            setFolderButton.Click += (s, e) => PickScriptsFolder();

            var toolbarLayout = new DynamicLayout { Spacing = new Size(4, 0) };
            toolbarLayout.BeginHorizontal();
            toolbarLayout.Add(toggleButton, false, null);
            // An empty expanding cell pushes the two folder buttons to the right edge while the
            // toggle stays on the left.
            toolbarLayout.Add(null, true, null);
            toolbarLayout.Add(openFolderButton, false, null);
            toolbarLayout.Add(setFolderButton, false, null);
            toolbarLayout.EndHorizontal();

            // --- Build Tool Panel view ---
            toolPanelDrawable = new Drawable { Cursor = Cursors.Pointer };
            toolPanelDrawable.Paint += OnToolPanelPaint;
            toolPanelDrawable.MouseDown += OnToolPanelMouseDown;
            toolPanelDrawable.MouseMove += OnToolPanelMouseMove;

            toolPanelScroll = new Scrollable
            {
                Border = BorderType.None,
                ExpandContentWidth = true,
                ExpandContentHeight = false,
                Content = toolPanelDrawable
            };
            // The column count depends on the width, so each resize recomputes the content height
            // and repaints. This is skipped while the navigator is shown, or before layout has
            // given the scroller a width.
            toolPanelScroll.SizeChanged += (s, e) =>
            {
                if (showingToolPanel && toolPanelScroll.Width > 0)
                {
                    UpdateDrawableHeight();
                    toolPanelDrawable.Invalidate();
                }
            };

            // --- Build Navigator view (TreeView) ---
            BuildNavigatorView();

            // --- View container switches between the two ---
            viewContainer = new Panel();

            // Main layout
            var mainLayout = new DynamicLayout();

            mainLayout.BeginVertical(new Padding(4), new Size(0, 4));
            mainLayout.Add(toolbarLayout, null, false);
            // The view container takes all remaining height, while the toolbar row keeps its
            // natural height.
            mainLayout.Add(viewContainer, null, true);
            mainLayout.EndVertical();

            Content = mainLayout;

            // Start in tool panel view
            ShowToolPanel();
        }

        private void BuildNavigatorView()
        {
            // Each tree item carries a one-element Values array, and TextBoxCell(0) displays that
            // first value as the row text.
            treeView = new TreeGridView { ShowHeader = false };
            treeView.Columns.Add(new GridColumn
            {
                DataCell = new TextBoxCell(0),
                AutoSize = true,
                Editable = false
            });
            treeView.SelectionChanged += OnTreeSelectionChanged;

            var treeLayout = new DynamicLayout();
            treeLayout.BeginVertical(new Padding(4), new Size(0, 4));
            treeLayout.Add(treeView, null, true);
            treeLayout.EndVertical();

            runButton = new Button
            {
                Text = "Run Script",
                Enabled = false,
                BackgroundColor = Color.FromArgb(42, 68, 203, 255),
                TextColor = Colors.White
            };
            // Runs the path that the tree selection last stored. RunScript itself returns early on
            // a null or missing path.
            runButton.Click += (s, e) => RunScript(selectedFilePath);

            previewArea = new TextArea
            {
                ReadOnly = true,
                Font = Fonts.Monospace(9),
                Wrap = false
            };

            var previewLayout = new DynamicLayout();
            previewLayout.BeginVertical(new Padding(4), new Size(0, 4));
            previewLayout.Add(runButton, null, false);
            previewLayout.Add(previewArea, null, true);
            previewLayout.EndVertical();

            // The tree sits on the left and the preview on the right, split 200 pixels in, with
            // neither side allowed below 120 pixels.
            navigatorContainer = new Splitter
            {
                Orientation = Orientation.Horizontal,
                Panel1 = treeLayout,
                Panel2 = previewLayout,
                Position = 200,
                Panel1MinimumSize = 120,
                Panel2MinimumSize = 120
            };
        }

        private void ToggleView()
        {
            // ShowToolPanel and ShowNavigator overwrite the flag again; the flip here only chooses
            // which of the two to call.
            showingToolPanel = !showingToolPanel;

            if (showingToolPanel)
                ShowToolPanel();
            else
                ShowNavigator();
        }

        /// <summary>
        /// Swaps the tile view into the container and rescans the disk, so switching views always
        /// shows current files. The button text names the view the next click will open.
        /// </summary>
        private void ShowToolPanel()
        {
            showingToolPanel = true;
            toggleButton.Text = "Navigator";
            viewContainer.Content = toolPanelScroll;
            RefreshToolPanel();
        }

        /// <summary>
        /// Rebuilding the tree also clears the selection, the preview and the Run button.
        /// </summary>
        private void ShowNavigator()
        {
            showingToolPanel = false;
            toggleButton.Text = "Tool Panel";
            viewContainer.Content = navigatorContainer;
            RefreshTree();
        }

        /// <summary>
        /// Refreshes whichever view is currently visible.
        /// </summary>
        private void Refresh()
        {
            if (showingToolPanel)
                RefreshToolPanel();
            else
                RefreshTree();
        }

        // ========== Tool Panel Rendering ==========

        private static Bitmap LoadTileIcon()
        {
            // Only a successful load is cached. If the resource is absent or fails to decode,
            // tileIcon stays null, every later paint tries again, and tiles are drawn without an
            // icon.
            if (tileIcon != null) return tileIcon;
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream("Dorreno.Rhino.Resources.DorrenoIcon_64.png"))
                {
                    if (stream != null)
                        tileIcon = new Bitmap(stream);
                }
            }
            catch { }
            return tileIcon;
        }

        private void RefreshToolPanel()
        {
            // Cleared first so that a rescan never duplicates sections. When the folder does not
            // exist, the empty list makes the paint handler show the "No scripts found" message.
            toolPanelSections.Clear();

            var scriptsDir = ScriptsDirectory;
            if (!Directory.Exists(scriptsDir))
            {
                UpdateDrawableHeight();
                toolPanelDrawable.Invalidate();
                return;
            }

            // Subdirectories — sorted by last write time descending (newest workflows first)
            foreach (var dir in Directory.GetDirectories(scriptsDir)
                .OrderByDescending(d => Directory.GetLastWriteTime(d)))
            {
                // For workflow folders, keep only the latest version per script label
                var scriptsInDir = GetLatestScriptPerLabel(dir);
                // A subfolder with no versioned .py file gets no section at all.
                if (scriptsInDir.Count == 0) continue;

                // The header and date come from the folder's metadata file when it has usable
                // values, and otherwise from the folder name and its write time.
                toolPanelSections.Add(new ToolPanelSection
                {
                    Header = GetFolderDisplayName(dir),
                    Date = GetFolderDate(dir),
                    Tiles = scriptsInDir.Select(kvp => new ScriptTile { Label = kvp.Key, FilePath = kvp.Value }).ToList()
                });
            }

            // Root-level files (no folder) — show as "Other Scripts"
            var rootFiles = Directory.GetFiles(scriptsDir, "*.py")
                .OrderByDescending(f => File.GetLastWriteTime(f)).ToList();
            // Root files are not filtered by version. Every .py file becomes a tile labelled with
            // its bare file name, newest first.
            if (rootFiles.Count > 0)
            {
                toolPanelSections.Add(new ToolPanelSection
                {
                    Header = "Other Scripts",
                    Tiles = rootFiles.Select(f => new ScriptTile
                    {
                        Label = Path.GetFileNameWithoutExtension(f),
                        FilePath = f
                    }).ToList()
                });
            }

            // The height must be set before invalidating, so the scrollable's extent matches what
            // is about to be painted.
            UpdateDrawableHeight();
            toolPanelDrawable.Invalidate();
        }

        /// <summary>
        /// Subtracting SectionSpacing reserves a right-hand margin. For example, a width of 300
        /// gives (300 − 12) / 84 = 3 columns, and any width under 96 still yields 1 column.
        /// </summary>
        private int CalculateColumns(int width)
        {
            var tileWidth = TileSize + TilePadding * 2;
            return Math.Max(1, (width - SectionSpacing) / tileWidth);
        }

        /// <summary>
        /// Stacks a top pad, then per section an optional 12-pixel gap, a 36-pixel header and
        /// ceil(tiles / columns) rows of 84, then a bottom pad. Example with 3 columns and sections
        /// of 5 and 2 tiles: 6 + 36 + 168 = 210, then + 12 + 36 + 84 = 342, then + 6 = 348.
        /// </summary>
        private int CalculateTotalHeight(int columns)
        {
            // With no sections, the height of one header band is enough to show the empty-state
            // message.
            if (toolPanelSections.Count == 0) return SectionHeaderHeight;

            var totalHeight = TilePadding;
            for (int i = 0; i < toolPanelSections.Count; i++)
            {
                if (i > 0) totalHeight += SectionSpacing;
                totalHeight += SectionHeaderHeight;
                var tileCount = toolPanelSections[i].Tiles.Count;
                // Integer ceiling division: 5 tiles in 3 columns gives (5 + 2) / 3 = 2 rows.
                var rows = (tileCount + columns - 1) / columns;
                totalHeight += rows * (TileSize + TilePadding * 2);
            }
            return totalHeight + TilePadding;
        }

        private void UpdateDrawableHeight()
        {
            // Before the first layout the scroller's width is 0, so 300 is assumed. The
            // SizeChanged handler corrects this once a real width exists.
            var width = toolPanelScroll.Width > 0 ? toolPanelScroll.Width : 300;
            var columns = CalculateColumns(width);
            var height = CalculateTotalHeight(columns);
            // Only the height is set explicitly; -1 leaves the width to the scroller, which
            // expands its content horizontally.
            toolPanelDrawable.Size = new Size(-1, height);
        }

        /// <summary>
        /// Treats Rhino's NormalEnd paint colour as the background and weights its channels by the
        /// usual luma coefficients. For example, (30, 30, 30) gives 30, which is dark, and (240,
        /// 240, 240) gives 240, which is light. Any exception falls back to light.
        /// </summary>
        private static bool IsDarkMode()
        {
            try
            {
                var bg = global::Rhino.ApplicationSettings.AppearanceSettings.GetPaintColor(
                    global::Rhino.ApplicationSettings.PaintColor.NormalEnd);
                // Perceived brightness
                var brightness = 0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B;
                return brightness < 128;
            }
            catch
            {
                return false;
            }
        }

        private void OnToolPanelPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            // Uses the Drawable's own width, which HitTestTile also uses, so the column counts for
            // painting and clicking agree.
            var width = toolPanelDrawable.Width;
            if (width <= 0) return;

            // Queried on every paint, so a theme change shows on the next repaint without a
            // restart.
            var dark = IsDarkMode();

            // Colors that adapt to Rhino theme
            var primaryText = dark ? Colors.White : Colors.Black;
            // This colour is passed to PaintTile as the label text colour, which gives light text
            // on dark cards and dark text on light cards.
            var cardFill = dark ? Color.FromArgb(200, 200, 210, 255) : Color.FromArgb(50, 50, 60, 255);

            var columns = CalculateColumns(width);
            var icon = LoadTileIcon();
            // A new Font is created on every paint and disposed when the paint ends.
            using var labelFont = new Font(SystemFont.Bold, 10);
            using var subtitleFont = new Font(SystemFont.Default, 8);
            var subtitleColor = dark ? Color.FromArgb(140, 140, 155, 255) : Color.FromArgb(130, 130, 145, 255);

            // The message is drawn with the bold header font at the top-left padding.
            if (toolPanelSections.Count == 0)
            {
                g.DrawText(labelFont, primaryText, TilePadding, TilePadding, "No scripts found. Run a script from Dorreno to get started.");
                return;
            }

            var y = TilePadding;
            for (int sectionIdx = 0; sectionIdx < toolPanelSections.Count; sectionIdx++)
            {
                // The layout walk here must match CalculateTotalHeight and HitTestTile step for
                // step, or tiles get clipped or clicks land on the wrong script.
                if (sectionIdx > 0) y += SectionSpacing;

                var section = toolPanelSections[sectionIdx];

                // Section header (workflow name)
                g.DrawText(labelFont, primaryText, TilePadding, y, section.Header);

                // Date subtitle (right under header)
                if (!string.IsNullOrEmpty(section.Date))
                    g.DrawText(subtitleFont, subtitleColor, TilePadding, y + 18, section.Date);

                // The 36-pixel header band holds the title at its top and the date subtitle 18
                // pixels lower.
                y += SectionHeaderHeight;

                for (int i = 0; i < section.Tiles.Count; i++)
                {
                    // Tiles fill row by row. With 3 columns, index 4 falls in column 1, row 1, so
                    // it is drawn at x = 90 and y plus 84.
                    var col = i % columns;
                    var x = TilePadding + col * (TileSize + TilePadding * 2);
                    var tileY = y + (i / columns) * (TileSize + TilePadding * 2);

                    PaintTile(g, x, tileY, section.Tiles[i].Label, icon, subtitleFont, cardFill, dark);
                }

                // Advances past this section's rows, using the same ceiling division as the height
                // calculation.
                var rows = (section.Tiles.Count + columns - 1) / columns;
                y += rows * (TileSize + TilePadding * 2);
            }
        }

        /// <summary>
        /// The card is a rounded rectangle with a 32-pixel icon centred in its top 52 pixels and a
        /// label centred in the bottom 20. The paint handler passes the 8-point subtitle font and
        /// its theme text colour as labelFont and labelColor.
        /// </summary>
        private static void PaintTile(Graphics g, int x, int y, string label, Bitmap icon, Font labelFont, Color labelColor, bool dark)
        {
            // Card background
            var fillColor = dark ? Color.FromArgb(55, 55, 65, 255) : Color.FromArgb(245, 245, 250, 255);
            var borderColor = dark ? Color.FromArgb(80, 80, 95, 255) : Color.FromArgb(200, 200, 215, 255);
            // The card is one pixel smaller than the tile so that its stroked border stays inside
            // the 72-pixel tile box.
            var cardRect = new RectangleF(x, y, TileSize - 1, TileSize - 1);
            var cardPath = GraphicsPath.GetRoundRect(cardRect, TileCornerRadius);
            g.FillPath(fillColor, cardPath);
            g.DrawPath(borderColor, cardPath);

            // The bottom 20 pixels are reserved for the label, which leaves TileSize − 20 = 52
            // pixels for the icon.
            var labelHeight = 20;
            var iconAreaHeight = TileSize - labelHeight;

            // Draw icon — 32px centered
            if (icon != null)
            {
                // Caps the icon at 32 pixels without enlarging smaller bitmaps. A 64 × 64 icon
                // draws at 32, offset 20 pixels from the left and 10 from the top of the card.
                var iconSize = Math.Min(32, Math.Min(icon.Width, icon.Height));
                var iconX = x + (TileSize - iconSize) / 2f;
                var iconY = y + (iconAreaHeight - iconSize) / 2f;
                g.DrawImage(icon, iconX, iconY, iconSize, iconSize);
            }

            // Draw label truncated to fit
            var displayLabel = label;
            var textSize = g.MeasureString(labelFont, label);
            var maxWidth = TileSize - 6;
            // Labels wider than 66 pixels, which keeps 3 pixels of margin on each side, are cut
            // short.
            if (textSize.Width > maxWidth)
            {
                // Drops one character at a time and appends "..", stopping at the first version
                // that fits. If even a single character plus ".." is too wide, that shortest form
                // is kept anyway.
                for (int c = label.Length - 1; c > 0; c--)
                {
                    displayLabel = label.Substring(0, c) + "..";
                    if (g.MeasureString(labelFont, displayLabel).Width <= maxWidth)
                        break;
                }
            }

            // Measured again because the final text may differ from the original label, and
            // centring needs its real size.
            var measured = g.MeasureString(labelFont, displayLabel);
            var labelX = x + (TileSize - measured.Width) / 2f;
            // Centres the text vertically within the 20-pixel band under the icon area.
            var labelYPos = y + iconAreaHeight + (labelHeight - measured.Height) / 2f;
            g.DrawText(labelFont, labelColor, labelX, labelYPos, displayLabel);
        }

        private void OnToolPanelMouseDown(object sender, MouseEventArgs e)
        {
            // A primary-button press on a tile runs that script at once, without any selection or
            // preview step.
            if (e.Buttons != MouseButtons.Primary) return;

            // Presses in the gaps between tiles, or on headers, return null and do nothing.
            var filePath = HitTestTile(e.Location);
            if (filePath != null)
                RunScript(filePath);
        }

        private void OnToolPanelMouseMove(object sender, MouseEventArgs e)
        {
            var filePath = HitTestTile(e.Location);
            // Shows the pointer cursor only over tiles, giving hover feedback that matches what a
            // click would hit.
            toolPanelDrawable.Cursor = filePath != null ? Cursors.Pointer : Cursors.Default;
        }

        /// <summary>
        /// Repeats the paint layout to find which tile's 72-pixel box contains the point, and
        /// returns that tile's file path or null.
        /// </summary>
        private string HitTestTile(PointF point)
        {
            var width = toolPanelDrawable.Width;
            if (width <= 0) return null;

            // An early exit for width 0 also keeps this from running before the first layout.
            var columns = CalculateColumns(width);
            var y = TilePadding;

            for (int sectionIdx = 0; sectionIdx < toolPanelSections.Count; sectionIdx++)
            {
                if (sectionIdx > 0) y += SectionSpacing;

                var section = toolPanelSections[sectionIdx];

                y += SectionHeaderHeight;

                var rows = (section.Tiles.Count + columns - 1) / columns;
                for (int i = 0; i < section.Tiles.Count; i++)
                {
                    var col = i % columns;
                    var x = TilePadding + col * (TileSize + TilePadding * 2);
                    var tileY = y + (i / columns) * (TileSize + TilePadding * 2);

                    // The ranges are half-open, and the padding around each card is outside every
                    // box, so a point between two tiles matches neither.
                    if (point.X >= x && point.X < x + TileSize && point.Y >= tileY && point.Y < tileY + TileSize)
                        return section.Tiles[i].FilePath;
                }

                y += rows * (TileSize + TilePadding * 2);
            }

            return null;
        }

        /// <summary>
        /// For workflow folders, scans all .py files and keeps only the latest version
        /// per script label. Returns a map of label → file path.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> GetLatestScriptPerLabel(string folderPath)
        {
            // Only files named like a prefix, a label and "_v" plus a number count. For example,
            // "001_shademap_v3" and "002_shademap_v10" both give the label "shademap", and the v10
            // file wins.
            var files = Directory.GetFiles(folderPath, "*.py");
            // Labels compare case-insensitively, so "Shade" and "shade" are treated as one script.
            var result = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var versions = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in files)
            {
                var name = Path.GetFileNameWithoutExtension(file);
                var vIdx = name.LastIndexOf("_v");
                // Files without "_v" are left out of the tool panel, even though the tree view
                // lists them.
                if (vIdx < 0) continue;

                // The text after the last "_v" must parse as an integer. "my_view" fails on "iew"
                // and is skipped.
                if (!int.TryParse(name.Substring(vIdx + 2), out var version)) continue;

                // Extract label: strip leading "NNN_" prefix
                var beforeVersion = name.Substring(0, vIdx);
                var label = ExtractLabel(beforeVersion);

                // Only a strictly higher version replaces the stored one. With equal versions, the
                // file enumerated first is kept.
                if (!versions.ContainsKey(label) || version > versions[label])
                {
                    versions[label] = version;
                    result[label] = file;
                }
            }

            return result;
        }

        /// <summary>
        /// Extracts the script label from a filename part (before _v1.py).
        /// "001_shademap" → "shademap"
        /// "shademap" → "shademap"
        /// </summary>
        private static string ExtractLabel(string beforeVersion)
        {
            // Strip leading "NNN_" prefix (e.g. "001_label" → "label")
            var firstUnderscore = beforeVersion.IndexOf('_');
            // Everything up to and including the first underscore is removed, whatever comes
            // before it. "001_label" gives "label", and a name without an underscore comes back
            // unchanged.
            if (firstUnderscore < 0) return beforeVersion;
            return beforeVersion.Substring(firstUnderscore + 1);
        }

        /// <summary>
        /// Builds a two-level tree with the folders first, newest first, each holding its .py files
        /// newest first, followed by the loose root files.
        /// </summary>
        private void RefreshTree()
        {
            var rootNode = new TreeGridItemCollection();
            var scriptsDir = ScriptsDirectory;

            // Writes the scanned path and, later, the item count to the Rhino command line on
            // every rebuild.
            RhinoApp.WriteLine($"[Dorreno Scripts] Looking for scripts in: {scriptsDir}");

            if (Directory.Exists(scriptsDir))
            {
                // Add subdirectories — newest first
                foreach (var dir in Directory.GetDirectories(scriptsDir)
                    .OrderByDescending(d => Directory.GetLastWriteTime(d)))
                {
                    // A folder item stores its directory path in Tag. The selection handler tells
                    // it apart from a script because File.Exists is false for it.
                    var dirItem = new TreeGridItem
                    {
                        Values = new object[] { GetFolderDisplayName(dir) },
                        Tag = dir,
                        Expanded = false
                    };

                    // Unlike the tool panel, the tree lists every version of each script, not only
                    // the latest.
                    foreach (var file in Directory.GetFiles(dir, "*.py")
                        .OrderByDescending(f => File.GetLastWriteTime(f)))
                    {
                        dirItem.Children.Add(new TreeGridItem
                        {
                            Values = new object[] { GetScriptDisplayName(Path.GetFileName(file)) },
                            Tag = file
                        });
                    }

                    // A folder with no .py files is left out of the tree.
                    if (dirItem.Children.Count > 0)
                        rootNode.Add(dirItem);
                }

                // Add root-level files (no folder)
                foreach (var file in Directory.GetFiles(scriptsDir, "*.py")
                    .OrderByDescending(f => File.GetLastWriteTime(f)))
                {
                    // Root files show their full file name, including ".py", with no display-name
                    // cleanup.
                    rootNode.Add(new TreeGridItem
                    {
                        Values = new object[] { Path.GetFileName(file) },
                        Tag = file
                    });
                }
            }

            RhinoApp.WriteLine($"[Dorreno Scripts] Found {rootNode.Count} items");
            // Setting a new data store discards the old selection, so the selection state and
            // preview are reset to match.
            treeView.DataStore = rootNode;
            treeView.ReloadData();
            selectedFilePath = null;
            previewArea.Text = "";
            runButton.Enabled = false;
        }

        /// <summary>
        /// Gets display name for a folder - uses workflowName from metadata if available
        /// </summary>
        private static string GetFolderDisplayName(string folderPath)
        {
            // Reads the workflowName entry from a JSON metadata file in the folder. Any read or
            // parse failure, or a blank value, falls back to deriving the name from the folder
            // name.
            var metaPath = Path.Combine(folderPath, ".dorreno-meta.json");
            
            if (File.Exists(metaPath))
            {
                try
                {
                    var json = File.ReadAllText(metaPath);
                    var meta = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(json);
                    if (meta != null && meta.ContainsKey("workflowName") && !string.IsNullOrWhiteSpace(meta["workflowName"]))
                    {
                        return meta["workflowName"];
                    }
                }
                catch { }
            }
            
            // Fallback: strip timestamp suffix from folder name (e.g., "My Workflow_20251222_175325" -> "My Workflow")
            var folderName = Path.GetFileName(folderPath);
            // With no timestamp suffix, only the part after the last underscore is removed, so
            // "Shade_Study_A" becomes "Shade_Study".
            var lastUnderscore = folderName.LastIndexOf('_');
            // A "_yyyyMMdd_HHmmss" suffix is cut whole, so "My Workflow_20251222_175325" gives "My
            // Workflow"; otherwise only the last underscore is cut.
            if (System.Text.RegularExpressions.Regex.IsMatch(folderName, @"_\d{8}_\d{6}$")) lastUnderscore = folderName.Length - 16;
            // The check is > 0, not ≥ 0, so a name that starts with its only underscore, such as
            // "_tmp", is kept whole.
            if (lastUnderscore > 0)
            {
                return folderName.Substring(0, lastUnderscore);
            }
            
            return folderName;
        }

        /// <summary>
        /// Gets a formatted date string for a workflow folder, preferring the lastUpdated
        /// from the sidecar metadata, falling back to the folder's last write time.
        /// </summary>
        private static string GetFolderDate(string folderPath)
        {
            // Returns the metadata's lastUpdated string exactly as stored, with no reformatting.
            // Otherwise it formats the folder's write time, and returns an empty string if even
            // that fails.
            var metaPath = Path.Combine(folderPath, ".dorreno-meta.json");
            if (File.Exists(metaPath))
            {
                try
                {
                    var json = File.ReadAllText(metaPath);
                    var meta = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(json);
                    if (meta != null && meta.ContainsKey("lastUpdated") && !string.IsNullOrWhiteSpace(meta["lastUpdated"]))
                    {
                        return meta["lastUpdated"];
                    }
                }
                catch { }
            }

            // Fallback to folder last write time
            try
            {
                // The fallback uses local time, formatted with minutes but no seconds.
                var dt = Directory.GetLastWriteTime(folderPath);
                return dt.ToString("yyyy-MM-dd HH:mm");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Gets a cleaner display name for a script file ("NNN_label_vN" -> "label vN")
        /// </summary>
        private static string GetScriptDisplayName(string fileName)
        {
            // Remove .py extension
            var name = Path.GetFileNameWithoutExtension(fileName);
            
            // Pattern: {prefix}_{label}_v{version}
            // We want: {label} vN
            var vIndex = name.LastIndexOf("_v");
            if (vIndex < 0)
                return name;
            
            // Starting one past the underscore keeps the "v" in the displayed version.
            var version = name.Substring(vIndex + 1); // "v18"
            var beforeVersion = name.Substring(0, vIndex);
            
            // Strip leading "NNN_" prefix if present
            var label = ExtractLabel(beforeVersion);
            return label + " " + version;
        }

        /// <summary>
        /// Fills the preview and enables Run only when the selected item's Tag is an existing file.
        /// Folder items and cleared selections reset all three pieces of state.
        /// </summary>
        private void OnTreeSelectionChanged(object sender, EventArgs e)
        {
            var selectedItem = treeView.SelectedItem as TreeGridItem;
            if (selectedItem == null)
            {
                selectedFilePath = null;
                previewArea.Text = "";
                runButton.Enabled = false;
                return;
            }

            var filePath = selectedItem.Tag as string;
            if (filePath != null && File.Exists(filePath))
            {
                selectedFilePath = filePath;
                try
                {
                    // The whole file is loaded into the preview on every selection change.
                    previewArea.Text = File.ReadAllText(filePath);
                }
                catch (Exception ex)
                {
                    // When the read fails, the error text replaces the preview, but Run is still
                    // enabled because the file exists.
                    previewArea.Text = $"Error reading file: {ex.Message}";
                }
                runButton.Enabled = true;
            }
            else
            {
                selectedFilePath = null;
                previewArea.Text = "";
                runButton.Enabled = false;
            }
        }

        /// <summary>
        /// Static, so tile clicks and the Run button share it without any panel state. All failures
        /// are reported on the Rhino command line rather than thrown.
        /// </summary>
        private static void RunScript(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            try
            {
                // Read the script and write it to a temp file that a wrapper script executes.
                var script = File.ReadAllText(filePath);
                RhinoApp.WriteLine($"Running script: {Path.GetFileName(filePath)}");

                // Treats the script as CPython if the marker appears anywhere in its text.
                // Otherwise the IronPython path is used.
                bool isCPython = script.Contains("#! python 3");

                // Write the script to a uniquely-named temp file
                var scriptId = Guid.NewGuid().ToString();
                var tempPath = Path.Combine(Path.GetTempPath(), scriptId + ".py");
                var wrapperPath = Path.Combine(Path.GetTempPath(), scriptId + "_wrapper.py");

                // UTF8Encoding(false) writes no byte order mark, so the file begins directly with
                // the script's first line.
                File.WriteAllText(tempPath, script, new System.Text.UTF8Encoding(false));

                string wrapper;
                string command;

                if (isCPython)
                {
                    RhinoApp.WriteLine("Detected CPython (Python 3) script.");
                    // Directive lines pulled from the script are put at the very top of the
                    // wrapper, ahead of its imports, so the runner sees them first.
                    var directives = RhinoChatWebView.ExtractCPythonDirectives(script);

                    // CPython wrapper: load and exec via Python's native file reading
                    wrapper = directives +
                        "import traceback\n" +
                        "import Rhino\n" +
                        "try:\n" +
                        "    with open(r\"" + tempPath + "\", encoding=\"utf-8\") as __f__:\n" +
                        "        exec(compile(__f__.read(), r\"" + tempPath + "\", \"exec\"))\n" +
                        "except Exception as e:\n" +
                        "    msg = traceback.format_exc()\n" +
                        "    Rhino.RhinoApp.WriteLine(\"PYTHON ERROR: \" + str(e))\n" +
                        "    Rhino.RhinoApp.WriteLine(msg)\n";

                    // The CPython wrapper is launched through the script editor's command-line
                    // Run.
                    command = "_-ScriptEditor _Run \"" + wrapperPath + "\"";
                }
                else
                {
                    // IronPython needs an encoding declaration to read non-ASCII source. If the
                    // script lacks one, it is added and the temp copy is written again.
                    if (!script.TrimStart().StartsWith("# -*- coding") &&
                        !script.TrimStart().StartsWith("# coding"))
                    {
                        script = "# -*- coding: utf-8 -*-\n" + script;
                        File.WriteAllText(tempPath, script, new System.Text.UTF8Encoding(false));
                    }

                    // Use IronPython's own execfile() built-in to load the script.
                    // Fall back to open()+compile() where execfile() is not available.
                    wrapper = "# -*- coding: utf-8 -*-\n" +
                        "import traceback\n" +
                        "import Rhino\n" +
                        "try:\n" +
                        "    try:\n" +
                        "        execfile(r\"" + tempPath + "\")\n" +
                        "    except NameError:\n" +
                        "        with open(r\"" + tempPath + "\", encoding=\"utf-8\") as __f__:\n" +
                        "            exec(compile(__f__.read(), r\"" + tempPath + "\", \"exec\"))\n" +
                        "except Exception as e:\n" +
                        "    msg = traceback.format_exc()\n" +
                        "    Rhino.RhinoApp.WriteLine(\"PYTHON ERROR: \" + str(e))\n" +
                        "    Rhino.RhinoApp.WriteLine(msg)\n";

                    // The IronPython wrapper first tries execfile. On a NameError it falls back to
                    // opening the file and using compile with exec.
                    command = "_-RunPythonScript \"" + wrapperPath + "\"";
                }

                // The wrapper is written last, after the script copy it points to is final.
                File.WriteAllText(wrapperPath, wrapper, new System.Text.UTF8Encoding(false));
                // The second argument, false, stops the command from being echoed to the command
                // line. The returned flag only shows whether the command ran, because the wrapper
                // itself catches Python exceptions and prints them.
                var result = RhinoApp.RunScript(command, false);

                if (result)
                    RhinoApp.WriteLine("Script executed successfully.");
                else
                    RhinoApp.WriteLine("Script execution failed or was cancelled.");

                // Clean up temp files now that execution is complete
                try { if (File.Exists(wrapperPath)) File.Delete(wrapperPath); } catch { }
                // Both files are deleted once the command returns. Deletion errors are swallowed,
                // so a locked file is simply left in the temp folder.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
            catch (Exception ex)
            {
                // Covers failures to read the source or write the temp files. In that case nothing
                // has been executed.
                RhinoApp.WriteLine($"Error running script: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates the scripts folder when it is missing, so the shell always has a real directory
        /// to open.
        /// </summary>
        private void OpenScriptsFolder()
        {
            var scriptsDir = ScriptsDirectory;
            if (!Directory.Exists(scriptsDir))
            {
                Directory.CreateDirectory(scriptsDir);
            }

            // With UseShellExecute set, a directory path is handed to the operating system shell,
            // which opens it in the file manager.
            try
            {
                // Use Process.Start to open folder in file explorer
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = scriptsDir,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error opening folder: {ex.Message}");
            }
        }

        /// <summary>
        /// Starts the dialog at the current folder. Cancelling changes nothing.
        /// </summary>
        private void PickScriptsFolder()
        {
            var dialog = new SelectFolderDialog
            {
                Title = "Select Scripts Folder",
                Directory = ScriptsDirectory
            };

            // The new folder is stored through the plugin, so ScriptsDirectory returns it from now
            // on, and the visible view is rescanned straight away.
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                DorrenoRhinoPlugin.SetScriptsDirectory(dialog.Directory);
                RhinoApp.WriteLine($"[Dorreno] Scripts folder set to: {dialog.Directory}");
                Refresh();
            }
        }

        /// <summary>
        /// Rescans each time Rhino shows the panel, so scripts saved while it was hidden appear.
        /// </summary>
        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            Refresh();
        }

        /// <summary>
        /// Hiding and closing need no cleanup, because the panel holds no file handles or timers
        /// between refreshes.
        /// </summary>
        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
        }

        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
        }
    }
}
