// Stand-in for Rhino (RhinoCommon): Rhino.UI panels (registration, opening, the IPanel calls).
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum ShowPanelReason { Show = 0, Hide = 1, HideOnDeactivate = 2, ShowOnDeactivate = 3 }

    public enum PanelType { PerDoc = 0, System = 1 }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        static readonly Dictionary<Guid, Type> registered = new Dictionary<Guid, Type>();
        static readonly Dictionary<Guid, object> opened = new Dictionary<Guid, object>();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon) =>
            RegisterPanel(plugin, panelType, caption, icon, PanelType.PerDoc);

        // A panel is known by its type's Guid.
        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon, PanelType panelStyle) =>
            registered[panelType.GUID] = panelType;

        // The first opening creates the panel and tells it that it is shown; later ones find it open.
        public static void OpenPanel(Guid panelId)
        {
            if (opened.ContainsKey(panelId) || !registered.TryGetValue(panelId, out var type)) return;
            var panel = Activator.CreateInstance(type);
            opened[panelId] = panel;
            (panel as IPanel)?.PanelShown(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, ShowPanelReason.Show);
        }

        // Host hook: the open panels, in the order they opened.
        public static IEnumerable<object> OpenPanels => new List<object>(opened.Values);
    }
}
