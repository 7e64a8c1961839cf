/*
 * A Rhino command that opens the plugin's web panel by its panel ID and always reports success.
 */
namespace Dorreno.Rhino
{
    using global::Rhino;
    using global::Rhino.Commands;
    using global::Rhino.UI;

    public class DorrenoCommand : Command
    {
        public DorrenoCommand()
        {
            // Keeps the instance Rhino creates, so other code can reach the command through the
            // static property.
            Instance = this;
        }

        public static DorrenoCommand Instance { get; private set; }

        public override string EnglishName => "Dorreno";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Panels.OpenPanel(DorrenoWebView.PanelId);
            return Result.Success;
        }
    }
}
