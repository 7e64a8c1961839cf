// Stand-in for Grasshopper (Grasshopper.Kernel.Types): the "goo" wrappers that carry data through
// parameters, with the casts Grasshopper does between them.
using System;
using System.Globalization;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Grasshopper.Kernel;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// Grasshopper's IGH_Goo also declares members such as IsValid, TypeDescription and Duplicate;
    /// this stub's interface has only these four.
    /// </summary>
    public interface IGH_Goo
    {
        string TypeName { get; }
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
        object ScriptVariable();
    }

    /// <summary>
    /// Grasshopper's GH_Goo&lt;T&gt; makes every subclass override IsValid, TypeDescription,
    /// Duplicate and ToString; this stub requires only TypeName.
    /// </summary>
    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo() { }
        protected GH_Goo(T value) { Value = value; }

        public virtual T Value { get; set; }
        public abstract string TypeName { get; }

        public virtual bool CastFrom(object source)
        {
            if (source is IGH_Goo goo) source = goo.ScriptVariable();
            if (!GooConvert.TryChange(source, typeof(T), out var value)) return false;
            Value = (T)value;
            return true;
        }

        public virtual bool CastTo<Q>(out Q target)
        {
            target = default(Q);
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(Q)) && !typeof(Q).IsAbstract && !typeof(Q).IsInterface)
            {
                var goo = (IGH_Goo)Activator.CreateInstance(typeof(Q));
                if (!goo.CastFrom(Value)) return false;
                target = (Q)goo;
                return true;
            }
            if (!GooConvert.TryChange(Value, typeof(Q), out var value)) return false;
            target = (Q)value;
            return true;
        }

        public virtual object ScriptVariable() => Value;
        public override string ToString() => Value == null ? "<null>" : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override string TypeName => "Number";
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override string TypeName => "Integer";
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override string TypeName => "Boolean";
    }

    public class GH_Mesh : GH_Goo<Mesh>, IGH_BakeAwareData
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh mesh) : base(mesh) { }
        public override string TypeName => "Mesh";

        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            obj_guid = Value == null ? Guid.Empty : doc.Objects.AddMesh(Value, att ?? new ObjectAttributes());
            return obj_guid != Guid.Empty;
        }
    }

    public class GH_Material : GH_Goo<DisplayMaterial>
    {
        public GH_Material() { }
        public GH_Material(DisplayMaterial material) : base(material) { }
        public override string TypeName => "Material";
    }

    /// <summary>Holds any object that has no goo type of its own.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
        public override string TypeName => "Generic Data";
    }

    internal static class GooConvert
    {
        /// <summary>Wraps a plain value in the goo type Grasshopper would use for it.</summary>
        public static IGH_Goo Wrap(object value)
        {
            switch (value)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case string s: return new GH_String(s);
                case bool b: return new GH_Boolean(b);
                case int i: return new GH_Integer(i);
                case long l when l >= int.MinValue && l <= int.MaxValue: return new GH_Integer((int)l);
                case double _: case float _: case decimal _: case long _: return new GH_Number(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                case Mesh m: return new GH_Mesh(m);
                case DisplayMaterial d: return new GH_Material(d);
                default: return new GH_ObjectWrapper(value);
            }
        }

        /// <summary>Casts a goo to goo type T: as it is if it already is one, else through T.CastFrom.</summary>
        public static bool TryCast<T>(IGH_Goo goo, out T result) where T : IGH_Goo
        {
            result = default(T);
            if (goo == null) return true;
            if (goo is T t) { result = t; return true; }
            if (typeof(T).IsInterface || typeof(T).IsAbstract) return false;
            var target = (T)Activator.CreateInstance(typeof(T));
            if (!target.CastFrom(goo)) return false;
            result = target;
            return true;
        }

        /// <summary>Converts plain values between text, numbers and booleans; anything becomes text.</summary>
        public static bool TryChange(object value, Type type, out object result)
        {
            result = null;
            if (value == null) return !type.IsValueType;
            if (type.IsInstanceOfType(value)) { result = value; return true; }
            if (type == typeof(string)) { result = Convert.ToString(value, CultureInfo.InvariantCulture); return true; }
            if (!(value is IConvertible) || !(typeof(IConvertible).IsAssignableFrom(type))) return false;
            try
            {
                if (type == typeof(int) && value is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) value = d;
                if (type == typeof(int) && (value is double || value is float || value is decimal)) value = Math.Round(Convert.ToDouble(value));
                if (type == typeof(bool) && value is string text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) value = n;
                result = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
