/*
 * A Rhino command that opens the scripts browser panel by its panel ID and always reports success.
 */
namespace Dorreno.Rhino
{
    using global::Rhino;
    using global::Rhino.Commands;
    using global::Rhino.UI;

    public class DorrenoScriptsCommand : Command
    {
        public DorrenoScriptsCommand()
        {
            // Keeps the instance Rhino creates, so other code can reach this command through the
            // static property.
            Instance = this;
        }

        public static DorrenoScriptsCommand Instance { get; private set; }

        public override string EnglishName => "DorrenoScripts";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Panels.OpenPanel(DorrenoScriptBrowser.PanelId);
            return Result.Success;
        }
    }
}
