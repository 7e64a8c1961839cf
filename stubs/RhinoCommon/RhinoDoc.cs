// Stand-in for Rhino (RhinoCommon): the document (RhinoDoc) with its object, material and view
// tables, and the Rhino.DocObjects types they hold.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { None = 0, Millimeters = 2, Centimeters = 3, Meters = 4, Inches = 8, Feet = 9 }

    public class DocumentOpenEventArgs : EventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge)
        {
            Document = doc; FileName = fileName; Merge = merge;
        }

        public RhinoDoc Document { get; }
        public string FileName { get; }
        public bool Merge { get; }
    }

    public class RhinoDoc
    {
        static uint lastSerialNumber;

        RhinoDoc()
        {
            RuntimeSerialNumber = ++lastSerialNumber;
            Objects = new ObjectTable();
            Views = new ViewTable(this);
        }

        public static RhinoDoc ActiveDoc { get; set; }
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;

        // A new untitled document; it becomes the active one when none is.
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            var doc = new RhinoDoc();
            if (ActiveDoc == null) ActiveDoc = doc;
            RaiseEndOpenDocument(doc, modelTemplateFileName, false);
            return doc;
        }

        internal static void RaiseEndOpenDocument(RhinoDoc doc, string fileName, bool merge) =>
            EndOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(doc, fileName, merge));

        public string Name { get; }
        public uint RuntimeSerialNumber { get; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public ObjectTable Objects { get; }
        public MaterialTable Materials { get; } = new MaterialTable();
        public ViewTable Views { get; }

        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes();

        public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate)
        {
            string[] names;
            switch (ModelUnitSystem)
            {
                case UnitSystem.Millimeters: names = new[] { "mm", "millimeter" }; break;
                case UnitSystem.Centimeters: names = new[] { "cm", "centimeter" }; break;
                case UnitSystem.Meters: names = new[] { "m", "meter" }; break;
                case UnitSystem.Inches: names = new[] { "in", "inch" }; break;
                case UnitSystem.Feet: names = new[] { "ft", "foot" }; break;
                default: names = new[] { "", "none" }; break;
            }
            if (abbreviate) return names[0];
            string name = singular ? names[1] : names[1] == "inch" ? "inches" : names[1] == "foot" ? "feet" : names[1] + "s";
            return capitalize ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
        }

        // Writes every object to SVG, seen from the top: mesh faces as polygons in world x and y.
        public bool Export(string filePath)
        {
            if (!string.Equals(Path.GetExtension(filePath), ".svg", StringComparison.OrdinalIgnoreCase)) return false;
            var meshes = Objects.Select(o => o.Geometry).OfType<Mesh>().Where(m => m.Vertices.Count > 0).ToList();
            var points = meshes.SelectMany(m => m.Vertices).ToList();
            float minX = points.Count > 0 ? points.Min(p => p.X) : 0, maxX = points.Count > 0 ? points.Max(p => p.X) : 0;
            float minY = points.Count > 0 ? points.Min(p => p.Y) : 0, maxY = points.Count > 0 ? points.Max(p => p.Y) : 0;
            string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
            var svg = new StringBuilder();
            svg.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"{F(minX)} {F(-maxY)} {F(Math.Max(maxX - minX, 1))} {F(Math.Max(maxY - minY, 1))}\">\n");
            foreach (var mesh in meshes)
            {
                foreach (var face in mesh.Faces)
                {
                    var corners = (face.IsQuad ? new[] { face.A, face.B, face.C, face.D } : new[] { face.A, face.B, face.C })
                        .Select(i => mesh.Vertices[i]).Select(p => F(p.X) + "," + F(-p.Y));
                    svg.Append($"<polygon points=\"{string.Join(" ", corners)}\" fill=\"none\" stroke=\"black\"/>\n");
                }
            }
            svg.Append("</svg>\n");
            File.WriteAllText(filePath, svg.ToString());
            return true;
        }
    }
}

namespace Rhino.DocObjects
{
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1 }

    public class ObjectAttributes
    {
        public string Name { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; }

        public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
    }

    public class RhinoObject
    {
        bool selected;

        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Id = Guid.NewGuid(); Geometry = geometry; Attributes = attributes;
        }

        public Guid Id { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; set; }

        public int IsSelected(bool checkSubObjects) => selected ? 1 : 0;

        public int Select(bool on)
        {
            selected = on;
            return on ? 1 : 0;
        }
    }

    public class Texture
    {
        public FileReference FileReference { get; set; }
    }

    public class Material
    {
        public const double MaxShine = 255.0;
        Texture bitmapTexture;

        public string Name { get; set; }
        public Color DiffuseColor { get; set; } = Color.White;
        public Color SpecularColor { get; set; } = Color.White;
        public Color EmissionColor { get; set; } = Color.Black;
        public double Shine { get; set; }
        public double Transparency { get; set; }

        public bool SetBitmapTexture(string filename)
        {
            var texture = DisplayMaterial.LoadTexture(filename);
            if (texture == null) return false;
            bitmapTexture = texture;
            return true;
        }

        public Texture GetBitmapTexture() => bitmapTexture;
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly List<RhinoObject> objects = new List<RhinoObject>();

        public int Count => objects.Count;

        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes)
        {
            if (mesh == null || !mesh.IsValid) return Guid.Empty;
            var obj = new RhinoObject(mesh.DuplicateMesh(), (attributes ?? new ObjectAttributes()).Duplicate());
            objects.Add(obj);
            return obj.Id;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            objects.Where(o => o.IsSelected(false) > 0).ToList();

        public int UnselectAll()
        {
            var selected = objects.Where(o => o.IsSelected(false) > 0).ToList();
            foreach (var obj in selected) obj.Select(false);
            return selected.Count;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MaterialTable
    {
        readonly List<Material> materials = new List<Material>();

        public int Count => materials.Count;
        public Material this[int index] => materials[index];

        public int Add(Material material)
        {
            materials.Add(material);
            return materials.Count - 1;
        }

        public int Find(string materialName, bool ignoreDeletedMaterials) =>
            materials.FindIndex(m => string.Equals(m.Name, materialName, StringComparison.OrdinalIgnoreCase));
    }

    public class ViewTable
    {
        internal ViewTable(RhinoDoc doc)
        {
            ActiveView = new RhinoView(doc, "Top", new Size(800, 600));
        }

        public RhinoView ActiveView { get; set; }
        public bool RedrawEnabled { get; set; } = true;

        // Views are drawn when captured, so there is nothing to refresh.
        public void Redraw() { }
    }
}
