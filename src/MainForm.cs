/*
 * Builds and runs the main window of a hardware-information tool. It shows a toolbar, a category
 * list beside a table, a strip of headline tiles, a log and a footer. StartScan reads a
 * HardwareSnapshot on a worker task and hands it to Apply on the UI thread. Apply fills the
 * category list and tiles, and ShowSelected puts either the chosen category or a cross-category
 * search into the table. The category list and the find box each change the other, so the shared
 * _quiet counter keeps their change handlers from firing while the other side is being rebuilt.
 * The same snapshot feeds the HTML report, the text export and the copy commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MimeRex
{
    // One window with everything the box knows about itself.  The left list is the
    // single source of truth: every row of it is a category that has data of its own,
    // so it doubles as the table of contents.  Pick a category and only that table is
    // on screen.
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Shown as the footer link text and handed to ReportBuilder before a report is built.
        /// SignatureLinkArea searches this string to decide which part of it is clickable.
        /// </summary>
        public const string Copyright = "(C) SOLTAVEX.NET";
        /// <summary>
        /// Opened by OpenWebsite through the shell, and named in that method's log line when
        /// opening fails.
        /// </summary>
        const string Website = "https://www.soltavex.example";

        // Shown in the footer and copied into the report, so it must be the same
        // string the rest of the app reports - read once from the assembly.
        internal static string VersionText
        {
            // Read on every access, not cached. A missing assembly version falls back to a fixed
            // text, and only Major.Minor.Build are shown, so a revision number never appears.
            get
            {
                Version v = typeof(MainForm).Assembly.GetName().Version;
                return v == null ? "v.1.0.0" : "v." + v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        // ---- toolbar
        readonly Button _btnRefresh = new Button { Text = "Refresh (F5)" };
        readonly Button _btnReport = new Button { Text = "Save report..." };
        readonly Button _btnText = new Button { Text = "Save text..." };
        readonly Button _btnCopy = new Button { Text = "Copy" };
        readonly Button _btnHelp = new Button { Text = "Help (F1)" };
        readonly Button _btnAdmin = new Button { Text = "Restart as admin", FlatStyle = FlatStyle.System };
        /// <summary>
        /// Read once when the form is built, so the admin button's visibility never changes while
        /// this window is open.
        /// </summary>
        readonly bool _elevated = HardwareReader.IsElevated();
        readonly SupportButton _support = new SupportButton();
        /// <summary>
        /// Its Text is both the search query and the switch between search mode and category mode
        /// in ShowSelected.
        /// </summary>
        readonly CueTextBox _find = new CueTextBox { Cue = "Find in every category..." };
        readonly Label _lblStatus = new Label { Text = "Reading the machine..." };
        readonly Label _lblMachine = new Label { Text = "" };

        // ---- main area
        readonly DarkCategoryList _cats = new DarkCategoryList { Dock = DockStyle.Fill };
        readonly DarkListView _list = new DarkListView { Dock = DockStyle.Fill };
        readonly TableLayoutPanel _tiles = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        readonly ListBox _log = new ListBox
        {
            Dock = DockStyle.Fill,
            BackColor = Palette.Dark,
            ForeColor = Color.FromArgb(210, 216, 226),
            BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 9),
            IntegralHeight = false,
            HorizontalScrollbar = true,
        };

        readonly ToolTip _tips = new ToolTip();

        // The fonts the tiles and their captions are drawn in; the main font is
        // assigned in the constructor.
        static readonly Font TileCaptionFont = new Font("Segoe UI", 8);

        // Context menus: the list and the log each share one dark menu.
        readonly DarkMenu _rowMenu = new DarkMenu();
        readonly DarkMenu _logMenu = new DarkMenu();
        /// <summary>
        /// Kept so ShowRowMenu can rename and enable this first row-menu entry each time the menu
        /// opens.
        /// </summary>
        ToolStripMenuItem _miCopyCell;
        /// <summary>
        /// Set by ShowRowMenu to the text of the cell that was right-clicked, then read by the Copy
        /// cell handler.
        /// </summary>
        string _cellUnderCursor = "";

        // Where each value sits in the tile row, so the lengths that crowd the panel
        // can shrink without losing the whole width of the window.
        readonly List<KeyValuePair<Label, Label>> _tileLabels = new List<KeyValuePair<Label, Label>>();
        /// <summary>
        /// Ordered from largest to smallest. LayoutTiles tries them in this order and stops at the
        /// first that fits, so reordering them changes which size wins.
        /// </summary>
        static readonly Font[] TileValueFonts =
        {
            new Font("Segoe UI", 10.5F, FontStyle.Bold),
            new Font("Segoe UI", 10.0F, FontStyle.Bold),
            new Font("Segoe UI", 9.5F, FontStyle.Bold),
            new Font("Segoe UI", 9.0F, FontStyle.Bold),
        };

        /// <summary>
        /// Null until the first scan finishes. Every action that needs data checks this and does
        /// nothing before then.
        /// </summary>
        HardwareSnapshot _snap;
        /// <summary>
        /// The section now in the table, which resize events use to size the columns again.
        /// </summary>
        InfoSection _shown;
        /// <summary>
        /// Set by StartScan and cleared by Apply, so a second F5 or Refresh during a scan is
        /// ignored.
        /// </summary>
        bool _scanning;
        /// <summary>
        /// The category to return to when a search is cleared or a rescan rebuilds the list.
        /// </summary>
        string _lastCategory = "Summary";
        int _quiet;     // >0 while a list is being rebuilt, so its change handlers stay out

        /// <summary>
        /// Builds the layout first and wires the events afterwards. The placeholder is shown
        /// straight away, and the real scan starts only once the window is on screen.
        /// </summary>
        public MainForm()
        {
            Text = "MimeRex - hardware information";
            Icon = AppIcon();
            Font = new Font("Segoe UI", 9);
            MinimumSize = new Size(Px(1000), Px(740));
            Size = new Size(Px(1240), Px(860));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Palette.Plane;
            // Lets the form's own KeyDown see F5, Ctrl+F and Escape even while a child control has
            // focus.
            KeyPreview = true;

            // Lengths are fixed in logical (96-dpi) units, so give the rows room at
            // higher scaling, the same way the size above is scaled.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
            };
            // Only the content row is percent-sized, so it takes all the height left over by the
            // fixed toolbar, tiles, log and footer rows.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Px(70)));    // toolbar
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));        // content
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Px(62)));    // headline tiles
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Px(104)));   // log
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, Px(30)));    // footer
            root.Controls.Add(BuildToolbar(), 0, 0);
            root.Controls.Add(BuildContent(), 0, 1);
            root.Controls.Add(BuildTiles(), 0, 2);
            root.Controls.Add(BuildLog(), 0, 3);
            root.Controls.Add(BuildFooter(), 0, 4);
            Controls.Add(root);

            _btnRefresh.Click += delegate { StartScan(); };
            _btnReport.Click += delegate { SaveReport(); };
            _btnText.Click += delegate { SaveText(); };
            _btnCopy.Click += delegate { CopyView(); };
            _btnHelp.Click += delegate { ShowHelp(); };
            _btnAdmin.Click += delegate { RestartElevated(); };
            // Gives the button its shield icon once the handle exists.
            _btnAdmin.HandleCreated += delegate { Native.ShowShield(_btnAdmin); };

            _cats.SelectedIndexChanged += delegate { OnCategoryChanged(); };
            _list.Resize += delegate { if (_shown != null) SizeColumns(_shown); };
            // Column sizing asks the list for item rectangles, which needs a handle. The call is
            // posted so it runs after handle creation has finished.
            _list.HandleCreated += delegate { _list.BeginInvoke(new Action(delegate { if (_shown != null) SizeColumns(_shown); })); };
            _tiles.SizeChanged += delegate { LayoutTiles(); };
            _find.TextChanged += delegate { OnFindChanged(); };
            _list.KeyDown += delegate(object _, KeyEventArgs e)
            {
                if (e.Control && e.KeyCode == Keys.C)
                {
                    CopySelectedRows();
                    e.Handled = true;
                }
                // The Apps key and Shift+F10 open the row menu from the keyboard. It is placed a
                // little inside the focused row, or the first selected row, halfway down its
                // height.
                if (e.KeyCode == Keys.Apps || (e.Shift && e.KeyCode == Keys.F10))
                {
                    ListViewItem at = _list.FocusedItem ?? (_list.SelectedItems.Count > 0 ? _list.SelectedItems[0] : null);
                    if (at != null) ShowRowMenu(new Point(at.Bounds.Left + Px(20), at.Bounds.Top + (at.Bounds.Height / 2)));
                    e.Handled = true;
                }
            };

            // Right-click says what is about to be copied, so the first menu entry is
            // filled in per target.
            BuildMenus();
            _list.MouseDown += delegate(object _, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right) ShowRowMenu(e.Location);
            };
            _log.MouseDown += delegate(object _, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right) ShowLogMenu(e.Location);
            };
            KeyDown += delegate(object _, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.F5) StartScan();
                if (e.KeyCode == Keys.F && e.Control) _find.Focus();
                if (e.KeyCode == Keys.Escape && _find.Text.Length > 0) _find.Clear();
            };

            // Shows a list of category names with no data before any scan, so the window is never
            // blank.
            ShowPlaceholder();
            // Registered before FitToScreen, so the scan is started first and the resize runs
            // while it reads.
            Shown += delegate { StartScan(); };
            Shown += delegate { FitToScreen(); };
            AddLog("MimeRex " + VersionText + " started.");
        }

        // The designer's sizes, scaled for one window's own monitor at a time.
        static int Px(int logical)
        {
            // All fixed sizes in this form go through here, so every layout number below is in
            // logical units and is scaled by Dpi.Px.
            return Dpi.Px(logical);
        }

        // The whole window has to fit the screen.
        void FitToScreen()
        {
            // Uses the working area of the monitor the window is on, which leaves out the taskbar.
            Rectangle area = Screen.FromControl(this).WorkingArea;
            if (MinimumSize.Width > area.Width || MinimumSize.Height > area.Height)
            {
                // A minimum above the screen is not deliberate - it is a 1080p layout on
                // a small laptop - so bring it down rather than leaving the window bigger
                // than the display.
                MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width), Math.Min(MinimumSize.Height, area.Height));
            }
            // The window is only shrunk and re-centred when it overflows. A window that already
            // fits keeps its size and place.
            if (Width <= area.Width && Height <= area.Height) return;
            Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
            // Centres the window within the working area. For example, a 1366 x 728 area and a
            // window cut to 728 high give a top edge at area.Y.
            Location = new Point(area.X + (area.Width - Width) / 2, area.Y + (area.Height - Height) / 2);
        }

        // ------------------------------------------------------------------ layout

        Control BuildToolbar()
        {
            // Buttons and labels are placed with absolute bounds, not docking, so the right-hand
            // group has to be moved by hand whenever the toolbar's width changes.
            Panel toolbar = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Px(8)) };

            _btnRefresh.SetBounds(Px(8), Px(8), Px(110), Px(28));
            _btnReport.SetBounds(Px(124), Px(8), Px(120), Px(28));
            _btnText.SetBounds(Px(250), Px(8), Px(110), Px(28));
            _btnCopy.SetBounds(Px(366), Px(8), Px(80), Px(28));
            toolbar.Controls.AddRange(new Control[] { _btnRefresh, _btnReport, _btnText, _btnCopy });

            // The finder sits on the button row and narrows to keep the right-hand
            // buttons visible.
            _find.SetBounds(Px(468), Px(10), Px(250), Px(24));
            toolbar.Controls.Add(_find);

            // These bounds are only a start; the size handlers below move the status label to the
            // right edge.
            _lblStatus.SetBounds(Px(734), Px(42), Px(300), Px(18));
            _lblStatus.ForeColor = Palette.Muted;
            _lblStatus.TextAlign = ContentAlignment.MiddleRight;
            _lblStatus.AutoEllipsis = true;
            toolbar.Controls.Add(_lblStatus);

            toolbar.Controls.Add(_support);

            toolbar.Controls.Add(_btnHelp);
            // An elevated process has no use for the restart button, so the layout below skips it
            // and gives its space to the find box.
            _btnAdmin.Visible = !_elevated;
            toolbar.Controls.Add(_btnAdmin);
            // Lays the right-hand group out from right to left: the support badge, then Help, then
            // the admin button when it is visible. The find box gets whatever is left, but never
            // less than 120 or more than 250 logical units.
            toolbar.SizeChanged += delegate(object s, EventArgs e)
            {
                int badgeW = _support.PreferredWidth;
                _support.SetBounds(toolbar.ClientSize.Width - badgeW - Px(8), Px(8), badgeW, Px(28));
                int helpW = Px(90);
                _btnHelp.SetBounds(_support.Left - helpW - Px(8), Px(8), helpW, Px(28));
                int leftEdge = _btnHelp.Left;
                if (_btnAdmin.Visible)
                {
                    int adminW = Px(140);
                    _btnAdmin.SetBounds(_btnHelp.Left - adminW - Px(8), Px(8), adminW, Px(28));
                    leftEdge = _btnAdmin.Left;
                }
                // Example in logical units: with leftEdge at 600 and the find box at 468, the
                // width is min(250, 600 - 16 - 468 = 116) = 116, which the lower limit raises to
                // 120.
                _find.Width = Math.Max(Px(120), Math.Min(Px(250), leftEdge - Px(16) - _find.Left));
                int statusW = Px(300);
                _lblStatus.SetBounds(toolbar.ClientSize.Width - Px(10) - statusW, Px(42), statusW, Px(18));
                // The machine line runs from its left edge up to 12 units before the status label,
                // and stays at least 200 wide even if the two then overlap.
                _lblMachine.Width = Math.Max(Px(200), _lblStatus.Left - _lblMachine.Left - Px(12));
            };
            // Runs the same placement once the toolbar has a handle, so its real client width is
            // known before the first resize.
            toolbar.HandleCreated += delegate(object s, EventArgs e)
            {
                // First size: put every control in its proper place once the handle exists.
                int badgeW = _support.PreferredWidth;
                _support.SetBounds(toolbar.ClientSize.Width - badgeW - Px(8), Px(8), badgeW, Px(28));
                int helpW = Px(90);
                _btnHelp.SetBounds(_support.Left - helpW - Px(8), Px(8), helpW, Px(28));
                int leftEdge = _btnHelp.Left;
                if (_btnAdmin.Visible)
                {
                    int adminW = Px(140);
                    _btnAdmin.SetBounds(_btnHelp.Left - adminW - Px(8), Px(8), adminW, Px(28));
                    leftEdge = _btnAdmin.Left;
                }
                _find.Width = Math.Max(Px(120), Math.Min(Px(250), leftEdge - Px(16) - _find.Left));
                int statusW = Px(300);
                _lblStatus.SetBounds(toolbar.ClientSize.Width - Px(10) - statusW, Px(42), statusW, Px(18));
                _lblMachine.Width = Math.Max(Px(200), _lblStatus.Left - _lblMachine.Left - Px(12));
            };
            // Runs the same placement after a DPI change, because the Px values used in the layout
            // change with the monitor scale.
            EventHandler onDpiChanged = delegate(object s, EventArgs e)
            {
                int badgeW = _support.PreferredWidth;
                _support.SetBounds(toolbar.ClientSize.Width - badgeW - Px(8), Px(8), badgeW, Px(28));
                int helpW = Px(90);
                _btnHelp.SetBounds(_support.Left - helpW - Px(8), Px(8), helpW, Px(28));
                int leftEdge = _btnHelp.Left;
                if (_btnAdmin.Visible)
                {
                    int adminW = Px(140);
                    _btnAdmin.SetBounds(_btnHelp.Left - adminW - Px(8), Px(8), adminW, Px(28));
                    leftEdge = _btnAdmin.Left;
                }
                _find.Width = Math.Max(Px(120), Math.Min(Px(250), leftEdge - Px(16) - _find.Left));
                int statusW = Px(300);
                _lblStatus.SetBounds(toolbar.ClientSize.Width - Px(10) - statusW, Px(42), statusW, Px(18));
                _lblMachine.Width = Math.Max(Px(200), _lblStatus.Left - _lblMachine.Left - Px(12));
            };
            // Mono's Windows Forms has no DpiChangedAfterParent, so it is subscribed only where it exists.
            typeof(Control).GetEvent("DpiChangedAfterParent")?.AddEventHandler(toolbar, onDpiChanged);

            _lblMachine.SetBounds(Px(10), Px(42), Px(700), Px(18));
            _lblMachine.ForeColor = Palette.Ink;
            _lblMachine.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            _lblMachine.AutoEllipsis = true;
            toolbar.Controls.Add(_lblMachine);

            _tips.SetToolTip(_btnReport, "Write a self-contained HTML report for the customer");
            _tips.SetToolTip(_btnText, "Write every category as plain text");
            _tips.SetToolTip(_btnCopy, "Copy the whole category shown (Ctrl+C copies the selected rows)");
            _tips.SetToolTip(_btnHelp, "What the buttons and keys do");
            _tips.SetToolTip(_btnAdmin, "Start again with administrator rights - adds SMART counters, TPM details and serial numbers");
            _tips.SetToolTip(_find, "Type to search every category at once (Ctrl+F, Esc clears)");

            return toolbar;
        }

        /// <summary>
        /// Two columns: a fixed-width category list on the left and a table that takes the rest of
        /// the width.
        /// </summary>
        Control BuildContent()
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(Px(8), 0, Px(8), Px(4)),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, Px(210)),
                    new ColumnStyle(SizeType.Percent, 100),
                },
            };

            Panel leftWrap = new Panel { Dock = DockStyle.Fill, BackColor = Palette.Dark, Padding = new Padding(0, Px(6), 0, Px(6)) };
            leftWrap.Controls.Add(_cats);

            Panel rightWrap = new Panel { Dock = DockStyle.Fill, BackColor = Palette.Dark, Margin = new Padding(Px(8), Px(3), 0, Px(3)) };
            rightWrap.Controls.Add(_list);

            panel.Controls.Add(leftWrap, 0, 0);
            panel.Controls.Add(rightWrap, 1, 0);
            return panel;
        }

        Control BuildTiles()
        {
            Panel host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Px(8), Px(2), Px(8), Px(4)) };
            // The first row holds the small captions and the second row holds the values, using
            // all the remaining height.
            _tiles.RowStyles.Add(new RowStyle(SizeType.Absolute, Px(18)));
            _tiles.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            host.Controls.Add(_tiles);
            return host;
        }

        Control BuildLog()
        {
            Panel host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Px(8), 0, Px(8), Px(2)) };
            host.Controls.Add(_log);
            return host;
        }

        Control BuildFooter()
        {
            Font f = new Font("Segoe UI", 8);
            Color gray = Color.FromArgb(130, 136, 146);

            // The copyright at the right of the status strip, linked to the site.
            Panel centre = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Px(8), 0, Px(8), Px(8)) };
            LinkLabel sig = new LinkLabel
            {
                Text = Copyright,
                // Mono's LinkLabel draws and hit-tests only left-aligned text, so it is docked right instead.
                Dock = DockStyle.Right,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = f,
                ForeColor = gray,
                LinkColor = gray,
                ActiveLinkColor = gray,
                VisitedLinkColor = gray,
                LinkBehavior = LinkBehavior.HoverUnderline,
                LinkArea = SignatureLinkArea,
            };
            sig.LinkClicked += delegate { OpenWebsite(); };
            centre.Controls.Add(sig);

            // The version goes at the left edge.
            Label versionLabel = new Label { Text = VersionText, Dock = DockStyle.Left, Width = Px(120), TextAlign = ContentAlignment.MiddleLeft, ForeColor = gray, Font = f };
            centre.Controls.Add(versionLabel);
            // Hands the version label to UpdateCheck, which gets the form and the label.
            UpdateCheck.Attach(this, versionLabel);
            return centre;
        }

        // ------------------------------------------------------------------ content

        void ShowPlaceholder()
        {
            // Counts are not shown before the scan.
            _cats.ShowCounts = false;
            // Counted up, so that OnCategoryChanged ignores the SelectedIndex change made just
            // below.
            _quiet++;
            _cats.BeginUpdate();
            _cats.Items.Clear();
            // Uses the plain category names, so the list looks like its final self before any data
            // exists.
            foreach (string name in HardwareReader.CategoryNames)
                _cats.Items.Add(new InfoSection { Name = name, Title = name });
            _cats.EndUpdate();
            _cats.SelectedIndex = 0;
            _quiet--;

            InfoSection placeholder = new InfoSection { Name = "Summary", Title = "Summary" };
            // One wide row with an empty first column carries the waiting message across the
            // table.
            placeholder.Rows.Add(new InfoRow { Values = new[] { "", "Reading the machine... this takes about five seconds." }, Wide = true });
            ShowSection(placeholder);
        }

        void StartScan()
        {
            // A scan already running makes this a no-op, and the buttons stay disabled until Apply
            // re-enables them.
            if (_scanning) return;
            _scanning = true;
            Buttons(false);
            Cursor = Cursors.AppStarting;
            _lblStatus.Text = "Reading the machine...";

            // The read runs on a worker thread so the window stays responsive. Any exception
            // becomes an empty snapshot plus its message, so Apply always receives a snapshot.
            Task.Run(delegate
            {
                try { return new KeyValuePair<HardwareSnapshot, string>(HardwareReader.Read(), null); }
                catch (Exception ex) { return new KeyValuePair<HardwareSnapshot, string>(new HardwareSnapshot(), ex.Message); }
            }).ContinueWith(delegate(Task<KeyValuePair<HardwareSnapshot, string>> t)
            {
                // The continuation runs off the UI thread. A closed form is skipped, and otherwise
                // the result is marshalled back with BeginInvoke.
                if (IsDisposed) return;
                BeginInvoke(new Action(delegate { Apply(t.Result.Key, t.Result.Value); }));
            });
        }

        /// <summary>
        /// Runs on the UI thread with a new snapshot. It keeps the user's category across a rescan,
        /// then refreshes the tiles, the machine line, the status text and the log before redrawing
        /// the table.
        /// </summary>
        void Apply(HardwareSnapshot snap, string error)
        {
            _snap = snap;
            _scanning = false;
            Buttons(true);
            Cursor = Cursors.Default;

            // The selected category's name is kept when one is selected. During a search nothing
            // is selected, so the remembered category is used instead.
            string keep = _cats.SelectedItem is InfoSection selected ? selected.Name : _lastCategory;
            _quiet++;
            _cats.ShowCounts = true;
            _cats.BeginUpdate();
            _cats.Items.Clear();
            foreach (InfoSection s in snap.Sections) _cats.Items.Add(s);
            _cats.EndUpdate();

            int at = snap.Sections.FindIndex(s => s.Name == keep);
            // An empty snapshot leaves nothing selected. A kept name that is no longer present
            // (FindIndex gives -1) falls back to the first category.
            _cats.SelectedIndex = snap.Sections.Count == 0 ? -1 : Math.Max(0, at);
            if (_cats.SelectedIndex >= 0) _lastCategory = snap.Sections[_cats.SelectedIndex].Name;
            _quiet--;

            FillTiles(snap);

            // The family is shown only when the model text does not already contain it, ignoring
            // case, so a model that names its family does not show it twice.
            bool showFamily = snap.Family.Length > 0 && snap.Model.IndexOf(snap.Family, StringComparison.OrdinalIgnoreCase) < 0;
            // Empty parts are dropped before joining, so a missing serial or family leaves no
            // stray separator in the line.
            _lblMachine.Text = string.Join("  ·  ", new[] { snap.MachineTitle, showFamily ? snap.Family : "", snap.Chassis, snap.Serial.Length > 0 ? "S/N " + snap.Serial : "", snap.OsName }.Where(s => s.Length > 0));
            // Counts each section's values plus those of its Extra subsection, when it has one.
            int total = snap.Sections.Sum(s => s.Count + (s.Extra == null ? 0 : s.Extra.Count));
            _lblStatus.Text = string.Format(CultureInfo.CurrentCulture, "{0} categories · {1} values · {2:0.0} s", snap.Sections.Count, total, snap.Duration.TotalSeconds);

            if (error != null) AddLog("Scan failed: " + error);
            else AddLog("Scan finished: " + snap.Sections.Count + " categories, " + total + " values in " + snap.Duration.TotalSeconds.ToString("0.0", CultureInfo.CurrentCulture) + " s.");
            foreach (string problem in snap.Problems) AddLog("Not available - " + problem);
            // Reports the limits of a standard-user scan using the snapshot's own elevation flag,
            // not the form's.
            if (!snap.Elevated) AddLog("Running as a standard user - SMART counters and some serial numbers stay hidden. Use Restart as admin for the full picture.");

            ShowSelected();
        }

        /// <summary>
        /// Help, the admin button and the find box stay usable during a scan; only the actions that
        /// need a finished snapshot are switched.
        /// </summary>
        void Buttons(bool on)
        {
            _btnRefresh.Enabled = on;
            _btnReport.Enabled = on;
            _btnText.Enabled = on;
            _btnCopy.Enabled = on;
        }

        /// <summary>
        /// Entering search mode clears the category selection and remembers the category. Leaving
        /// it puts that category back, or the first one when it is gone.
        /// </summary>
        void OnFindChanged()
        {
            if (_quiet > 0) return;
            bool searching = _find.Text.Trim().Length > 0;
            // Held while SelectedIndex changes, so OnCategoryChanged does not clear the very
            // search that caused the change.
            _quiet++;
            if (searching && _cats.SelectedIndex >= 0)
            {
                _lastCategory = _cats.SelectedItem is InfoSection selected ? selected.Name : _lastCategory;
                _cats.SelectedIndex = -1;
            }
            else if (!searching && _cats.SelectedIndex < 0 && _cats.Items.Count > 0)
            {
                _cats.SelectedIndex = Math.Max(0, IndexOfCategory(_lastCategory));
            }
            _quiet--;
            ShowSelected();
        }

        /// <summary>
        /// Ignored while the list is being rebuilt. A real pick remembers the category and ends any
        /// search.
        /// </summary>
        void OnCategoryChanged()
        {
            if (_quiet > 0) return;
            InfoSection section = _cats.SelectedItem as InfoSection;
            if (section != null)
            {
                _lastCategory = section.Name;
                // Picking a category always shows that category, so a search still
                // in the box is cleared.
                if (_find.Text.Length > 0)
                {
                    // Held so that clearing the box does not run OnFindChanged, which would
                    // deselect again.
                    _quiet++;
                    _find.Clear();
                    _quiet--;
                }
            }
            ShowSelected();
        }

        /// <summary>
        /// Searches by Name, not by position, so it still works after a rescan reorders or drops
        /// sections. It returns -1 when the name is not found.
        /// </summary>
        int IndexOfCategory(string name)
        {
            for (int i = 0; i < _cats.Items.Count; i++)
            {
                InfoSection s = _cats.Items[i] as InfoSection;
                if (s != null && s.Name == name) return i;
            }
            return -1;
        }

        void ShowSelected()
        {
            // Nothing is drawn before the first scan, so the placeholder stays in place until
            // Apply runs.
            if (_snap == null) return;
            InfoSection section;
            // A query that is only spaces counts as no search, matching the test in OnFindChanged.
            if (_find.Text.Trim().Length > 0) section = BuildSearch(_find.Text.Trim());
            else section = _cats.SelectedItem as InfoSection;
            if (section == null) return;
            ShowSection(section);
        }

        /// <summary>
        /// Replaces the table with the given section: its columns, its rows or its Empty message,
        /// then its Extra subsection under a group heading. Last it sizes the columns, all within
        /// one BeginUpdate.
        /// </summary>
        void ShowSection(InfoSection section)
        {
            // Columns and items are rewritten in one go, so there is no point
            // where the list shows new contents squeezed into the old columns.
            _list.BeginUpdate();
            _list.Items.Clear();
            _list.Columns.Clear();
            foreach (string c in section.Columns) _list.Columns.Add(c);

            if (section.Rows.Count == 0)
            {
                // Without this the table was simply blank - the columns stood there empty
                // and it read as a broken page rather than "there is nothing to count".
                AddRow(new InfoRow { Values = new[] { "", section.Empty }, Wide = true }, section.Columns.Length);
            }

            foreach (InfoRow row in section.Rows) AddRow(row, section.Columns.Length);

            if (section.Extra != null && section.Extra.Rows != null && section.Extra.Rows.Count > 0)
            {
                // A subsection gets its own heading bar followed by its rows; key/value
                // rows span the table when it has more than two columns.
                bool kv = section.Columns.Length > 2 && section.Extra.KeyValue;
                AddRow(InfoRow.Group(section.Extra.Title), section.Columns.Length);
                foreach (InfoRow row in section.Extra.Rows)
                {
                    // This sets Wide on the subsection's own row objects, so the flag stays on
                    // those rows after they are shown.
                    if (kv && row.Kind != RowKind.Header) row.Wide = true;
                    AddRow(row, section.Columns.Length);
                }
            }

            // Set before SizeColumns so that later resize events size the columns for this
            // section.
            _shown = section;
            SizeColumns(section);
            _list.EndUpdate();
        }

        void AddRow(InfoRow row, int columns)
        {
            // The InfoRow rides along as the Tag. SizeColumns and the copy commands read it back
            // to measure and flatten the row.
            ListViewItem item = new ListViewItem(row.Cell(0)) { Tag = row };
            for (int i = 1; i < columns; i++) item.SubItems.Add(row.Cell(i));
            _list.Items.Add(item);
        }

        // Widen each column until its longest visible text fits.  Header lines span
        // the whole row and are not measured.  Widths are measured with the form's
        // font, padded, then capped so one long string can stretch at most the column
        // and the last column absorbs whatever width is left.
        void SizeColumns(InfoSection section)
        {
            // Measures the header text and every non-heading cell, then clamps each width. Wide
            // rows only count toward the first column. Whatever width is left over goes to the
            // last column.
            int n = _list.Columns.Count;
            if (n == 0) return;

            int pad = Px(24);                    // both cell margins plus a little air
            int[] widths = new int[n];
            for (int i = 0; i < n; i++)
                widths[i] = TextRenderer.MeasureText(_list.Columns[i].Text, Font).Width + pad;

            foreach (ListViewItem item in _list.Items)
            {
                InfoRow row = item.Tag as InfoRow;
                if (row == null || row.Kind == RowKind.Header) continue;    // spans the row, made to be cut
                if (row.Wide)
                {
                    int w = TextRenderer.MeasureText(row.Cell(0), Font).Width + pad;
                    if (w > widths[0]) widths[0] = w;
                    continue;
                }
                for (int i = 0; i < n && i < item.SubItems.Count; i++)
                {
                    int w = TextRenderer.MeasureText(item.SubItems[i].Text, Font).Width + pad;
                    if (w > widths[i]) widths[i] = w;
                }
            }

            int first = Px(section.KeyValue ? 300 : 340);
            int used = 0;
            for (int i = 0; i < n; i++)
            {
                // Each width is kept at 70 logical units or more. The cap is 900 for the last
                // column, 300 or 340 for the first, and 340 for the others. For example, widths of
                // 150, 400 and 200 become 150, 340 and 200.
                widths[i] = Math.Min(Math.Max(widths[i], Px(70)), i == n - 1 ? Px(900) : i == 0 ? first : Px(340));
                used += widths[i];
            }

            // No vertical scrollbar once the rows fit, so the scrollbar's own width
            // goes to the last column instead of leaving a blank strip at the right.
            int rows = _list.Items.Count;
            int itemH = Px(22);
            int firstTop = Px(24);
            // Real row metrics are used once a row is on screen; otherwise the estimates of 22 for
            // row height and 24 for the first row's top stand.
            if (rows > 0 && _list.IsHandleCreated)
            {
                try
                {
                    Rectangle bounds = _list.GetItemRect(0);
                    if (bounds.Height > 0) { itemH = bounds.Height; firstTop = bounds.Top; }
                }
                catch (Exception) { }        // no rows drawn yet on this screen
            }
            bool scroll = firstTop + rows * itemH > _list.Height;

            // Anything not taken by the columns goes to the last column, so the gray
            // strip at the right of the list disappears without overflowing it.
            int extra = _list.Width - (scroll ? SystemInformation.VerticalScrollBarWidth : 0) - 2 - used;
            if (extra > 0) widths[n - 1] += extra;

            for (int i = 0; i < n; i++) _list.Columns[i].Width = widths[i];
        }

        // A search result is itself a flat list with three columns: the category,
        // the row's first cell and the rest of its values joined.
        InfoSection BuildSearch(string query)
        {
            // Every search result section has the same three columns, whatever the shape of the
            // sections it searches.
            InfoSection results = new InfoSection
            {
                Name = "Search",
                Title = "Search results for \"" + query + "\"",
                KeyValue = false,
                Columns = new[] { "Category", "Item", "Value" },
                Empty = "Nothing in this machine matches \"" + query + "\".",
            };
            if (_snap == null) return results;
            foreach (InfoSection section in _snap.Sections)
            {
                // Searches each section's Extra subsection too, but its hits are listed under the
                // parent section's name.
                foreach (InfoSection block in new[] { section, section.Extra })
                {
                    if (block == null) continue;
                    foreach (InfoRow row in block.Rows)
                    {
                        if (row.Kind == RowKind.Header) continue;
                        // A row matches when any of its values contains the query, ignoring case
                        // by the current culture. Heading rows are skipped entirely.
                        if (!row.Values.Any(v => v.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)) continue;
                        InfoRow hit = InfoRow.Cells(section.Name, row.Cell(0), string.Join("  ·  ", row.Values.Skip(1)));
                        // Keeps the original row kind so the hit is drawn the way the source row
                        // was.
                        hit.Kind = row.Kind;
                        results.Rows.Add(hit);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Rebuilds the tile strip with one column per tile, each holding a caption above a value.
        /// LayoutTiles then sets the real widths and font.
        /// </summary>
        void FillTiles(HardwareSnapshot snap)
        {
            _tiles.SuspendLayout();
            // Clearing only detaches the old labels, so they are disposed and their tooltips dropped.
            foreach (KeyValuePair<Label, Label> old in _tileLabels)
            {
                _tips.SetToolTip(old.Value, null);
                old.Key.Dispose();
                old.Value.Dispose();
            }
            _tiles.Controls.Clear();
            _tiles.ColumnStyles.Clear();
            _tileLabels.Clear();
            // At least one column is kept, even when the snapshot has no tiles.
            _tiles.ColumnCount = Math.Max(1, snap.Tiles.Count);

            for (int i = 0; i < snap.Tiles.Count; i++)
            {
                InfoTile tile = snap.Tiles[i];
                // A placeholder weight; LayoutTiles replaces every column style straight after
                // this loop.
                _tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 1));

                Label caption = new Label
                {
                    Text = tile.Label,
                    Font = TileCaptionFont,
                    ForeColor = Palette.Muted,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0),
                    AutoEllipsis = true,
                };
                _tiles.Controls.Add(caption, i, 0);

                Label value = new Label
                {
                    Text = tile.Value,
                    Font = TileValueFonts[0],
                    ForeColor = Palette.Ink,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0, 0, Px(12), 0),
                    AutoEllipsis = true,
                };
                // A value too long for its tile is cut with "...", so the tooltip
                // shows it in full.
                _tips.SetToolTip(value, tile.Value);
                _tiles.Controls.Add(value, i, 1);
                _tileLabels.Add(new KeyValuePair<Label, Label>(caption, value));
            }

            _tiles.ResumeLayout();
            LayoutTiles();
        }

        /// <summary>
        /// Picks one value font for all tiles and weights each column by its measured width. It
        /// runs after FillTiles and on every size change of the strip.
        /// </summary>
        void LayoutTiles()
        {
            int count = _tileLabels.Count;
            if (count == 0) return;

            int available = _tiles.ClientSize.Width;
            int padding = Px(16);       // room beside each value label
            int[] widths = new int[count];

            // Largest value font that fits all the text, so the tiles stay on one
            // line even with long models; the last (smallest) one wins regardless.
            Font chosen = TileValueFonts[TileValueFonts.Length - 1];
            // Example: 900 available, 950 needed at 10.5 points and 880 at 10.0 points means 10.0
            // is chosen. If none fit, the loop ends on the smallest font anyway.
            foreach (Font vf in TileValueFonts)
            {
                int needed = 0;
                for (int i = 0; i < count; i++)
                {
                    widths[i] = Math.Max(
                        TextRenderer.MeasureText(_tileLabels[i].Key.Text, TileCaptionFont).Width,
                        TextRenderer.MeasureText(_tileLabels[i].Value.Text, vf).Width) + padding;
                    needed += widths[i];
                }
                chosen = vf;
                if (needed <= available) break;
            }

            _tiles.SuspendLayout();
            for (int i = 0; i < count; i++)
            {
                // The widths measured with the chosen font become percentage weights, so wider
                // texts get wider columns in the same ratio.
                _tiles.ColumnStyles[i] = new ColumnStyle(SizeType.Percent, widths[i]);
                // The font is only set when it differs, which avoids relaying out labels that
                // already have it.
                if (_tileLabels[i].Value.Font != chosen) _tileLabels[i].Value.Font = chosen;
            }
            _tiles.ResumeLayout();
        }

        // ------------------------------------------------------------------ actions

        void SaveReport()
        {
            if (_snap == null) return;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Save the hardware report";
                dlg.Filter = "HTML report (*.html)|*.html|All files (*.*)|*.*";
                // The suggested name joins the snapshot's file stem with its capture time, as
                // year, month and day then hour and minute, formatted with the invariant culture
                // so the digits do not vary by locale.
                dlg.FileName = "mimerex_" + _snap.FileStem + "_" + _snap.Taken.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture) + ".html";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    // Both values are set on ReportBuilder first, because Build is then called
                    // with the snapshot alone.
                    ReportBuilder.MainFormVersion = VersionText;
                    ReportBuilder.AppCopyright = Copyright;
                    // Written as UTF-8 without a byte-order mark and then opened with the shell,
                    // so it shows in the default browser.
                    File.WriteAllText(dlg.FileName, ReportBuilder.Build(_snap), new UTF8Encoding(false));
                    AddLog("Report written: " + dlg.FileName);
                    Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    AddLog("Report failed: " + ex.Message);
                    MessageBox.Show(this, "The report could not be written.\n\n" + ex.Message, "MimeRex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        void SaveText()
        {
            if (_snap == null) return;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Save every category as text";
                dlg.Filter = "Text file (*.txt)|*.txt|All files (*.*)|*.*";
                dlg.FileName = "mimerex_" + _snap.FileStem + "_" + _snap.Taken.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture) + ".txt";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    // The text export, unlike the report, is written with a UTF-8 byte-order mark.
                    File.WriteAllText(dlg.FileName, TextDump(_snap), new UTF8Encoding(true));
                    AddLog("Text written: " + dlg.FileName);
                }
                catch (Exception ex)
                {
                    AddLog("Text export failed: " + ex.Message);
                    MessageBox.Show(this, "The file could not be written.\n\n" + ex.Message, "MimeRex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Writes a header and then one block per section and per Extra subsection. A block gets a
        /// title line, then its Empty text or a column line (left out for key/value blocks) and its
        /// flattened rows. Unavailable items come last.
        /// </summary>
        internal static string TextDump(HardwareSnapshot snap)
        {
            StringBuilder sb = new StringBuilder(64 * 1024);
            sb.AppendLine("MimeRex " + VersionText + " - hardware report");
            sb.AppendLine(snap.MachineTitle + (snap.Serial.Length > 0 ? "  S/N " + snap.Serial : ""));
            // The computer name comes from the running process's environment, not from the
            // snapshot.
            sb.AppendLine("Computer: " + Environment.MachineName + "    Generated: " + snap.Taken.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture));
            sb.AppendLine();

            foreach (InfoSection section in snap.Sections)
            {
                foreach (InfoSection block in new[] { section, section.Extra })
                {
                    if (block == null) continue;
                    sb.AppendLine("=== " + block.Title + " ===");
                    if (block.Rows.Count == 0) sb.AppendLine(block.Empty);
                    else
                    {
                        if (!block.KeyValue) sb.AppendLine(string.Join("  |  ", block.Columns));
                        foreach (InfoRow row in block.Rows) sb.AppendLine(row.Flat());
                    }
                    sb.AppendLine();
                }
            }

            if (snap.Problems.Count > 0)
            {
                sb.AppendLine("=== Not available on this machine ===");
                foreach (string p in snap.Problems) sb.AppendLine(p);
            }
            return sb.ToString();
        }

        static Icon AppIcon()
        {
            // The icon comes from an embedded resource. When the resource is missing the form gets
            // no icon instead of failing.
            using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("MimeRex.app.ico"))
                return s == null ? null : new Icon(s);
        }

        /// <summary>
        /// ShowRowMenu relabels Items[1], so "Copy row" has to stay the second entry added here.
        /// </summary>
        void BuildMenus()
        {
            // The first entry is filled in when the menu opens, so it can name the value
            // being copied instead of saying a vague "Copy cell" for every column.
            _miCopyCell = _rowMenu.Add("Copy cell", "", delegate { CopyToClipboard(_cellUnderCursor, "Cell copied."); });
            _rowMenu.Add("Copy row", "Ctrl+C", CopySelectedRows);
            _rowMenu.AddSeparator();
            _rowMenu.Add("Copy whole category", "", CopyView);

            _logMenu.Add("Copy line", "", CopyLogLine);
            _logMenu.Add("Copy whole log", "", CopyLog);
        }

        void ShowRowMenu(Point where)
        {
            // What was right-clicked decides the first entry: a value can be copied by
            // itself.
            var hit = _list.HitTest(where);
            // A right-click below the last row opens no menu.
            if (hit.Item == null) return;
            // Right-clicking a row outside the selection selects only that row, while
            // right-clicking inside a multi-row selection keeps it whole, so Copy rows acts on
            // what the user sees selected.
            if (!hit.Item.Selected)
            {
                _list.SelectedItems.Clear();
                hit.Item.Selected = true;
            }
            hit.Item.Focused = true;

            // Clicks outside any subitem fall back to the row's first cell.
            ListViewItem.ListViewSubItem cell = hit.SubItem ?? hit.Item.SubItems[0];
            _cellUnderCursor = cell.Text;
            _miCopyCell.Text = _cellUnderCursor.Length == 0 ? "Copy cell" : "Copy cell " + Quoted(_cellUnderCursor);
            // An empty cell disables the entry, matching CopyToClipboard, which ignores empty
            // text.
            _miCopyCell.Enabled = _cellUnderCursor.Length > 0;

            int selected = _list.SelectedItems.Count;
            _rowMenu.Items[1].Text = selected > 1 ? "Copy " + selected + " rows" : "Copy row";

            _rowMenu.Show(_list, where);
        }

        void ShowLogMenu(Point where)
        {
            int at = _log.IndexFromPoint(where);
            // Clicks below the last log line open no menu.
            if (at < 0) return;
            _log.SelectedIndex = at;
            _logMenu.Show(_log, where);
        }

        static string Quoted(string value)
        {
            const int limit = 40;
            // Example: a 50-character value becomes its first 39 characters, trimmed, plus an
            // ellipsis, so at most 40 characters are shown.
            string shown = value.Length <= limit ? value : value.Substring(0, limit - 1).TrimEnd() + "…";
            return "“" + shown + "”";
        }

        void CopyLogLine()
        {
            if (_log.SelectedItem == null) return;
            CopyToClipboard(_log.SelectedItem.ToString() ?? "", "Log line copied.");
        }

        void CopyLog()
        {
            StringBuilder sb = new StringBuilder();
            foreach (object line in _log.Items) sb.AppendLine(line == null ? "" : line.ToString());
            CopyToClipboard(sb.ToString(), Counted(_log.Items.Count, "log line") + " copied.");
        }

        /// <summary>
        /// Copies every row now in the table, search results included, each flattened through its
        /// InfoRow.
        /// </summary>
        void CopyView()
        {
            StringBuilder sb = new StringBuilder();
            foreach (ListViewItem item in _list.Items)
            {
                InfoRow row = item.Tag as InfoRow;
                sb.AppendLine(row != null ? row.Flat() : item.Text);
            }
            CopyToClipboard(sb.ToString(), Counted(_list.Items.Count, "row") + " copied.");
        }

        void CopySelectedRows()
        {
            // With nothing selected, Ctrl+C and Copy row fall back to copying the whole table.
            if (_list.SelectedItems.Count == 0) { CopyView(); return; }
            StringBuilder sb = new StringBuilder();
            foreach (ListViewItem item in _list.SelectedItems)
            {
                InfoRow row = item.Tag as InfoRow;
                sb.AppendLine(row != null ? row.Flat() : item.Text);
            }
            CopyToClipboard(sb.ToString(), Counted(_list.SelectedItems.Count, "row") + " copied.");
        }

        static string Counted(int n, string noun)
        {
            // Adds "s" for every count but one, including zero: "0 rows", "1 row", "2 rows".
            return n + " " + noun + (n == 1 ? "" : "s");
        }

        void CopyToClipboard(string text, string note)
        {
            // Empty text is dropped silently, with no clipboard call and no log line.
            if (text.Length == 0) return;
            try
            {
                // Plain text only - pasting CPU details into Excel or Notepad should
                // be as easy as it was on the machine it was read from.
                Clipboard.SetText(text);
                AddLog(note);
            }
            catch (Exception ex)
            {
                // The clipboard is shared and can be held by another program for a moment.
                // Say it in the log instead of dying.
                AddLog("Clipboard refused the text: " + ex.Message);
            }
        }

        /// <summary>
        /// Each line gets a time stamp. Only the newest 300 lines are kept, and the view scrolls to
        /// the last line.
        /// </summary>
        void AddLog(string message)
        {
            _log.BeginUpdate();
            _log.Items.Add(DateTime.Now.ToString("HH:mm:ss", CultureInfo.CurrentCulture) + "  " + message);
            while (_log.Items.Count > 300) _log.Items.RemoveAt(0);
            _log.TopIndex = _log.Items.Count - 1;
            _log.EndUpdate();
        }

        /// <summary>
        /// Starts a second, elevated copy of the executable and closes this one only once the start
        /// call has returned.
        /// </summary>
        void RestartElevated()
        {
            try
            {
                // A normal restart of the same executable, asking for elevation.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Environment.CurrentDirectory });
                Close();
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                AddLog("Restart as administrator cancelled - staying a standard user.");
            }
            catch (Exception ex)
            {
                AddLog("Restart as administrator failed: " + ex.Message);
                MessageBox.Show(this, "The app could not be started with administrator rights.\n\n" + ex.Message, "MimeRex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void ShowHelp()
        {
            using (HelpForm form = new HelpForm())
                form.ShowDialog(this);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F1 is handled here, before any child control sees it, so Help opens whichever
            // control has focus.
            if (keyData == Keys.F1) { ShowHelp(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // The linked part is the name.
        static LinkArea SignatureLinkArea
        {
            get
            {
                int i = Copyright.IndexOf("SOLTAVEX", StringComparison.OrdinalIgnoreCase);
                return i >= 0 ? new LinkArea(i, Copyright.Length - i) : new LinkArea(0, Copyright.Length);
            }
        }

        void OpenWebsite()
        {
            // A failure to open the site is logged and does not stop the app.
            try { Process.Start(new ProcessStartInfo(Website) { UseShellExecute = true }); }
            catch (Exception ex) { AddLog("Could not open " + Website + ": " + ex.Message); }
        }
    }
}
