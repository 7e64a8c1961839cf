extern alias rh;
using System;
using System.IO;
using Rhino;
using Xunit;

namespace DorrenoTests
{
    public class RhinoCommandTests
    {
        [Fact]
        public void PluginLoadsAndDorrenoDebugTogglesDebugModeAndResolverLogging()
        {
            TestHost.Start();
            Assert.Contains("[Dorreno] Version ", RhinoApp.CommandHistoryWindowText);
            Assert.Contains("Debug mode enabled", TestHost.Type("DorrenoDebug"));
            Assert.True(rh::Dorreno.Rhino.RhinoChatWebView.DebugMode);
            Assert.Contains("Debug mode disabled", TestHost.Type("DorrenoDebug"));
            Assert.Contains("config", Path.GetFullPath(rh::Dorreno.Rhino.DorrenoRhinoPlugin.GetScriptsDirectory()));
            Assert.StartsWith(TestHost.Home, rh::Dorreno.Rhino.DorrenoRhinoPlugin.GetScriptsDirectory());
        }
    }
}
