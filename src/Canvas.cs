/*
 * Hosts an editable screenshot: it paints the bitmap scaled by a zoom factor and centred, then
 * draws the marks, the selection outline and the crop overlay on top in image coordinates. Mouse
 * handlers turn a press into a gesture chosen by the current tool: drawing a new mark, moving the
 * selected one, placing a step, opening text entry in an overlaid TextBox, or dragging a crop.
 * Points move between view and image space through Origin and zoom. Each finished edit pushes a
 * snapshot of the image plus cloned marks onto the history. That snapshot is taken either just
 * before the change (Record) or at the start of the gesture (RecordState). Most public actions
 * first close any open text box through CommitText, and StateChanged and Hint let the host refresh
 * its controls and status line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeTro
{
    /// <summary>The editing surface. Draws the screenshot and the marks over it.</summary>
    internal class Canvas : Panel
    {
        /// <summary>
        /// HitShape searches this list from the end, so the most recently added mark wins a click.
        /// Restore swaps in a different list object, so references to the list don't survive undo
        /// or redo.
        /// </summary>
        private List<Shape> shapes = new List<Shape>();
        /// <summary>
        /// Whole-document snapshots; because Snapshot clones every mark, later edits to live marks
        /// don't alter recorded states.
        /// </summary>
        private readonly History<DocState> hist = new History<DocState>(200);

        private Bitmap baseImg;
        /// <summary>
        /// View pixels per image pixel. Ctrl+wheel keeps it within 0.05 to 8, while auto-fit gives
        /// at most 1 and at least 0.05.
        /// </summary>
        private float zoom = 1f;
        /// <summary>
        /// While true, LayoutZoom recomputes zoom from the control size on every resize; ActualSize
        /// and Ctrl+wheel clear it.
        /// </summary>
        private bool autoFit = true;

        private ToolKind tool = ToolKind.Arrow;
        private Color color = Color.FromArgb(229, 57, 53);
        private float thick = 4f;
        private float fontPx = 24f;

        private Shape selected;          // selected, editable mark
        private DocState pending;        // state captured at the start of a gesture
        private Shape creating;          // a mark being drawn right now
        /// <summary>
        /// Image-space press point; the mark being drawn is rebuilt from it on every move, so Shift
        /// snapping is measured from here.
        /// </summary>
        private PointF anchor;
        /// <summary>
        /// True from a press on a mark with the Select tool until the button is released.
        /// </summary>
        private bool moving;
        /// <summary>
        /// Set once the drag passes the 2-pixel threshold in OnMouseMove; a plain click therefore
        /// records no undo step.
        /// </summary>
        private bool moved;
        /// <summary>
        /// Previous image point of a move; each move applies only the delta since this point.
        /// </summary>
        private PointF lastPt;

        private bool cropDragging;
        /// <summary>
        /// In image pixels; Rectangle.Empty means there is no crop waiting to be applied.
        /// </summary>
        public Rectangle PendingCrop = Rectangle.Empty;
        private PointF cropAnchor;
        /// <summary>
        /// The crop as it was before the current press, put back when the press turns out to be a
        /// click inside it.
        /// </summary>
        private Rectangle cropBefore;

        /// <summary>
        /// Non-null exactly while text is being edited; IsEditingText and CommitText rely on that.
        /// </summary>
        private TextBox tb;
        private TextShape editShape;
        /// <summary>
        /// True when editShape is not yet in shapes and must be added on commit.
        /// </summary>
        private bool editNew;
        /// <summary>
        /// Snapshot from BeginText, so one undo reverts the whole text edit.
        /// </summary>
        private DocState editBefore;

        public event EventHandler StateChanged;
        /// <summary>Sentence to show on the status line when a tool becomes active.</summary>
        public event Action<string> Hint;
        /// <summary>
        /// Set by every recorded change and by undo and redo; nothing here clears it.
        /// </summary>
        public bool Dirty;

        /// <summary>
        /// The canvas keeps the given bitmap as its current image and disposes whichever bitmap is
        /// current when the canvas is disposed.
        /// </summary>
        public Canvas(Bitmap image)
        {
            baseImg = image;
            // All painting happens in OnPaint with double buffering. ResizeRedraw repaints on
            // resize because centring depends on the client size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AutoScroll = true;
            BackColor = Color.FromArgb(52, 58, 64);
            Dock = DockStyle.Fill;
            UpdateCursor(false);
        }

        public Bitmap Image { get { return baseImg; } }
        public float Zoom { get { return zoom; } }
        public bool IsEditingText { get { return tb != null; } }
        public bool CanUndo { get { return hist.CanUndo; } }
        public bool CanRedo { get { return hist.CanRedo; } }
        public bool HasSelection { get { return selected != null; } }

        private void Changed() { if (StateChanged != null) StateChanged(this, EventArgs.Empty); }
        private void Say(string s) { if (Hint != null) Hint(s); }

        public ToolKind Tool
        {
            get { return tool; }
            set
            {
                // Closing text and dropping a pending crop first keeps a text box or crop from
                // outliving the tool that made it.
                CommitText();
                CancelCrop();
                tool = value;
                // Only the Select tool keeps a selection, so the property setters below stop
                // affecting marks after a switch.
                if (tool != ToolKind.Select) selected = null;
                UpdateCursor(false);
                Invalidate();
                Say(HintFor(tool));
                Changed();
            }
        }

        /// <summary>
        /// Sets the colour for new marks. If a mark is selected and its colour differs, an undo
        /// step is recorded first, so undo brings the old colour back.
        /// </summary>
        public Color DrawColor
        {
            get { return color; }
            set
            {
                color = value;
                if (selected != null && selected.Color != value)
                {
                    Record();
                    selected.Color = value;
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// Like DrawColor, but text and step marks are skipped, so a thickness change never touches
        /// them.
        /// </summary>
        public float Thickness
        {
            get { return thick; }
            set
            {
                thick = value;
                if (selected != null && !(selected is TextShape) && !(selected is StepShape) && selected.Width != value)
                {
                    Record();
                    selected.Width = value;
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// Applies to a selected text mark's size, or to a selected step's radius through
        /// StepRadius; any other selection only changes the default.
        /// </summary>
        public float FontPx
        {
            get { return fontPx; }
            set
            {
                fontPx = value;
                TextShape t = selected as TextShape;
                if (t != null && t.FontPx != value)
                {
                    Record();
                    t.FontPx = value;
                    Invalidate();
                }

                StepShape s = selected as StepShape;
                if (s != null)
                {
                    float r = StepRadius(value);
                    if (s.Radius != r)
                    {
                        Record();
                        s.Radius = r;
                        Invalidate();
                    }
                }
            }
        }

        /// <summary>A numbered step is sized from the text size, so 15 and 24 look different.</summary>
        private static float StepRadius(float fontPx)
        {
            // Example: 24 gives 15.6; 15 gives 9.75, which is raised to 10, so every size below
            // about 15.4 gives radius 10.
            return Math.Max(10f, fontPx * 0.65f);
        }

        /// <summary>
        /// Sent to the status line through Say each time Tool is set; an unlisted tool gives an
        /// empty hint.
        /// </summary>
        private static string HintFor(ToolKind t)
        {
            switch (t)
            {
                case ToolKind.Select: return "Click a mark to select it. Drag to move. Delete removes it.";
                case ToolKind.Arrow: return "Drag to draw an arrow. Hold Shift for straight angles.";
                case ToolKind.Line: return "Drag to draw a line. Hold Shift for straight angles.";
                case ToolKind.Box: return "Drag to draw a box. Hold Shift for a square.";
                case ToolKind.Ellipse: return "Drag to draw an ellipse. Hold Shift for a circle.";
                case ToolKind.Text: return "Click where the text goes. Enter finishes, Shift+Enter adds a line, Esc cancels.";
                case ToolKind.Step: return "Click to place the next numbered step.";
                case ToolKind.Highlight: return "Drag over text to highlight it.";
                case ToolKind.Blur: return "Drag over anything to hide. It is pixelated in the saved image.";
                case ToolKind.Crop: return "Drag the area to keep, then press Enter (or Apply crop). Esc cancels.";
                default: return "";
            }
        }

        // ---------- document state ----------

        private DocState Snapshot()
        {
            // The bitmap is shared by reference, not copied. ApplyCrop replaces baseImg with a new
            // bitmap instead of editing it, so an older snapshot's image stays as it was.
            DocState s = new DocState();
            s.Base = baseImg;
            s.Shapes = new List<Shape>();
            for (int i = 0; i < shapes.Count; i++) s.Shapes.Add(shapes[i].Clone());
            return s;
        }

        /// <summary>
        /// Adopts the snapshot's own list, clears the selection and any pending crop, and re-runs
        /// LayoutZoom because undoing a crop changes the image size.
        /// </summary>
        private void Restore(DocState s)
        {
            baseImg = s.Base;
            shapes = s.Shapes;
            selected = null;
            PendingCrop = Rectangle.Empty;
            LayoutZoom();
            Invalidate();
        }

        /// <summary>
        /// Snapshots the current state, so it must be called before the caller mutates anything.
        /// </summary>
        private void Record()
        {
            hist.Record(Snapshot());
            Dirty = true;
            Changed();
        }

        /// <summary>Record a change that already happened, using a snapshot taken before it.</summary>
        private void RecordState(DocState before)
        {
            hist.Record(before);
            Dirty = true;
            Changed();
        }

        public void Undo()
        {
            // An open text edit is committed first, so it becomes its own history step before
            // being undone.
            CommitText();
            if (!hist.CanUndo) return;
            // hist.Undo receives the current snapshot and returns the state to restore.
            Restore(hist.Undo(Snapshot()));
            Dirty = true;
            Changed();
        }

        public void Redo()
        {
            CommitText();
            if (!hist.CanRedo) return;
            Restore(hist.Redo(Snapshot()));
            Dirty = true;
            Changed();
        }

        public void DeleteSelected()
        {
            if (selected == null) return;
            // Recorded before removal, so undo brings the mark back.
            Record();
            shapes.Remove(selected);
            selected = null;
            Invalidate();
            Changed();
        }

        public Bitmap Flatten()
        {
            // Commits any open text edit so the output includes it.
            CommitText();
            return Renderer.Flatten(baseImg, shapes);
        }

        // ---------- coordinates ----------

        private PointF Origin()
        {
            float w = baseImg.Width * zoom, h = baseImg.Height * zoom;
            float ox = Math.Max(0, (ClientSize.Width - w) / 2f) + AutoScrollPosition.X;
            float oy = Math.Max(0, (ClientSize.Height - h) / 2f) + AutoScrollPosition.Y;
            return new PointF(ox, oy);
        }
        private PointF ToImage(Point p) { return Coords.ViewToImage(p, Origin(), zoom); }
        /// <summary>
        /// Inverse of ToImage's mapping. Example: origin (200, 0) at zoom 2 maps image point (10,
        /// 5) to (220, 10).
        /// </summary>
        private PointF ToView(PointF p)
        {
            PointF o = Origin();
            return new PointF(o.X + p.X * zoom, o.Y + p.Y * zoom);
        }

        public void Fit()
        {
            autoFit = true;
            LayoutZoom();
        }
        public void ActualSize()
        {
            autoFit = false;
            zoom = 1f;
            LayoutZoom();
        }

        /// <summary>
        /// Fit leaves a 24-pixel margin and never enlarges past 1. Example: a 824x624 control with
        /// a 1600x1200 image gives min(800/1600, 600/1200) = 0.5. AutoScrollMinSize is the scaled
        /// image size, so scrollbars appear only when it exceeds the client area.
        /// </summary>
        private void LayoutZoom()
        {
            if (baseImg == null) return;
            if (autoFit)
            {
                float ww = Math.Max(50, Width - 24), wh = Math.Max(50, Height - 24);
                zoom = Math.Min(1f, Math.Min(ww / baseImg.Width, wh / baseImg.Height));
                if (zoom < 0.05f) zoom = 0.05f;
            }
            AutoScrollMinSize = new Size((int)Math.Ceiling(baseImg.Width * zoom), (int)Math.Ceiling(baseImg.Height * zoom));
            Invalidate();
            Changed();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (autoFit) LayoutZoom();
        }

        protected override void OnScroll(ScrollEventArgs se)
        {
            // Any open text box is closed before scrolling, and the repaint follows the new
            // origin.
            CommitText();
            base.OnScroll(se);
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                CommitText();
                autoFit = false;
                // Each wheel event scales by 1.15 whatever its Delta size, e.g. 1 to 1.15 or 1 to
                // about 0.87. Clearing autoFit stops the next resize from undoing the zoom.
                float nz = zoom * (e.Delta > 0 ? 1.15f : 1f / 1.15f);
                zoom = Math.Max(0.05f, Math.Min(8f, nz));
                LayoutZoom();
            }
            else
            {
                base.OnMouseWheel(e);
            }
        }

        // ---------- drawing ----------

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (baseImg == null) return;

            PointF o = Origin();
            // After these transforms, everything below draws in image coordinates until
            // ResetTransform.
            g.TranslateTransform(o.X, o.Y);
            g.ScaleTransform(zoom, zoom);
            // Bicubic when shrinking; nearest-neighbour when magnifying, so pixels stay crisp.
            g.InterpolationMode = zoom < 1f
                ? System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic
                : System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            // Half offset lines pixel centres up for the image only; marks draw with the default
            // offset.
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(baseImg, new Rectangle(0, 0, baseImg.Width, baseImg.Height));
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Default;

            Renderer.DrawShapes(g, baseImg, shapes, editShape);

            // The mark being dragged is not in shapes yet, so it is drawn on its own.
            if (creating != null) creating.Draw(g, baseImg);

            if (selected != null)
            {
                RectangleF b = selected.Bounds;
                // Dividing by zoom keeps the 3-pixel padding and 1.5-pixel pens the same size on
                // screen at any zoom.
                b.Inflate(3f / zoom, 3f / zoom);
                using (Pen outer = new Pen(Color.White, 1.5f / zoom))
                using (Pen inner = new Pen(Color.FromArgb(20, 148, 136), 1.5f / zoom) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                {
                    g.DrawRectangle(outer, b.X, b.Y, b.Width, b.Height);
                    // A white line under the dashed teal one keeps the outline visible on dark and
                    // light backgrounds.
                    g.DrawRectangle(inner, b.X, b.Y, b.Width, b.Height);
                }
            }

            if (!PendingCrop.IsEmpty)
            {
                Rectangle r = PendingCrop;
                using (SolidBrush dim = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
                {
                    // Darkens the bands above, below, left and right of the crop, leaving the kept
                    // area bright.
                    g.FillRectangle(dim, 0, 0, baseImg.Width, r.Y);
                    g.FillRectangle(dim, 0, r.Bottom, baseImg.Width, baseImg.Height - r.Bottom);
                    g.FillRectangle(dim, 0, r.Y, r.X, r.Height);
                    g.FillRectangle(dim, r.Right, r.Y, baseImg.Width - r.Right, r.Height);
                }
                using (Pen p = new Pen(Brand.TealLight, 2f / zoom))
                    g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);

                // The size label is drawn in screen pixels above the crop's top-left corner, or
                // just inside it when there is no room at the top.
                g.ResetTransform();
                string label = r.Width + " x " + r.Height;
                PointF vp = ToView(new PointF(r.X, r.Y));
                using (Font f = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel))
                using (SolidBrush back = new SolidBrush(Color.FromArgb(220, 11, 31, 42)))
                {
                    SizeF s = g.MeasureString(label, f);
                    float top = vp.Y - s.Height - 4;
                    if (top < 0) top = vp.Y + 4;
                    g.FillRectangle(back, vp.X, top, s.Width + 8, s.Height + 2);
                    g.DrawString(label, f, Brushes.White, vp.X + 4, top + 1);
                }
            }
        }

        // ---------- mouse ----------

        private void UpdateCursor(bool overShape)
        {
            if (tool == ToolKind.Select) Cursor = overShape ? Cursors.SizeAll : Cursors.Default;
            else if (tool == ToolKind.Text) Cursor = Cursors.IBeam;
            else Cursor = Cursors.Cross;
        }

        private Shape HitShape(PointF p)
        {
            // Six screen pixels converted to image units: at zoom 2 this is 3 image pixels.
            float tol = 6f / zoom;
            for (int i = shapes.Count - 1; i >= 0; i--)
                if (shapes[i].HitTest(p, tol)) return shapes[i];
            return null;
        }

        private static PointF Snap45(PointF a, PointF b)
        {
            // Rounds the drag angle to the nearest multiple of 45 degrees and keeps its length.
            // Example: offset (10, 3) is about 16.7 degrees, which rounds to 0, so the endpoint
            // lands about 10.44 to the right of a.
            float dx = b.X - a.X, dy = b.Y - a.Y;
            double ang = Math.Atan2(dy, dx);
            double step = Math.PI / 4.0;
            double snapped = Math.Round(ang / step) * step;
            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            return new PointF(a.X + (float)(Math.Cos(snapped) * len), a.Y + (float)(Math.Sin(snapped) * len));
        }

        private static PointF Square(PointF a, PointF b)
        {
            // Uses the longer side for both and keeps each sign. Example: offset (10, -4) gives
            // (a.X + 10, a.Y - 10).
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float m = Math.Max(Math.Abs(dx), Math.Abs(dy));
            return new PointF(a.X + (dx < 0 ? -m : m), a.Y + (dy < 0 ? -m : m));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || baseImg == null) return;
            // Focus lets keyboard shortcuts reach the canvas, and CommitText closes any open text
            // box before a new gesture starts.
            Focus();
            CommitText();
            PointF p = ToImage(e.Location);

            switch (tool)
            {
                case ToolKind.Select:
                    // A click on empty space clears the selection.
                    selected = HitShape(p);
                    if (selected != null)
                    {
                        // One snapshot before the drag, so a single undo reverts the whole move.
                        pending = Snapshot();
                        moving = true;
                        moved = false;
                        lastPt = p;
                    }
                    Invalidate();
                    Changed();
                    break;

                case ToolKind.Arrow:
                case ToolKind.Line:
                {
                    pending = Snapshot();
                    anchor = p;
                    // Both ends start at the press point; OnMouseMove then moves B. Capture keeps
                    // move and up events coming even outside the control.
                    creating = new LineShape { Color = color, Width = thick, Arrow = (tool == ToolKind.Arrow), A = p, B = p };
                    Capture = true;
                    break;
                }
                case ToolKind.Box:
                case ToolKind.Ellipse:
                case ToolKind.Highlight:
                case ToolKind.Blur:
                {
                    pending = Snapshot();
                    anchor = p;
                    creating = new RectShape
                    {
                        Color = color,
                        Width = thick,
                        Kind = tool == ToolKind.Box ? RectKind.Box : tool == ToolKind.Ellipse ? RectKind.Ellipse : tool == ToolKind.Highlight ? RectKind.Highlight : RectKind.Blur,
                        R = new RectangleF(p.X, p.Y, 0, 0)
                    };
                    Capture = true;
                    break;
                }
                case ToolKind.Step:
                {
                    DocState before = Snapshot();
                    // The step is added at once and recorded with a snapshot taken just before it.
                    shapes.Add(new StepShape { Color = color, Center = p, Radius = StepRadius(fontPx), Number = Steps.Next(shapes) });
                    RecordState(before);
                    Invalidate();
                    break;
                }
                case ToolKind.Text:
                {
                    // The new text mark is not added here; CommitText adds it only if text was
                    // typed.
                    BeginText(new TextShape { Color = color, FontPx = fontPx, Pos = p }, true);
                    break;
                }
                case ToolKind.Crop:
                {
                    // The second press of a double-click leaves the crop as the first click left it,
                    // so the double-click can apply it.
                    if (e.Clicks > 1) break;
                    cropDragging = true;
                    cropAnchor = p;
                    // The previous crop is kept and then cleared, so a new drag starts from
                    // nothing.
                    cropBefore = PendingCrop;
                    PendingCrop = Rectangle.Empty;
                    Capture = true;
                    Changed();
                    break;
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (baseImg == null) return;
            PointF p = ToImage(e.Location);
            // Shift is read on every move, so pressing or releasing it mid-drag switches snapping.
            bool shift = (ModifierKeys & Keys.Shift) == Keys.Shift;

            if (creating != null)
            {
                if (creating is LineShape)
                {
                    LineShape ls = (LineShape)creating;
                    ls.B = shift ? Snap45(anchor, p) : p;
                }
                else if (creating is RectShape)
                {
                    RectShape rs = (RectShape)creating;
                    PointF q = shift ? Square(anchor, p) : p;
                    // Norm keeps width and height positive when dragging up or left.
                    rs.R = Gfx.Norm(anchor, q);
                }
                Invalidate();
            }
            else if (moving && selected != null)
            {
                float dx = p.X - lastPt.X, dy = p.Y - lastPt.Y;
                // Moves under 2 screen pixels (|dx|+|dy|) are ignored until the drag starts.
                // lastPt is not updated meanwhile, so small moves add up. Example: at zoom 0.5, an
                // image delta of (2, 1) gives 1.5, which is ignored.
                if (!moved && (Math.Abs(dx * zoom) + Math.Abs(dy * zoom)) < 2f) return;
                moved = true;
                selected.Move(dx, dy);
                lastPt = p;
                Invalidate();
            }
            else if (cropDragging)
            {
                Rectangle r = CropMath.FromPoints(cropAnchor, p);
                // Clipped to the image so the crop never reaches past its edges.
                PendingCrop = Rectangle.Intersect(r, new Rectangle(0, 0, baseImg.Width, baseImg.Height));
                Invalidate();
            }
            else if (tool == ToolKind.Select)
            {
                // Hover feedback: a move cursor over a mark.
                UpdateCursor(HitShape(p) != null);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            Capture = false;

            if (creating != null)
            {
                // Lines shorter than 4 screen pixels and boxes under 3 on either side are dropped
                // with no undo step, so a stray click adds nothing.
                bool big = false;
                if (creating is LineShape)
                {
                    LineShape ls = (LineShape)creating;
                    big = Gfx.Dist(ls.A, ls.B) >= 4f / zoom;
                }
                else if (creating is RectShape)
                {
                    RectShape rs = (RectShape)creating;
                    big = rs.R.Width >= 3f / zoom && rs.R.Height >= 3f / zoom;
                }
                if (big)
                {
                    shapes.Add(creating);
                    // The snapshot from the press, taken before the mark existed.
                    RecordState(pending);
                }
                creating = null;
                pending = null;
                Invalidate();
            }
            else if (moving)
            {
                moving = false;
                // A press without a real drag records nothing.
                if (moved) RecordState(pending);
                pending = null;
            }
            else if (cropDragging)
            {
                cropDragging = false;
                // A crop under CropMath.MinSize on either side counts as a click. A click inside
                // the pending crop keeps it; elsewhere the crop is cleared.
                if (PendingCrop.Width < CropMath.MinSize || PendingCrop.Height < CropMath.MinSize)
                    PendingCrop = cropBefore.Contains(Point.Truncate(cropAnchor)) ? cropBefore : Rectangle.Empty;
                else
                    Say("Press Enter to apply the crop, Esc to cancel.");
                Invalidate();
                Changed();
            }
        }

        /// <summary>
        /// With Select, double-clicking a text mark opens it for editing; with Crop, a double-click
        /// applies the pending crop.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (tool == ToolKind.Select)
            {
                TextShape ts = HitShape(ToImage(e.Location)) as TextShape;
                if (ts != null)
                {
                    selected = ts;
                    BeginText(ts, false);
                }
            }
            else if (tool == ToolKind.Crop && !PendingCrop.IsEmpty)
            {
                ApplyCrop();
            }
        }

        public bool HasPendingCrop { get { return !PendingCrop.IsEmpty; } }

        public void CancelCrop()
        {
            // Returns without raising StateChanged when there is nothing to cancel, as on most
            // tool switches.
            if (PendingCrop.IsEmpty && !cropDragging) return;
            cropDragging = false;
            PendingCrop = Rectangle.Empty;
            Invalidate();
            Changed();
        }

        public void ApplyCrop()
        {
            // An empty clamped crop only clears the overlay. Otherwise the image is cut, the marks
            // are shifted, and the step is recorded before LayoutZoom resizes the view; the old
            // bitmap stays in the snapshot for undo.
            Rectangle r = CropMath.Clamp(PendingCrop, baseImg.Size);
            PendingCrop = Rectangle.Empty;
            if (r.IsEmpty)
            {
                Invalidate();
                Changed();
                return;
            }
            DocState before = Snapshot();
            Bitmap cut = ScreenGrab.Cut(baseImg, r);
            CropMath.ShiftShapes(shapes, r);
            baseImg = cut;
            selected = null;
            RecordState(before);
            LayoutZoom();
        }

        // ---------- text editing ----------

        private void BeginText(TextShape ts, bool isNew)
        {
            // Closes any previous edit first. editBefore is taken before anything changes; a new
            // mark is not in shapes yet.
            CommitText();
            editShape = ts;
            editNew = isNew;
            editBefore = Snapshot();

            tb = new TextBox();
            tb.Multiline = true;
            tb.WordWrap = false;
            tb.AcceptsReturn = true;
            tb.BorderStyle = BorderStyle.FixedSingle;
            // Scaled by zoom so the box text matches the mark's on-screen size.
            tb.Font = Gfx.TextFont(ts.FontPx * zoom);
            tb.ForeColor = ts.Color;
            // Dark background for light text colours and light background otherwise, using
            // Gfx.IsLight.
            tb.BackColor = Gfx.IsLight(ts.Color) ? Color.FromArgb(40, 44, 48) : Color.FromArgb(250, 250, 250);
            tb.Text = ts.Text;
            PointF vp = ToView(ts.Pos);
            // Placed 3 pixels up and left of the text's screen position.
            tb.Location = new Point((int)vp.X - 3, (int)vp.Y - 3);
            tb.KeyDown += TbKeyDown;
            // Leaving the box commits, so clicking elsewhere keeps the typed text.
            tb.Leave += delegate { CommitText(); };
            tb.TextChanged += delegate { SizeTextBox(); };
            Controls.Add(tb);
            SizeTextBox();
            tb.Focus();
            // Caret at the end for editing existing text.
            tb.SelectionStart = tb.Text.Length;
            Invalidate();
            Changed();
        }

        private void SizeTextBox()
        {
            if (tb == null) return;
            // Measures with the shared Fmt and no wrap width. "M" stands in for empty text and a
            // trailing space leaves room for the next character; the box is at least 40 wide.
            string t = tb.Text.Length == 0 ? "M" : tb.Text;
            SizeF s = Gfx.Scratch.MeasureString(t + " ", tb.Font, 100000, Gfx.Fmt());
            tb.Size = new Size(Math.Max((int)s.Width + 12, 40), (int)s.Height + 8);
        }

        private void TbKeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits; Shift+Enter falls through, and AcceptsReturn inserts a line break.
            // SuppressKeyPress keeps the key from reaching the box.
            if (e.KeyCode == Keys.Return && !e.Shift)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                CommitText();
                Focus();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                CancelText();
                Focus();
            }
        }

        private void CancelText()
        {
            if (tb == null) return;
            // tb is cleared before the box is removed, so the Leave handler, if it fires during
            // removal, finds no edit to commit.
            TextBox box = tb;
            tb = null;
            Controls.Remove(box);
            box.Dispose();
            editShape = null;
            editBefore = null;
            Invalidate();
            Changed();
        }

        public void CommitText()
        {
            if (tb == null) return;
            TextBox box = tb;
            tb = null;
            // Trailing line breaks and spaces are dropped before the cases below.
            string text = box.Text.TrimEnd('\r', '\n', ' ');
            Controls.Remove(box);
            box.Dispose();

            TextShape ts = editShape;
            DocState before = editBefore;
            editShape = null;
            editBefore = null;
            if (ts == null) return;

            // A new mark with text is added. An empty new mark is discarded without history. An
            // existing mark left empty is deleted, and changed text is updated. Unchanged text
            // records nothing.
            if (editNew)
            {
                if (text.Length > 0)
                {
                    ts.Text = text;
                    shapes.Add(ts);
                    RecordState(before);
                }
            }
            else if (text.Length == 0)
            {
                shapes.Remove(ts);
                if (ReferenceEquals(selected, ts)) selected = null;
                RecordState(before);
            }
            else if (text != ts.Text)
            {
                ts.Text = text;
                RecordState(before);
            }
            Invalidate();
            Changed();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes only the current image.
            if (disposing && baseImg != null)
            {
                baseImg.Dispose();
                baseImg = null;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>One undo step: the image and the marks over it.</summary>
    internal class DocState
    {
        /// <summary>
        /// Shared by reference with the canvas and other snapshots.
        /// </summary>
        public Bitmap Base;
        /// <summary>
        /// Clones owned by this snapshot; Restore hands this list to the canvas.
        /// </summary>
        public List<Shape> Shapes;
    }
}
