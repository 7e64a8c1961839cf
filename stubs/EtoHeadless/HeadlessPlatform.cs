// Stand-in for the Eto platform Rhino supplies (headless handlers): the platform itself, the
// application (Invoke/AsyncInvoke on Rhino's UI queue), UITimer, dialogs, screen, fonts, bitmaps,
// cursors and a Graphics that records the text a Drawable paints.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace EtoHeadless
{
    public class HeadlessPlatform : Platform
    {
        // Size of a control that neither sets its own size nor has a parent: a docked Rhino panel.
        public static Size PanelSize { get; set; } = new Size(400, 600);

        // Where dialogs read the typed path from; the host may point it at its own line reader.
        public static Func<string> ReadLine { get; set; } = () => Console.In.ReadLine();

        public override string ID => "Headless";
        public override bool IsDesktop => true;

        public HeadlessPlatform()
        {
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<UITimer.IHandler>(() => new UITimerHandler());
            Add<Panel.IHandler>(() => new PanelHandler());
            Add<TableLayout.IHandler>(() => new TableLayoutHandler());
            Add<Button.IHandler>(() => new ButtonHandler());
            Add<Label.IHandler>(() => new LabelHandler());
            Add<TextArea.IHandler>(() => new TextAreaHandler());
            Add<Scrollable.IHandler>(() => new ScrollableHandler());
            Add<Drawable.IHandler>(() => new DrawableHandler());
            Add<Splitter.IHandler>(() => new SplitterHandler());
            Add<TreeGridView.IHandler>(() => new TreeGridViewHandler());
            Add<GridColumn.IHandler>(() => new GridColumnHandler());
            Add<TextBoxCell.IHandler>(() => new TextBoxCellHandler());
            Add<WebView.IHandler>(() => new WebViewHandler());
            Add<SaveFileDialog.IHandler>(() => new SaveFileDialogHandler());
            Add<SelectFolderDialog.IHandler>(() => new SelectFolderDialogHandler());
            Add<Screen.IScreensHandler>(() => new ScreensHandler());
            Add<Screen.IHandler>(() => new ScreenHandler());
            Add<Cursor.IHandler>(() => new CursorHandler());
            Add<Font.IHandler>(() => new FontHandler());
            Add<FontFamily.IHandler>(() => new FontFamilyHandler());
            Add<Fonts.IHandler>(() => new FontsHandler());
            Add<Bitmap.IHandler>(() => new BitmapHandler());
            Add<Graphics.IHandler>(() => new RecordingGraphics());
            Add<GraphicsPath.IHandler>(() => new PathHandler());
            Add<SolidBrush.IHandler>(() => new SolidBrushHandler());
            Add<Pen.IHandler>(() => new PenHandler());
        }

        internal static bool OnUiThread => RhinoApp.UiThread == null || RhinoApp.UiThread == Thread.CurrentThread;
    }

    public class ApplicationHandler : WidgetHandler<object, Application, Application.ICallback>, Application.IHandler
    {
        volatile bool quit;

        public void Attach(object context) { }
        public void Run() { Callback.OnInitialized(Widget, EventArgs.Empty); RhinoApp.RunUiLoop(() => quit); }
        public void Quit() => quit = true;
        public bool QuitIsSupported => true;
        public void Open(string url) => Console.WriteLine("[Eto] Open " + url);
        public void Invoke(Action action) => RhinoApp.InvokeOnUiThread(action);
        public void AsyncInvoke(Action action) => RhinoApp.PostToUiQueue(action);
        public void OnMainFormChanged() { }
        public void Restart() { }
        public void RunIteration() => RhinoApp.Wait();
        public Keys CommonModifier => Keys.Control;
        public Keys AlternateModifier => Keys.Alt;
        public string BadgeLabel { get; set; }
        public bool IsActive => true;
        public Theme Theme { get; set; }
    }

    // Fires Elapsed on the UI queue every Interval seconds while started; ticks do not pile up.
    public class UITimerHandler : WidgetHandler<object, UITimer, UITimer.ICallback>, UITimer.IHandler
    {
        Timer timer;
        int pending;

        public double Interval { get; set; } = 1;

        public void Start()
        {
            Stop();
            var ms = Math.Max(1, (int)(Interval * 1000));
            timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref pending, 1) == 1) return;
                var me = timer;
                RhinoApp.PostToUiQueue(() =>
                {
                    pending = 0;
                    if (timer == me && me != null) Callback.OnElapsed(Widget, EventArgs.Empty);
                });
            }, null, ms, ms);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }

        protected override void Dispose(bool disposing)
        {
            Stop();
            base.Dispose(disposing);
        }
    }

    static class Dialogs
    {
        // Shows the prompt and reads the typed path; an empty line (or end of input) cancels.
        public static string Ask(string prompt)
        {
            Console.WriteLine(prompt);
            var line = HeadlessPlatform.ReadLine()?.Trim().Trim('"');
            return string.IsNullOrEmpty(line) ? null : Path.GetFullPath(line);
        }
    }

    public class SaveFileDialogHandler : WidgetHandler<object, SaveFileDialog>, SaveFileDialog.IHandler
    {
        readonly List<FileFilter> filters = new List<FileFilter>();

        public string FileName { get; set; }
        public int CurrentFilterIndex { get; set; }
        public bool CheckFileExists { get; set; }
        public string Title { get; set; }
        public Uri Directory { get; set; }
        public void InsertFilter(int index, FileFilter filter) => filters.Insert(index, filter);
        public void RemoveFilter(int index) => filters.RemoveAt(index);
        public void ClearFilters() => filters.Clear();

        public DialogResult ShowDialog(Window parent)
        {
            var types = string.Join(", ", filters.SelectMany(f => f.Extensions ?? new string[0]));
            var path = Dialogs.Ask($"[{Title ?? "Save"}] type the file path ({FileName}{(types.Length > 0 ? ", " + types : "")}); an empty line cancels:");
            if (path == null) return DialogResult.Cancel;
            FileName = path;
            return DialogResult.Ok;
        }
    }

    public class SelectFolderDialogHandler : WidgetHandler<object, SelectFolderDialog>, SelectFolderDialog.IHandler
    {
        public string Title { get; set; }
        public string Directory { get; set; }

        public DialogResult ShowDialog(Window parent)
        {
            var path = Dialogs.Ask($"[{Title ?? "Select Folder"}] type the folder path (now {Directory}); an empty line cancels:");
            if (path == null) return DialogResult.Cancel;
            Directory = path;
            return DialogResult.Ok;
        }
    }

    public class ScreensHandler : Screen.IScreensHandler
    {
        static readonly Screen primary = new Screen(new ScreenHandler());
        public IEnumerable<Screen> Screens { get { yield return primary; } }
        public Screen PrimaryScreen => primary;
    }

    public class ScreenHandler : WidgetHandler<object, Screen>, Screen.IHandler
    {
        public float Scale => 1;
        public float RealScale => 1;
        public int BitsPerPixel => 32;
        public RectangleF Bounds => new RectangleF(0, 0, 1920, 1080);
        public RectangleF WorkingArea => Bounds;
        public bool IsPrimary => true;
        public Image GetImage(RectangleF rect) => null;
    }

    public class CursorHandler : WidgetHandler<object, Cursor>, Cursor.IHandler
    {
        public CursorType Type { get; private set; }
        public void Create(CursorType cursor) => Type = cursor;
        public void Create(Image image, PointF hotspot) { }
        public void Create(string fileName) { }
        public void Create(Stream stream) { }
    }

    public class FontFamilyHandler : WidgetHandler<object, FontFamily>, FontFamily.IHandler
    {
        public string Name { get; private set; }
        public string LocalizedName => Name;
        public IEnumerable<FontTypeface> Typefaces => Enumerable.Empty<FontTypeface>();
        public void Create(string familyName) => Name = familyName;
        public void CreateFromFiles(IEnumerable<string> fileNames) => Name = Path.GetFileNameWithoutExtension(fileNames.FirstOrDefault());
        public void CreateFromStreams(IEnumerable<Stream> streams) => Name = "Stream";
    }

    public class FontsHandler : Fonts.IHandler
    {
        public IEnumerable<FontFamily> AvailableFontFamilies => new[] { FontFamilies.Sans, FontFamilies.Serif, FontFamilies.Monospace };
        public bool FontFamilyAvailable(string fontFamily) => true;
    }

    // A font measures text as 0.6 em per character and 1.2 em per line.
    public class FontHandler : WidgetHandler<object, Font>, Font.IHandler
    {
        public float Size { get; private set; } = 9;
        public string FamilyName { get; private set; } = "Sans";
        public FontStyle FontStyle { get; private set; }
        public FontDecoration FontDecoration { get; private set; }
        public FontFamily Family => new FontFamily(FamilyName);
        public FontTypeface Typeface => null;
        public float XHeight => Size * 0.5f;
        public float Ascent => Size * 0.9f;
        public float Descent => Size * 0.3f;
        public float LineHeight => Size * 1.2f;
        public float Leading => 0;
        public float Baseline => Ascent;
        public float UnderlinePosition => 1;
        public float UnderlineThickness => 1;

        public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration)
        {
            FamilyName = family?.Name ?? "Sans"; Size = size; FontStyle = style; FontDecoration = decoration;
        }

        public void Create(SystemFont systemFont, float? size, FontDecoration decoration)
        {
            FamilyName = "System"; Size = size ?? 9; FontDecoration = decoration;
            if (systemFont == SystemFont.Bold) FontStyle = FontStyle.Bold;
        }

        public void Create(FontTypeface typeface, float size, FontDecoration decoration)
        {
            FamilyName = typeface?.Family?.Name ?? "Sans"; Size = size; FontDecoration = decoration;
        }

        public SizeF MeasureString(string text)
        {
            var lines = (text ?? "").Split('\n');
            return new SizeF(lines.Max(l => l.Length) * Size * 0.6f, lines.Length * LineHeight);
        }
    }

    // Keeps the encoded bytes it was made from and reads a PNG's size from its header.
    public class BitmapHandler : WidgetHandler<object, Bitmap>, Bitmap.IHandler
    {
        byte[] data;

        public Size Size { get; private set; }

        public void Create(string fileName) => Create(new MemoryStream(File.ReadAllBytes(fileName)));

        public void Create(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            data = copy.ToArray();
            if (data.Length >= 24 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
                Size = new Size(BigEndian(16), BigEndian(20));
        }

        int BigEndian(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];

        public void Create(int width, int height, PixelFormat pixelFormat) => Size = new Size(width, height);
        public void Create(int width, int height, Graphics graphics) => Size = new Size(width, height);
        public void Create(Image image, int width, int height, ImageInterpolation interpolation) => Size = new Size(width, height);

        public void Save(Stream stream, ImageFormat format)
        {
            if (data == null) throw new NotSupportedException("The headless platform only saves bitmaps loaded from a file or stream.");
            stream.Write(data, 0, data.Length);
        }

        public void Save(string fileName, ImageFormat format)
        {
            using (var file = File.Create(fileName)) Save(file, format);
        }

        public Bitmap Clone(Rectangle? rectangle = null) => new Bitmap(data);
        public Color GetPixel(int x, int y) => Colors.Transparent;
        public BitmapData Lock() => throw new NotSupportedException("The headless platform has no pixel access.");
        public void Unlock(BitmapData bitmapData) { }
    }

    public class SolidBrushHandler : SolidBrush.IHandler
    {
        public object Create(Color color) => new[] { color };
        public Color GetColor(SolidBrush widget) => ((Color[])widget.ControlObject)[0];
        public void SetColor(SolidBrush widget, Color color) => ((Color[])widget.ControlObject)[0] = color;
    }

    public class PenHandler : Pen.IHandler
    {
        class State { public Brush Brush; public float Thickness; public PenLineJoin Join; public PenLineCap Cap; public float Miter; }
        static State S(Pen pen) => (State)pen.ControlObject;

        public object Create(Brush brush, float thickness) => new State { Brush = brush, Thickness = thickness };
        public Brush GetBrush(Pen widget) => S(widget).Brush;
        public float GetThickness(Pen widget) => S(widget).Thickness;
        public void SetThickness(Pen widget, float thickness) => S(widget).Thickness = thickness;
        public PenLineJoin GetLineJoin(Pen widget) => S(widget).Join;
        public void SetLineJoin(Pen widget, PenLineJoin lineJoin) => S(widget).Join = lineJoin;
        public PenLineCap GetLineCap(Pen widget) => S(widget).Cap;
        public void SetLineCap(Pen widget, PenLineCap lineCap) => S(widget).Cap = lineCap;
        public float GetMiterLimit(Pen widget) => S(widget).Miter;
        public void SetMiterLimit(Pen widget, float miterLimit) => S(widget).Miter = miterLimit;
        public void SetDashStyle(Pen widget, DashStyle dashStyle) { }
    }

    // A path that keeps only its bounding box (enough for a recorded paint).
    public class PathHandler : GraphicsPath.IHandler
    {
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;

        void Touch(float x, float y)
        {
            minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
            CurrentPoint = new PointF(x, y);
        }

        public object ControlObject => this;
        public RectangleF Bounds => IsEmpty ? RectangleF.Empty : new RectangleF(minX, minY, maxX - minX, maxY - minY);
        public FillMode FillMode { get; set; }
        public bool IsEmpty => minX > maxX;
        public PointF CurrentPoint { get; private set; }
        public void AddLine(float startX, float startY, float endX, float endY) { Touch(startX, startY); Touch(endX, endY); }
        public void AddLines(IEnumerable<PointF> points) { foreach (var p in points) Touch(p.X, p.Y); }
        public void LineTo(float x, float y) => Touch(x, y);
        public void MoveTo(float x, float y) => Touch(x, y);
        public void AddArc(float x, float y, float width, float height, float startAngle, float sweepAngle) { Touch(x, y); Touch(x + width, y + height); }
        public void AddBezier(PointF start, PointF control1, PointF control2, PointF end) { Touch(start.X, start.Y); Touch(end.X, end.Y); }
        public void AddCurve(IEnumerable<PointF> points, float tension = 0.5f) => AddLines(points);
        public void AddEllipse(float x, float y, float width, float height) { Touch(x, y); Touch(x + width, y + height); }
        public void AddRectangle(float x, float y, float width, float height) { Touch(x, y); Touch(x + width, y + height); }
        public void AddPath(IGraphicsPath path, bool connect = false) { var b = path.Bounds; AddRectangle(b.X, b.Y, b.Width, b.Height); }
        public void Transform(IMatrix matrix) { }
        public void StartFigure() { }
        public void CloseFigure() { }
        public IGraphicsPath Clone() => (IGraphicsPath)MemberwiseClone();
        public bool FillContains(PointF point) => Bounds.Contains(point);
        public bool StrokeContains(Pen pen, PointF point) => Bounds.Contains(point);
        public void Dispose() { }
    }

    // A Graphics that draws nothing and records each text drawn, with its position.
    public class RecordingGraphics : WidgetHandler<object, Graphics>, Graphics.IHandler
    {
        public List<(string Text, PointF At)> Texts { get; } = new List<(string, PointF)>();

        public void DrawText(Font font, Brush brush, float x, float y, string text) => Texts.Add((text, new PointF(x, y)));
        public void DrawText(FormattedText formattedText, PointF location) => Texts.Add((formattedText.Text, location));
        public SizeF MeasureString(Font font, string text) => ((FontHandler)font.Handler).MeasureString(text);

        public void CreateFromImage(Bitmap image) { }
        public void DrawLine(Pen pen, float startx, float starty, float endx, float endy) { }
        public void DrawLines(Pen pen, IEnumerable<PointF> points) { }
        public void DrawPolygon(Pen pen, IEnumerable<PointF> points) { }
        public void DrawRectangle(Pen pen, float x, float y, float width, float height) { }
        public void FillRectangle(Brush brush, float x, float y, float width, float height) { }
        public void FillEllipse(Brush brush, float x, float y, float width, float height) { }
        public void DrawEllipse(Pen pen, float x, float y, float width, float height) { }
        public void DrawArc(Pen pen, float x, float y, float width, float height, float startAngle, float sweepAngle) { }
        public void FillPie(Brush brush, float x, float y, float width, float height, float startAngle, float sweepAngle) { }
        public void FillPath(Brush brush, IGraphicsPath path) { }
        public void DrawPath(Pen pen, IGraphicsPath path) { }
        public void DrawImage(Image image, float x, float y) { }
        public void DrawImage(Image image, float x, float y, float width, float height) { }
        public void DrawImage(Image image, RectangleF source, RectangleF destination) { }
        public void Flush() { }
        public void TranslateTransform(float offsetX, float offsetY) { }
        public void RotateTransform(float angle) { }
        public void ScaleTransform(float scaleX, float scaleY) { }
        public void MultiplyTransform(IMatrix matrix) { }
        public void SaveTransform() { }
        public void RestoreTransform() { }
        public void SetClip(RectangleF rectangle) => ClipBounds = rectangle;
        public void SetClip(IGraphicsPath path) => ClipBounds = path.Bounds;
        public void ResetClip() { }
        public void Clear(SolidBrush brush) { }
        public float PointsPerPixel => 72f / 96f;
        public PixelOffsetMode PixelOffsetMode { get; set; }
        public bool AntiAlias { get; set; }
        public ImageInterpolation ImageInterpolation { get; set; }
        public bool IsRetained => false;
        public IMatrix CurrentTransform => null;
        public RectangleF ClipBounds { get; private set; }
    }
}
