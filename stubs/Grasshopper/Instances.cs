// Stand-in for Grasshopper (namespace Grasshopper): Instances, the static entry point to the running
// Grasshopper (servers, settings, editor, canvas), with the host's Start hook and the viewport preview.
using System;
using System.Drawing;
using System.Linq;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using RhinoCodePluginGH.Components;
using Rhino.Display;

namespace Grasshopper
{
    public static class Instances
    {
        public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

        private static readonly Lazy<GH_ComponentServer> s_componentServer = new Lazy<GH_ComponentServer>(() =>
            new GH_ComponentServer(new[] { typeof(GH_NumberSlider), typeof(GH_Panel), typeof(GH_BooleanToggle), typeof(Python3Component) }));
        private static readonly Lazy<GH_SettingsServer> s_settings = new Lazy<GH_SettingsServer>(() => new GH_SettingsServer("grasshopper_kernel"));

        public static event CanvasCreatedEventHandler CanvasCreated;

        public static GH_Canvas ActiveCanvas { get; private set; }
        public static GH_DocumentEditor DocumentEditor { get; private set; }
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
        public static GH_ComponentServer ComponentServer => s_componentServer.Value;
        public static GH_SettingsServer Settings => s_settings.Value;

        public static void RedrawCanvas()
        {
            var canvas = ActiveCanvas;
            if (canvas != null && canvas.IsHandleCreated) canvas.Invalidate();
        }

        /// <summary>
        /// Host hook for the Grasshopper command: creates the document (or takes the first open one),
        /// the canvas and the editor window, starts the viewport preview and raises CanvasCreated.
        /// Does nothing once the canvas exists. Creating the window needs a display.
        /// </summary>
        public static GH_Canvas Start()
        {
            if (ActiveCanvas != null) return ActiveCanvas;
            if (DocumentServer.DocumentCount == 0) DocumentServer.AddDocument(new GH_Document());
            var canvas = new GH_Canvas { Document = DocumentServer[0] };
            DocumentEditor = new GH_DocumentEditor(canvas);
            ActiveCanvas = canvas;
            new PreviewConduit { Enabled = true };
            CanvasCreated?.Invoke(canvas);
            return canvas;
        }

        /// <summary>Draws the previews of the canvas document's visible objects into Rhino's views.</summary>
        private class PreviewConduit : DisplayConduit, IGH_PreviewArgs
        {
            private DisplayPipeline m_display;

            public DisplayPipeline Display => m_display;
            public DisplayMaterial ShadeMaterial { get; } = new DisplayMaterial(Color.FromArgb(200, 40, 40), 0.4);
            public Color WireColour => Color.FromArgb(150, 0, 0);

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                var doc = ActiveCanvas?.Document;
                if (doc == null) return;
                m_display = e.Display;
                foreach (var obj in doc.Objects.OfType<IGH_PreviewObject>().Where(o => !o.Hidden && !((IGH_ActiveObject)o).Locked).ToList())
                {
                    try { obj.DrawViewportMeshes(this); }
                    catch (Exception ex) { ((IGH_ActiveObject)obj).AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Preview failed: " + ex.Message); }
                }
            }
        }
    }
}
