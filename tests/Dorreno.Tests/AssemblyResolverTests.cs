using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using Microsoft.CSharp;
using Xunit;

namespace DorrenoTests
{
    public class AssemblyResolverTests
    {
        [Fact]
        public void InstallResolvesADependencyPresentOnlyInThePluginFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dorreno-resolver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string name = "OnlyInPluginFolder" + Guid.NewGuid().ToString("N");
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = Path.Combine(folder, name + ".dll") },
                "public class Marker { }");
            Assert.Empty(result.Errors);
            // A copy of the plug-in in that folder, loaded from there as the host loads it.
            string pluginCopy = Path.Combine(folder, "Dorreno.dll");
            File.Copy(typeof(Dorreno.Shared.DorrenoAssemblyResolver).Assembly.Location, pluginCopy);
            var resolver = Assembly.LoadFile(pluginCopy).GetType("Dorreno.Shared.DorrenoAssemblyResolver");
            string logged = null;
            resolver.GetField("Log").SetValue(null, (Action<string>)(m => logged = m));

            resolver.GetMethod("Install").Invoke(null, null);
            var loaded = Assembly.Load(name);

            Assert.Equal(Path.Combine(folder, name + ".dll"), loaded.Location);
            Assert.Contains(name, logged);
        }
    }
}
