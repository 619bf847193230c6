/*
 * Runs a console self-check of the drawing, pixelation, crop, coordinate, undo history, step
 * numbering, flattening, capture and editor code, writing one PASS or FAIL line per check and then
 * a tally. Run opens the writer, calls each test group in a fixed order inside one try block, and
 * returns 0 only when no check failed. Every group reports through Check, which updates the shared
 * passed and failed counters, so o must be set before any group runs. The editor checks build a
 * real EditorForm around a Probe canvas, drive it with mouse, key and tool strip input, and
 * compare whole-image pixel arrays against Renderer.Flatten output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace LanmeTro {
    /// <summary>
    /// Checks the drawing, pixelation, crop and coordinate code.
    /// Prints PASS/FAIL lines and a summary.
    /// </summary>
    internal static class SelfTest {
        /// <summary>
        /// Writer that every check reports to; it is null until Run sets it from ConsoleOut.Open,
        /// so no test group may run before Run.
        /// </summary>
        static TextWriter o;
        /// <summary>
        /// Shared tallies for all checks; they are static and Run does not reset them, so a second
        /// Run in the same process adds to the first totals.
        /// </summary>
        static int passed, failed;

        static void Check(string name, bool ok, string detail) {
            if (ok) passed++; else failed++;
            // The detail is printed only for a failure and only when it is not null, e.g. "FAIL
            // box: left edge is red  (255,255,255)".
            o.WriteLine((ok ? "PASS  " : "FAIL  ") + name + (ok || detail == null ? "" : "  (" + detail + ")"));
        }

        /// <summary>A white canvas.</summary>
        static Bitmap White(int w, int h) {
            // 32-bit ARGB, so GetPixel here and LockBits in Pixels read the same format.
            var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b)) g.Clear(Color.White);
            return b;
        }

        /// <summary>
        /// The target bitmap itself is passed as the bitmap argument of DrawShapes; the blur check
        /// in TestPixelate passes a separate, untouched bitmap there instead.
        /// </summary>
        static void Render(Bitmap b, params Shape[] shapes) {
            using (var g = Graphics.FromImage(b))
                Renderer.DrawShapes(g, b, new List<Shape>(shapes), null);
        }

        /// <summary>
        /// Tolerance applies per channel and alpha is ignored; tol 0 demands an exact RGB match and
        /// is used where no antialiasing should reach.
        /// </summary>
        static bool Near(Color c, Color want, int tol) =>
            Math.Abs(c.R - want.R) <= tol && Math.Abs(c.G - want.G) <= tol && Math.Abs(c.B - want.B) <= tol;

        static string Rgb(Color c) => c.R + "," + c.G + "," + c.B;

        /// <summary>
        /// All groups run in one try, so an exception counts as a single failure and skips every
        /// group after it.
        /// </summary>
        public static int Run() {
            o = ConsoleOut.Open();
            o.WriteLine("LanmeTro self-test");
            try {
                TestShapes();
                TestPixelate();
                TestCrop();
                TestCoords();
                TestHistory();
                TestSteps();
                TestFlatten();
                TestCapture();
                TestEditor();
            } catch (Exception ex) {
                failed++;
                o.WriteLine("FAIL  unexpected exception: " + ex);
            }
            o.WriteLine(passed + " passed, " + failed + " failed");
            // Flushed so the summary reaches the console before the exit code is returned.
            o.Flush();
            return failed == 0 ? 0 : 1;
        }

        static void TestShapes() {
            var red = Color.FromArgb(255, 0, 0);
            var none = Color.White;

            // Box: the border is red, the inside and the outside stay white
            var b1 = White(100, 100);
            // The checks below expect a 4-wide border centred on the edge at x=20 to colour both
            // x=19 and x=20, so they sample one pixel on either side of the edge.
            var box = new RectShape { Kind = RectKind.Box, Color = red, Width = 4,
                                      R = new RectangleF(20, 20, 60, 40) };
            Render(b1, box);
            Check("box: left edge is red", Near(b1.GetPixel(19, 40), red, 8) && Near(b1.GetPixel(20, 40), red, 8), Rgb(b1.GetPixel(19, 40)));
            Check("box: top edge is red", Near(b1.GetPixel(50, 19), red, 8) && Near(b1.GetPixel(50, 20), red, 8), Rgb(b1.GetPixel(50, 19)));
            // Tolerance 0: the Box kind is only an outline, so an interior pixel must stay pure
            // white.
            Check("box: inside stays white", Near(b1.GetPixel(50, 40), none, 0), Rgb(b1.GetPixel(50, 40)));
            Check("box: outside stays white", Near(b1.GetPixel(5, 5), none, 0) && Near(b1.GetPixel(50, 70), none, 0), null);

            // Ellipse: the border is red, a corner of the box stays white
            var b2 = White(100, 100);
            var el = new RectShape { Kind = RectKind.Ellipse, Color = red, Width = 4,
                                     R = new RectangleF(20, 20, 60, 40) };
            Render(b2, el);
            // Tolerance 30 allows for antialiasing on the curve; at (21,21) the ellipse has
            // already curved away from the corner of its 60x40 box.
            Check("ellipse: top of the curve is red", Near(b2.GetPixel(50, 19), red, 30), Rgb(b2.GetPixel(50, 19)));
            Check("ellipse: corner of its box stays white", Near(b2.GetPixel(21, 21), none, 0), Rgb(b2.GetPixel(21, 21)));
            Check("ellipse: centre stays white", Near(b2.GetPixel(50, 40), none, 0), null);

            // Line: on the line it is red, off it stays white
            var b3 = White(100, 100);
            var line = new LineShape { Color = red, Width = 4, A = new PointF(10, 50), B = new PointF(90, 50) };
            Render(b3, line);
            // The 4-wide horizontal line at y=50 is expected to cover both y=49 and y=50.
            Check("line: mid-line is red", Near(b3.GetPixel(50, 49), red, 8) && Near(b3.GetPixel(50, 50), red, 8), Rgb(b3.GetPixel(50, 49)));
            Check("line: off the line is white", Near(b3.GetPixel(50, 60), none, 0), null);

            // Arrow: the shaft is red, the head is wider than the shaft
            var b4 = White(100, 100);
            var ar = new LineShape { Color = red, Width = 4, Arrow = true, A = new PointF(10, 50), B = new PointF(90, 50) };
            Render(b4, ar);
            Check("arrow: shaft is red", Near(b4.GetPixel(40, 50), red, 8), Rgb(b4.GetPixel(40, 50)));
            // A 4-wide shaft around y=50 does not reach y=55, so red there at x=75 but white at
            // x=40 shows the head near the tip at x=90 spreading wider than the shaft.
            Check("arrow: head is wider than the shaft",
                Near(b4.GetPixel(75, 55), red, 30) && Near(b4.GetPixel(40, 55), none, 0),
                Rgb(b4.GetPixel(75, 55)) + " / " + Rgb(b4.GetPixel(40, 55)));
            Check("arrow: nothing past the tip", Near(b4.GetPixel(95, 50), none, 0), null);

            // Highlight: a translucent block, so it tints instead of covering
            var b5 = White(100, 100);
            // The colour is given fully opaque, yet the check below expects white to show through,
            // with blue between 60 and 250 over a white B of 255, so the Highlight kind must draw
            // it translucent.
            var hi = new RectShape { Kind = RectKind.Highlight, Color = Color.FromArgb(253, 216, 53),
                                     R = new RectangleF(10, 10, 50, 20) };
            Render(b5, hi);
            var hp = b5.GetPixel(30, 20);
            Check("highlight: translucent over white", hp.B < 250 && hp.B > 60 && hp.R > 240, Rgb(hp));
            Check("highlight: outside untouched", Near(b5.GetPixel(70, 20), none, 0), null);

            // Step: a filled circle with its number on it
            var b6 = White(100, 100);
            var blue = Color.FromArgb(30, 136, 229);
            // Radius 16 around (50,50): (62,50) lies inside the disc, (80,50) lies outside, and
            // the 12x16 area around the centre is where the white digit is looked for.
            var st = new StepShape { Color = blue, Center = new PointF(50, 50), Radius = 16, Number = 7 };
            Render(b6, st);
            Check("step: circle body is filled", Near(b6.GetPixel(62, 50), blue, 12), Rgb(b6.GetPixel(62, 50)));
            Check("step: number is drawn in white", HasLight(b6, new Rectangle(44, 42, 12, 16)), null);
            Check("step: outside stays white", Near(b6.GetPixel(80, 50), none, 0), null);

            // Text: draws inside the measured bounds
            var b7 = White(200, 60);
            var tx = new TextShape { Color = Color.Black, FontPx = 24, Pos = new PointF(10, 10), Text = "Hello" };
            Render(b7, tx);
            // Uses the shape's own Bounds, rounded; more than 40 dark pixels there shows the text
            // landed where Bounds says it is.
            Check("text: draws dark pixels inside its bounds",
                CountDark(b7, Rectangle.Round(tx.Bounds)) > 40, CountDark(b7, Rectangle.Round(tx.Bounds)).ToString());
            Check("text: far corner stays white", Near(b7.GetPixel(190, 55), none, 0), null);

            // Clone is independent, hit test agrees with what is drawn
            var copy = box.Clone(); copy.Move(5, 5);
            // Clone must return a separate shape: moving the copy by (5,5) gives X=25 while box
            // stays at 20.
            Check("clone is independent of the original", ((RectShape)copy).R.X == 25 && box.R.X == 20, null);
            // With tolerance 4, a point on the left border hits and the centre misses, so a box is
            // expected to be hit only near its outline.
            Check("hit test: box border hit, centre miss",
                box.HitTest(new PointF(20, 40), 4) && !box.HitTest(new PointF(50, 40), 4), null);
            // (50,52) is 2 pixels from the line at y=50, within tolerance 4, while (50,70) is 20
            // away.
            Check("hit test: line near hit, far miss",
                line.HitTest(new PointF(50, 52), 4) && !line.HitTest(new PointF(50, 70), 4), null);
        }

        /// <summary>True if any pixel in a region is close to white (the step number).</summary>
        static bool HasLight(Bitmap b, Rectangle r) {
            // GetPixel throws outside the bitmap, so r must lie inside it; the step check passes a
            // 12x16 area well inside the 100x100 canvas.
            for (int y = r.Y; y < r.Bottom; y++)
                for (int x = r.X; x < r.Right; x++) {
                    var c = b.GetPixel(x, y);
                    if (c.R > 200 && c.G > 200 && c.B > 200) return true;
                }
            return false;
        }

        static int CountDark(Bitmap b, Rectangle r) {
            int n = 0;
            // Clipping r to the bitmap first keeps GetPixel in range when a shape's Bounds reach
            // past the edge.
            r.Intersect(new Rectangle(0, 0, b.Width, b.Height));
            for (int y = r.Y; y < r.Bottom; y++)
                for (int x = r.X; x < r.Right; x++) {
                    var c = b.GetPixel(x, y);
                    if (c.R < 100 && c.G < 100 && c.B < 100) n++;
                }
            return n;
        }

        static void TestPixelate() {
            // A checkerboard of black and white pixels
            var src = new Bitmap(60, 40, PixelFormat.Format32bppArgb);
            // Alternating pixels make any block with an even pixel count exactly half black and
            // half white.
            for (int y = 0; y < 40; y++)
                for (int x = 0; x < 60; x++)
                    src.SetPixel(x, y, (x + y) % 2 == 0 ? Color.Black : Color.White);

            var rect = new Rectangle(10, 5, 30, 20);
            // Block size 10 over a 30x20 area gives a 3x2 grid, which the loop below checks block
            // by block against each block's top-left pixel.
            var pixelated = Pixelate.Apply(src, rect, 10);
            Check("pixelate: result is exactly the rectangle", pixelated != null && pixelated.Width == 30 && pixelated.Height == 20, null);

            // Every 10x10 block is a single colour
            bool blocksOk = true;
            for (int by = 0; by < 20; by += 10)
                for (int bx = 0; bx < 30; bx += 10) {
                    var c0 = pixelated.GetPixel(bx, by);
                    for (int y = by; y < by + 10; y++)
                        for (int x = bx; x < bx + 10; x++)
                            if (pixelated.GetPixel(x, y) != c0) blocksOk = false;
                }
            Check("pixelate: each 10x10 block is one colour", blocksOk, null);

            // The block colour is the average of half black, half white
            var avg = pixelated.GetPixel(0, 0);
            // Half 0 and half 255 average to 127.5, so a mean that rounds or truncates lands on
            // 127 or 128; the 120 to 135 range leaves some margin.
            Check("pixelate: block colour is the average (mid grey)", avg.R >= 120 && avg.R <= 135, Rgb(avg));

            // Blur: pixels inside the rectangle change, outside do not
            var b = (Bitmap)src.Clone();
            // The blur is drawn into a copy while src stays unchanged, so every pixel outside
            // (10,5,30,20) can be compared against the original.
            var blur = new RectShape { Kind = RectKind.Blur, R = new RectangleF(10, 5, 30, 20) };
            // src, not b, is passed as the bitmap argument while g draws into b.
            using (var g = Graphics.FromImage(b))
                Renderer.DrawShapes(g, src, new List<Shape> { blur }, null);
            bool outside = true;
            for (int y = 0; y < 40; y++)
                for (int x = 0; x < 60; x++) {
                    // Half-open bounds as in Rectangle: x 10 to 39 and y 5 to 24 count as inside.
                    bool inside = x >= 10 && x < 40 && y >= 5 && y < 25;
                    if (!inside && b.GetPixel(x, y) != src.GetPixel(x, y)) outside = false;
                }
            var px = b.GetPixel(20, 15);
            Check("pixelate: pixels outside the rectangle are untouched", outside, null);
            // A replaced pixel must be an even grey, with R equal to G, near the 127 average
            // rather than the checkerboard's 0 or 255.
            Check("pixelate: pixels inside are replaced", px.R > 100 && px.R < 160 && px.R == px.G, Rgb(px));

            // Running off the edge is clipped, not an error
            var clipped = Pixelate.Apply(src, new Rectangle(-20, -10, 50, 30), 8);
            // (-20,-10,50,30) meets the 60x40 image in (0,0,30,20), so the result is 30x20 rather
            // than the requested size.
            Check("pixelate: rectangle hanging off the image is clipped",
                clipped != null && clipped.Width == 30 && clipped.Height == 20, null);
            // A rectangle with no overlap gives null rather than an empty bitmap.
            Check("pixelate: rectangle fully outside gives nothing",
                Pixelate.Apply(src, new Rectangle(100, 100, 20, 20), 8) == null, null);
            // BlockFor is clamped to 12 to 40: a 10x10 area gets the floor of 12 and a 900x900
            // area the ceiling of 40.
            Check("pixelate: block size stays between 12 and 40",
                Pixelate.BlockFor(new Rectangle(0, 0, 10, 10)) == 12 &&
                Pixelate.BlockFor(new Rectangle(0, 0, 900, 900)) == 40, null);
        }

        static void TestCrop() {
            // The Clamp checks cut against this 200x100 size: (-30,-10,100,50) keeps x 0 to 70 and
            // y 0 to 40, and (150,80,100,100) keeps 50x20. Fractional points round outward: 10.4
            // and 20.6 floor to 10 and 20, and 30.2 and 40.1 ceil to 31 and 41, giving 21x21.
            var img = new Size(200, 100);

            // Direction does not matter, it always gives the same rectangle
            Check("crop: drag in any direction gives the same rectangle",
                CropMath.FromPoints(new PointF(50, 60), new PointF(10, 20)) == new Rectangle(10, 20, 40, 40) &&
                CropMath.FromPoints(new PointF(10, 20), new PointF(50, 60)) == new Rectangle(10, 20, 40, 40), null);

            // Fractional view coordinates round outward so no slice of the capture is lost
            Check("crop: fractional drag rounds outward",
                CropMath.FromPoints(new PointF(10.4f, 20.6f), new PointF(30.2f, 40.1f)) == new Rectangle(10, 20, 21, 21), null);

            // Clamping and the minimum size guard
            Check("crop: clamped to the image",
                CropMath.Clamp(new Rectangle(-30, -10, 100, 50), img) == new Rectangle(0, 0, 70, 40), null);
            Check("crop: overhang on the far side is clamped",
                CropMath.Clamp(new Rectangle(150, 80, 100, 100), img) == new Rectangle(150, 80, 50, 20), null);
            Check("crop: fully outside gives empty", CropMath.Clamp(new Rectangle(300, 300, 10, 10), img).IsEmpty, null);
            // A 1-pixel-wide sliver lies inside the image but is expected to fall under the
            // minimum size and come back empty.
            Check("crop: sliver under the minimum gives empty", CropMath.Clamp(new Rectangle(0, 0, 1, 50), img).IsEmpty, null);

            // Shapes keep their place on the picture after the cut
            var shapes = new List<Shape>();
            var step = new StepShape { Center = new PointF(60, 50) };
            var line = new LineShape { A = new PointF(40, 30), B = new PointF(100, 30) };
            shapes.Add(step); shapes.Add(line);
            // Shifting by the crop origin (40,20) moves the step at (60,50) to (20,30) and line A
            // at (40,30) to (0,10), and turns B.X 100 into 60.
            CropMath.ShiftShapes(shapes, new Rectangle(40, 20, 100, 60));
            Check("crop: shapes keep their place on the picture",
                step.Center == new PointF(20, 30) && line.A == new PointF(0, 10) && line.B.X == 60, null);

            // The cut itself copies exactly the rectangle
            var src = White(200, 100);
            // The red pixel at (45,25) sits 5 right of and 5 below the cut origin (40,20), so it
            // must appear at (5,5) in the cut.
            src.SetPixel(45, 25, Color.Red);
            var cut = ScreenGrab.Cut(src, new Rectangle(40, 20, 100, 60));
            // The pixel is compared with Color.FromArgb rather than Color.Red, because GetPixel
            // returns an unnamed colour and Color equality also compares the name.
            Check("crop: cut bitmap has the right size and content",
                cut.Width == 100 && cut.Height == 60 && cut.GetPixel(5, 5) == Color.FromArgb(255, 255, 0, 0),
                Rgb(cut.GetPixel(5, 5)));
        }

        static void TestCoords() {
            // One monitor on the left of the primary: virtual origin -1920, and
            // the whole virtual desktop is 5760 x 1280 high.
            var vs = new Rectangle(-1920, -200, 5760, 1280);

            // ScreenToBitmap subtracts the virtual origin: (0,0) minus (-1920,-200) gives
            // (1920,200).
            Check("coords: virtual origin maps to bitmap (0,0)",
                Coords.ScreenToBitmap(new Point(-1920, -200), vs) == new Point(0, 0), null);
            Check("coords: primary origin maps to (1920,200)",
                Coords.ScreenToBitmap(new Point(0, 0), vs) == new Point(1920, 200), null);

            // A region that spans the two monitors
            var region = new Rectangle(-500, -100, 800, 600);
            // The region's corner (-500,-100) moves by the same (1920,200) to (1420,100), and its
            // size is unchanged.
            var bmp = Coords.ScreenToBitmap(region, vs);
            Check("coords: region spanning two monitors", bmp == new Rectangle(1420, 100, 800, 600), bmp.ToString());
            // BitmapToScreen adds the origin back, so the round trip must return the original
            // region. In the clamp check after it, (-2500,900,1000,500) keeps x from -1920 to
            // -1500 (420 wide) and y from 900 to the desktop bottom at 1080 (180 high).
            Check("coords: round trip back to screen", Coords.BitmapToScreen(bmp, vs) == region, null);

            // Clamping a drag that ran off the desktop
            Check("coords: selection clamped to the desktop",
                Coords.ClampToVirtual(new Rectangle(-2500, 900, 1000, 500), vs) == new Rectangle(-1920, 900, 420, 180), null);

            // With the virtual origin at (0,0) the mapping is the identity, so (2000,1500) stays
            // where it is.
            var vs150 = new Rectangle(0, 0, 4800, 1620);
            Check("coords: 150% layout, point on second monitor",
                Coords.ScreenToBitmap(new Point(2000, 1500), vs150) == new Point(2000, 1500), null);

            // View to image at 50% zoom: image = (view - offset) / zoom
            var off = new PointF(30, 20);
            // (130-30)/0.5 = 200 and (70-20)/0.5 = 100; at zoom 1 the same point gives (100,50).
            var im = Coords.ViewToImage(new Point(130, 70), off, 0.5f);
            Check("coords: view to image at 50% zoom with an offset", im.X == 200 && im.Y == 100, im.ToString());
            var im1 = Coords.ViewToImage(new Point(130, 70), off, 1f);
            Check("coords: view to image at 100%", im1.X == 100 && im1.Y == 50, null);
        }

        static void TestHistory() {
            // A depth of 3 caps the undo stack.
            var h = new History<int>(3);
            Check("history: starts empty", !h.CanUndo && !h.CanRedo, null);

            // The live value stays with the caller and is passed into Undo, which returns the
            // earlier state and keeps the passed value for Redo: Undo(3) gives 2, and a later Redo
            // gives 3 back.
            h.Record(1); h.Record(2);
            int v = 3;
            v = h.Undo(v);                      // back to 2
            Check("history: undo returns the previous state", v == 2 && h.CanRedo, v.ToString());
            v = h.Undo(v);                      // back to 1
            Check("history: undo again", v == 1 && !h.CanUndo, v.ToString());
            v = h.Redo(v); Check("history: redo returns the undone state", v == 2, v.ToString());
            v = h.Redo(v); Check("history: redo to the latest", v == 3 && !h.CanRedo, v.ToString());

            // A new change after undo clears the redo stack
            h.Undo(v);
            // Recording after an undo is expected to drop the redo entry that undo left.
            h.Record(99);
            Check("history: a new change clears redo", !h.CanRedo, null);

            // Depth is capped
            h.Record(4); h.Record(5); h.Record(6);
            // Without the cap, Records 4, 5 and 6 would leave five entries (1, 99, 4, 5, 6), so
            // UndoCount must stay at 3.
            Check("history: depth is capped", h.UndoCount == 3, h.UndoCount.ToString());
        }

        static void TestFlatten() {
            var bmp = White(120, 80);
            var shapes = new List<Shape>();
            var box = new RectShape { Kind = RectKind.Box, Color = Color.FromArgb(30, 136, 229), Width = 4,
                                      R = new RectangleF(20, 20, 60, 30) };
            shapes.Add(box);
            // Flatten is expected to return a new bitmap: the box border appears in flat while bmp
            // stays white at the same point.
            var flat = Renderer.Flatten(bmp, shapes);
            Check("flatten: same size as the capture", flat.Width == 120 && flat.Height == 80, null);
            // (20,35) lies on the left border of the box (20,20,60,30).
            Check("flatten: shapes are drawn into the output", Near(flat.GetPixel(20, 35), Color.FromArgb(30, 136, 229), 12), Rgb(flat.GetPixel(20, 35)));
            Check("flatten: original capture is not modified", Near(bmp.GetPixel(20, 35), Color.White, 0), null);

            shapes.Clear();
            var blank = Renderer.Flatten(bmp, shapes);
            // With no shapes, the result must match the capture exactly at the sampled point.
            Check("flatten: no shapes gives an identical picture", blank.GetPixel(20, 35) == bmp.GetPixel(20, 35), null);
        }

        static void TestSteps() {
            var shapes = new List<Shape>();
            Check("steps: first number is 1", Steps.Next(shapes) == 1, null);
            // Each step takes Next before it is added, so the numbers grow 1, 2, 3.
            for (int i = 0; i < 3; i++) shapes.Add(new StepShape { Number = Steps.Next(shapes) });
            Check("steps: numbers run 1, 2, 3",
                ((StepShape)shapes[0]).Number == 1 && ((StepShape)shapes[1]).Number == 2 && ((StepShape)shapes[2]).Number == 3, null);
            Check("steps: next is 4", Steps.Next(shapes) == 4, null);

            // Deleting the most recent step frees its number for reuse
            shapes.RemoveAt(2);
            // With steps 1 and 2 left, Next gives 3 again.
            Check("steps: deleting the last one reuses its number", Steps.Next(shapes) == 3, null);

            // Other shapes do not count
            shapes.Add(new TextShape());
            // A TextShape in the list leaves the result at 3.
            Check("steps: other shapes do not count", Steps.Next(shapes) == 3, null);
        }

        static void TestCapture() {
            // Only the sizes are compared, so the check depends on the live desktop layout but not
            // on what is shown on it.
            var shot = ScreenGrab.Full();
            Check("capture: the whole virtual desktop", shot.Size == SystemInformation.VirtualScreen.Size, shot.Size.ToString());
        }

        /// <summary>A canvas whose mouse handlers the checks call, in view pixels.</summary>
        class Probe : Canvas {
            public Probe(Bitmap b) : base(b) { }
            /// <summary>
            /// Down, move and up in that order, as the canvas sees a real drag; equal start and end
            /// points make it a click.
            /// </summary>
            public void Drag(int x1, int y1, int x2, int y2) {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
                OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
            }
            /// <summary>
            /// A full click first, then a second press carrying click count 2 and the double-click
            /// event, in the order Windows Forms raises them for a double-click.
            /// </summary>
            public void DoubleClickAt(int x, int y) {
                Drag(x, y, x, y);
                var e = new MouseEventArgs(MouseButtons.Left, 2, x, y, 0);
                OnMouseDown(e);
                OnMouseDoubleClick(e);
                OnMouseUp(e);
            }
        }

        /// <summary>
        /// The editor on a 400x300 checkerboard in a smaller window at 100%, so view and image
        /// pixels are the same.
        /// </summary>
        static EditorForm Editor(out Probe c) {
            // A checkerboard, so any mark changes some pixels whatever colour it draws in.
            var img = new Bitmap(400, 300, PixelFormat.Format32bppArgb);
            for (int y = 0; y < 300; y++)
                for (int x = 0; x < 400; x++)
                    img.SetPixel(x, y, (x + y) % 2 == 0 ? Color.Black : Color.White);
            var f = new EditorForm(c = new Probe(img));
            // Shown first so the form has a handle and a layout before its size is set.
            f.Show();
            f.WindowState = FormWindowState.Normal;
            // The 300x240 client area is smaller than the 400x300 image.
            f.ClientSize = new Size(300, 240);
            c.ActualSize();
            // Processes queued window messages so layout and painting settle before any check
            // reads pixels.
            Application.DoEvents();
            return f;
        }

        /// <summary>
        /// Dirty is cleared before Close so the form closes as though its marks were saved.
        /// </summary>
        static void Close(EditorForm f, Probe c) { c.Dirty = false; f.Close(); }

        /// <summary>The tool strip item with this text, or the one a given number of places after it.</summary>
        static ToolStripItem Item(EditorForm f, string text, int after = 0) {
            // Searches each ToolStrip placed directly on the form and returns the first item whose
            // Text matches; after picks a neighbour, e.g. Item(f, "Width", 1) is the combo box
            // just after the Width label.
            foreach (Control ctl in f.Controls) {
                var ts = ctl as ToolStrip;
                if (ts == null) continue;
                for (int i = 0; i < ts.Items.Count; i++)
                    if (ts.Items[i].Text == text) return ts.Items[i + after];
            }
            return null;
        }

        static void Click(EditorForm f, string text) { Item(f, text).PerformClick(); }

        /// <summary>A key as the message loop hands it to the focused control.</summary>
        static void Key(Control c, Keys k) {
            // 0x100 is WM_KEYDOWN with the key code as wParam; PreProcessMessage gives it the same
            // preprocessing a keystroke gets before dispatch.
            var m = Message.Create(c.Handle, 0x100, (IntPtr)(int)k, IntPtr.Zero);
            c.PreProcessMessage(ref m);
        }

        /// <summary>
        /// Enter in the open text box. Key events come only from the window system, so its
        /// protected handler is called as a keystroke would call it.
        /// </summary>
        static void Enter(Canvas c) {
            // The open text box is taken to be the canvas's first child control, and Enter is sent
            // to it directly.
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(c.Controls[0], new object[] { new KeyEventArgs(Keys.Enter) });
        }

        /// <summary>Pixels of the image with its marks, row by row.</summary>
        static int[] Flat(Canvas c) {
            using (var b = c.Flatten()) return Pixels(b);
        }

        static int[] Pixels(Bitmap b) {
            // Rows are copied one at a time because Stride can exceed Width*4; each int holds one
            // pixel's ARGB value.
            var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var px = new int[b.Width * b.Height];
            for (int y = 0; y < b.Height; y++)
                System.Runtime.InteropServices.Marshal.Copy(new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), px, y * b.Width, b.Width);
            b.UnlockBits(d);
            return px;
        }

        /// <summary>True when the canvas shows exactly these marks over its image.</summary>
        static bool Same(Canvas c, List<Shape> marks) {
            // Builds the expected picture from the canvas's own image and the given marks, then
            // requires zero differing pixels against the canvas's flattened output.
            using (var want = Renderer.Flatten(c.Image, marks))
                return Diff(Pixels(want), Flat(c), Rectangle.Empty, false) == 0;
        }

        /// <summary>How many pixels differ inside r, or outside it when inside is false, in a 400-wide image.</summary>
        static int Diff(int[] a, int[] b, Rectangle r, bool inside) {
            int n = 0;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i] && r.Contains(i % 400, i / 400) == inside) n++;
            return n;
        }

        static void TestEditor() {
            Probe c;
            var f = Editor(out c);
            // The baseline with no marks, used later by the Text and saved-blur checks.
            var start = Flat(c);

            // A drag shorter than the minimum adds nothing
            c.Drag(10, 10, 11, 11);
            // The undo state, Dirty and the Undo button must all stay unchanged.
            Check("editor: a too-small drag adds no mark", !c.CanUndo && !c.Dirty && !Item(f, "Undo").Enabled, null);

            // Each drawing tool's button, then a drag in its own cell, marks that cell
            string[] tools = { "Arrow", "Line", "Box", "Ellipse", "Highlight", "Blur" };
            var missing = "";
            for (int i = 0; i < tools.Length; i++) {
                Click(f, tools[i]);
                var before = Flat(c);
                // Cells are 60x50 on a 90-pixel grid, three per row: i=5 (Blur) lands at
                // (200,110), the area the Undo check below expects to change.
                var cell = new Rectangle(20 + (i % 3) * 90, 20 + (i / 3) * 90, 60, 50);
                c.Drag(cell.X, cell.Y, cell.Right, cell.Bottom);
                // A tool counts as missing if its button is not checked, the canvas Tool name
                // differs, or fewer than 50 pixels changed inside its cell.
                if (!((ToolStripButton)Item(f, tools[i])).Checked || c.Tool.ToString() != tools[i] ||
                    Diff(before, Flat(c), cell, true) < 50) missing += tools[i] + " ";
            }
            Check("editor: each drawing tool adds its mark", missing == "", missing);

            // Undo and Redo through their buttons
            var all = Flat(c);
            Click(f, "Undo");
            // Undo must change the last cell, the blur, and enable Redo; after Redo the picture
            // must equal all exactly and Redo must be disabled again.
            bool undone = Diff(all, Flat(c), new Rectangle(200, 110, 60, 50), true) > 0 && Item(f, "Redo").Enabled;
            Click(f, "Redo");
            Check("editor: Undo removes the last mark and Redo brings it back",
                undone && Diff(all, Flat(c), Rectangle.Empty, false) == 0 && !Item(f, "Redo").Enabled, null);
            Close(f, c);

            // Text: a click opens a box; typed text and Enter commit a mark, an empty box adds none
            f = Editor(out c);
            Click(f, "Text");
            // A click opens a text box; Enter on it while it is still empty must close it and
            // leave nothing to undo.
            c.Drag(30, 30, 30, 30);
            Enter(c);
            bool empty = !c.IsEditingText && !c.CanUndo;
            c.Drag(30, 30, 30, 30);
            bool open = c.IsEditingText;
            // The box's Text is set directly, and Enter then commits it.
            c.Controls[0].Text = "Hi";
            Enter(c);
            Check("editor: Text click, typing and Enter commit a mark; an empty box adds none",
                empty && open && !c.IsEditingText && c.CanUndo && Diff(start, Flat(c), new Rectangle(30, 30, 30, 30), true) > 20, null);
            Close(f, c);

            // Steps number themselves 1, 2, 3
            f = Editor(out c);
            Click(f, "Step");
            var steps = new List<Shape>();
            for (int i = 1; i <= 3; i++) {
                c.Drag(50 * i, 50, 50 * i, 50);
                // The expected radius is 24*0.65 = 15.6, and each number matches its click order.
                steps.Add(new StepShape { Color = c.DrawColor, Center = new PointF(50 * i, 50), Radius = 24 * 0.65f, Number = i });
            }
            Check("editor: Step clicks number 1, 2, 3", Same(c, steps), null);
            Close(f, c);

            // Select and drag moves a mark; the Delete key removes it
            f = Editor(out c);
            Click(f, "Box");
            c.Drag(40, 40, 100, 90);
            Click(f, "Select");
            // (40,60) is on the box's left edge; dragging it to (80,100) moves the box
            // (40,40,60,50) by (40,40) to (80,80).
            c.Drag(40, 60, 80, 100);
            bool moved = Same(c, new List<Shape> { new RectShape { Kind = RectKind.Box, Color = c.DrawColor, R = new RectangleF(80, 80, 60, 50) } });
            // Delete removes the selected box, leaving no marks and one more step to undo.
            Key(c, Keys.Delete);
            Check("editor: Select drags a mark and Delete removes it", moved && Same(c, new List<Shape>()) && c.CanUndo, null);
            Close(f, c);

            // Colour, width and size change the selected mark; Undo restores each
            f = Editor(out c);
            var red = c.DrawColor;
            Click(f, "Box");
            c.Drag(40, 40, 100, 90);
            Click(f, "Step");
            c.Drag(200, 60, 200, 60);
            var marked = Flat(c);
            Click(f, "Select");
            // A click on the box's left edge selects it, so the colour and width set next apply to
            // the box.
            c.Drag(40, 60, 40, 60);
            c.DrawColor = Color.Blue;
            ((ToolStripComboBox)Item(f, "Width", 1)).SelectedItem = 12f;
            // Selects the step before Size changes; the step keeps the original red because the
            // colour changed while the box was selected.
            c.Drag(200, 60, 200, 60);
            ((ToolStripComboBox)Item(f, "Size", 1)).SelectedItem = 48f;
            // The expected step radius is 48*0.65 = 31.2.
            bool styled = Same(c, new List<Shape> {
                new RectShape { Kind = RectKind.Box, Color = Color.Blue, Width = 12, R = new RectangleF(40, 40, 60, 50) },
                new StepShape { Color = red, Center = new PointF(200, 60), Radius = 48 * 0.65f } });
            // Three style changes were made (colour, width and size), so three Undo clicks must
            // return the picture to marked.
            for (int i = 0; i < 3; i++) Click(f, "Undo");
            Check("editor: colour, width and size change the selected mark, Undo restores it",
                styled && Diff(marked, Flat(c), Rectangle.Empty, false) == 0, null);
            Close(f, c);

            // A crop drag: Esc cancels it, Enter cuts the image and the marks follow
            f = Editor(out c);
            Click(f, "Box");
            c.Drag(100, 100, 160, 140);
            Click(f, "Crop");
            // A 200x150 crop from (50,50); Escape must drop it and keep the 400x300 image.
            c.Drag(50, 50, 250, 200);
            Key(c, Keys.Escape);
            bool kept = !c.HasPendingCrop && c.Image.Size == new Size(400, 300);
            c.Drag(50, 50, 250, 200);
            // Enter applies the crop, so the box drawn at (100,100) moves by (-50,-50) to (50,50).
            Key(c, Keys.Enter);
            Check("editor: Esc cancels a crop, Enter cuts the image and shifts the marks",
                kept && c.Image.Size == new Size(200, 150) &&
                Same(c, new List<Shape> { new RectShape { Kind = RectKind.Box, Color = red, R = new RectangleF(50, 50, 60, 40) } }), null);
            // Undo must restore both the image size and the box's place.
            Click(f, "Undo");
            Check("editor: Undo of a crop brings back the whole image and the marks' places",
                c.Image.Size == new Size(400, 300) &&
                Same(c, new List<Shape> { new RectShape { Kind = RectKind.Box, Color = red, R = new RectangleF(100, 100, 60, 40) } }), null);
            c.Drag(50, 50, 250, 200);
            // (120,120) lies inside the pending crop from (50,50) to (250,200).
            c.DoubleClickAt(120, 120);
            Check("editor: a double-click inside a dragged crop applies it", c.Image.Size == new Size(200, 150), c.Image.Size.ToString());
            Close(f, c);

            // A blur, saved: the PNG is the flattened image, and only the blur's rectangle changed
            f = Editor(out c);
            Click(f, "Blur");
            // Blurs (100,80) to (220,160), a 120x80 area of 9600 pixels; the check below expects
            // over 1000 of them changed and none outside it.
            c.Drag(100, 80, 220, 160);
            string path = Path.Combine(Path.GetTempPath(), "lanmetro-selftest.png");
            // Dirty is read before saving so the check can see Save clear it.
            bool dirty = c.Dirty;
            f.Save(path);
            int[] saved;
            // The PNG is loaded inside using so the file is released before File.Delete.
            using (var png = new Bitmap(path)) saved = Pixels(png);
            File.Delete(path);
            var blurred = new Rectangle(100, 80, 120, 80);
            Check("editor: a saved blur changes only its rectangle",
                Diff(start, saved, blurred, false) == 0 && Diff(start, saved, blurred, true) > 1000, null);
            Check("editor: Save writes the flattened image as PNG and clears Dirty",
                dirty && !c.Dirty && Diff(Flat(c), saved, Rectangle.Empty, false) == 0, null);
            Close(f, c);
        }
    }
}
