using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MimeRex.Tests
{
    /// <summary>
    /// Each test drives the real window over the test machine through WindowDriver.
    /// </summary>
    public class MainFormTests
    {
        [Fact]
        public void FirstScanFillsTheWindow()
        {
            WindowDriver.Run(w =>
            {
                Assert.Equal(HardwareReader.CategoryNames, w.Categories.Items.Cast<InfoSection>().Select(s => s.Name));
                Assert.True(w.Categories.ShowCounts);
                Assert.Equal("Summary", ((InfoSection)w.Categories.SelectedItem).Name);
                Assert.Equal(new[] { "Item", "Value" }, w.Table.Columns.Cast<ColumnHeader>().Select(c => c.Text));
                Assert.Contains("Contoso", w.Column(1));
                // The Summary page shows 14 tiles.
                Assert.Equal(14, w.Field<TableLayoutPanel>("_tiles").Controls.Count);
                Assert.Equal("Contoso Book 14 G3  ·  Notebook  ·  S/N PF2K7Q9X  ·  Windows 11 Pro", w.Field<Label>("_lblMachine").Text);
                // These counts come from the test machine description. Changing the description
                // changes them.
                Assert.StartsWith("16 categories · 271 values · ", w.Field<Label>("_lblStatus").Text);
                Assert.Contains("Not available - Win32_IDEController (root\\CIMV2): Invalid class", w.LogLines.Last());
            });
        }

        [Fact]
        public void PickingACategoryShowsItsTableAndExtraBlock()
        {
            WindowDriver.Run(w =>
            {
                // Indexes follow the order of HardwareReader.CategoryNames. The trailing comment
                // names the category.
                w.Categories.SelectedIndex = 4;     // Memory
                Assert.Equal("Slot", w.Table.Columns[0].Text);
                Assert.Equal(9, w.Table.Columns.Count);
                // The slot rows come first. Then the Extra block follows, with a "Memory totals"
                // header row and wide rows.
                Assert.Equal(new[] { "ChannelA-DIMM0 · BANK 0", "ChannelB-DIMM0 · BANK 2", "Memory totals", "Installed RAM" }, w.Column(0).Take(4));
                var extra = (InfoRow)w.Table.Items[3].Tag;
                Assert.True(extra.Wide);
                Assert.Equal(RowKind.Header, ((InfoRow)w.Table.Items[2].Tag).Kind);
            });
        }

        [Fact]
        public void FindSearchesEveryCategoryAndEscBringsTheCategoryBack()
        {
            WindowDriver.Run(w =>
            {
                w.Categories.SelectedIndex = 6;     // Volumes
                w.Key(w.Form, Keys.Control | Keys.F);
                w.Find.Text = "SanDisk";
                // A search clears the category selection and adds a leading Category column.
                Assert.Equal(-1, w.Categories.SelectedIndex);
                Assert.Equal(new[] { "Category", "Item", "Value" }, w.Table.Columns.Cast<ColumnHeader>().Select(c => c.Text));
                Assert.Equal(new[] { "Peripherals" }, w.Column(0));
                Assert.Equal("USB device", w.Column(1).Single());

                w.Find.Text = "no such thing";
                // With no match, one row says so instead of an empty table.
                Assert.Equal("Nothing in this machine matches \"no such thing\".", w.Column(1).Single());

                w.Key(w.Form, Keys.Escape);
                Assert.Equal("", w.Find.Text);
                // Esc restores the category that was selected before the search.
                Assert.Equal("Volumes", ((InfoSection)w.Categories.SelectedItem).Name);
                Assert.Equal("Drive", w.Table.Columns[0].Text);
            });
        }

        [Fact]
        public void F5RescansAndKeepsTheCategory()
        {
            WindowDriver.Run(w =>
            {
                w.Categories.SelectedIndex = 9;     // Network
                w.Key(w.Form, Keys.F5);
                // The first "Scan finished" comes from opening the window. The second one means
                // the F5 rescan is done.
                w.WaitFor(() => w.LogLines.Count(l => l.Contains("Scan finished")) == 2);
                Assert.Equal("Network", ((InfoSection)w.Categories.SelectedItem).Name);
                Assert.Equal("Connection", w.Table.Columns[0].Text);
            });
        }

        [Fact]
        public void CopyCommandsPutTheTextOnTheClipboardAndLogIt()
        {
            WindowDriver.Run(w =>
            {
                w.Categories.SelectedIndex = 6;     // Volumes
                w.Button("Copy").PerformClick();
                // The cells of a row are joined by "  |  ".
                Assert.Equal("3 rows copied.", w.LastLog);
                Assert.StartsWith("C:  |  Windows  |  NTFS", Clipboard.GetText());

                w.Table.Items[1].Selected = true;
                w.Key(w.Table, Keys.Control | Keys.C);
                Assert.Equal("1 row copied.", w.LastLog);
                // "\r" is removed, so the comparison holds whatever line breaks the clipboard
                // carries.
                Assert.Equal("D:  |  Data  |  NTFS  |  Local disk  |  931 GB  |  570 GB  |  361 GB  |  38.8 %  |  off\n", Clipboard.GetText().Replace("\r", ""));

                // The row menu: right-click the first row's first cell.
                var row = w.Table.Items[0].Bounds;
                // Clicking 5 px in from the row's left edge lands on the first cell.
                w.RightClick(w.Table, new System.Drawing.Point(row.Left + 5, row.Top + row.Height / 2));
                var rowMenu = w.Field<DarkMenu>("_rowMenu");
                Assert.Equal("Copy cell “C:”", rowMenu.Items[0].Text);
                rowMenu.Items[0].PerformClick();
                Assert.Equal("C:", Clipboard.GetText());
                Assert.Equal("Cell copied.", w.LastLog);
                rowMenu.Items[1].PerformClick();
                Assert.StartsWith("C:  |  Windows", Clipboard.GetText());
                // Item 3 copies the whole category, all three Volumes rows.
                rowMenu.Items[3].PerformClick();
                Assert.Equal("3 rows copied.", w.LastLog);
                rowMenu.Close();

                // The log menu: right-click the newest log line.
                int lines = w.LogLines.Count;
                var line = w.Log.GetItemRectangle(lines - 1);
                w.RightClick(w.Log, new System.Drawing.Point(line.Left + 5, line.Top + 2));
                var logMenu = w.Field<DarkMenu>("_logMenu");
                logMenu.Items[0].PerformClick();
                // A log line ends with two spaces and then the message.
                Assert.EndsWith("  3 rows copied.", Clipboard.GetText());
                Assert.Equal("Log line copied.", w.LastLog);
                logMenu.Items[1].PerformClick();
                // "Log line copied." was added after lines was counted, hence lines + 1.
                Assert.Equal(lines + 1 + " log lines copied.", w.LastLog);
                logMenu.Close();
            });
        }

        [Fact]
        public void SaveReportAndSaveTextWriteTheirFiles()
        {
            string dir = TestMachine.TempFolder();
            WindowDriver.Run(w =>
            {
                // The save dialog gets a path in the test's folder; any other window (a browser that
                // cannot be started) is dismissed.
                void Answer(Form dialog, string name)
                {
                    // This searches the dialog's controls one level deep for the file-name box.
                    // The box is recognised by its proposed name starting "mimerex_".
                    var box = dialog.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>()))
                        .OfType<ComboBox>().FirstOrDefault(c => c.Text.StartsWith("mimerex_"));
                    if (box != null)
                    {
                        box.Text = Path.Combine(dir, name);
                        ((IButtonControl)dialog.AcceptButton).PerformClick();
                    }
                    else dialog.Close();
                }
                w.WithDialogs(() => w.Button("Save report...").PerformClick(), d => Answer(d, "window.html"));
                Assert.Contains(w.LogLines, l => l.EndsWith("Report written: " + Path.Combine(dir, "window.html")));
                Assert.Contains("<h1>Hardware report</h1>", File.ReadAllText(Path.Combine(dir, "window.html")));

                w.WithDialogs(() => w.Button("Save text...").PerformClick(), d => Answer(d, "window.txt"));
                Assert.Equal("Text written: " + Path.Combine(dir, "window.txt"), w.LastLog);
                Assert.Contains("=== Drivers ===", File.ReadAllText(Path.Combine(dir, "window.txt")));
            });
        }

        [Fact]
        public void F1AndTheHelpButtonOpenTheHelpAndEscClosesIt()
        {
            WindowDriver.Run(w =>
            {
                int opened = 0;
                void PressEsc(Form help)
                {
                    Assert.IsType<HelpForm>(help);
                    opened++;
                    // ProcessDialogKey is protected and is reached through reflection. It sends
                    // Esc the way the form would, which presses the cancel button.
                    typeof(Form).GetMethod("ProcessDialogKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .Invoke(help, new object[] { Keys.Escape });
                }
                w.WithDialogs(() => w.CommandKey(Keys.F1), PressEsc);
                w.WithDialogs(() => w.Button("Help (F1)").PerformClick(), PressEsc);
                Assert.Equal(2, opened);
                // Both help windows have closed.
                Assert.Empty(Application.OpenForms.OfType<HelpForm>());
            });
        }
    }
}
