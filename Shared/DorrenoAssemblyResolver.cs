/*
 * Hooks AssemblyResolve so that an assembly the runtime fails to find is loaded from a DLL of the
 * same simple name beside the assembly that contains this class.
 */
using System;
using System.IO;
using System.Reflection;

namespace Dorreno.Shared
{
    /// <summary>
    /// Loads a dependency the host can't find from the plug-in's own folder. Compiled into both
    /// plug-ins; each installs it once per application domain.
    /// </summary>
    public static class DorrenoAssemblyResolver
    {
        public static Action<string> Log;
        public static Action<string> LogError;
        private static bool _installed;

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            var folder = Path.GetDirectoryName(typeof(DorrenoAssemblyResolver).Assembly.Location);
            var path = Path.Combine(folder ?? "", name + ".dll");
            // Returning null reports that this handler could not resolve the name.
            if (!File.Exists(path)) return null;
            try
            {
                var assembly = Assembly.LoadFrom(path);
                Log?.Invoke("Resolved " + args.Name + " from " + path);
                return assembly;
            }
            catch (Exception ex)
            {
                LogError?.Invoke("Could not load " + path + ": " + ex.Message);
                return null;
            }
        }
    }
}
