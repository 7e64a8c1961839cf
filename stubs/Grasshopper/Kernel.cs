// Stand-in for Grasshopper (Grasshopper.Kernel): the enums and interfaces of the kernel and the base
// classes of document objects, active objects and parameters (data collection, wires, expiry).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Models the kernel as enums, interfaces and base classes for document objects, active objects
    /// and parameters. An active object starts out expired, and Solve runs ComputeData only while
    /// that flag is set, clearing it first, so each object computes once until something expires it
    /// again. Expiry travels through each parameter's recipients and stops at a parameter that is
    /// already expired; along the way it clears the parameter's data and runtime messages. A
    /// parameter with an owner component hands both expiry and solving to that component. A
    /// parameter without one collects its data by first solving each source and then copying every
    /// branch, converting items to T. With no sources, it takes its persistent data instead. The
    /// collected data then goes through Reverse, Flatten or Graft, and Simplify.
    /// </summary>
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Remark = 1, Warning = 10, Error = 20 }
    /// <summary>
    /// This stub defines only two exposure levels, while Grasshopper's GH_Exposure also has
    /// tertiary, hidden, obscure and other values.
    /// </summary>
    public enum GH_Exposure { primary = 2, secondary = 4 }
    public enum GH_LoadingInstruction { Proceed, Abort }
    public enum GH_ObjectType { CompiledObject }
    public enum GH_DataMapping { None, Flatten, Graft }
    public enum GH_ParameterSide { Input, Output }
    public enum GH_VarParamSide { Input, Output }

    /// <summary>Subclasses in a plug-in assembly run before its components are loaded.</summary>
    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_InstanceDescription
    {
        Guid InstanceGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription
    {
        Guid ComponentGuid { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        bool AppendMenuItems(ToolStripDropDown menu);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        void ExpireSolution(bool recompute);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        void DrawViewportMeshes(IGH_PreviewArgs args);
    }

    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
        DisplayMaterial ShadeMaterial { get; }
        Color WireColour { get; }
    }

    public interface IGH_BakeAwareObject
    {
        bool IsBakeCapable { get; }
        void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids);
    }

    public interface IGH_BakeAwareData
    {
        bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid);
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        string TypeName { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        GH_DataMapping DataMapping { get; set; }
        bool Simplify { get; set; }
        bool Reverse { get; set; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
    }

    public interface IGH_VariableParameterComponent
    {
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    public class GH_InstanceDescription : IGH_InstanceDescription
    {
        public GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }

        public Guid InstanceGuid { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
    }

    public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        private GH_Document m_document;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;

        public IGH_Attributes Attributes { get => m_attributes; set => m_attributes = value; }
        internal virtual string DisplayText => NickName;
        internal virtual SizeF DisplaySize => new SizeF(80, 20);
        public abstract void CreateAttributes();

        public virtual GH_Document OnPingDocument() => m_document;
        public virtual void AddedToDocument(GH_Document document) { m_document = document; }
        public virtual void RemovedFromDocument(GH_Document document) { m_document = null; }

        public void OnDisplayExpired(bool redraw)
        {
            Attributes?.ExpireLayout();
            if (redraw) Instances.RedrawCanvas();
        }

        public virtual bool AppendMenuItems(ToolStripDropDown menu) => false;

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetString("NickName", NickName);
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("NickName")) NickName = reader.GetString("NickName");
            return true;
        }

        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click) => Menu_AppendItem(menu, text, click, true);

        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, bool enabled)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        /// <summary>Adds a separator unless the menu is empty or already ends with one.</summary>
        public static bool Menu_AppendSeparator(ToolStripDropDown menu)
        {
            if (menu.Items.Count == 0 || menu.Items[menu.Items.Count - 1] is ToolStripSeparator) return false;
            menu.Items.Add(new ToolStripSeparator());
            return true;
        }

        public static ToolStripTextBox Menu_AppendTextItem(ToolStripDropDown menu, string text, GH_MenuTextBox.KeyDownEventHandler keydown,
            GH_MenuTextBox.TextChangedEventHandler textchanged, bool lockOnFocus)
        {
            var box = new GH_MenuTextBox(text);
            if (keydown != null) box.KeyDown += keydown;
            if (textchanged != null) box.TextChanged += textchanged;
            menu.Items.Add(box.TextBoxItem);
            return box.TextBoxItem;
        }
    }

    /// <summary>An object that takes part in solutions: it holds runtime messages and an expired flag.</summary>
    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> m_messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();
        private bool m_locked;
        internal bool m_expired = true;

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public bool Locked
        {
            get => m_locked;
            set { if (m_locked != value) { m_locked = value; ExpireDownStream(); } }
        }

        public virtual void ExpireSolution(bool recompute)
        {
            ExpireDownStream();
            if (recompute) OnPingDocument()?.RequestSolution();
        }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (m_messages)
                if (!m_messages.Any(m => m.Key == level && m.Value == text))
                    m_messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (m_messages) return m_messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        }

        public void ClearRuntimeMessages() { lock (m_messages) m_messages.Clear(); }

        /// <summary>Marks this object and everything downstream of it as needing a new solution.</summary>
        internal abstract void ExpireDownStream();

        /// <summary>Computes this object once per solution, after everything upstream of it.</summary>
        internal void Solve()
        {
            if (!m_expired) return;
            m_expired = false;
            ComputeData();
        }

        internal abstract void ComputeData();
    }

    /// <summary>What the kernel needs of every parameter, whatever its goo type.</summary>
    internal interface IGH_ParamInternal
    {
        GH_Component Owner { get; set; }
        GH_Structure<IGH_Goo> Data { get; }
        IGH_Goo ToGoo(object value);
        void CollectData();
        void PostProcessData();
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_ParamInternal where T : class, IGH_Goo
    {
        private readonly List<IGH_Param> m_sources = new List<IGH_Param>();
        private readonly List<IGH_Param> m_recipients = new List<IGH_Param>();
        private readonly GH_Structure<IGH_Goo> m_data = new GH_Structure<IGH_Goo>();
        internal readonly GH_Structure<IGH_Goo> PersistentData = new GH_Structure<IGH_Goo>();

        protected GH_Param(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subcategory) { Access = access; }

        GH_Component IGH_ParamInternal.Owner { get; set; }
        private GH_Component Owner => ((IGH_ParamInternal)this).Owner;
        GH_Structure<IGH_Goo> IGH_ParamInternal.Data => m_data;

        public override Guid ComponentGuid => GetType().GUID;
        public virtual string TypeName => typeof(T).IsInterface ? "Generic Data" : ((T)Activator.CreateInstance(typeof(T))).TypeName;
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        public bool Simplify { get; set; }
        public bool Reverse { get; set; }
        public IList<IGH_Param> Sources => m_sources;
        public IList<IGH_Param> Recipients => m_recipients;
        public int SourceCount => m_sources.Count;
        public IGH_Structure VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        public override GH_Document OnPingDocument() => Owner?.OnPingDocument() ?? base.OnPingDocument();
        public override void CreateAttributes() { m_attributes = new GH_FloatingParamAttributes(this); }

        public void AddSource(IGH_Param source)
        {
            if (source == null || source == this || m_sources.Contains(source)) return;
            m_sources.Add(source);
            if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
            ExpireDownStream();
        }

        public void RemoveSource(IGH_Param source)
        {
            if (!m_sources.Remove(source)) return;
            source.Recipients.Remove(this);
            ExpireDownStream();
        }

        public void RemoveAllSources()
        {
            foreach (var source in m_sources.ToList()) RemoveSource(source);
        }

        internal override void ExpireDownStream()
        {
            if (Owner != null) { Owner.ExpireDownStream(); return; }
            if (m_expired) return;
            m_expired = true;
            m_data.Clear();
            ClearRuntimeMessages();
            foreach (var r in m_recipients.OfType<GH_ActiveObject>().ToList()) r.ExpireDownStream();
        }

        internal override void ComputeData()
        {
            if (Owner != null) { Owner.Solve(); return; }
            ((IGH_ParamInternal)this).CollectData();
        }

        void IGH_ParamInternal.CollectData()
        {
            m_data.Clear();
            if (Locked) return;
            if (m_sources.Count == 0) CollectVolatileData_Custom();
            foreach (var source in m_sources)
            {
                (source as GH_ActiveObject)?.Solve();
                foreach (var path in source.VolatileData.Paths)
                    foreach (var item in source.VolatileData.get_Branch(path))
                        m_data.Append(((IGH_ParamInternal)this).ToGoo(item), path);
            }
            ((IGH_ParamInternal)this).PostProcessData();
        }

        /// <summary>Supplies the data of a parameter without sources: by default its persistent data.</summary>
        protected virtual void CollectVolatileData_Custom()
        {
            foreach (var path in PersistentData.Paths) m_data.AppendRange(PersistentData.get_Branch(path), path);
        }

        IGH_Goo IGH_ParamInternal.ToGoo(object value)
        {
            if (value == null || value is T) return (IGH_Goo)value;
            if (typeof(T).IsInterface) return GooConvert.Wrap(value);
            if (GooConvert.TryCast<T>(GooConvert.Wrap(value), out var goo)) return goo;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {GooConvert.Wrap(value).TypeName} to {TypeName}");
            return null;
        }

        /// <summary>Applies Reverse, then Flatten or Graft, then Simplify to the collected data.</summary>
        void IGH_ParamInternal.PostProcessData()
        {
            var branches = m_data.Paths.Select(p => new KeyValuePair<GH_Path, List<IGH_Goo>>(p, m_data.get_Branch(p))).ToList();
            if (Reverse) foreach (var b in branches) b.Value.Reverse();
            if (DataMapping == GH_DataMapping.Flatten)
                branches = new List<KeyValuePair<GH_Path, List<IGH_Goo>>> { new KeyValuePair<GH_Path, List<IGH_Goo>>(new GH_Path(0), branches.SelectMany(b => b.Value).ToList()) };
            else if (DataMapping == GH_DataMapping.Graft)
                branches = branches.SelectMany(b => b.Value.Select((item, i) => new KeyValuePair<GH_Path, List<IGH_Goo>>(b.Key.AppendElement(i), new List<IGH_Goo> { item }))).ToList();
            if (Simplify && branches.Count > 0)
            {
                int common = 0;
                while (branches.All(b => b.Key.Length > common + 1 && b.Key.Indices[common] == branches[0].Key.Indices[common])) common++;
                branches = branches.Select(b => new KeyValuePair<GH_Path, List<IGH_Goo>>(new GH_Path(b.Key.Indices.Skip(common).ToArray()), b.Value)).ToList();
            }
            m_data.Clear();
            foreach (var b in branches) m_data.AppendRange(b.Value, b.Key);
        }
    }
}
