/*
 * Draws the owning downloader's bitmaps as a column under the component body, each as wide as the
 * body but at least MinWidth, with Margin gaps between them. Layout lets the base size the body,
 * keeps that body in _body, and then stretches Bounds down to the bottom of the last image plus a
 * margin. Render places the images from _body rather than from the stretched Bounds, so Layout and
 * Render share one placement from ImageRectangles.
 */
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;

namespace Dorreno.Grasshopper
{
    /// <summary>
    /// Attributes of the Image Preview Grid: the bounds grow downwards and the downloaded
    /// bitmaps are drawn below the component, one under the other in URL order.
    /// </summary>
    public class ImageBelowComponentAttributes : GH_ComponentAttributes
    {
        private const float Margin = 4f;
        private const float MinWidth = 150f;
        private RectangleF _body;

        public ImageBelowComponentAttributes(SimpleImageDownloaderComponent owner) : base(owner) { }

        private SimpleImageDownloaderComponent Downloader => (SimpleImageDownloaderComponent)Owner;

        /// <summary>The places of the bitmaps below the component body, in URL order.</summary>
        internal List<KeyValuePair<Bitmap, RectangleF>> ImageRectangles(RectangleF body)
        {
            var result = new List<KeyValuePair<Bitmap, RectangleF>>();
            float width = System.Math.Max(body.Width, MinWidth);
            float y = body.Bottom + Margin;
            foreach (var url in Downloader._processedUrls)
            {
                // Skips URLs whose download produced no bitmap, and bitmaps of zero width, which
                // would make the height computation below divide by zero.
                if (!Downloader._componentBitmaps.TryGetValue(url, out var bitmap) || bitmap == null || bitmap.Width == 0)
                    continue;
                // Keeps the aspect ratio at the column width: a 300 by 200 bitmap under a 100-wide
                // body gets width 150 (MinWidth) and height 150 * 200 / 300 = 100.
                float height = width * bitmap.Height / bitmap.Width;
                result.Add(new KeyValuePair<Bitmap, RectangleF>(bitmap, new RectangleF(body.X, y, width, height)));
                y += height + Margin;
            }
            return result;
        }

        protected override void Layout()
        {
            base.Layout();
            var body = _body = Bounds;
            var images = ImageRectangles(body);
            if (images.Count == 0) return;
            var last = images[images.Count - 1].Value;
            Bounds = new RectangleF(body.X, body.Y, System.Math.Max(body.Width, last.Width), last.Bottom + Margin - body.Y);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            base.Render(canvas, graphics, channel);
            if (channel != GH_CanvasChannel.Objects) return;
            foreach (var image in ImageRectangles(_body))
                graphics.DrawImage(image.Key, image.Value);
        }
    }
}
