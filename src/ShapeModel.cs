/*
 * Defines drawable annotations positioned in image coordinates: rectangles drawn as an outlined
 * box, an ellipse, a translucent highlight or a pixelated blur, plus free text and numbered step
 * markers. Each shape supplies its own drawing, bounds, tolerance-based hit test, translation and
 * copy, and Color and Width come from the Shape base and are copied by CopyBase. A blur rectangle
 * keeps a cached pixelated bitmap from Pixelate and rebuilds it when its pixel rectangle or the
 * source bitmap changes. Steps picks the next marker number from the markers already in the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace LanmeTro
{
    // --- Simple shapes ----------------------------------------------------

    internal class RectShape : Shape
    {
        public RectKind Kind;
        public RectangleF R;          // image-space, unclamped

        /// <summary>
        /// The blur cache is the pixelated bitmap together with the pixel rectangle and source it
        /// was built from, and all three are checked before reuse.
        /// </summary>
        private Bitmap cache;
        private Rectangle cacheRect;
        private Bitmap cacheSrc;

        // Pixel-based bounds. Snapped with floor/ceiling (not Math.Round) so the
        // blur block grid, its cache key and the screen overlay all share one set
        // of edges even for fractional-zoom coords that would round inconsistently.
        public Rectangle IntRect()
        {
            // R = (1.4, 2.6, 3.0, 1.0) gives left 1, top 2, right ceil(4.4) = 5 and bottom
            // ceil(3.6) = 4, so the rectangle is (1, 2, 4, 2).
            int x = (int)Math.Floor(R.Left);
            int y = (int)Math.Floor(R.Top);
            int r = (int)Math.Ceiling(R.Right);
            int b = (int)Math.Ceiling(R.Bottom);
            return new Rectangle(x, y, r - x, b - y);
        }

        public override void Draw(Graphics g, Bitmap src)
        {
            if (Kind == RectKind.Blur)
            {
                Rectangle ir = IntRect();
                // The cache is rebuilt when R covers a different pixel rectangle or a different
                // source is passed, and sub-pixel moves that keep the same IntRect reuse it. The
                // old bitmap is disposed before it is replaced.
                if (cache == null || cacheRect != ir || !ReferenceEquals(cacheSrc, src))
                {
                    if (cache != null) cache.Dispose();
                    cache = Pixelate.Apply(src, ir, Pixelate.BlockFor(ir));
                    cacheRect = ir; cacheSrc = src;
                }
                if (cache != null)
                {
                    // This is the same clip Apply used, so the cache is drawn at 1:1 at its own
                    // origin. Nearest-neighbour sampling with a half-pixel offset keeps block
                    // edges hard, and the old modes are restored for the shapes drawn afterwards.
                    Rectangle clipped = Pixelate.Clip(ir, src.Size);
                    InterpolationMode oldIm = g.InterpolationMode;
                    PixelOffsetMode oldPom = g.PixelOffsetMode;
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(cache, clipped);
                    g.InterpolationMode = oldIm;
                    g.PixelOffsetMode = oldPom;
                }
                return;
            }
            if (Kind == RectKind.Highlight)
            {
                // A highlight fills R with Color at alpha 105 out of 255 and has no outline.
                using (var b = new SolidBrush(Color.FromArgb(105, Color)))
                    g.FillRectangle(b, R.X, R.Y, R.Width, R.Height);
                return;
            }
            using (Pen p = MakePen())
            {
                if (Kind == RectKind.Ellipse)
                    g.DrawEllipse(p, R.X, R.Y, R.Width, R.Height);
                else
                {
                    p.LineJoin = LineJoin.Miter;
                    g.DrawRectangle(p, R.X, R.Y, R.Width, R.Height);
                }
            }
        }

        public override RectangleF Bounds
        {
            get
            {
                RectangleF b = R;
                // Box and ellipse outlines reach half of Width beyond R on each side, while
                // highlight and blur are bounded by R itself.
                if (Kind == RectKind.Box || Kind == RectKind.Ellipse)
                    b.Inflate(Width * 0.5f, Width * 0.5f);
                return b;
            }
        }

        public override bool HitTest(PointF p, float tol)
        {
            // Filled kinds are hit anywhere inside R and ignore the tolerance; outlined kinds are
            // hit only near their stroke.
            if (Kind == RectKind.Highlight || Kind == RectKind.Blur) return R.Contains(p);
            float tt = tol + Width * 0.5f;
            if (Kind == RectKind.Box)
            {
                // A box is hit inside R grown by tt but not inside R shrunk by tt. With R (0, 0,
                // 100, 50), tol 3 and Width 4, tt is 5, so (2, 25) hits and (50, 25) misses. If
                // shrinking collapses the inner rectangle, the whole grown rectangle counts.
                RectangleF outer = R; outer.Inflate(tt, tt);
                if (!outer.Contains(p)) return false;
                RectangleF inner = R; inner.Inflate(-tt, -tt);
                return inner.Width <= 0 || inner.Height <= 0 || !inner.Contains(p);
            }
            // ellipse: normalised distance
            float rx = R.Width / 2f, ry = R.Height / 2f;
            // Radii under half a pixel fall back to simple containment, which avoids dividing by a
            // near-zero radius.
            if (rx < 0.5f || ry < 0.5f) return R.Contains(p);
            float cx = R.X + rx, cy = R.Y + ry;
            float nx = (p.X - cx) / rx, ny = (p.Y - cy) / ry;
            float d = (float)Math.Sqrt(nx * nx + ny * ny);
            // d is 1 on the outline, and |d - 1| times the smaller radius approximates the
            // distance in pixels. With rx 50 and ry 20, a point 22 px below the centre has d 1.1
            // and a distance of 2.
            return Math.Abs(d - 1f) * Math.Min(rx, ry) <= tt;
        }

        public override void Move(float dx, float dy)
        {
            R = new RectangleF(R.X + dx, R.Y + dy, R.Width, R.Height);
        }

        public override Shape Clone()
        {
            // The clone gets no blur cache and builds its own on its first Draw.
            var s = new RectShape();
            CopyBase(s);
            s.Kind = Kind; s.R = R;
            return s;
        }
    }

    internal class TextShape : Shape
    {
        public PointF Pos;
        public string Text = "";
        public float FontPx = 24f;

        public override void Draw(Graphics g, Bitmap src)
        {
            // Empty text draws nothing, yet Measure substitutes "M", so the shape still has bounds
            // and stays selectable.
            if (Text.Length == 0) return;
            using (Font f = Gfx.TextFont(FontPx))
            using (StringFormat fmt = Gfx.Fmt())
            using (var b = new SolidBrush(Color))
                g.DrawString(Text, f, b, Pos, fmt);
        }

        public SizeF Measure()
        {
            string s = Text.Length == 0 ? "M" : Text;
            using (Font f = Gfx.TextFont(FontPx))
            using (StringFormat fmt = Gfx.Fmt())
                return Gfx.Scratch.MeasureString(s, f, 100000, fmt);
        }

        public override RectangleF Bounds
        {
            get { SizeF s = Measure(); return new RectangleF(Pos.X - 2, Pos.Y - 2, s.Width + 4, s.Height + 4); }
        }

        public override bool HitTest(PointF p, float tol)
        {
            RectangleF b = Bounds; b.Inflate(tol, tol); return b.Contains(p);
        }

        public override void Move(float dx, float dy)
        {
            Pos = new PointF(Pos.X + dx, Pos.Y + dy);
        }

        public override Shape Clone()
        {
            var s = new TextShape();
            CopyBase(s);
            s.Pos = Pos; s.Text = Text; s.FontPx = FontPx;
            return s;
        }
    }

    internal class StepShape : Shape
    {
        public PointF Center;
        public int Number = 1;
        public float Radius = 16f;

        public override void Draw(Graphics g, Bitmap src)
        {
            RectangleF circ = new RectangleF(Center.X - Radius, Center.Y - Radius, Radius * 2, Radius * 2);
            using (var b = new SolidBrush(Color)) g.FillEllipse(b, circ);
            // The label and ring are dark grey on a light fill and white otherwise. The ring is
            // 10% of Radius thick but at least 1.5, so Radius 16 gives 1.6.
            Color txt = Gfx.IsLight(Color) ? Color.FromArgb(60, 60, 60) : Color.White;
            using (var ring = new Pen(txt, Math.Max(1.5f, Radius * 0.1f)))
                g.DrawEllipse(ring, circ);
            string s = Number.ToString();
            // The font shrinks as the digit count grows: at Radius 16, one digit gets 20.8, two
            // get 16.8, and three or more get 13.6.
            float size = Radius * (s.Length > 2 ? 0.85f : (s.Length > 1 ? 1.05f : 1.3f));
            using (Font f = Gfx.TextFont(size))
            using (StringFormat sf = new StringFormat())
            using (var b = new SolidBrush(txt))
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                // The text box is nudged down by 4% of Radius.
                RectangleF tr = new RectangleF(circ.X, circ.Y + Radius * 0.04f, circ.Width, circ.Height);
                g.DrawString(s, f, b, tr, sf);
            }
        }

        public override RectangleF Bounds
        {
            get { return new RectangleF(Center.X - Radius - 2, Center.Y - Radius - 2, Radius * 2 + 4, Radius * 2 + 4); }
        }

        public override bool HitTest(PointF p, float tol)
        {
            return Gfx.Dist(p, Center) <= Radius + tol;
        }

        public override void Move(float dx, float dy)
        {
            Center = new PointF(Center.X + dx, Center.Y + dy);
        }

        public override Shape Clone()
        {
            var s = new StepShape();
            CopyBase(s);
            s.Center = Center; s.Number = Number; s.Radius = Radius;
            return s;
        }
    }

    internal static class Steps
    {
        /// <summary>
        /// Returns one above the highest existing step number, or 1 for an empty list. Gaps are not
        /// refilled, so 1, 2 and 5 give 6.
        /// </summary>
        public static int Next(IList<Shape> shapes)
        {
            int highest = 0;
            for (int i = 0; i < shapes.Count; i++)
            {
                StepShape t = shapes[i] as StepShape;
                if (t != null && t.Number > highest) highest = t.Number;
            }
            return highest + 1;
        }
    }
}
