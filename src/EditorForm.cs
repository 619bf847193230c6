/*
 * Builds the editor window around a given Canvas, turning tool-strip clicks and size choices into
 * Canvas property sets and method calls. The Canvas reports back through two events: Hint text
 * goes straight to the status line, and StateChanged makes UpdateState re-read the canvas to check
 * the active tool button, enable the edit buttons and show the zoom. Keyboard shortcuts and the
 * close prompt also check canvas state before acting. Saving flattens the canvas to a PNG and
 * clears its Dirty flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace LanmeTro
{
    /// <summary>The main window: the tool strip, the canvas and the status line.</summary>
    internal class EditorForm : Form
    {
        private readonly Canvas canvas;
        private readonly ToolStrip strip = new ToolStrip();
        /// <summary>
        /// Maps each tool to its button so UpdateState can check the one matching canvas.Tool.
        /// </summary>
        private readonly Dictionary<ToolKind, ToolStripButton> toolButtons = new Dictionary<ToolKind, ToolStripButton>();
        /// <summary>
        /// These buttons are kept so UpdateState can enable or disable them.
        /// </summary>
        private readonly ToolStripButton undoButton, redoButton, deleteButton, cropButton;
        private readonly ToolStripStatusLabel hintLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly ToolStripStatusLabel zoomLabel = new ToolStripStatusLabel();

        public EditorForm(Canvas canvas)
        {
            this.canvas = canvas;
            Text = "LanmeTro";
            // The bounds fill the screen where no window manager maximises the window.
            Bounds = Screen.PrimaryScreen.WorkingArea;
            WindowState = FormWindowState.Maximized;

            foreach (ToolKind kind in Enum.GetValues(typeof(ToolKind)))
            {
                // k is declared inside the loop so each button's delegate keeps its own tool
                // value.
                ToolKind k = kind;
                toolButtons[k] = AddButton(kind.ToString(), delegate { canvas.Tool = k; });
            }
            strip.Items.Add(new ToolStripSeparator());
            AddButton("Colour", delegate { PickColour(); });
            AddSizes("Width", new float[] { 2, 4, 6, 8, 12 }, 4f, delegate(float v) { canvas.Thickness = v; });
            AddSizes("Size", new float[] { 16, 24, 32, 48 }, 24f, delegate(float v) { canvas.FontPx = v; });
            strip.Items.Add(new ToolStripSeparator());
            undoButton = AddButton("Undo", delegate { canvas.Undo(); });
            redoButton = AddButton("Redo", delegate { canvas.Redo(); });
            deleteButton = AddButton("Delete", delegate { canvas.DeleteSelected(); });
            cropButton = AddButton("Apply crop", delegate { canvas.ApplyCrop(); });
            strip.Items.Add(new ToolStripSeparator());
            AddButton("Fit", delegate { canvas.Fit(); });
            AddButton("100%", delegate { canvas.ActualSize(); });
            AddButton("Save", delegate { SaveAs(); });

            StatusStrip status = new StatusStrip();
            status.Items.Add(hintLabel);
            status.Items.Add(zoomLabel);

            // Fill is added first so it takes the space the strips leave.
            Controls.Add(canvas);
            Controls.Add(strip);
            Controls.Add(status);

            canvas.Hint += delegate(string s) { hintLabel.Text = s; };
            // UpdateState reads every piece of state again on each event instead of tracking what
            // changed.
            canvas.StateChanged += delegate { UpdateState(); };
            // Setting the starting tool again shows its hint and the buttons' first state.
            canvas.Tool = canvas.Tool;
        }

        private ToolStripButton AddButton(string text, EventHandler click)
        {
            ToolStripButton b = new ToolStripButton(text) { DisplayStyle = ToolStripItemDisplayStyle.Text };
            b.Click += click;
            strip.Items.Add(b);
            return b;
        }

        private void AddSizes(string label, float[] sizes, float start, Action<float> set)
        {
            ToolStripComboBox box = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 50 };
            foreach (float s in sizes) box.Items.Add(s);
            // The start value is selected before the handler is attached, so set is not called for
            // it; the box only shows start. If start is not in sizes, nothing is selected.
            box.SelectedItem = start;
            // Items were added as boxed floats, so the cast unboxes them back.
            box.SelectedIndexChanged += delegate { set((float)box.SelectedItem); };
            strip.Items.Add(new ToolStripLabel(label));
            strip.Items.Add(box);
        }

        private void UpdateState()
        {
            foreach (KeyValuePair<ToolKind, ToolStripButton> tb in toolButtons)
                tb.Value.Checked = tb.Key == canvas.Tool;
            undoButton.Enabled = canvas.CanUndo;
            redoButton.Enabled = canvas.CanRedo;
            deleteButton.Enabled = canvas.HasSelection;
            cropButton.Enabled = canvas.HasPendingCrop;
            // Zoom is a factor: 1.234 becomes 123.4, which rounds to 123%.
            zoomLabel.Text = Math.Round(canvas.Zoom * 100) + "%";
        }

        private void PickColour()
        {
            // The dialog opens on the current colour, and cancelling leaves it unchanged.
            using (ColorDialog d = new ColorDialog { Color = canvas.DrawColor })
                if (d.ShowDialog(this) == DialogResult.OK) canvas.DrawColor = d.Color;
        }

        private void SaveAs()
        {
            // DefaultExt adds .png when the typed name has no extension.
            using (SaveFileDialog d = new SaveFileDialog { Filter = "PNG image|*.png", DefaultExt = "png" })
                if (d.ShowDialog(this) == DialogResult.OK) Save(d.FileName);
        }

        /// <summary>Writes the image with its marks as a PNG; the saved state is no longer dirty.</summary>
        public void Save(string path)
        {
            // Dirty is cleared only after Save returns, so a save that throws leaves it set.
            using (Bitmap b = canvas.Flatten()) b.Save(path, ImageFormat.Png);
            canvas.Dirty = false;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // While text is being typed, the text box handles its own Enter and Esc.
            if (!canvas.IsEditingText)
            {
                // Returning true marks the key as handled, so it is not processed further. Enter
                // and Escape are only taken while a crop is pending and otherwise go to the base
                // handler.
                if (keyData == Keys.Delete && canvas.HasSelection) { canvas.DeleteSelected(); return true; }
                if (keyData == Keys.Enter && canvas.HasPendingCrop) { canvas.ApplyCrop(); return true; }
                if (keyData == Keys.Escape && canvas.HasPendingCrop) { canvas.CancelCrop(); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The base call runs first so FormClosing subscribers are raised. The question is only
            // asked when Dirty is set. Answering No cancels the close, and Yes closes without
            // saving.
            base.OnFormClosing(e);
            if (canvas.Dirty && MessageBox.Show(this, "Discard the unsaved changes?", "LanmeTro",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                e.Cancel = true;
        }
    }
}
