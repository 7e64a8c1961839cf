// Stand-in for Rhino (RhinoCommon): Rhino.Geometry (points, vectors, Transform, Mesh and its
// lists) and Rhino.Collections.ArchivableDictionary (a geometry's user dictionary).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino.Collections;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Point3f
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Point2f
    {
        public Point2f(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
        public static Point2f Unset => new Point2f(RhinoMath.UnsetSingle, RhinoMath.UnsetSingle);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public struct Vector3f
    {
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public static Vector3f Zero => new Vector3f(0, 0, 0);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
    }

    // A 4x4 matrix acting on column vectors: Mrc is row r, column c.
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Scale(Point3d anchor, double scaleFactor)
        {
            var t = Identity;
            t.M00 = t.M11 = t.M22 = scaleFactor;
            t.M03 = anchor.X * (1 - scaleFactor); t.M13 = anchor.Y * (1 - scaleFactor); t.M23 = anchor.Z * (1 - scaleFactor);
            return t;
        }

        public static Transform Translation(Vector3d motion)
        {
            var t = Identity;
            t.M03 = motion.X; t.M13 = motion.Y; t.M23 = motion.Z;
            return t;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            double[] x = a.ToArray(), y = b.ToArray(), r = new double[16];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    for (int k = 0; k < 4; k++)
                        r[row * 4 + col] += x[row * 4 + k] * y[k * 4 + col];
            return new Transform
            {
                M00 = r[0], M01 = r[1], M02 = r[2], M03 = r[3], M10 = r[4], M11 = r[5], M12 = r[6], M13 = r[7],
                M20 = r[8], M21 = r[9], M22 = r[10], M23 = r[11], M30 = r[12], M31 = r[13], M32 = r[14], M33 = r[15],
            };
        }

        double[] ToArray() => new[] { M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33 };

        internal Point3f Apply(Point3f p)
        {
            double w = M30 * p.X + M31 * p.Y + M32 * p.Z + M33;
            if (w == 0) w = 1;
            return new Point3f((float)((M00 * p.X + M01 * p.Y + M02 * p.Z + M03) / w),
                (float)((M10 * p.X + M11 * p.Y + M12 * p.Z + M13) / w),
                (float)((M20 * p.X + M21 * p.Y + M22 * p.Z + M23) / w));
        }

        // Normals go through the inverse transpose of the linear part, i.e. its cofactor matrix.
        internal Vector3f ApplyToNormal(Vector3f n)
        {
            double[] c0 = { M00, M10, M20 }, c1 = { M01, M11, M21 }, c2 = { M02, M12, M22 };
            double[] a = Cross(c1, c2), b = Cross(c2, c0), c = Cross(c0, c1);
            double sign = c0[0] * a[0] + c0[1] * a[1] + c0[2] * a[2] < 0 ? -1 : 1;
            return Mesh.Unit(sign * (n.X * a[0] + n.Y * b[0] + n.Z * c[0]),
                sign * (n.X * a[1] + n.Y * b[1] + n.Z * c[1]), sign * (n.X * a[2] + n.Y * b[2] + n.Z * c[2]));
        }

        static double[] Cross(double[] u, double[] v) =>
            new[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
    }

    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
    }

    public abstract class GeometryBase
    {
        public ArchivableDictionary UserDictionary { get; } = new ArchivableDictionary();

        // Same geometry: here, meshes with the same vertices and faces.
        public static bool GeometryEquals(GeometryBase first, GeometryBase second) =>
            first is Mesh a && second is Mesh b && a.Vertices.SequenceEqual(b.Vertices) && a.Faces.SequenceEqual(b.Faces);
    }

    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public MeshVertexNormalList Normals { get; } = new MeshVertexNormalList();
        public MeshFaceNormalList FaceNormals { get; } = new MeshFaceNormalList();
        public MeshTextureCoordinateList TextureCoordinates { get; } = new MeshTextureCoordinateList();
        public MeshVertexColorList VertexColors { get; } = new MeshVertexColorList();

        public bool IsValid => IsValidWithLog(out _);

        public bool IsValidWithLog(out string log)
        {
            int v = Vertices.Count;
            if (v == 0) log = "Mesh has no vertices.";
            else if (Faces.Count == 0) log = "Mesh has no faces.";
            else if (Faces.Any(f => f.Corners.Any(i => i < 0 || i >= v))) log = "A face refers to a vertex index out of range.";
            else if (Normals.Count != 0 && Normals.Count != v) log = "Vertex normal count differs from vertex count.";
            else if (FaceNormals.Count != 0 && FaceNormals.Count != Faces.Count) log = "Face normal count differs from face count.";
            else if (TextureCoordinates.Count != 0 && TextureCoordinates.Count != v) log = "Texture coordinate count differs from vertex count.";
            else if (VertexColors.Count != 0 && VertexColors.Count != v) log = "Vertex color count differs from vertex count.";
            else log = "";
            return log.Length == 0;
        }

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Vertices.items.AddRange(Vertices);
            copy.Faces.items.AddRange(Faces);
            copy.Normals.items.AddRange(Normals);
            copy.FaceNormals.items.AddRange(FaceNormals);
            copy.TextureCoordinates.items.AddRange(TextureCoordinates);
            copy.VertexColors.items.AddRange(VertexColors);
            UserDictionary.CopyTo(copy.UserDictionary);
            return copy;
        }

        public bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices[i] = xform.Apply(Vertices[i]);
            for (int i = 0; i < Normals.Count; i++) Normals[i] = xform.ApplyToNormal(Normals[i]);
            for (int i = 0; i < FaceNormals.Count; i++) FaceNormals[i] = xform.ApplyToNormal(FaceNormals[i]);
            return true;
        }

        // Each vertex normal sums the normals of the faces around it, weighted by their area.
        public void RebuildNormals()
        {
            var sums = new double[Vertices.Count, 3];
            FaceNormals.Clear();
            foreach (var f in Faces)
            {
                var n = FaceNormal(f);
                FaceNormals.items.Add(Unit(n[0], n[1], n[2]));
                foreach (int i in f.Corners) { sums[i, 0] += n[0]; sums[i, 1] += n[1]; sums[i, 2] += n[2]; }
            }
            Normals.Clear();
            for (int i = 0; i < Vertices.Count; i++) Normals.items.Add(Unit(sums[i, 0], sums[i, 1], sums[i, 2]));
        }

        // Twice the face's area along its normal: (B-A)x(C-A) for a triangle, (C-A)x(D-B) for a quad.
        internal double[] FaceNormal(MeshFace f)
        {
            Point3f a = Vertices[f.A], b = Vertices[f.B], c = Vertices[f.C], d = Vertices[f.D];
            double[] u = f.IsQuad ? Diff(c, a) : Diff(b, a), v = f.IsQuad ? Diff(d, b) : Diff(c, a);
            return new[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
        }

        static double[] Diff(Point3f p, Point3f q) => new double[] { p.X - q.X, p.Y - q.Y, p.Z - q.Z };

        internal static Vector3f Unit(double x, double y, double z)
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            return length == 0 ? Vector3f.Zero : new Vector3f((float)(x / length), (float)(y / length), (float)(z / length));
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public abstract class MeshList<T> : IEnumerable<T>
    {
        internal readonly List<T> items = new List<T>();

        public int Count => items.Count;
        public int Capacity { get => items.Capacity; set => items.Capacity = value; }
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Clear() => items.Clear();
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexList : MeshList<Point3f>
    {
        public int Add(Point3f vertex)
        {
            items.Add(vertex);
            return items.Count - 1;
        }

        public void AddVertices(IEnumerable<Point3d> vertices) =>
            items.AddRange(vertices.Select(p => new Point3f((float)p.X, (float)p.Y, (float)p.Z)));
    }

    public class MeshFaceList : MeshList<MeshFace>
    {
        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(vertex1, vertex2, vertex3, vertex3);

        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
        {
            items.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4));
            return items.Count - 1;
        }
    }

    public class MeshVertexNormalList : MeshList<Vector3f>
    {
        public bool SetNormals(Vector3f[] normals)
        {
            items.Clear();
            items.AddRange(normals);
            return true;
        }
    }

    public class MeshFaceNormalList : MeshList<Vector3f> { }

    public class MeshTextureCoordinateList : MeshList<Point2f>
    {
        public bool AddRange(Point2f[] textureCoordinates)
        {
            items.AddRange(textureCoordinates);
            return true;
        }

        // Sets an existing coordinate, or appends one when index is the count.
        public bool SetTextureCoordinate(int index, Point2f tc)
        {
            if (index < 0 || index > items.Count) return false;
            if (index == items.Count) items.Add(tc); else items[index] = tc;
            return true;
        }
    }

    public class MeshVertexColorList : MeshList<Color>
    {
        public bool SetColors(Color[] colors)
        {
            items.Clear();
            items.AddRange(colors);
            return true;
        }
    }
}

namespace Rhino.Collections
{
    /// <summary>
    /// Only int and string values can be set in this stub, where Rhino's ArchivableDictionary also
    /// takes doubles, booleans, geometry and more. A key that holds the other of the two types
    /// reads as not found.
    /// </summary>
    public class ArchivableDictionary
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool Set(string key, int val) { values[key] = val; return true; }
        public bool Set(string key, string val) { values[key] = val; return true; }

        public bool TryGetString(string key, out string value) => TryGet(key, out value);
        public bool TryGetInteger(string key, out int value) => TryGet(key, out value);

        bool TryGet<T>(string key, out T value)
        {
            bool found = values.TryGetValue(key, out var v) && v is T;
            value = found ? (T)v : default;
            return found;
        }

        internal void CopyTo(ArchivableDictionary other)
        {
            foreach (var kv in values) other.values[kv.Key] = kv.Value;
        }
    }
}
