using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace MimeRex
{
    /// <summary>
    /// The left list: one row per category with its icon, its name and, once a scan has run, its
    /// number of values. It is the window's table of contents.
    /// </summary>
    sealed class DarkCategoryList : ListBox
    {
        bool _showCounts;

        public DarkCategoryList()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = Dpi.Px(30);
            BackColor = Palette.Dark;
            ForeColor = Palette.DarkInk;
            BorderStyle = BorderStyle.None;
            IntegralHeight = false;
        }

        /// <summary>While on, each row shows its values: Count plus Extra.Count, as the status line counts them.</summary>
        public bool ShowCounts
        {
            get => _showCounts;
            set { _showCounts = value; Invalidate(); }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Items.Count) return;
            InfoSection section = Items[e.Index] as InfoSection;
            string name = section != null ? section.Name : Convert.ToString(Items[e.Index], CultureInfo.CurrentCulture);
            bool selected = (e.State & DrawItemState.Selected) != 0;
            Rectangle r = e.Bounds;
            using (var back = new SolidBrush(selected ? Palette.Selection : Palette.Dark))
                e.Graphics.FillRectangle(back, r);

            int pad = Dpi.Px(10), icon = Dpi.Px(16), countW = Dpi.Px(34);
            Icons.Draw(e.Graphics, name, new RectangleF(r.X + pad, r.Y + (r.Height - icon) / 2f, icon, icon), selected ? Color.White : Palette.Series);

            int textX = r.X + pad * 2 + icon;
            int textRight = r.Right - pad;
            if (_showCounts && section != null)
            {
                string count = (section.Count + (section.Extra == null ? 0 : section.Extra.Count)).ToString(CultureInfo.CurrentCulture);
                TextRenderer.DrawText(e.Graphics, count, Font, new Rectangle(textRight - countW, r.Y, countW, r.Height),
                    selected ? Color.White : Palette.DarkMuted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                textRight -= countW;
            }
            TextRenderer.DrawText(e.Graphics, name, Font, new Rectangle(textX, r.Y, Math.Max(0, textRight - textX), r.Height),
                selected ? Color.White : Palette.DarkInk, DarkListView.CellFlags);
        }
    }

    /// <summary>
    /// The table. Each item's Tag is its InfoRow: a header row is a group bar across the row, a
    /// wide row shows its first cell and then its second across the remaining columns, an alarm
    /// row is drawn in the critical colour.
    /// </summary>
    sealed class DarkListView : ListView
    {
        // One line of text, cut with an ellipsis: the table's cells, the category names and the find box's hint.
        internal const TextFormatFlags CellFlags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                                          | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;

        public DarkListView()
        {
            View = View.Details;
            FullRowSelect = true;
            MultiSelect = true;
            HideSelection = false;
            OwnerDraw = true;
            DoubleBuffered = true;
            BorderStyle = BorderStyle.None;
            HeaderStyle = ColumnHeaderStyle.Nonclickable;
            BackColor = Palette.Dark;
            ForeColor = Palette.DarkInk;
        }

        static Rectangle Inset(Rectangle r) => new Rectangle(r.X + Dpi.Px(6), r.Y, Math.Max(0, r.Width - Dpi.Px(8)), r.Height);

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            using (var back = new SolidBrush(Palette.DarkHeader))
                e.Graphics.FillRectangle(back, e.Bounds);
            TextRenderer.DrawText(e.Graphics, e.Header.Text, Font, Inset(e.Bounds), Palette.DarkMuted, CellFlags);
        }

        protected override void OnDrawItem(DrawListViewItemEventArgs e)
        {
            InfoRow row = e.Item.Tag as InfoRow;
            bool header = row != null && row.Kind == RowKind.Header;
            Rectangle r = e.Bounds;
            using (var back = new SolidBrush(e.Item.Selected ? Palette.Selection : header ? Palette.DarkHeader : Palette.Dark))
                e.Graphics.FillRectangle(back, r);
            if (row == null || !(header || row.Wide)) return;     // ordinary rows are drawn cell by cell

            Color ink = e.Item.Selected ? Color.White : header ? Palette.DarkMuted : Ink(row);
            if (header)
            {
                using (var bold = new Font(Font, FontStyle.Bold))
                    TextRenderer.DrawText(e.Graphics, row.Cell(0), bold, Inset(r), ink, CellFlags);
                return;
            }
            int first = Columns.Count > 0 ? Columns[0].Width : 0;
            TextRenderer.DrawText(e.Graphics, row.Cell(0), Font, Inset(new Rectangle(r.X, r.Y, first, r.Height)), ink, CellFlags);
            TextRenderer.DrawText(e.Graphics, row.Cell(1), Font, Inset(new Rectangle(r.X + first, r.Y, Math.Max(0, r.Width - first), r.Height)), ink, CellFlags);
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            InfoRow row = e.Item.Tag as InfoRow;
            if (row != null && (row.Kind == RowKind.Header || row.Wide)) return;    // drawn whole in OnDrawItem
            Color ink = e.Item.Selected ? Color.White : Ink(row);
            // The first cell's bounds can span the whole row; its text stays in its own column.
            Rectangle cell = e.ColumnIndex == 0 ? new Rectangle(e.Bounds.X, e.Bounds.Y, e.Header.Width, e.Bounds.Height) : e.Bounds;
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, Inset(cell), ink, CellFlags);
        }

        static Color Ink(InfoRow row) => row != null && row.Kind == RowKind.Alarm ? Palette.Critical : Palette.DarkInk;
    }

    /// <summary>The dark context menu of the table and the log, with shortcut texts beside the entries.</summary>
    sealed class DarkMenu : ContextMenuStrip
    {
        public DarkMenu()
        {
            Renderer = new DarkRenderer();
            BackColor = Palette.Dark;
            ForeColor = Palette.DarkInk;
            ShowImageMargin = false;
        }

        public ToolStripMenuItem Add(string text, string shortcutText, Action onClick)
        {
            var item = new ToolStripMenuItem(text) { ShortcutKeyDisplayString = shortcutText, ForeColor = Palette.DarkInk };
            item.Click += delegate { onClick(); };
            Items.Add(item);
            return item;
        }

        public void AddSeparator() => Items.Add(new ToolStripSeparator());

        /// <summary>Paints every part itself: Mono's renderer takes no colours from a colour table.</summary>
        sealed class DarkRenderer : ToolStripRenderer
        {
            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                using (var back = new SolidBrush(Palette.Dark)) e.Graphics.FillRectangle(back, e.AffectedBounds);
            }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
                using (var pen = new Pen(Palette.DarkGrid))
                    e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
            }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                bool lit = e.Item.Selected && e.Item.Enabled;
                using (var back = new SolidBrush(lit ? Palette.Selection : Palette.Dark))
                    e.Graphics.FillRectangle(back, new Rectangle(Point.Empty, e.Item.Size));
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                e.TextColor = e.Item.Enabled ? (e.Item.Selected ? Color.White : Palette.DarkInk) : Palette.DarkMuted;
                base.OnRenderItemText(e);
            }

            protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
            {
                int y = e.Item.Height / 2;
                using (var pen = new Pen(Palette.DarkGrid)) e.Graphics.DrawLine(pen, 4, y, e.Item.Width - 4, y);
            }
        }
    }

    /// <summary>A text box that shows a grey hint while it is empty.</summary>
    sealed class CueTextBox : TextBox
    {
        const int WM_PAINT = 0x000F;
        string _cue = "";

        public string Cue
        {
            get => _cue;
            set { _cue = value ?? ""; Invalidate(); }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The hint comes and goes with the first character, so the whole box is repainted.
            Invalidate();
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != WM_PAINT || Text.Length > 0 || _cue.Length == 0) return;
            using (Graphics g = CreateGraphics())
                TextRenderer.DrawText(g, _cue, Font, new Rectangle(Dpi.Px(2), 0, ClientSize.Width - Dpi.Px(2), ClientSize.Height),
                    Palette.Muted, DarkListView.CellFlags);
        }
    }
}
