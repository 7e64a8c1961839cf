// Stand-in for the Eto platform Rhino supplies (headless handlers): the controls the Dorreno
// panels create. Properties are stored here; events are raised through the widgets' callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace EtoHeadless
{
    public abstract class ControlHandler<TWidget, TCallback> : WidgetHandler<object, TWidget, TCallback>, Control.IHandler
        where TWidget : Control where TCallback : Control.ICallback
    {
        Size size = new Size(-1, -1);
        bool enabled = true;

        protected ControlHandler() { Control = new object(); }

        // A width or height left unset (-1) follows the parent's, and a root's is the panel size.
        public Size Size
        {
            get => new Size(Width, Height);
            set { if (size == value) return; size = value; Callback.OnSizeChanged(Widget, EventArgs.Empty); }
        }
        public int Width { get => size.Width >= 0 ? size.Width : Parent?.Width ?? HeadlessPlatform.PanelSize.Width; set => Size = new Size(value, size.Height); }
        public int Height { get => size.Height >= 0 ? size.Height : Parent?.Height ?? HeadlessPlatform.PanelSize.Height; set => Size = new Size(size.Width, value); }
        Control Parent => Widget.VisualParent ?? Widget.Parent;

        public bool Enabled
        {
            get => enabled;
            set { if (enabled == value) return; enabled = value; Callback.OnEnabledChanged(Widget, EventArgs.Empty); }
        }
        public bool Visible { get; set; } = true;
        public Color BackgroundColor { get; set; }
        public bool HasFocus { get; private set; }
        public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
        public Point Location { get; set; }
        public string ToolTip { get; set; }
        public Cursor Cursor { get; set; }
        public int TabIndex { get; set; }
        public bool TabStop { get; set; } = true;
        public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();
        public bool AllowDrop { get; set; }
        public bool IsMouseCaptured => false;
        public ContextMenu ContextMenu { get; set; }

        /// <summary>
        /// Does nothing, so no repaint is queued, whereas an Eto platform repaints the control
        /// later; a Drawable here paints only through PaintTexts.
        /// </summary>
        public void Invalidate(bool invalidateChildren) { }
        public void Invalidate(Rectangle rect, bool invalidateChildren) { }
        public void SuspendLayout() { }
        public void ResumeLayout() { }
        /// <summary>
        /// Sets HasFocus and raises GotFocus, but HasFocus is never cleared and no LostFocus is
        /// raised, unlike Eto, where focus moves from one control to another.
        /// </summary>
        public void Focus() { HasFocus = true; Callback.OnGotFocus(Widget, EventArgs.Empty); }
        public virtual void OnPreLoad(EventArgs e) { }
        public virtual void OnLoad(EventArgs e) { }
        public virtual void OnLoadComplete(EventArgs e) { }
        public virtual void OnUnLoad(EventArgs e) { }
        public void SetParent(Container oldParent, Container newParent) { }
        public void MapPlatformCommand(string systemCommand, Command command) { }
        /// <summary>
        /// Returns the point unchanged, where Eto platforms convert between screen and control
        /// coordinates.
        /// </summary>
        public PointF PointFromScreen(PointF point) => point;
        public PointF PointToScreen(PointF point) => point;
        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
        public Window GetNativeParentWindow() => null;
        /// <summary>
        /// Ignores availableSize and returns the stored or inherited size, where Eto platforms
        /// measure the control's content.
        /// </summary>
        public SizeF GetPreferredSize(SizeF availableSize) => Size;
        public void UpdateLayout() { }
        /// <summary>
        /// Always refuses capture, so IsMouseCaptured stays false, where Eto platforms capture the
        /// mouse for the control.
        /// </summary>
        public bool CaptureMouse() => false;
        public void ReleaseMouseCapture() { }
        public void AddGesture(Gesture gesture) { }
        public void ClearGestures() { }
        public void RemoveGesture(Gesture gesture) { }

        // Container members, for the handlers that are containers.
        public Size ClientSize { get => Size; set => Size = value; }
        public bool RecurseToChildren => true;
    }

    public class PanelHandler<TWidget, TCallback> : ControlHandler<TWidget, TCallback>, Panel.IHandler
        where TWidget : Panel where TCallback : Control.ICallback
    {
        public Control Content { get; set; }
        public Padding Padding { get; set; }
        public Size MinimumSize { get; set; }
        public override IEnumerable<Control> VisualControls => Content == null ? Enumerable.Empty<Control>() : new[] { Content };
    }

    public class PanelHandler : PanelHandler<Panel, Control.ICallback> { }

    public class ScrollableHandler : PanelHandler<Scrollable, Scrollable.ICallback>, Scrollable.IHandler
    {
        public void UpdateScrollSizes() { }
        public Point ScrollPosition { get; set; }
        public Size ScrollSize { get; set; }
        public BorderType Border { get; set; }
        public Rectangle VisibleRect => new Rectangle(ScrollPosition, Size);
        public bool ExpandContentWidth { get; set; } = true;
        public bool ExpandContentHeight { get; set; } = true;
        public float MinimumZoom { get; set; } = 1;
        public float MaximumZoom { get; set; } = 1;
        public float Zoom { get; set; } = 1;
    }

    public class DrawableHandler : PanelHandler<Drawable, Drawable.ICallback>, Drawable.IHandler
    {
        public bool SupportsCreateGraphics => false;
        public bool CanFocus { get; set; }
        public void Create() { }
        public void Create(bool largeCanvas) { }
        public void Update(Rectangle region) { }
        public Graphics CreateGraphics() => throw new NotSupportedException("The headless platform paints only on request.");
        public void CancelTextComposition() { }
        public void CommitTextComposition() { }

        // Paints once into a recording Graphics and returns the texts drawn, with their positions.
        public List<(string Text, PointF At)> PaintTexts()
        {
            var recorder = new RecordingGraphics();
            using (var graphics = new Graphics(recorder))
                Callback.OnPaint(Widget, new PaintEventArgs(graphics, new RectangleF(0, 0, Width, Height)));
            return recorder.Texts;
        }

        public void Click(PointF at)
        {
            Callback.OnMouseDown(Widget, new MouseEventArgs(MouseButtons.Primary, Keys.None, at));
            Callback.OnMouseUp(Widget, new MouseEventArgs(MouseButtons.None, Keys.None, at));
        }
    }

    public class SplitterHandler : ControlHandler<Splitter, Splitter.ICallback>, Splitter.IHandler
    {
        public Orientation Orientation { get; set; }
        public SplitterFixedPanel FixedPanel { get; set; }
        public int Position { get; set; }
        public double RelativePosition { get; set; }
        public int SplitterWidth { get; set; } = 5;
        public Control Panel1 { get; set; }
        public Control Panel2 { get; set; }
        public int Panel1MinimumSize { get; set; }
        public int Panel2MinimumSize { get; set; }
        public override IEnumerable<Control> VisualControls => new[] { Panel1, Panel2 }.Where(c => c != null);
    }

    public class TableLayoutHandler : ControlHandler<TableLayout, Control.ICallback>, TableLayout.IHandler
    {
        Control[,] cells = new Control[0, 0];
        bool[] columnScale = new bool[0], rowScale = new bool[0];

        public Size Spacing { get; set; }
        public Padding Padding { get; set; }

        public void CreateControl(int cols, int rows)
        {
            cells = new Control[cols, rows];
            columnScale = new bool[cols];
            rowScale = new bool[rows];
        }

        public void Add(Control child, int x, int y) { Remove(child); cells[x, y] = child; }
        public void Move(Control child, int x, int y) => Add(child, x, y);

        public void Remove(Control child)
        {
            if (child == null) return;
            for (int x = 0; x < cells.GetLength(0); x++)
                for (int y = 0; y < cells.GetLength(1); y++)
                    if (cells[x, y] == child) cells[x, y] = null;
        }

        public bool GetColumnScale(int column) => columnScale[column];
        public void SetColumnScale(int column, bool scale) => columnScale[column] = scale;
        public bool GetRowScale(int row) => rowScale[row];
        public void SetRowScale(int row, bool scale) => rowScale[row] = scale;
        public void Update() { }

        // Row by row, left to right.
        public override IEnumerable<Control> VisualControls
        {
            get
            {
                for (int y = 0; y < cells.GetLength(1); y++)
                    for (int x = 0; x < cells.GetLength(0); x++)
                        if (cells[x, y] != null) yield return cells[x, y];
            }
        }
    }

    public class TextControlHandler<TWidget, TCallback> : ControlHandler<TWidget, TCallback>, TextControl.IHandler
        where TWidget : TextControl where TCallback : TextControl.ICallback
    {
        string text = "";

        public string Text
        {
            get => text;
            set { value = value ?? ""; if (text == value) return; text = value; Callback.OnTextChanged(Widget, EventArgs.Empty); }
        }
        public Color TextColor { get; set; }
        public Font Font { get; set; }
        public bool UseMnemonic { get; set; } = true;
        public bool AlwaysShowMnemonic { get; set; }
    }

    public class ButtonHandler : TextControlHandler<Button, Button.ICallback>, Button.IHandler
    {
        public Image Image { get; set; }
        public ButtonImagePosition ImagePosition { get; set; }
        public bool ImageNextToText { get; set; }
        public Size MinimumSize { get; set; }

        public void PerformClick() => Callback.OnClick(Widget, EventArgs.Empty);
    }

    public class LabelHandler : TextControlHandler<Label, TextControl.ICallback>, Label.IHandler
    {
        public TextAlignment TextAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public WrapMode Wrap { get; set; }
        public TextTrimming Trimming { get; set; }
    }

    public class TextAreaHandler : TextControlHandler<TextArea, TextArea.ICallback>, TextArea.IHandler
    {
        public bool ReadOnly { get; set; }
        public bool Wrap { get; set; } = true;
        /// <summary>
        /// Always reads as empty and ignores assignments, where Eto returns and replaces the
        /// selected text.
        /// </summary>
        public string SelectedText { get => ""; set { } }
        public Range<int> Selection { get; set; }
        public int CaretIndex { get; set; }
        public bool AcceptsTab { get; set; } = true;
        public bool AcceptsReturn { get; set; } = true;
        public TextReplacements TextReplacements { get; set; }
        public TextReplacements SupportedTextReplacements => TextReplacements.None;
        public TextAlignment TextAlignment { get; set; }
        public bool SpellCheck { get; set; }
        public bool SpellCheckIsSupported => false;
        public BorderType Border { get; set; }
        public int TextLength => Text.Length;
        /// <summary>
        /// Appends to Text, raising TextChanged, and ignores scrollToCursor, which in Eto scrolls
        /// the text to the cursor.
        /// </summary>
        public void Append(string text, bool scrollToCursor) => Text += text;
        public void SelectAll() { }
        public void ScrollTo(Range<int> range) { }
        public void ScrollToStart() { }
        public void ScrollToEnd() { }
    }

    public class TreeGridViewHandler : ControlHandler<TreeGridView, TreeGridView.ICallback>, TreeGridView.IHandler
    {
        ITreeGridItem selected;

        public ITreeGridStore<ITreeGridItem> DataStore { get; set; }

        public ITreeGridItem SelectedItem
        {
            get => selected;
            set
            {
                if (selected == value) return;
                selected = value;
                Callback.OnSelectedItemChanged(Widget, EventArgs.Empty);
                Callback.OnSelectionChanged(Widget, EventArgs.Empty);
            }
        }
        public IEnumerable<object> SelectedItems => selected == null ? Enumerable.Empty<object>() : new object[] { selected };
        /// <summary>
        /// Row selection is not kept: SelectedRows is always empty and SelectRow, UnselectRow and
        /// SelectAll do nothing, where Eto selects rows; only SelectedItem holds a selection.
        /// </summary>
        public IEnumerable<int> SelectedRows { get => Enumerable.Empty<int>(); set { } }

        // Every item of the store, depth first, with its depth.
        public IEnumerable<(ITreeGridItem Item, int Depth)> Items() => Walk(DataStore, 0);

        static IEnumerable<(ITreeGridItem, int)> Walk(IDataStore<ITreeGridItem> store, int depth)
        {
            if (store == null) yield break;
            for (int i = 0; i < store.Count; i++)
            {
                var item = store[i];
                yield return (item, depth);
                if (item is ITreeGridStore<ITreeGridItem> children)
                    foreach (var child in Walk(children, depth + 1)) yield return child;
            }
        }

        // The text the first column shows for an item.
        public string TextOf(ITreeGridItem item)
        {
            var cell = Widget.Columns.FirstOrDefault()?.DataCell as TextBoxCell;
            return cell?.Binding?.GetValue(item) ?? (item as TreeGridItem)?.Values?.FirstOrDefault()?.ToString();
        }

        /// <summary>
        /// Only clears a selection whose item is no longer in the store and redraws nothing, where
        /// Eto reloads the rows from DataStore.
        /// </summary>
        public void ReloadData() { if (selected != null && !Items().Any(i => i.Item == selected)) SelectedItem = null; }
        public void ReloadItem(ITreeGridItem item, bool reloadChildren) { }
        /// <summary>
        /// Always null, where Eto returns the cell under the location.
        /// </summary>
        public TreeGridCell GetCellAt(PointF location) => null;
        public TreeGridViewDragInfo GetDragInfo(DragEventArgs args) => null;
        public void SelectRow(int row) { }
        public void UnselectRow(int row) { }
        public void SelectAll() { }
        public void UnselectAll() => SelectedItem = null;
        public void BeginEdit(int row, int column) { }
        public bool CommitEdit() => true;
        public bool CancelEdit() => true;
        public void ScrollToRow(int row) { }
        public bool ShowHeader { get; set; } = true;
        public int RowHeight { get; set; } = 18;
        public bool AllowColumnReordering { get; set; }
        public bool AllowMultipleSelection { get; set; }
        public GridLines GridLines { get; set; }
        public BorderType Border { get; set; }
        public bool IsEditing => false;
        public bool AllowEmptySelection { get; set; } = true;
    }

    public class GridColumnHandler : WidgetHandler<object, GridColumn>, GridColumn.IHandler
    {
        public string HeaderText { get; set; }
        public bool Resizable { get; set; } = true;
        public bool Sortable { get; set; }
        public bool AutoSize { get; set; } = true;
        public int Width { get; set; } = 100;
        public Cell DataCell { get; set; }
        public bool Editable { get; set; }
        public bool Visible { get; set; } = true;
        public bool Expand { get; set; }
        public TextAlignment HeaderTextAlignment { get; set; }
        public int MinWidth { get; set; }
        public int MaxWidth { get; set; } = int.MaxValue;
        public int DisplayIndex { get; set; }
        public string HeaderToolTip { get; set; }
        public IIndirectBinding<string> CellToolTipBinding { get; set; }
    }

    public class TextBoxCellHandler : WidgetHandler<object, TextBoxCell>, TextBoxCell.IHandler
    {
        public TextAlignment TextAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public AutoSelectMode AutoSelectMode { get; set; }
    }
}
