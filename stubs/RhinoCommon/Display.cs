// Stand-in for Rhino (RhinoCommon): Rhino.Display (views with a top-view camera, captures drawn
// with GDI+, display materials, the pipeline and conduits) and the Rhino.Render namespace.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using Rhino.ApplicationSettings;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc, string name, Size size)
        {
            Document = doc;
            ActiveViewport = new RhinoViewport(this, name, size);
        }

        public RhinoDoc Document { get; }
        public RhinoViewport ActiveViewport { get; }
        public Rectangle ClientRectangle => ActiveViewport.Bounds;

        public Bitmap CaptureToBitmap() => Draw(ActiveViewport.Size, false, true, true);

        // Background, grid lines every 10 units, the x (red) and y (green) axes, the document's
        // meshes shaded in their material colour (selected ones outlined), then enabled conduits.
        internal Bitmap Draw(Size size, bool transparent, bool grid, bool axes)
        {
            var vp = ActiveViewport;
            var bitmap = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (!transparent) g.Clear(AppearanceSettings.GetPaintColor(PaintColor.NormalEnd));
                g.ScaleTransform((float)size.Width / vp.Size.Width, (float)size.Height / vp.Size.Height);
                var o = vp.WorldToClient(Point3d.Origin);
                double step = 10 / vp.UnitsPerPixel;
                if (grid && step >= 4)
                {
                    for (double x = (o.X % step + step) % step; x < vp.Size.Width; x += step) g.DrawLine(Pens.DarkGray, (float)x, 0, (float)x, vp.Size.Height);
                    for (double y = (o.Y % step + step) % step; y < vp.Size.Height; y += step) g.DrawLine(Pens.DarkGray, 0, (float)y, vp.Size.Width, (float)y);
                }
                if (axes)
                {
                    g.DrawLine(Pens.Red, 0, (float)o.Y, vp.Size.Width, (float)o.Y);
                    g.DrawLine(Pens.Green, (float)o.X, 0, (float)o.X, vp.Size.Height);
                }
                var pipeline = new DisplayPipeline(g, vp);
                foreach (var obj in Document.Objects)
                {
                    if (!(obj.Geometry is Mesh mesh)) continue;
                    var a = obj.Attributes;
                    bool own = a.MaterialSource == ObjectMaterialSource.MaterialFromObject && a.MaterialIndex >= 0 && a.MaterialIndex < Document.Materials.Count;
                    var m = own ? Document.Materials[a.MaterialIndex] : null;
                    pipeline.DrawMeshShaded(mesh, m == null ? new DisplayMaterial() : new DisplayMaterial(m.DiffuseColor, m.Transparency));
                    if (obj.IsSelected(false) > 0) pipeline.DrawMeshWires(mesh, Color.Yellow);
                }
                DisplayConduit.DrawEnabled(new DrawEventArgs(pipeline));
            }
            return bitmap;
        }
    }

    // A top view: world x to the right, y up, centred on the camera target.
    public class RhinoViewport
    {
        Point3d target;

        internal RhinoViewport(RhinoView view, string name, Size size)
        {
            ParentView = view; Name = name; Size = size;
        }

        public RhinoView ParentView { get; }
        public string Name { get; }
        public Size Size { get; set; }
        public Rectangle Bounds => new Rectangle(Point.Empty, Size);
        internal double UnitsPerPixel { get; private set; } = 1;

        public Point2d WorldToClient(Point3d worldPoint) =>
            new Point2d(Size.Width / 2.0 + (worldPoint.X - target.X) / UnitsPerPixel, Size.Height / 2.0 - (worldPoint.Y - target.Y) / UnitsPerPixel);

        public bool ZoomExtents()
        {
            // Only mesh vertices are measured, and only their x and y. Other geometry is left out
            // of the fit, unlike Rhino's ZoomExtents, which fits every visible object.
            var points = ParentView.Document.Objects.Select(o => o.Geometry).OfType<Mesh>().SelectMany(m => m.Vertices).ToList();
            if (points.Count == 0) return false;
            float minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            target = new Point3d((minX + maxX) / 2.0, (minY + maxY) / 2.0, 0);
            double scale = 1.1 * Math.Max((maxX - minX) / Size.Width, (maxY - minY) / Size.Height);
            if (scale > 0) UnitsPerPixel = scale;
            return true;
        }
    }

    public class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool ScaleScreenItems { get; set; }
        public bool DrawAxes { get; set; }
        public bool DrawGrid { get; set; }
        public bool DrawGridAxes { get; set; }
        public bool TransparentBackground { get; set; }
        public int RealtimeRenderPasses { get; set; }

        /// <summary>
        /// ScaleScreenItems, DrawAxes and RealtimeRenderPasses are never read in this stub. In
        /// Rhino, DrawAxes adds the world axes icon and ScaleScreenItems scales line widths and
        /// text to the capture size.
        /// </summary>
        public Bitmap CaptureToBitmap(RhinoView sourceView) =>
            Width > 0 && Height > 0 ? sourceView.Draw(new Size(Width, Height), TransparentBackground, DrawGrid, DrawGridAxes) : null;
    }

    public class DisplayMaterial
    {
        readonly Texture[] textures = new Texture[2];

        public DisplayMaterial() { }

        public DisplayMaterial(Color diffuse, double transparency)
        {
            Diffuse = diffuse; Transparency = transparency;
        }

        public Color Diffuse { get; set; } = Color.Gray;
        public Color Specular { get; set; } = Color.White;
        public Color Emission { get; set; } = Color.Black;
        public double Shine { get; set; }
        public double Transparency { get; set; }

        public bool SetBitmapTexture(string filename, bool front)
        {
            var texture = LoadTexture(filename);
            if (texture == null) return false;
            textures[front ? 0 : 1] = texture;
            return true;
        }

        public Texture GetBitmapTexture(bool front) => textures[front ? 0 : 1];

        // A texture refers to a file that loads as an image.
        internal static Texture LoadTexture(string filename)
        {
            try
            {
                using (Image.FromFile(filename)) { }
                return new Texture { FileReference = FileReference.CreateFromFullPath(Path.GetFullPath(filename)) };
            }
            catch (Exception) { return null; }
        }
    }

    // Draws into a capture in the viewport's client coordinates.
    public class DisplayPipeline
    {
        readonly Graphics graphics;
        readonly RhinoViewport viewport;

        internal DisplayPipeline(Graphics graphics, RhinoViewport viewport)
        {
            this.graphics = graphics; this.viewport = viewport;
        }

        // Faces lowest first; each lit by how much its normal faces the viewer (+z).
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material)
        {
            var color = (material ?? new DisplayMaterial()).Diffuse;
            int alpha = (int)(255 * (1 - RhinoMath.Clamp(material?.Transparency ?? 0, 0, 1)));
            foreach (var face in mesh.Faces.OrderBy(f => f.Corners.Average(i => mesh.Vertices[i].Z)))
            {
                var n = mesh.FaceNormal(face);
                double length = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
                double light = 0.4 + 0.6 * (length == 0 ? 0 : Math.Abs(n[2]) / length);
                using (var brush = new SolidBrush(Color.FromArgb(alpha, (int)(color.R * light), (int)(color.G * light), (int)(color.B * light))))
                    graphics.FillPolygon(brush, Project(mesh, face));
            }
        }

        public void DrawMeshWires(Mesh mesh, Color color)
        {
            using (var pen = new Pen(color))
                foreach (var face in mesh.Faces) graphics.DrawPolygon(pen, Project(mesh, face));
        }

        PointF[] Project(Mesh mesh, MeshFace face) => face.Corners.Select(i =>
        {
            var p = viewport.WorldToClient(mesh.Vertices[i]);
            return new PointF((float)p.X, (float)p.Y);
        }).ToArray();
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display) { Display = display; }
        public DisplayPipeline Display { get; }
    }

    // Enabled conduits draw into every view capture after the document's objects.
    public class DisplayConduit
    {
        static readonly List<DisplayConduit> enabled = new List<DisplayConduit>();

        protected DisplayConduit() { }

        public bool Enabled
        {
            get { lock (enabled) return enabled.Contains(this); }
            set { lock (enabled) { enabled.Remove(this); if (value) enabled.Add(this); } }
        }

        /// <summary>
        /// PostDrawObjects is the only channel this stub calls, once per capture. Rhino's conduits
        /// also get other channels, such as DrawForeground, on every redraw of a view.
        /// </summary>
        protected virtual void PostDrawObjects(DrawEventArgs e) { }

        internal static void DrawEnabled(DrawEventArgs e)
        {
            DisplayConduit[] all;
            lock (enabled) all = enabled.ToArray();
            foreach (var conduit in all) conduit.PostDrawObjects(e);
        }
    }
}

namespace Rhino.Render
{
    // The plug-ins import this namespace without using any of its types.
    public static class Utilities { }
}
