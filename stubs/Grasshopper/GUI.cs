// Stand-in for Grasshopper's user interface (Grasshopper.GUI, .GUI.Canvas, .GUI.Base): the editor
// window with its main menu, the canvas that draws the document, menu text boxes and slider values.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace Grasshopper.GUI
{
    /// <summary>
    /// A text box in a context menu. Its ToolStripTextBox (Tag = this) raises KeyDown and TextChanged;
    /// a host types into it by setting Text and raising the item's KeyDown (e.g. with Keys.Enter).
    /// </summary>
    public class GH_MenuTextBox
    {
        public delegate void KeyDownEventHandler(GH_MenuTextBox sender, KeyEventArgs e);
        public delegate void TextChangedEventHandler(GH_MenuTextBox sender, string newText);

        public event KeyDownEventHandler KeyDown;
        public event TextChangedEventHandler TextChanged;

        internal GH_MenuTextBox(string text)
        {
            TextBoxItem = new ToolStripTextBox { Text = text, Tag = this };
            TextBoxItem.KeyDown += (s, e) => KeyDown?.Invoke(this, e);
            TextBoxItem.TextChanged += (s, e) => TextChanged?.Invoke(this, Text);
        }

        public ToolStripTextBox TextBoxItem { get; }
        public string Text { get => TextBoxItem.Text; set => TextBoxItem.Text = value; }
    }

    /// <summary>The Grasshopper window: the main menu above the canvas.</summary>
    public class GH_DocumentEditor : Form
    {
        internal GH_DocumentEditor(Canvas.GH_Canvas canvas)
        {
            Text = "Grasshopper";
            Size = new Size(1000, 700);
            var menu = new MenuStrip();
            foreach (var title in new[] { "File", "Edit", "View", "Display", "Solution", "Help" })
                menu.Items.Add(new ToolStripMenuItem(title));
            canvas.Dock = DockStyle.Fill;
            Controls.Add(canvas);
            Controls.Add(menu);
            MainMenuStrip = menu;
        }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { Groups, Wires, Objects }

    /// <summary>Draws the document: groups, then wires, then objects, in document coordinates.</summary>
    public class GH_Canvas : Control
    {
        private GH_Document m_document;

        public GH_Canvas()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(212, 208, 200);
        }

        public GH_Document Document
        {
            get => m_document;
            set { m_document = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var objects = m_document?.Objects.ToList();
            if (objects == null) return;
            foreach (GH_CanvasChannel channel in Enum.GetValues(typeof(GH_CanvasChannel)))
                foreach (var obj in objects)
                    obj.Attributes?.RenderToCanvas(this, e.Graphics, channel);
        }
    }
}

namespace Grasshopper.GUI.Base
{
    public class GH_SliderBase
    {
        public decimal Minimum { get; set; } = 0m;
        public decimal Maximum { get; set; } = 1m;
        public decimal Value { get; set; } = 0.25m;
        public int DecimalPlaces { get; set; } = 3;
    }
}
