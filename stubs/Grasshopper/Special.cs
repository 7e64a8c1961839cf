// Stand-in for Grasshopper (Grasshopper.Kernel.Special): the built-in canvas objects the bridge places:
// Number Slider, Panel, Boolean Toggle and Group.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.GUI.Base;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new Guid("57da07bd-ecab-415d-9d86-af36d7073abc");
        public GH_SliderBase Slider { get; } = new GH_SliderBase();
        internal override string DisplayText => $"{NickName} {Slider.Value}";
        internal override SizeF DisplaySize => new SizeF(160, 20);

        /// <summary>Sets the value, kept within the range and rounded to the slider's decimals.</summary>
        public bool SetSliderValue(decimal val)
        {
            Slider.Value = Math.Round(Math.Min(Slider.Maximum, Math.Max(Slider.Minimum, val)), Slider.DecimalPlaces);
            ExpireSolution(false);
            return Slider.Value == val;
        }

        protected override void CollectVolatileData_Custom()
        {
            var value = Math.Min(Slider.Maximum, Math.Max(Slider.Minimum, Slider.Value));
            ((IGH_ParamInternal)this).Data.Append(new GH_Number((double)value), new GH_Path(0));
        }
    }

    /// <summary>Without sources the panel outputs its text as one item; with sources it passes their data on.</summary>
    public class GH_Panel : GH_Param<IGH_Goo>
    {
        public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new Guid("59e0b89a-e487-49f8-bab8-b5bab16be14c");
        public string UserText { get; private set; } = "";
        internal override string DisplayText => SourceCount == 0 ? UserText : string.Join(Environment.NewLine, VolatileData.AllData(false).Select(g => g?.ToString()));
        internal override SizeF DisplaySize => new SizeF(160, 100);

        public void SetUserText(string text)
        {
            UserText = text ?? "";
            ExpireSolution(false);
        }

        protected override void CollectVolatileData_Custom()
        {
            ((IGH_ParamInternal)this).Data.Append(new GH_String(UserText), new GH_Path(0));
        }
    }

    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        private bool m_value;

        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Boolean (true/false) toggle", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new Guid("2e78987b-9dfb-42a2-8b76-3923ac8bd91a");
        internal override string DisplayText => $"{NickName} {Value}";

        public bool Value
        {
            get => m_value;
            set { m_value = value; ExpireSolution(false); }
        }

        protected override void CollectVolatileData_Custom()
        {
            ((IGH_ParamInternal)this).Data.Append(new GH_Boolean(Value), new GH_Path(0));
        }
    }

    /// <summary>A coloured frame around other objects, which it knows by their instance ids.</summary>
    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "A group of Grasshopper objects", "Params", "Util") { }

        public override Guid ComponentGuid => new Guid("c552a431-af5b-46a9-a8a4-0fcbc27ef596");
        public List<Guid> ObjectIDs { get; } = new List<Guid>();
        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 226);

        public void AddObject(Guid id)
        {
            if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id);
            Attributes?.ExpireLayout();
        }

        public override void CreateAttributes() { m_attributes = new GH_GroupAttributes(this); }

        private class GH_GroupAttributes : GH_Attributes<GH_Group>
        {
            public GH_GroupAttributes(GH_Group group) : base(group) { }

            /// <summary>The members' bounds, 10 units around.</summary>
            protected override void Layout()
            {
                var doc = Owner.OnPingDocument();
                var members = Owner.ObjectIDs.Select(id => doc?.FindObject(id, true)?.Attributes).Where(a => a != null).ToList();
                if (members.Count == 0) { Bounds = new RectangleF(Pivot, new SizeF(0, 0)); return; }
                var box = members.Select(a => a.Bounds).Aggregate(RectangleF.Union);
                Bounds = RectangleF.Inflate(box, 10f, 10f);
                ExpireLayout(); // members move, so the frame is laid out again at every read
            }

            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
            {
                if (channel != GH_CanvasChannel.Groups) return;
                var box = Bounds;
                using (var brush = new SolidBrush(Owner.Colour)) graphics.FillRectangle(brush, box);
                graphics.DrawString(Owner.NickName ?? "", SystemFonts.DefaultFont, Brushes.Black, box.Location);
            }
        }
    }
}
