// Stand-in for Grasshopper (Grasshopper.Kernel): GH_Component, its parameter server and managers, and
// the data access that hands a component its inputs iteration by iteration and collects its outputs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;

namespace Grasshopper.Kernel
{
    public abstract class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject, IGH_BakeAwareObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        public string Message { get; set; }
        public bool Hidden { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        public override void CreateAttributes() { m_attributes = new GH_ComponentAttributes(this); }

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Preview", (s, e) => { Hidden = !Hidden; Instances.RedrawCanvas(); }).Checked = !Hidden;
            Menu_AppendItem(menu, "Enable", (s, e) => { Locked = !Locked; ExpireSolution(true); }).Checked = !Locked;
            Menu_AppendItem(menu, "Bake", (s, e) => new GH_BakeUtility(OnPingDocument()).BakeObject(this, new ObjectAttributes(), RhinoDoc.ActiveDoc), IsBakeCapable);
            Menu_AppendSeparator(menu);
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }

        private IEnumerable<IGH_Goo> OutputData => Params.Output.SelectMany(p => p.VolatileData.AllData(true));

        public virtual bool IsBakeCapable => OutputData.Any(g => g is IGH_BakeAwareData);

        public virtual void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            foreach (var data in OutputData.OfType<IGH_BakeAwareData>().ToList())
                if (data.BakeGeometry(doc, att, out var id)) obj_ids.Add(id);
        }

        /// <summary>
        /// Only mesh output data is drawn here, whereas Grasshopper shades every previewable kind
        /// of output data, such as Breps and surfaces.
        /// </summary>
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            foreach (var mesh in OutputData.OfType<GH_Mesh>().Where(m => m.Value != null))
                args.Display.DrawMeshShaded(mesh.Value, args.ShadeMaterial);
        }

        internal override void ExpireDownStream()
        {
            if (m_expired) return;
            m_expired = true;
            ClearRuntimeMessages();
            foreach (var p in Params.Input.Concat(Params.Output).OfType<GH_ActiveObject>()) { p.m_expired = true; p.ClearRuntimeMessages(); }
            foreach (var p in Params.Output)
            {
                ((IGH_ParamInternal)p).Data.Clear();
                foreach (var r in p.Recipients.OfType<GH_ActiveObject>().ToList()) r.ExpireDownStream();
            }
        }

        /// <summary>
        /// Collects the inputs, then runs SolveInstance once per iteration: one per branch of the
        /// iterated input with the most branches, and within a branch one per item of the longest
        /// item-access input (shorter ones repeat their last item). List and tree inputs pass whole.
        /// </summary>
        internal override void ComputeData()
        {
            var inputs = Params.Input.ToList();
            var outputs = Params.Output.ToList();
            foreach (var p in inputs.Concat(outputs).OfType<GH_ActiveObject>()) p.m_expired = false;
            foreach (var p in outputs) ((IGH_ParamInternal)p).Data.Clear();
            if (Locked) return;
            foreach (var p in inputs) ((IGH_ParamInternal)p).CollectData();
            var missing = inputs.FirstOrDefault(p => !p.Optional && p.VolatileDataCount == 0);
            if (missing != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {missing.NickName} failed to collect data");
                return;
            }

            var access = new GH_DataAccess(this, inputs, outputs);
            var iterated = inputs.Where(p => p.Access != GH_ParamAccess.tree).ToList();
            var master = iterated.OrderByDescending(p => p.VolatileData.PathCount).FirstOrDefault();
            var paths = master?.VolatileData.Paths ?? new List<GH_Path>();
            for (int b = 0; b < Math.Max(1, paths.Count); b++)
            {
                var path = paths.Count > 0 ? paths[b] : new GH_Path(0);
                int items = iterated.Where(p => p.Access == GH_ParamAccess.item).Select(p => GH_DataAccess.Branch(p, b).Count).DefaultIfEmpty(1).Max();
                for (int i = 0; i < Math.Max(1, items); i++)
                {
                    access.Begin(b, i, items, path);
                    try { SolveInstance(access); }
                    catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
                }
            }
            foreach (var p in outputs) ((IGH_ParamInternal)p).PostProcessData();
            Attributes?.ExpireLayout(); // the message and what the attributes show may have changed
        }

        /// <summary>
        /// Only text, mesh and boolean inputs have helper methods here, while Grasshopper's input
        /// manager has one for each built-in parameter type.
        /// </summary>
        public class GH_InputParamManager
        {
            private readonly GH_Component m_owner;
            internal GH_InputParamManager(GH_Component owner) { m_owner = owner; }

            public IGH_Param this[int index] => m_owner.Params.Input[index];

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
            {
                parameter.Name = name; parameter.NickName = nickname; parameter.Description = description; parameter.Access = access;
                m_owner.Params.RegisterInputParam(parameter);
                return m_owner.Params.Input.Count - 1;
            }

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_String(), name, nickname, description, access);

            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Mesh(), name, nickname, description, access);

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default)
            {
                var param = new Param_Boolean();
                param.PersistentData.Append(new GH_Boolean(@default), new GH_Path(0));
                return AddParameter(param, name, nickname, description, access);
            }
        }

        /// <summary>
        /// Only text, mesh and generic outputs have helper methods here, while Grasshopper's output
        /// manager has one for each built-in parameter type.
        /// </summary>
        public class GH_OutputParamManager
        {
            private readonly GH_Component m_owner;
            internal GH_OutputParamManager(GH_Component owner) { m_owner = owner; }

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
            {
                parameter.Name = name; parameter.NickName = nickname; parameter.Description = description; parameter.Access = access;
                m_owner.Params.RegisterOutputParam(parameter);
                return m_owner.Params.Output.Count - 1;
            }

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_String(), name, nickname, description, access);

            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Mesh(), name, nickname, description, access);

            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_GenericObject(), name, nickname, description, access);
        }
    }

    public class GH_ComponentParamServer
    {
        private readonly GH_Component m_owner;
        internal GH_ComponentParamServer(GH_Component owner) { m_owner = owner; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param new_param) => Register(Input, new_param, Input.Count);
        public bool RegisterInputParam(IGH_Param new_param, int index) => Register(Input, new_param, index);
        public bool RegisterOutputParam(IGH_Param new_param) => Register(Output, new_param, Output.Count);
        public bool RegisterOutputParam(IGH_Param new_param, int index) => Register(Output, new_param, index);

        public bool UnregisterInputParameter(IGH_Param param, bool isolate)
        {
            if (!Input.Contains(param)) return false;
            if (isolate) param.RemoveAllSources();
            return Unregister(Input, param);
        }

        public bool UnregisterOutputParameter(IGH_Param param, bool isolate)
        {
            if (!Output.Contains(param)) return false;
            if (isolate) foreach (var r in param.Recipients.ToList()) r.RemoveSource(param);
            return Unregister(Output, param);
        }

        public int IndexOfOutputParam(string name) => Output.FindIndex(p => p.Name == name);

        public void OnParametersChanged() => m_owner.OnDisplayExpired(true);

        private bool Register(List<IGH_Param> list, IGH_Param param, int index)
        {
            if (param == null || list.Contains(param)) return false;
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), param);
            ((IGH_ParamInternal)param).Owner = m_owner;
            param.Attributes = new GH_LinkedParamAttributes(param, m_owner);
            m_owner.ExpireDownStream();
            return true;
        }

        private bool Unregister(List<IGH_Param> list, IGH_Param param)
        {
            list.Remove(param);
            ((IGH_ParamInternal)param).Owner = null;
            m_owner.ExpireDownStream();
            return true;
        }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        bool SetData(string name, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataList(string name, IEnumerable data);
        bool SetDataTree(int index, IGH_Structure tree);
    }

    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component m_component;
        private readonly List<IGH_Param> m_inputs, m_outputs;
        private int m_branch, m_item, m_items;
        private GH_Path m_path;

        public GH_DataAccess(GH_Component component, List<IGH_Param> inputs, List<IGH_Param> outputs)
        {
            m_component = component; m_inputs = inputs; m_outputs = outputs;
        }

        public void Begin(int branch, int item, int items, GH_Path path) { m_branch = branch; m_item = item; m_items = items; m_path = path; }

        /// <summary>The branch a parameter feeds into iteration b; shorter trees repeat their last branch.</summary>
        public static List<IGH_Goo> Branch(IGH_Param param, int b)
        {
            var data = ((IGH_ParamInternal)param).Data;
            var paths = data.Paths;
            return paths.Count == 0 ? new List<IGH_Goo>() : data.get_Branch(paths[Math.Min(b, paths.Count - 1)]);
        }

        private int In(string name) => m_inputs.FindIndex(p => p.Name == name);
        private int Out(string name) => m_outputs.FindIndex(p => p.Name == name);

        private bool Cast<T>(IGH_Goo goo, out T result)
        {
            result = default(T);
            if (goo is T t) { result = t; return true; }
            if (goo.CastTo(out result)) return true;
            m_component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid cast: {goo.TypeName} » {typeof(T).Name}");
            return false;
        }

        public bool GetData<T>(string name, ref T destination) => GetData(In(name), ref destination);

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= m_inputs.Count) return false;
            var branch = Branch(m_inputs[index], m_branch);
            var goo = branch.Count == 0 ? null : branch[Math.Min(m_item, branch.Count - 1)];
            if (goo == null || !Cast(goo, out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= m_inputs.Count) return false;
            var branch = Branch(m_inputs[index], m_branch);
            foreach (var goo in branch.Where(g => g != null))
                if (Cast(goo, out T value)) list.Add(value);
            return branch.Count > 0;
        }

        public bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo => GetDataTree(In(name), out tree);

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = null;
            if (index < 0 || index >= m_inputs.Count) return false;
            var data = ((IGH_ParamInternal)m_inputs[index]).Data;
            tree = new GH_Structure<T>();
            foreach (var path in data.Paths)
            {
                var branch = tree.EnsurePath(path);
                foreach (var goo in data.get_Branch(path))
                    if (GooConvert.TryCast(goo, out T value)) branch.Add(value);
                    else m_component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid cast: {goo.TypeName} » {typeof(T).Name}");
            }
            return true;
        }

        public bool SetData(string name, object data) => SetData(Out(name), data);

        public bool SetData(int index, object data)
        {
            if (index < 0 || index >= m_outputs.Count) return false;
            var param = (IGH_ParamInternal)m_outputs[index];
            var branch = param.Data.EnsurePath(m_path);
            while (branch.Count <= m_item) branch.Add(null);
            branch[m_item] = param.ToGoo(data);
            return true;
        }

        public bool SetDataList(string name, IEnumerable data) => SetDataList(Out(name), data);

        /// <summary>Sets the iteration's branch; when a branch runs several iterations each gets a sub-branch.</summary>
        public bool SetDataList(int index, IEnumerable data)
        {
            if (index < 0 || index >= m_outputs.Count) return false;
            var param = (IGH_ParamInternal)m_outputs[index];
            var path = m_items > 1 ? m_path.AppendElement(m_item) : m_path;
            param.Data.SetBranch(path, (data ?? new object[0]).Cast<object>().Select(param.ToGoo).ToList());
            return true;
        }

        public bool SetDataTree(int index, IGH_Structure tree)
        {
            if (index < 0 || index >= m_outputs.Count || tree == null) return false;
            var param = (IGH_ParamInternal)m_outputs[index];
            foreach (var path in tree.Paths)
                param.Data.AppendRange(tree.get_Branch(path).Cast<object>().Select(param.ToGoo), path);
            return true;
        }
    }
}
