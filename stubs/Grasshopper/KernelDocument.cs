// Stand-in for Grasshopper (Grasshopper.Kernel): the document (objects, wires, solutions, schedules)
// and the servers around it: documents, component proxies, persistent settings, baking.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;

namespace Grasshopper.Kernel
{
    public sealed class GH_Document
    {
        public delegate void GH_ScheduleDelegate(GH_Document doc);

        private readonly List<IGH_DocumentObject> m_objects = new List<IGH_DocumentObject>();
        private readonly List<GH_ScheduleDelegate> m_callbacks = new List<GH_ScheduleDelegate>();
        private readonly object m_lock = new object();
        private bool m_solving, m_again;
        private int m_pendingDelay = -1;

        public IList<IGH_DocumentObject> Objects => m_objects.AsReadOnly();

        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj == null || m_objects.Contains(obj)) return false;
            if (obj.Attributes == null) obj.CreateAttributes();
            m_objects.Insert(Math.Max(0, Math.Min(index, m_objects.Count)), obj);
            (obj as GH_DocumentObject)?.AddedToDocument(this);
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Removes the object and every wire into or out of it.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!m_objects.Remove(obj)) return false;
            foreach (var param in ParamsOf(obj).ToList())
            {
                param.RemoveAllSources();
                foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
            }
            (obj as GH_DocumentObject)?.RemovedFromDocument(this);
            if (update) NewSolution(false);
            return true;
        }

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly) =>
            m_objects.FirstOrDefault(o => o.InstanceGuid == id)
            ?? (topLevelOnly ? null : m_objects.SelectMany(ParamsOf).FirstOrDefault(p => p.InstanceGuid == id));

        private static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj) =>
            obj is IGH_Component c ? c.Params.Input.Concat(c.Params.Output) : obj is IGH_Param p ? new[] { p } : new IGH_Param[0];

        /// <summary>
        /// Solves every expired object, upstream objects first. A solution requested while this one
        /// runs is posted to the UI queue to run after it.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            lock (m_lock)
            {
                if (m_solving) { m_again = true; return; }
                m_solving = true;
            }
            try
            {
                if (expireAllObjects) foreach (var obj in m_objects.OfType<GH_ActiveObject>().ToList()) obj.ExpireDownStream();
                foreach (var obj in m_objects.OfType<GH_ActiveObject>().ToList()) obj.Solve();
            }
            finally
            {
                bool again;
                int delay;
                lock (m_lock)
                {
                    m_solving = false;
                    again = m_again; m_again = false;
                    delay = m_pendingDelay; m_pendingDelay = -1;
                }
                if (again) RhinoApp.PostToUiQueue(() => NewSolution(false));
                if (delay >= 0) StartSchedule(delay);
            }
            Instances.RedrawCanvas();
        }

        internal void RequestSolution()
        {
            lock (m_lock) if (m_solving) { m_again = true; return; }
            RhinoApp.InvokeOnUiThread((Action)(() => NewSolution(false)));
        }

        /// <summary>Runs the callback and a new solution after the delay, counted from the end of a running solution.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            lock (m_lock)
            {
                if (callback != null) m_callbacks.Add(callback);
                if (m_solving) { m_pendingDelay = m_pendingDelay < 0 ? delay : Math.Min(m_pendingDelay, delay); return; }
            }
            StartSchedule(delay);
        }

        private void StartSchedule(int delay)
        {
            Task.Delay(Math.Max(0, delay)).ContinueWith(_ => RhinoApp.PostToUiQueue(() =>
            {
                List<GH_ScheduleDelegate> callbacks;
                lock (m_lock) { callbacks = m_callbacks.ToList(); m_callbacks.Clear(); }
                foreach (var callback in callbacks) callback(this);
                NewSolution(false);
            }));
        }
    }

    public class GH_DocumentServer
    {
        private readonly List<GH_Document> m_documents = new List<GH_Document>();

        public int DocumentCount => m_documents.Count;
        public GH_Document this[int index] => m_documents[index];

        public void AddDocument(GH_Document document)
        {
            if (document != null && !m_documents.Contains(document)) m_documents.Add(document);
        }
    }

    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        Type Type { get; }
        GH_ObjectType Kind { get; }
        bool Obsolete { get; }
        IGH_InstanceDescription Desc { get; }
        IGH_DocumentObject CreateInstance();
    }

    internal class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(IGH_DocumentObject sample)
        {
            Guid = sample.ComponentGuid;
            Type = sample.GetType();
            Desc = new GH_InstanceDescription(sample.Name, sample.NickName, sample.Description, sample.Category, sample.SubCategory);
        }

        public Guid Guid { get; }
        public Type Type { get; }
        /// <summary>
        /// Every proxy reports CompiledObject in this stub, whereas in Grasshopper proxies of user
        /// objects report a different kind.
        /// </summary>
        public GH_ObjectType Kind => GH_ObjectType.CompiledObject;
        public bool Obsolete => Type.IsDefined(typeof(ObsoleteAttribute), false);
        public IGH_InstanceDescription Desc { get; }
        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
    }

    /// <summary>Lists a proxy for every object type that can be placed: the built-ins and those of loaded plug-ins.</summary>
    public class GH_ComponentServer
    {
        private readonly List<IGH_ObjectProxy> m_proxies = new List<IGH_ObjectProxy>();

        internal GH_ComponentServer(IEnumerable<Type> builtIns)
        {
            foreach (var type in builtIns) AddProxy(type);
        }

        public IList<IGH_ObjectProxy> ObjectProxies => m_proxies.AsReadOnly();

        public IGH_DocumentObject EmitObject(Guid id) => m_proxies.FirstOrDefault(p => p.Guid == id)?.CreateInstance();

        /// <summary>
        /// Host hook, what Grasshopper does when it loads a plug-in: runs every GH_AssemblyPriority
        /// (an Abort skips the assembly), then lists every public GH_Component type of the assembly.
        /// </summary>
        public void AddAssembly(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t) && !t.IsAbstract))
                if (((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad() == GH_LoadingInstruction.Abort) return;
            foreach (var type in types.Where(t => typeof(GH_Component).IsAssignableFrom(t) && t.IsPublic && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                if (m_proxies.All(p => p.Type != type)) AddProxy(type);
        }

        private void AddProxy(Type type) => m_proxies.Add(new GH_ObjectProxy((IGH_DocumentObject)Activator.CreateInstance(type)));
    }

    /// <summary>Settings kept in a file (one escaped key=value a line) and read back at the next start.</summary>
    public class GH_SettingsServer
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();
        private readonly string m_path;

        /// <summary>
        /// Only string values are kept here, in an escaped key=value text file, whereas
        /// Grasshopper's settings server also has typed GetValue and SetValue overloads (bool, int,
        /// double and more) and stores its settings as XML.
        /// </summary>
        public GH_SettingsServer(string name)
        {
            m_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GrasshopperStub", name + ".settings");
            if (!File.Exists(m_path)) return;
            foreach (var line in File.ReadAllLines(m_path))
            {
                int split = line.IndexOf('=');
                if (split > 0) m_values[Uri.UnescapeDataString(line.Substring(0, split))] = Uri.UnescapeDataString(line.Substring(split + 1));
            }
        }

        public string GetValue(string key, string @default)
        {
            lock (m_values) return m_values.TryGetValue(key, out var value) ? value : @default;
        }

        public void SetValue(string key, string value)
        {
            lock (m_values) m_values[key] = value ?? "";
        }

        public void WritePersistentSettings()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            lock (m_values)
                File.WriteAllLines(m_path, m_values.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        }
    }

    public class GH_BakeUtility
    {
        private readonly List<Guid> m_ids = new List<Guid>();

        public GH_BakeUtility(GH_Document document) { }

        public int BakedCount => m_ids.Count;

        /// <summary>Bakes a bake-aware object (all its geometry) or a single piece of bake-aware data.</summary>
        public bool BakeObject(object obj, ObjectAttributes att, RhinoDoc doc)
        {
            var ids = new List<Guid>();
            if (obj is IGH_BakeAwareObject bakeable && bakeable.IsBakeCapable) bakeable.BakeGeometry(doc, att, ids);
            else if (obj is IGH_BakeAwareData data && data.BakeGeometry(doc, att, out var id)) ids.Add(id);
            ids.RemoveAll(id => id == Guid.Empty);
            m_ids.AddRange(ids);
            // What the viewport would show: each object the bake added, with its material.
            foreach (var o in doc.Objects.Where(o => ids.Contains(o.Id)))
            {
                var a = o.Attributes;
                var m = a.MaterialSource == ObjectMaterialSource.MaterialFromObject && a.MaterialIndex >= 0 && a.MaterialIndex < doc.Materials.Count ? doc.Materials[a.MaterialIndex] : null;
                RhinoApp.WriteLine($"Baked {(o.Geometry is Rhino.Geometry.Mesh mesh ? $"mesh ({mesh.Vertices.Count} vertices, {mesh.Faces.Count} faces)" : o.Geometry?.GetType().Name)} \"{a.Name}\""
                    + (m == null ? "" : $", material \"{m.Name}\"" + (m.GetBitmapTexture()?.FileReference?.FullPath is string t ? " with texture " + t : "")));
            }
            return ids.Count > 0;
        }
    }
}
