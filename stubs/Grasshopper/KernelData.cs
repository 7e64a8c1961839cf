// Stand-in for Grasshopper (Grasshopper.Kernel.Data): data trees, i.e. branches of items keyed by paths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IComparable<GH_Path>
    {
        public GH_Path(params int[] indices) { Indices = (int[])indices.Clone(); }

        public int[] Indices { get; }
        public int Length => Indices.Length;

        /// <summary>
        /// Internal in this stub, while GH_Path.AppendElement is public in Grasshopper.
        /// </summary>
        internal GH_Path AppendElement(int index) => new GH_Path(Indices.Concat(new[] { index }).ToArray());

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (Indices[i] != other.Indices[i]) return Indices[i].CompareTo(other.Indices[i]);
            return Length.CompareTo(other.Length);
        }

        public override bool Equals(object obj) => obj is GH_Path p && CompareTo(p) == 0;
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    public interface IGH_Structure
    {
        bool IsEmpty { get; }
        int PathCount { get; }
        int DataCount { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    /// <summary>Branches kept sorted by path, as Grasshopper lists them.</summary>
    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedDictionary<GH_Path, List<T>> m_branches = new SortedDictionary<GH_Path, List<T>>();

        public bool IsEmpty => DataCount == 0;
        public int PathCount => m_branches.Count;
        public int DataCount => m_branches.Values.Sum(b => b.Count);
        public IList<GH_Path> Paths => m_branches.Keys.ToList();

        public List<T> get_Branch(GH_Path path) => m_branches.TryGetValue(path, out var b) ? b : null;
        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);

        public IEnumerable<T> AllData(bool skipNulls) => m_branches.Values.SelectMany(b => b).Where(x => !skipNulls || x != null);
        IEnumerable<IGH_Goo> IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls).Cast<IGH_Goo>();

        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        /// <summary>
        /// Append, Clear and EnsurePath are internal in this stub, while in Grasshopper they are
        /// public, so code outside this assembly cannot call them here.
        /// </summary>
        internal void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        internal void Clear() => m_branches.Clear();

        internal List<T> EnsurePath(GH_Path path)
        {
            if (!m_branches.TryGetValue(path, out var branch)) m_branches[path] = branch = new List<T>();
            return branch;
        }

        internal void SetBranch(GH_Path path, List<T> items) => m_branches[path] = items;
    }
}
