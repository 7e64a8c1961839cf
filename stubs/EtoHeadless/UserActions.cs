// The host's person at an open Eto panel (not part of the platform): what a person sees and does with
// a mouse there: list its controls, click a button or tree item by its text, click a point of its
// drawable. Each runs on Rhino's UI thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace EtoHeadless
{
    public static class UserActions
    {
        // One line per control a person sees (type and text), indented by depth.
        public static string Describe(Control root)
        {
            var text = new StringBuilder();
            OnUi(() => Describe(Load(root), 0, text));
            return text.ToString();
        }

        // Presses the enabled, visible button with that text, or selects the tree item with it.
        public static bool Click(Control root, string text)
        {
            bool done = false;
            OnUi(() =>
            {
                var controls = Visible(Load(root)).ToList();
                var button = controls.OfType<Button>().Where(b => b.Enabled).FirstOrDefault(b => b.Text == text)
                    ?? controls.OfType<Button>().Where(b => b.Enabled).FirstOrDefault(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase));
                if (button != null) { ((ButtonHandler)button.Handler).PerformClick(); done = true; return; }
                foreach (var tree in controls.OfType<TreeGridView>())
                {
                    var handler = (TreeGridViewHandler)tree.Handler;
                    var item = handler.Items().Select(i => i.Item).FirstOrDefault(i => handler.TextOf(i) == text);
                    if (item != null) { handler.SelectedItem = item; done = true; return; }
                }
            });
            return done;
        }

        // A primary mouse-down (then up) at x,y of the first visible drawable, in its own coordinates.
        public static bool ClickAt(Control root, float x, float y)
        {
            bool done = false;
            OnUi(() =>
            {
                var drawable = Visible(Load(root)).OfType<Drawable>().FirstOrDefault();
                if (drawable == null) return;
                ((DrawableHandler)drawable.Handler).Click(new PointF(x, y));
                done = true;
            });
            return done;
        }

        static void OnUi(Action action) => RhinoApp.InvokeOnUiThread(action);

        // A panel Rhino shows is attached and loaded (its DynamicLayouts build their tables then).
        static Control Load(Control root)
        {
            if (!root.Loaded && root.Parent == null) root.AttachNative();
            return root;
        }

        static IEnumerable<Control> Visible(Control control)
        {
            if (control == null || !control.Visible) yield break;
            yield return control;
            foreach (var child in control.VisualControls)
                foreach (var c in Visible(child)) yield return c;
        }

        static void Describe(Control control, int depth, StringBuilder text)
        {
            if (control == null || !control.Visible) return;
            var pad = new string(' ', depth * 2);
            string line = null;
            switch (control)
            {
                case Button b: line = $"Button \"{b.Text}\"" + (b.Enabled ? "" : " (disabled)"); break;
                case Label l: line = $"Label \"{l.Text}\""; break;
                case TextArea a:
                    line = "TextArea" + (a.ReadOnly ? " (read-only)" : "");
                    foreach (var l in (a.Text ?? "").Split('\n').Take(40)) line += "\n" + pad + "  | " + l.TrimEnd('\r');
                    break;
                case TreeGridView tree:
                    var handler = (TreeGridViewHandler)tree.Handler;
                    line = "TreeGridView";
                    foreach (var (item, level) in handler.Items())
                        line += "\n" + pad + new string(' ', 2 + level * 2) + (item == handler.SelectedItem ? "* " : "- ") + handler.TextOf(item);
                    break;
                case WebView web: line = $"WebView {web.Url} title \"{web.DocumentTitle}\""; break;
                case Drawable d:
                    line = $"Drawable {d.Width}x{d.Height} (Click x,y on it)";
                    foreach (var (s, at) in ((DrawableHandler)d.Handler).PaintTexts())
                        line += "\n" + pad + $"  \"{s}\" at {at.X:0},{at.Y:0}";
                    break;
                default:
                    if (control.GetType().Assembly != typeof(Control).Assembly) line = control.GetType().Name;
                    break;
            }
            if (line != null) text.Append(pad).Append(line).Append('\n');
            foreach (var child in control.VisualControls) Describe(child, line == null ? depth : depth + 1, text);
        }
    }
}
