/*
 * Static helpers used by the canvas and the marks: a lazily created measuring surface, the bold
 * text font, a typographic format, antialias settings, and point, segment and rectangle math.
 * Shape defines the contract every mark meets (draw, bounds, hit test, move, clone), which the
 * canvas uses for selection, dragging and undo snapshots.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace LanmeTro
{
    /// <summary>Shared drawing tools and helpers.</summary>
    internal static class Gfx
    {
        private static Bitmap scratchBmp;
        private static Graphics scratch;
        /// <summary>Graphics used only for measuring text.</summary>
        public static Graphics Scratch
        {
            get
            {
                // Created on first use and kept for the life of the process.
                if (scratch == null)
                {
                    scratchBmp = new Bitmap(1, 1);
                    scratch = Graphics.FromImage(scratchBmp);
                }
                return scratch;
            }
        }

        public static Font TextFont(float px)
        {
            // Floor of 4 pixels, e.g. 24-pixel text at zoom 0.1 gives 2.4, raised to 4. Each call
            // returns a new Font.
            if (px < 4) px = 4;
            return new Font("Segoe UI", px, FontStyle.Bold, GraphicsUnit.Pixel);
        }

        /// <summary>Shared by text layout, on screen and in the saved image.</summary>
        public static StringFormat Fmt()
        {
            // MeasureTrailingSpaces makes trailing spaces count in measured width; each call
            // returns a new instance.
            StringFormat f = new StringFormat(StringFormat.GenericTypographic);
            f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            return f;
        }

        public static void Quality(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.CompositingQuality = CompositingQuality.HighQuality;
        }

        /// <summary>Distance between two points.</summary>
        public static float Dist(PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Distance from a point to a segment.</summary>
        public static float SegDist(PointF p, PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float len2 = dx * dx + dy * dy;
            // A zero-length segment is treated as the point a.
            if (len2 < 0.0001f) return Dist(p, a);
            // Projects p onto the line and clamps to the ends. Example: a (0,0), b (10,0), p
            // (15,3) gives t 1.5, clamped to 1, distance about 5.83.
            float t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            return Dist(p, new PointF(a.X + t * dx, a.Y + t * dy));
        }

        /// <summary>
        /// Weighted brightness above 170. The default red (229, 57, 53) scores about 108, so it is
        /// dark.
        /// </summary>
        public static bool IsLight(Color c) { return 0.299 * c.R + 0.587 * c.G + 0.114 * c.B > 170; }

        /// <summary>Normalised rectangle between two points.</summary>
        public static RectangleF Norm(PointF a, PointF b)
        {
            float x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
            return new RectangleF(x, y, Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
        }
    }

    /// <summary>The program's own colours.</summary>
    internal static class Brand
    {
        /// <summary>A light teal beside the selection's teal (20, 148, 136).</summary>
        public static readonly Color TealLight = Color.FromArgb(77, 208, 196);
    }

    /// <summary>One mark drawn over the screenshot.</summary>
    internal abstract class Shape
    {
        public Color Color = Color.Red;
        public float Width = 4f;

        public abstract void Draw(Graphics g, Bitmap src);
        public abstract RectangleF Bounds { get; }
        public abstract bool HitTest(PointF p, float tol);
        public abstract void Move(float dx, float dy);
        public abstract Shape Clone();
        /// <summary>
        /// Copies the shared fields for Clone implementations.
        /// </summary>
        protected void CopyBase(Shape s) { s.Color = Color; s.Width = Width; }

        protected Pen MakePen()
        {
            return new Pen(Color, Width) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        }
    }
}
