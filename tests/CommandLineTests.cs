/*
 * Runs the program end to end through TestMachine.Run in a fresh temporary folder and checks the
 * exit code, standard output, standard error and the file written for each switch. The last test
 * runs no program: it checks the InfoRow, InfoSection and HardwareSnapshot rules that the report
 * and text output rest on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MimeRex.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void ReportWritesTheWholeMachineAsHtml()
        {
            string dir = TestMachine.TempFolder(), path = Path.Combine(dir, "out.html");
            // The path is wrapped in quotes, so a temporary folder whose path has spaces still
            // arrives as one argument.
            var (exit, stdout, _) = TestMachine.Run(dir, "--report", "\"" + path + "\"");
            Assert.Equal(0, exit);
            Assert.Contains("Written: " + path, stdout);

            string html = File.ReadAllText(path);
            Assert.NotEqual(0xFEFF, File.ReadAllText(path)[0]);
            Assert.Contains("<title>MimeRex hardware report - Contoso Book 14 G3 - ", html);
            Assert.Contains("<div class=\"tlabel\">Storage</div><div class=\"tvalue\">1.82 TB · 2 drives</div>", html);
            // The negative lookahead leaves out the not-available card, so 16 counts only the
            // category cards; the next line expects the same 16 through their headings.
            Assert.Equal(16, Regex.Matches(html, "<section class=\"card\" id=\"(?!not-available)").Count);
            Assert.Equal(16, Regex.Matches(html, "<h2><svg class=\"ico\"").Count);
            // C: is 90 % full and the NVMe drive has 97 % of its life left.
            Assert.Contains("aria-label=\"90.0 percent used\"", html);
            // The bar for 90 % used has a fill width of 900, so a full bar is 1000 units wide, and
            // a C: drive this full gets the bad class.
            Assert.Contains("<rect class=\"bfill bad\" x=\"0\" y=\"0\" width=\"900\"", html);
            Assert.Contains("aria-label=\"97 percent life left\"", html);
            Assert.Contains("<tr class=\"rbad\"><td>PCI Simple Communications Controller</td>", html);
            Assert.Contains("<li>Win32_IDEController (root\\CIMV2): Invalid class</li>", html);
        }

        [Fact]
        public void TextWithoutPathWritesTheStampedFileWithBom()
        {
            string dir = TestMachine.TempFolder();
            var (exit, stdout, _) = TestMachine.Run(dir, "-t");
            Assert.Equal(0, exit);

            string file = Directory.GetFiles(dir).Single();
            // With no path given, the file goes into the working folder and is named from the
            // machine's FileStem plus an eight-digit and a four-digit stamp; Single also checks
            // that nothing else was written there.
            Assert.Matches(@"^mimerex_Contoso_Book_14_G3_\d{8}_\d{4}\.txt$", Path.GetFileName(file));
            Assert.Contains("Written: " + file, stdout);
            byte[] bytes = File.ReadAllBytes(file);
            // The text file starts with a UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
            string text = File.ReadAllText(file);
            Assert.StartsWith("MimeRex v.", text);
            Assert.Contains("=== Memory totals ===", text);
            Assert.Contains("Channel mode  |  dual channel", text);
            // Cells are joined by two spaces, a bar and two spaces, and the hours keep their
            // thousands separator.
            Assert.Contains("Samsung SSD 980 PRO 1TB  |  932 GB  |  SSD  |  NVMe  |  5B2QGXA7  |  0025_3881_2190_4C1E.  |  Healthy  |  4,213 h  |  97 %  |  3", text);
        }

        [Fact]
        public void PathInMissingFolderFailsWithExitCodeOne()
        {
            string dir = TestMachine.TempFolder();
            // The folder "missing" is never created, so writing fails; the program reports this on
            // standard error with exit code 1 and never prints "Written".
            var (exit, stdout, stderr) = TestMachine.Run(dir, "--report", "\"" + Path.Combine(dir, "missing", "out.html") + "\"");
            Assert.Equal(1, exit);
            Assert.StartsWith("Failed: ", stderr);
            Assert.DoesNotContain("Written", stdout);
        }

        [Fact]
        public void ModelRulesTheOutputRestsOn()
        {
            // A null value is shown as "not reported", a cell past the end reads as an empty
            // string, and Metric never comes back null: before it is set, and after null is
            // assigned, its Value is NaN.
            var row = InfoRow.Cells("Drive", null);
            Assert.Equal(new[] { "Drive", "not reported" }, row.Values);
            Assert.Equal("", row.Cell(5));
            Assert.True(double.IsNaN(row.Metric.Value));
            row.Metric = null;
            Assert.True(double.IsNaN(row.Metric.Value));
            Assert.Equal("Drive  |  not reported", row.Flat());

            var section = new InfoSection();
            section.Group("Group");
            section.Add("Key", null, true);
            section.AddIf(false, "Hidden", "x");
            // Count leaves out the group heading and the row AddIf skipped, although Rows still
            // holds the heading at index 0; passing true to Add marks the row as an alarm.
            Assert.Equal(1, section.Count);
            Assert.Equal("Group", section.Rows[0].Flat());
            Assert.Equal(RowKind.Alarm, section.Rows[1].Kind);

            var snap = new HardwareSnapshot();
            Assert.Equal(Environment.MachineName, snap.MachineTitle);
            snap.Vendor = "ACME/Labs";
            snap.Model = "Box: 7 \"Pro\"";
            Assert.Equal("ACME/Labs Box: 7 \"Pro\"", snap.MachineTitle);
            // The slash and spaces become single underscores, and the colon and quotes are dropped
            // without leaving an underscore behind.
            Assert.Equal("ACME_Labs_Box_7_Pro", snap.FileStem);
        }
    }
}
