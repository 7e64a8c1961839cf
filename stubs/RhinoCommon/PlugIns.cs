// Stand-in for Rhino (RhinoCommon): Rhino.PlugIns (plug-in loading, file import plug-ins),
// Rhino.FileIO and Rhino.PersistentSettings (plug-in settings kept in a file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Commands;
using Rhino.FileIO;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 0, ErrorShowDialog = 1, ErrorNoDialog = 2 }

    public abstract class PlugIn
    {
        static readonly List<PlugIn> loaded = new List<PlugIn>();
        PersistentSettings settings;

        public string Name => GetType().Assembly.GetName().Name;

        /// <summary>
        /// Settings live in one plain file per plug-in under the user's application data folder,
        /// not in Rhino's own settings store.
        /// </summary>
        string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoStub", Name + ".settings");

        public PersistentSettings Settings => settings ?? (settings = PersistentSettings.Load(SettingsFile));

        public void SaveSettings() => Settings.Save(SettingsFile);

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        // Host hook: constructs the plug-in and calls OnLoad; on success registers every command
        // class in its assembly and, for an import plug-in, its file types.
        public static LoadReturnCode LoadPlugIn(Type plugInType, out string errorMessage)
        {
            var plugIn = (PlugIn)Activator.CreateInstance(plugInType);
            errorMessage = "";
            var code = plugIn.OnLoad(ref errorMessage);
            if (code != LoadReturnCode.Success)
            {
                if (code == LoadReturnCode.ErrorShowDialog) RhinoApp.WriteLine("Unable to load " + plugIn.Name + ": " + errorMessage);
                return code;
            }
            foreach (var type in plugInType.Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
                Command.Register((Command)Activator.CreateInstance(type));
            (plugIn as FileImportPlugIn)?.AddFileTypes();
            lock (loaded) loaded.Add(plugIn);
            return code;
        }

        // Host hook: calls OnShutdown on every loaded plug-in and saves its settings.
        public static void ShutdownAll()
        {
            PlugIn[] all;
            lock (loaded) { all = loaded.ToArray(); loaded.Clear(); }
            foreach (var plugIn in all)
            {
                plugIn.OnShutdown();
                plugIn.SaveSettings();
            }
        }

        internal static IEnumerable<T> Loaded<T>()
        {
            lock (loaded) return loaded.OfType<T>().ToList();
        }
    }

    public abstract class FileImportPlugIn : PlugIn
    {
        string[] extensions = new string[0];

        protected abstract FileTypeList AddFileTypes(FileReadOptions options);

        protected abstract bool ReadFile(string filename, int index, RhinoDoc doc, FileReadOptions options);

        internal void AddFileTypes() => extensions = AddFileTypes(new FileReadOptions())?.Extensions.ToArray() ?? new string[0];

        // Hands the file to the first loaded import plug-in that lists its extension; null when none does.
        internal static bool? Import(string filename, RhinoDoc doc)
        {
            string extension = Path.GetExtension(filename).TrimStart('.');
            foreach (var plugIn in Loaded<FileImportPlugIn>())
            {
                int index = Array.FindIndex(plugIn.extensions, e => e.Equals(extension, StringComparison.OrdinalIgnoreCase));
                if (index >= 0) return plugIn.ReadFile(filename, index, doc, new FileReadOptions());
            }
            return null;
        }
    }

    public class FileTypeList
    {
        internal List<string> Extensions { get; } = new List<string>();

        /// <summary>
        /// The description is ignored in this stub. In Rhino it is the text the Import and Open
        /// dialogs show for the extension.
        /// </summary>
        public int AddFileType(string description, string extension)
        {
            Extensions.Add(extension.TrimStart('.'));
            return Extensions.Count - 1;
        }
    }
}

namespace Rhino.FileIO
{
    public class FileReadOptions { }

    public class FileReference
    {
        FileReference(string fullPath) { FullPath = fullPath; }

        public string FullPath { get; }

        public static FileReference CreateFromFullPath(string fullPath) => new FileReference(fullPath);
    }
}

namespace Rhino
{
    // Saved as lines "key=value", both escaped.
    public class PersistentSettings
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal static PersistentSettings Load(string path)
        {
            var settings = new PersistentSettings();
            if (File.Exists(path))
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) settings.values[Uri.UnescapeDataString(line.Substring(0, eq))] = Uri.UnescapeDataString(line.Substring(eq + 1));
                }
            }
            return settings;
        }

        internal void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            lock (values) File.WriteAllLines(path, values.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        }

        public string GetString(string key, string defaultValue)
        {
            lock (values) return values.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public void SetString(string key, string value)
        {
            lock (values) values[key] = value ?? "";
        }

        public void DeleteItem(string key)
        {
            lock (values) values.Remove(key);
        }
    }
}
