/*
 * Builds a fixed-size help dialog that pairs each key or toolbar action with what it does. The
 * constructor walks the entry table once and lays out two labels per row. Each label is measured
 * with word wrap at its own column width, and y moves down by the taller of the two plus a gap.
 * The Close button then goes under the last row, and the window's client size is worked out from
 * the columns and the button's bottom edge.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MimeRex
{
    /// <summary>What each toolbar button and key of the main window does. Closes with its button or Esc.</summary>
    sealed class HelpForm : Form
    {
        /// <summary>
        /// Each entry is a pair: index 0 is the key or button, drawn bold on the left, and index 1
        /// is its description. A new row needs only a new pair, because the layout grows to fit.
        /// </summary>
        static readonly string[][] Entries =
        {
            new[] { "Refresh (F5)", "Reads the machine again. The category you are on stays selected." },
            new[] { "Save report...", "Writes one self-contained HTML report and opens it." },
            new[] { "Save text...", "Writes every category as plain text." },
            new[] { "Copy", "Copies the whole category shown." },
            new[] { "Ctrl+C", "Copies the selected rows - the whole view when no row is selected." },
            new[] { "Right-click, menu key, Shift+F10", "Opens the row menu: copy the cell, the selected rows or the whole category. The log has its own menu: copy a line or the whole log." },
            new[] { "Ctrl+F", "Goes to the find box, which searches every category at once." },
            new[] { "Esc", "Clears the find box and brings the category back." },
            new[] { "F1", "Opens this help." },
            new[] { "Restart as admin", "Starts again with administrator rights - adds SMART counters, TPM details and serial numbers." },
        };

        public HelpForm()
        {
            Text = "MimeRex - help";
            Font = new Font("Segoe UI", 9);
            BackColor = Palette.Plane;
            ForeColor = Palette.Ink;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            // Every length is in 96-dpi units scaled by Dpi.Px. At 144 dpi the key column is 300
            // pixels and the text column is 540.
            int left = Dpi.Px(16), keyW = Dpi.Px(200), textW = Dpi.Px(360), gap = Dpi.Px(12);
            int y = Dpi.Px(16);
            // The same bold font measures and draws the key text, so a wrapped key keeps the
            // height it was given.
            Font bold = new Font(Font, FontStyle.Bold);
            foreach (string[] entry in Entries)
            {
                // Each description wraps inside its column; the row is as tall as the longer side.
                int h = Math.Max(
                    TextRenderer.MeasureText(entry[0], bold, new Size(keyW, 0), TextFormatFlags.WordBreak).Height,
                    TextRenderer.MeasureText(entry[1], Font, new Size(textW, 0), TextFormatFlags.WordBreak).Height);
                Controls.Add(new Label { Text = entry[0], Font = bold, Bounds = new Rectangle(left, y, keyW, h) });
                Controls.Add(new Label { Text = entry[1], Bounds = new Rectangle(left + keyW + gap, y, textW, h) });
                y += h + Dpi.Px(8);
            }

            Button close = new Button { Text = "Close", DialogResult = DialogResult.OK };
            // The button's right edge lines up with the description column's right edge: the
            // column's end minus the button's own 90 units.
            close.SetBounds(left + keyW + gap + textW - Dpi.Px(90), y + Dpi.Px(8), Dpi.Px(90), Dpi.Px(28));
            Controls.Add(close);
            // Enter presses Close, and its DialogResult ends a modal ShowDialog.
            AcceptButton = close;
            // Esc presses the cancel button, which closes the window.
            CancelButton = close;
            // The width repeats the left margin on the right side.
            ClientSize = new Size(left * 2 + keyW + gap + textW, close.Bottom + Dpi.Px(16));
        }
    }
}
