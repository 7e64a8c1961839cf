/*
 * A Rhino command that flips the shared debug flag on the chat web view and prints the new state
 * to the command line.
 */
namespace Dorreno.Rhino
{
    using global::Rhino;
    using global::Rhino.Commands;

    public class DorrenoDebugCommand : Command
    {
        public DorrenoDebugCommand()
        {
            Instance = this;
        }

        public static DorrenoDebugCommand Instance { get; private set; }

        public override string EnglishName => "DorrenoDebug";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The flag is static, so the toggle reaches every reader, including the resolver log
            // callback set in the plugin constructor.
            RhinoChatWebView.DebugMode = !RhinoChatWebView.DebugMode;
            RhinoApp.WriteLine(RhinoChatWebView.DebugMode
                ? "[Dorreno] Debug mode enabled — diagnostics will be logged to the console."
                : "[Dorreno] Debug mode disabled.");
            return Result.Success;
        }
    }
}
