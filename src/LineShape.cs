/*
 * Draws a straight mark from A to B, with an optional filled arrowhead at B. It also supplies the
 * bounds, hit test, move and clone that the canvas uses for selection and undo.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace LanmeTro
{
    /// <summary>Arrow or plain line.</summary>
    internal class LineShape : Shape
    {
        public PointF A, B;
        public bool Arrow;

        public override void Draw(Graphics g, Bitmap src)
        {
            float len = Gfx.Dist(A, B);
            if (len < 0.5f) return;
            using (Pen p = MakePen())
            {
                if (!Arrow) { g.DrawLine(p, A, B); return; }
                // Head length is max(12, 4.5 x width), capped at the line length; width 4 gives
                // 18. The shaft stops 70% of the way back into the head, so its round cap ends
                // inside the filled triangle.
                float head = Math.Max(12f, Width * 4.5f);
                if (head > len) head = len;
                float ux = (B.X - A.X) / len, uy = (B.Y - A.Y) / len;
                float px = -uy, py = ux;             // perpendicular
                float half = head * 0.5f;
                PointF baseC = new PointF(B.X - ux * head, B.Y - uy * head);
                PointF neck = new PointF(B.X - ux * head * 0.7f, B.Y - uy * head * 0.7f);
                g.DrawLine(p, A, neck);
                PointF[] tri = new PointF[3] {
                    B,
                    new PointF(baseC.X + px * half, baseC.Y + py * half),
                    new PointF(baseC.X - px * half, baseC.Y - py * half)
                };
                using (SolidBrush b = new SolidBrush(Color)) g.FillPolygon(b, tri);
            }
        }

        public override RectangleF Bounds
        {
            get
            {
                RectangleF r = Gfx.Norm(A, B);
                // Arrows pad by half the head size to cover its width.
                float pad = Arrow ? Math.Max(12f, Width * 4.5f) * 0.5f : Width * 0.5f;
                r.Inflate(pad, pad);
                return r;
            }
        }

        public override bool HitTest(PointF p, float tol)
        {
            // Pen half-width counts toward the hit, with 4 extra for arrows.
            return Gfx.SegDist(p, A, B) <= tol + Width * 0.5f + (Arrow ? 4f : 0f);
        }

        public override void Move(float dx, float dy)
        {
            A = new PointF(A.X + dx, A.Y + dy);
            B = new PointF(B.X + dx, B.Y + dy);
        }

        public override Shape Clone()
        {
            LineShape s = new LineShape();
            CopyBase(s);
            s.A = A; s.B = B; s.Arrow = Arrow;
            return s;
        }
    }
}
