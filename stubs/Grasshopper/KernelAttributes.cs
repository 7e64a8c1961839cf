// Stand-in for Grasshopper (Grasshopper.Kernel, Grasshopper.Kernel.Attributes): object attributes, i.e.
// where an object sits on the canvas (pivot, bounds, layout) and how it draws itself.
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes GetTopLevel { get; }
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        bool Selected { get; set; }
        PointF InputGrip { get; }
        PointF OutputGrip { get; }
        void ExpireLayout();
        void RenderToCanvas(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel);
    }

    /// <summary>Bounds are laid out again from the pivot whenever they are read after the layout expired.</summary>
    public abstract class GH_Attributes<T> : IGH_Attributes where T : class, IGH_DocumentObject
    {
        private PointF m_pivot;
        private RectangleF m_bounds;
        private bool m_layoutExpired = true;

        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public virtual IGH_Attributes GetTopLevel => this;
        public PointF Pivot { get => m_pivot; set { m_pivot = value; m_layoutExpired = true; } }
        public bool Selected { get; set; }
        public PointF InputGrip => new PointF(Bounds.Left, Bounds.Top + Bounds.Height / 2);
        public PointF OutputGrip => new PointF(Bounds.Right, Bounds.Top + Bounds.Height / 2);

        public RectangleF Bounds
        {
            get
            {
                if (m_layoutExpired) { m_layoutExpired = false; Layout(); }
                return m_bounds;
            }
            set => m_bounds = value;
        }

        public void ExpireLayout() => m_layoutExpired = true;

        protected virtual void Layout() { Bounds = new RectangleF(Pivot, ((GH_DocumentObject)(object)Owner).DisplaySize); }

        public void RenderToCanvas(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) => Render(canvas, graphics, channel);

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Wires && Owner is IGH_Param param) RenderIncomingWires(graphics, param);
            if (channel == GH_CanvasChannel.Objects) RenderBox(graphics, Bounds, ((GH_DocumentObject)(object)Owner).DisplayText, Selected);
        }

        /// <summary>
        /// Each object is drawn here as a plain filled rectangle with centred text, unlike
        /// Grasshopper, which draws rounded capsules.
        /// </summary>
        internal static void RenderBox(Graphics graphics, RectangleF box, string text, bool selected)
        {
            graphics.FillRectangle(selected ? Brushes.LightGreen : Brushes.LightGray, box);
            graphics.DrawRectangle(Pens.Black, box.X, box.Y, box.Width, box.Height);
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                graphics.DrawString(text ?? "", SystemFonts.DefaultFont, Brushes.Black, box, format);
        }

        /// <summary>
        /// Wires are drawn here as straight lines from output grip to input grip, unlike
        /// Grasshopper, which draws them as curves.
        /// </summary>
        internal static void RenderIncomingWires(Graphics graphics, IGH_Param param)
        {
            foreach (var source in param.Sources)
                if (source.Attributes != null && param.Attributes != null)
                    graphics.DrawLine(Pens.DimGray, source.Attributes.OutputGrip, param.Attributes.InputGrip);
        }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        /// <summary>
        /// Sizes come from fixed parameter widths, a fixed body width and a fixed row height,
        /// whereas Grasshopper sizes a component to the text of its names.
        /// </summary>
        private const float ParamWidth = 40f, BodyWidth = 60f, RowHeight = 20f;

        public GH_ComponentAttributes(IGH_Component component) : base(component) { }

        /// <summary>The body between the input and the output parameters.</summary>
        public RectangleF ContentBox { get; private set; }

        protected override void Layout()
        {
            var inputs = Owner.Params.Input;
            var outputs = Owner.Params.Output;
            float height = Math.Max(1, Math.Max(inputs.Count, outputs.Count)) * RowHeight;
            ContentBox = new RectangleF(Pivot.X + ParamWidth, Pivot.Y, BodyWidth, height);
            LayoutParams(inputs, Pivot.X, height);
            LayoutParams(outputs, ContentBox.Right, height);
            Bounds = new RectangleF(Pivot.X, Pivot.Y, 2 * ParamWidth + BodyWidth, height + (string.IsNullOrEmpty(Owner.Message) ? 0 : RowHeight));
        }

        private void LayoutParams(List<IGH_Param> parameters, float x, float height)
        {
            for (int i = 0; i < parameters.Count; i++)
                if (parameters[i].Attributes != null)
                    parameters[i].Attributes.Bounds = new RectangleF(x, Pivot.Y + i * height / parameters.Count, ParamWidth, height / parameters.Count);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            var body = Bounds;
            if (channel == GH_CanvasChannel.Wires)
                foreach (var param in Owner.Params.Input) RenderIncomingWires(graphics, param);
            if (channel != GH_CanvasChannel.Objects) return;
            RenderBox(graphics, ContentBox, Owner.NickName, Selected);
            foreach (var param in Owner.Params.Input) RenderBox(graphics, param.Attributes.Bounds, param.NickName, false);
            foreach (var param in Owner.Params.Output) RenderBox(graphics, param.Attributes.Bounds, param.NickName, false);
            if (!string.IsNullOrEmpty(Owner.Message))
                RenderBox(graphics, new RectangleF(ContentBox.X, ContentBox.Bottom, ContentBox.Width, RowHeight), Owner.Message, false);
        }
    }

    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param param) : base(param) { }
    }

    /// <summary>Attributes of a parameter owned by a component; the component lays them out.</summary>
    internal class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        private readonly IGH_Component m_component;

        public GH_LinkedParamAttributes(IGH_Param param, IGH_Component component) : base(param) { m_component = component; }

        public override IGH_Attributes GetTopLevel => m_component.Attributes ?? this;

        protected override void Layout()
        {
            m_component.Attributes?.ExpireLayout();
            var _ = m_component.Attributes?.Bounds;
        }
    }
}
