/*
 * Pixelates a rectangular region by giving each square block its pixels' mean colour, converts
 * between screen, bitmap and zoomed-view coordinates, computes crop rectangles, and keeps a
 * bounded undo/redo stack of caller-defined snapshots. Renderer paints blur rectangles first and
 * every other shape after them, and each blur rectangle reads its pixels from the source bitmap
 * passed in. Flatten runs that same pass over a fresh bitmap the size of the source, baking all
 * shapes into the image. History holds no reference to the editor: each undo or redo takes the
 * current state and returns the one to restore.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LanmeTro
{
    internal static class Pixelate
    {
        /// <summary>
        /// The result has zero width or height when r lies wholly outside the bitmap, and Apply
        /// uses that to return null.
        /// </summary>
        public static Rectangle Clip(Rectangle r, Size s)
        {
            return Rectangle.Intersect(r, new Rectangle(0, 0, s.Width, s.Height));
        }

        /// <summary>
        /// The block is a quarter of the shorter side, held between 12 and 40 pixels: 100x60 gives
        /// 15, 30x30 gives 7 raised to 12, and 400x200 gives 50 lowered to 40.
        /// </summary>
        public static int BlockFor(Rectangle r)
        {
            int b = Math.Min(r.Width, r.Height) / 4;
            if (b < 12) b = 12;
            if (b > 40) b = 40;
            return b;
        }

        // One block's colour is the ARITHMETIC mean of its pixels (not a resampled
        // interpolation), so an isolated bright/dark pixel is averaged away and can
        // never survive the blur. Every pixel in a block gets the same colour.
        public static Bitmap Apply(Bitmap src, Rectangle r, int block)
        {
            // Clipping first keeps the copy loops inside the bitmap. A region wholly off the image
            // yields null, which RectShape.Draw treats as nothing to paint. A block below 1
            // becomes 1, which leaves each pixel as it is.
            Rectangle clip = Clip(r, src.Size);
            if (clip.Width <= 0 || clip.Height <= 0) return null;
            if (block < 1) block = 1;

            // The whole bitmap is locked: libgdiplus writes a locked sub-rectangle back at (0,0)
            // on unlock, even read-only. Only clip's rows are copied out, so offsets below are
            // relative to clip's origin.
            BitmapData data = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int st = data.Stride;
            // Each clip row lands in buf at y*st, so buf keeps the source stride and buf column 0
            // holds source column clip.X. In memory the channels of Format32bppArgb lie in B, G,
            // R, A order.
            byte[] buf = new byte[Math.Abs(st) * clip.Height];
            for (int y = 0; y < clip.Height; y++)
                Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)(clip.Y + y) * st + clip.X * 4), buf, y * st, clip.Width * 4);
            src.UnlockBits(data);

            // Blocks tile from clip's top-left and are cut short at the edges. For example, width
            // 30 with block 12 gives columns 0, 12 and 24 with widths 12, 12 and 6, and each
            // partial block averages only its own pixels.
            for (int by = 0; by < clip.Height; by += block)
            {
                int bh = Math.Min(block, clip.Height - by);
                for (int bx = 0; bx < clip.Width; bx += block)
                {
                    int bw = Math.Min(block, clip.Width - bx);
                    long sa = 0, sr = 0, sg = 0, sb = 0;
                    for (int y = 0; y < bh; y++)
                    {
                        int off = (by + y) * st + bx * 4;
                        for (int x = 0; x < bw; x++)
                        {
                            sb += buf[off];
                            sg += buf[off + 1];
                            sr += buf[off + 2];
                            sa += buf[off + 3];
                            off += 4;
                        }
                    }
                    long n = (long)bw * bh;
                    // Integer division truncates: a 2x1 block with blue values 10 and 11 averages
                    // to 10.
                    byte ab = (byte)(sa / n), rb = (byte)(sr / n), gb = (byte)(sg / n), bb = (byte)(sb / n);
                    for (int y = 0; y < bh; y++)
                    {
                        int off = (by + y) * st + bx * 4;
                        for (int x = 0; x < bw; x++)
                        {
                            buf[off] = bb;
                            buf[off + 1] = gb;
                            buf[off + 2] = rb;
                            buf[off + 3] = ab;
                            off += 4;
                        }
                    }
                }
            }

            // The output is only clip's size, so the caller must place it at clip's position. Its
            // stride may differ from st, which is why rows are copied one at a time.
            Bitmap outp = new Bitmap(clip.Width, clip.Height, PixelFormat.Format32bppArgb);
            BitmapData od = outp.LockBits(new Rectangle(0, 0, clip.Width, clip.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // Copy row by row, honouring the destination stride.
            for (int y = 0; y < clip.Height; y++)
            {
                Marshal.Copy(buf, y * st, new IntPtr(od.Scan0.ToInt64() + (long)y * od.Stride), clip.Width * 4);
            }
            outp.UnlockBits(od);
            return outp;
        }
    }

    internal static class CropMath
    {
        public const int MinSize = 2;

        /// <summary>
        /// Flooring the minima and ceiling the maxima covers both points whichever way the drag
        /// went: (3.2, 5.7) and (1.5, 2.1) give X 1, Y 2, width 3 and height 4.
        /// </summary>
        public static Rectangle FromPoints(PointF a, PointF b)
        {
            int x = (int)Math.Floor(Math.Min(a.X, b.X));
            int y = (int)Math.Floor(Math.Min(a.Y, b.Y));
            int r = (int)Math.Ceiling(Math.Max(a.X, b.X));
            int bb = (int)Math.Ceiling(Math.Max(a.Y, b.Y));
            return new Rectangle(x, y, r - x, bb - y);
        }

        /// <summary>
        /// A result narrower or shorter than MinSize becomes Rectangle.Empty, and so does no
        /// overlap at all, so callers can test IsEmpty.
        /// </summary>
        public static Rectangle Clamp(Rectangle r, Size img)
        {
            Rectangle c = Rectangle.Intersect(r, new Rectangle(0, 0, img.Width, img.Height));
            if (c.Width < MinSize || c.Height < MinSize) return Rectangle.Empty;
            return c;
        }

        /// <summary>
        /// After a crop, crop's top-left becomes the new origin, so every shape moves by minus that
        /// offset to stay over the same pixels.
        /// </summary>
        public static void ShiftShapes(IList<Shape> shapes, Rectangle crop)
        {
            for (int i = 0; i < shapes.Count; i++)
                shapes[i].Move(-crop.X, -crop.Y);
        }
    }

    internal static class Coords
    {
        /// <summary>
        /// virt's origin maps to bitmap pixel (0, 0) and may be negative: with virt at (-1920, 0),
        /// screen point (-1900, 10) becomes bitmap (20, 10).
        /// </summary>
        public static Point ScreenToBitmap(Point p, Rectangle virt)
        {
            return new Point(p.X - virt.X, p.Y - virt.Y);
        }

        public static Rectangle ScreenToBitmap(Rectangle r, Rectangle virt)
        {
            return new Rectangle(r.X - virt.X, r.Y - virt.Y, r.Width, r.Height);
        }

        public static Rectangle BitmapToScreen(Rectangle r, Rectangle virt)
        {
            return new Rectangle(r.X + virt.X, r.Y + virt.Y, r.Width, r.Height);
        }

        /// <summary>
        /// Keeps only the part of a screen rectangle inside virt, which is empty if they don't
        /// overlap.
        /// </summary>
        public static Rectangle ClampToVirtual(Rectangle screen, Rectangle virt)
        {
            return Rectangle.Intersect(screen, virt);
        }

        public static PointF ViewToImage(Point v, PointF origin, float zoom)
        {
            // This inverts view = origin + image * zoom: with origin (10, 20) and zoom 2, view
            // point (30, 40) maps to image (10, 10).
            return new PointF((v.X - origin.X) / zoom, (v.Y - origin.Y) / zoom);
        }
    }

    // Generic undo/redo ledger. Stores opaque state snapshots; the caller decides
    // what a snapshot contains.
    internal class History<T>
    {
        private readonly int max;
        private readonly List<T> undo = new List<T>();
        private readonly List<T> redo = new List<T>();

        public History(int max) { this.max = max; }

        public bool CanUndo { get { return undo.Count > 0; } }
        public bool CanRedo { get { return redo.Count > 0; } }
        public int UndoCount { get { return undo.Count; } }
        public int RedoCount { get { return redo.Count; } }

        // Capture state BEFORE a mutation. Clears redo (a new branch) and caps depth.
        public void Record(T before)
        {
            undo.Add(before);
            // With max 3, a fourth Record drops the oldest entry, so the earliest state can no
            // longer be restored.
            if (undo.Count > max) undo.RemoveAt(0);
            redo.Clear();
        }

        /// <summary>
        /// Callers must check CanUndo first, because on an empty list the indexer throws. current
        /// goes onto redo so a later Redo can return to it, and the caller applies the returned
        /// snapshot.
        /// </summary>
        public T Undo(T current)
        {
            T prev = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            redo.Add(current);
            return prev;
        }

        /// <summary>
        /// Callers must check CanRedo first. current goes back onto undo, and the other redo
        /// entries stay available.
        /// </summary>
        public T Redo(T current)
        {
            T nxt = redo[redo.Count - 1];
            redo.RemoveAt(redo.Count - 1);
            undo.Add(current);
            return nxt;
        }
    }

    internal static class Renderer
    {
        /// <summary>
        /// In two passes, blur rectangles go first and then all other shapes in list order, so
        /// annotations always sit above pixelation whatever order they were added in. skip is
        /// matched by reference and left out of both passes; null leaves nothing out.
        /// </summary>
        public static void DrawShapes(Graphics g, Bitmap src, IList<Shape> shapes, Shape skip)
        {
            Gfx.Quality(g);
            for (int i = 0; i < shapes.Count; i++)
            {
                RectShape rs = shapes[i] as RectShape;
                if (rs != null && rs.Kind == RectKind.Blur && !ReferenceEquals(rs, skip))
                    rs.Draw(g, src);
            }
            for (int i = 0; i < shapes.Count; i++)
            {
                Shape s = shapes[i];
                if (s is RectShape && ((RectShape)s).Kind == RectKind.Blur) continue;
                if (ReferenceEquals(s, skip)) continue;
                s.Draw(g, src);
            }
        }

        // Renders the image with all shapes drawn onto a new bitmap.
        public static Bitmap Flatten(Bitmap src, IList<Shape> shapes)
        {
            Bitmap output = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            output.SetResolution(96f, 96f);                  // 1 px == 1 DIP at 100% scale
            using (Graphics g = Graphics.FromImage(output))
            {
                // SourceCopy writes the source pixels, alpha included, straight into the blank
                // output without blending. SourceOver is restored so strokes and the translucent
                // highlight blend over them. Blur shapes still sample src, not the output.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
                g.CompositingMode = CompositingMode.SourceOver;
                DrawShapes(g, src, shapes, null);
            }
            return output;
        }
    }
}
