// Stand-in for Grasshopper's GH_IO.dll (GH_IO.Serialization): the key/value archive that components
// write themselves to and read themselves back from.
using System;
using System.Collections.Generic;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetString(string item_name, string item_value);
        void SetBoolean(string item_name, bool item_value);
    }

    public interface GH_IReader
    {
        bool ItemExists(string name);
        string GetString(string item_name);
        bool GetBoolean(string item_name);
    }

    /// <summary>A named chunk of items; one object is both writer and reader, so Write/Read round-trip.</summary>
    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> m_items = new Dictionary<string, object>();

        public GH_LooseChunk(string name) { Name = name; }

        public string Name { get; }

        public void SetString(string item_name, string item_value) => m_items[item_name] = item_value;
        public void SetBoolean(string item_name, bool item_value) => m_items[item_name] = item_value;
        public bool ItemExists(string name) => m_items.ContainsKey(name);
        public string GetString(string item_name) => (string)Get(item_name);
        public bool GetBoolean(string item_name) => (bool)Get(item_name);

        private object Get(string name)
        {
            if (!m_items.TryGetValue(name, out var value))
                throw new KeyNotFoundException($"Chunk '{Name}' has no item '{name}'");
            return value;
        }
    }
}
