/*
 * Turns a HardwareSnapshot into one HTML document string by appending, in order, a head holding
 * the embedded stylesheet, a header line, summary tiles, a contents bar, one card per section, a
 * card for failed queries, and a footer, all to a single StringBuilder. Each section renders
 * either as key/value tables or as a column grid, depending on its KeyValue flag, and the Volumes
 * and Disk drives sections also get SVG bars drawn from each row's Metric. Snapshot text reaches
 * the markup through Esc, or through Anchor for ids. MainFormVersion and AppCopyright are mutable
 * statics that the footer reads, so a caller sets them before calling Build.
 */
using System.Linq;
using System.Text;

namespace MimeRex
{
    /// <summary>
    /// Renders a <see cref="HardwareSnapshot"/> as a single self-contained HTML file.
    ///
    /// Styling is Flat-UX: off-white page, white card, hairline gray borders, one series
    /// colour, flat fills, no gradients, no drop shadows. CSS only - there is no script,
    /// no external resource, and no font that is not already on the machine.
    /// </summary>
    internal static class ReportBuilder
    {
        /// <summary>
        /// The verbatim string writes each doubled quote as one quote, so the font list reaches the
        /// page as "Segoe UI". The dark block overrides most custom properties but not --good,
        /// --warning or --critical, so the status colours stay the same in both schemes. Class
        /// names here (kv, grid, rgroup, rbad, bfill ok/warn/bad, probs) must match the literals
        /// the Append methods emit. In print the contents bar is hidden, because its links are only
        /// useful on screen.
        /// </summary>
        const string Css = @":root {
  color-scheme: light;
  --plane: #f9f9f7;
  --surface: #fcfcfb;
  --ink: #0b0b0b;
  --ink-2: #52514e;
  --muted: #898781;
  --grid: #e1e0d9;
  --border: rgba(11,11,11,0.10);
  --series: #2a78d6;
  --good: #0ca30c;
  --warning: #fab219;
  --critical: #d03b3b;
  --track: #ebeae4;
}
@media (prefers-color-scheme: dark) {
  :root {
    color-scheme: dark;
    --plane: #0d0d0d;
    --surface: #1a1a19;
    --ink: #ffffff;
    --ink-2: #c3c2b7;
    --muted: #898781;
    --grid: #2c2c2a;
    --border: rgba(255,255,255,0.10);
    --series: #3987e5;
    --track: #2c2c2a;
  }
}
* { box-sizing: border-box; }
body {
  margin: 0;
  background: var(--plane);
  color: var(--ink);
  font: 14px/1.5 system-ui, -apple-system, ""Segoe UI"", sans-serif;
}
.wrap { max-width: 1120px; margin: 0 auto; padding: 32px 20px 48px; }
h1 { font-size: 24px; font-weight: 600; margin: 0 0 4px; letter-spacing: -0.01em; }
h2 { font-size: 15px; font-weight: 600; margin: 0 0 12px; }
h3 { font-size: 13px; font-weight: 600; margin: 20px 0 8px; color: var(--ink-2); }
.sub { margin: 0; color: var(--ink-2); font-size: 13px; }
.head { margin-bottom: 20px; }

.stats {
  display: grid; gap: 10px; margin-bottom: 18px;
  grid-template-columns: repeat(auto-fit, minmax(140px, 1fr));
}
.tile {
  background: var(--surface); border: 1px solid var(--border);
  border-radius: 10px; padding: 12px 14px; min-width: 0;
}
.tlabel { color: var(--muted); font-size: 11px; text-transform: uppercase; letter-spacing: 0.04em; }
.tvalue { font-size: 15px; font-weight: 600; margin-top: 2px; overflow-wrap: anywhere; }

.toc {
  display: flex; flex-wrap: wrap; gap: 6px 8px; margin-bottom: 18px;
  font-size: 12px;
}
.toc a {
  color: var(--ink-2); text-decoration: none;
  border: 1px solid var(--border); border-radius: 999px; padding: 3px 10px;
  background: var(--surface);
}
.toc a:hover { color: var(--ink); border-color: var(--muted); }
.toc a { display: inline-flex; align-items: center; }

/* the same hand-drawn line icons as the category list in the window */
.ico {
  width: 14px; height: 14px; flex: none; margin-right: 6px; vertical-align: -2px;
  fill: none; stroke: currentColor; stroke-width: 1.8; stroke-linecap: round; stroke-linejoin: round;
}
h2 .ico { width: 17px; height: 17px; margin-right: 8px; vertical-align: -3px; color: var(--series); }

.card {
  background: var(--surface); border: 1px solid var(--border);
  border-radius: 10px; padding: 16px 18px; margin-bottom: 16px;
  scroll-margin-top: 12px;
}
.empty { color: var(--muted); font-size: 13px; margin: 0; }

table { border-collapse: collapse; width: 100%; font-size: 13px; }
.scroll { overflow-x: auto; }
.grid th, .grid td { text-align: left; padding: 6px 12px 6px 0; border-bottom: 1px solid var(--grid); vertical-align: top; }
.grid thead th { color: var(--muted); font-weight: 600; font-size: 11px; white-space: nowrap;
                 text-transform: uppercase; letter-spacing: 0.04em; }
/* a long port name or device id wraps inside its cell instead of pushing the last columns out of the card */
.grid td { overflow-wrap: anywhere; }
.grid tbody tr:last-child td { border-bottom: none; }
.rgroup td { color: var(--ink-2); font-weight: 600; padding-top: 14px; white-space: normal; }
.rbad td { color: var(--critical); }
.kv th { text-align: left; padding: 6px 16px 6px 0; color: var(--muted); font-weight: 400;
         width: 240px; vertical-align: top; }
.kv td { padding: 6px 0; overflow-wrap: anywhere; }
.kv tr:not(:last-child) th, .kv tr:not(:last-child) td { border-bottom: 1px solid var(--grid); }

.bars { margin-top: 16px; display: grid; gap: 12px; }
.blabel { display: flex; justify-content: space-between; gap: 12px; font-size: 12px; margin-bottom: 4px; }
.bnum { color: var(--muted); }
.bar svg { display: block; width: 100%; height: 16px; }
.btrack { fill: var(--track); }
.bfill.ok { fill: var(--series); }
.bfill.warn { fill: var(--warning); }
.bfill.bad { fill: var(--critical); }

.probs { margin: 10px 0 0; padding-left: 18px; color: var(--ink-2); font-size: 12px; }
.probs li { margin-bottom: 4px; }

.foot {
  display: flex; flex-wrap: wrap; gap: 6px 24px; justify-content: space-between;
  color: var(--muted); font-size: 12px; padding-top: 8px;
}
.foot a { color: var(--ink-2); text-decoration: none; border-bottom: 1px solid var(--border); }
.foot a:hover { color: var(--ink); border-bottom-color: currentColor; }

@media print {
  body { background: #fff; }
  .card, .tile { break-inside: avoid; }
  .toc { display: none; }
}";

        /// <summary>
        /// The footer shows this default unless a caller overwrites the field before Build; the
        /// value is escaped there.
        /// </summary>
        public static string MainFormVersion = "v.1.0.0";

        public const string AppSite = "vendor.example";
        public static string AppCopyright = "(C) VENDOR.EXAMPLE";

        public static string Build(HardwareSnapshot d)
        {
            // Initial capacity only, to limit regrowth on large reports; the builder still grows
            // past it when needed.
            var sb = new StringBuilder(256 * 1024);
            sb.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
            sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
            // Invariant culture keeps the title date in the same fixed digits as the footer,
            // whatever the user's locale.
            sb.Append("<title>MimeRex hardware report - ").Append(Esc(d.MachineTitle)).Append(" - ")
              .Append(d.Taken.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)).Append("</title>\n");
            sb.Append("<style>\n").Append(Css).Append("\n</style>\n</head>\n<body>\n<main class=\"wrap\">\n");

            AppendHeader(sb, d);
            AppendTiles(sb, d);
            AppendContents(sb, d);

            // Cards follow the order of d.Sections, the same list and order AppendContents walks,
            // so the contents bar and the cards line up.
            foreach (var section in d.Sections)
                AppendSection(sb, section);

            AppendProblems(sb, d);
            AppendFooter(sb, d);

            sb.Append("</main>\n</body>\n</html>\n");
            return sb.ToString();
        }

        static void AppendHeader(StringBuilder sb, HardwareSnapshot d)
        {
            sb.Append("<header class=\"head\">\n  <h1>Hardware report</h1>\n  <p class=\"sub\">");
            // The machine title is always shown; chassis and serial are added only when non-empty.
            // The host name comes from the process running Build, not from the snapshot.
            var line = new System.Collections.Generic.List<string> { d.MachineTitle };
            if (d.Chassis.Length > 0) line.Add(d.Chassis);
            if (d.Serial.Length > 0) line.Add("S/N " + d.Serial);
            line.Add(System.Environment.MachineName);
            line.Add(d.Taken.ToString("d MMM yyyy, HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            // Each part is escaped before joining, so the &middot; separator stays literal markup.
            sb.Append(string.Join(" &middot; ", line.Select(Esc)));
            sb.Append("</p>\n</header>\n");
        }

        static void AppendTiles(StringBuilder sb, HardwareSnapshot d)
        {
            // With no tiles the stats grid is left out entirely, so no empty box is drawn.
            if (d.Tiles.Count == 0) return;
            sb.Append("<section class=\"stats\">\n");
            foreach (var tile in d.Tiles)
                sb.Append("  <div class=\"tile\"><div class=\"tlabel\">").Append(Esc(tile.Label))
                  .Append("</div><div class=\"tvalue\">").Append(Esc(tile.Value)).Append("</div></div>\n");
            sb.Append("</section>\n");
        }

        static void AppendContents(StringBuilder sb, HardwareSnapshot d)
        {
            sb.Append("<nav class=\"toc\">\n");
            foreach (var s in d.Sections)
                sb.Append("  <a href=\"#").Append(Anchor(s.Title)).Append("\">").Append(Icons.Svg(s.Name))
                  .Append(Esc(s.Name)).Append("</a>\n");
            // Same condition as AppendProblems, so this link appears only when the card it points
            // to is written.
            if (d.Problems.Count > 0)
                sb.Append("  <a href=\"#not-available\">Not available</a>\n");
            sb.Append("</nav>\n");
        }

        static void AppendSection(StringBuilder sb, InfoSection section)
        {
            sb.Append("<section class=\"card\" id=\"").Append(Anchor(section.Title)).Append("\">\n");
            sb.Append("  <h2>").Append(Icons.Svg(section.Name)).Append(Esc(section.Title)).Append("</h2>\n");

            AppendRows(sb, section);

            // Bars are chosen by exact section name, so a renamed section still gets its rows but
            // silently loses its bars.
            if (section.Name == "Volumes")
                AppendVolumeBars(sb, section);
            if (section.Name == "Disk drives")
                AppendLifeBars(sb, section);

            // A null Extra and an Extra with no rows are both skipped whole, with no subheading
            // and no empty message, unlike the main rows.
            if (section.Extra is { Rows.Count: > 0 })
            {
                sb.Append("  <h3>").Append(Esc(section.Extra.Title)).Append("</h3>\n");
                AppendRows(sb, section.Extra);
            }

            sb.Append("</section>\n");
        }

        static void AppendRows(StringBuilder sb, InfoSection section)
        {
            // A section with no rows shows its own Empty text instead of a header-only table.
            if (section.Rows.Count == 0)
            {
                sb.Append("  <p class=\"empty\">").Append(Esc(section.Empty)).Append("</p>\n");
                return;
            }

            if (section.KeyValue) { AppendKeyValue(sb, section); return; }
            AppendTable(sb, section);
        }

        static void AppendKeyValue(StringBuilder sb, InfoSection section)
        {
            // Tracks whether a <table> is open. A Header row closes it and writes an h3, and the
            // next data row opens a new one. For example, Header A, row, row, Header B, row gives
            // h3, a two-row table, h3, and a one-row table, and no empty table is ever written.
            bool open = false;
            foreach (var row in section.Rows)
            {
                if (row.Kind == RowKind.Header)
                {
                    if (open) { sb.Append("  </table>\n"); open = false; }
                    sb.Append("  <h3>").Append(Esc(row.Cell(0))).Append("</h3>\n");
                    continue;
                }

                if (!open) { sb.Append("  <table class=\"kv\">\n"); open = true; }
                // Only the first two cells are shown. Alarm rows get rbad, which paints the row in
                // the critical colour.
                sb.Append("    <tr").Append(row.Kind == RowKind.Alarm ? " class=\"rbad\"" : "").Append("><th>")
                  .Append(Esc(row.Cell(0))).Append("</th><td>").Append(Esc(row.Cell(1))).Append("</td></tr>\n");
            }
            if (open) sb.Append("  </table>\n");
        }

        static void AppendTable(StringBuilder sb, InfoSection section)
        {
            // The scroll wrapper lets a wide grid scroll sideways inside the card.
            sb.Append("  <div class=\"scroll\">\n  <table class=\"grid\">\n    <thead><tr>");
            foreach (var c in section.Columns)
                sb.Append("<th>").Append(Esc(c)).Append("</th>");
            sb.Append("</tr></thead>\n    <tbody>\n");

            foreach (var row in section.Rows)
            {
                if (row.Kind == RowKind.Header)
                {
                    // A group header spans every column through colspan, so its text runs across
                    // the whole table width.
                    sb.Append("      <tr class=\"rgroup\"><td colspan=\"").Append(section.Columns.Length)
                      .Append("\">").Append(Esc(row.Cell(0))).Append("</td></tr>\n");
                    continue;
                }
                sb.Append("      <tr").Append(row.Kind == RowKind.Alarm ? " class=\"rbad\"" : "").Append('>');
                // Cell count comes from Columns, not from the row, so every row has the same width
                // and any cells beyond the last column are not shown.
                for (int i = 0; i < section.Columns.Length; i++)
                    sb.Append("<td>").Append(Esc(row.Cell(i))).Append("</td>");
                sb.Append("</tr>\n");
            }

            sb.Append("    </tbody>\n  </table>\n  </div>\n");
        }

        /// <summary>A bar per partition - the same "how full" picture the window draws.</summary>
        static void AppendVolumeBars(StringBuilder sb, InfoSection section)
        {
            // Rows whose Metric is NaN carry no percentage and are skipped. If none are left, no
            // bars block is written at all.
            var rows = section.Rows.Where(r => !double.IsNaN(r.Metric.Value)).ToList();
            if (rows.Count == 0) return;

            sb.Append("  <div class=\"bars\">\n");
            foreach (var r in rows)
            {
                // Clamped to 0-100, then banded at 90 or more = bad and 75 or more = warn. For
                // example, 82.4 becomes warn with a fill width of 824.
                double pct = System.Math.Min(System.Math.Max(r.Metric.Value, 0), 100);
                string cls = pct >= 90 ? "bad" : pct >= 75 ? "warn" : "ok";
                // The label cell is left out when it holds a placeholder. The text shows cell 6 as
                // used, cell 4 as the total and cell 5 as free.
                string name = r.Cell(1) == "not reported" || r.Cell(1) == "no label" ? r.Cell(0) : r.Cell(0) + " " + r.Cell(1);
                sb.Append("    <div class=\"bar\">\n      <div class=\"blabel\"><span>")
                  .Append(Esc(name)).Append("</span><span class=\"bnum\">").Append(Esc(r.Cell(6)))
                  .Append(" of ").Append(Esc(r.Cell(4))).Append(" used &middot; ").Append(Esc(r.Cell(5))).Append(" free</span></div>\n");
                // The 1000-unit viewBox with preserveAspectRatio none stretches to the card width,
                // so the fill width is pct times 10 in viewBox units. Num keeps the decimal point
                // invariant, because a comma would break the SVG attribute.
                sb.Append("      <svg viewBox=\"0 0 1000 16\" preserveAspectRatio=\"none\" role=\"img\" aria-label=\"")
                  .Append(Num(pct, "0.0")).Append(" percent used\">")
                  .Append("<rect class=\"btrack\" x=\"0\" y=\"0\" width=\"1000\" height=\"16\" rx=\"8\"/>")
                  .Append("<rect class=\"bfill ").Append(cls).Append("\" x=\"0\" y=\"0\" width=\"")
                  .Append(Num(pct * 10)).Append("\" height=\"16\" rx=\"8\"/></svg>\n");
                sb.Append("    </div>\n");
            }
            sb.Append("  </div>\n");
        }

        /// <summary>Formats a number for SVG/CSS attributes under the invariant culture.</summary>
        static string Num(double v, string fmt = "0.##")
            => v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// One bar per drive, shaded by the drive's own predicted life left - wear as the
        /// drive reports it. Shading goes critical below 10%, warning below 30%, and series
        /// blue otherwise, so a worn drive reads at a glance instead of only from its digits.
        /// </summary>
        static void AppendLifeBars(StringBuilder sb, InfoSection section)
        {
            var rows = section.Rows.Where(r => !double.IsNaN(r.Metric.Value)).ToList();
            if (rows.Count == 0) return;

            sb.Append("  <div class=\"bars\">\n");
            foreach (var r in rows)
            {
                // Clamped to 0-100. Here a low value is bad: below 10 is critical and below 30 is
                // warning, so 25 gives warn with a fill width of 250.
                double life = System.Math.Min(System.Math.Max(r.Metric.Value, 0), 100);
                // more life left is good, so the bar goes good -> warning -> critical as it runs down
                string cls = life < 10 ? "bad" : life < 30 ? "warn" : "ok";
                // The label text is cell 8 exactly as the section formatted it, while the bar
                // length comes from Metric.
                sb.Append("    <div class=\"bar\">\n      <div class=\"blabel\"><span>")
                  .Append(Esc(r.Cell(0))).Append("</span><span class=\"bnum\">")
                  .Append(Esc(r.Cell(8))).Append(" life left</span></div>\n");
                // The spoken label rounds to a whole percent, while the bar itself keeps up to two
                // decimals.
                sb.Append("      <svg viewBox=\"0 0 1000 16\" preserveAspectRatio=\"none\" role=\"img\" aria-label=\"")
                  .Append(Num(life, "0")).Append(" percent life left\">")
                  .Append("<rect class=\"btrack\" x=\"0\" y=\"0\" width=\"1000\" height=\"16\" rx=\"8\"/>")
                  .Append("<rect class=\"bfill ").Append(cls).Append("\" x=\"0\" y=\"0\" width=\"")
                  .Append(Num(life * 10)).Append("\" height=\"16\" rx=\"8\"/></svg>\n");
                sb.Append("    </div>\n");
            }
            sb.Append("  </div>\n");
        }

        static void AppendProblems(StringBuilder sb, HardwareSnapshot d)
        {
            // No failed queries means no card, which matches the check that adds the contents
            // link.
            if (d.Problems.Count == 0) return;
            sb.Append("<section class=\"card\" id=\"not-available\">\n  <h2>Not available on this machine</h2>\n");
            sb.Append("  <p class=\"empty\">Windows did not answer these queries. On a desktop or in a virtual ");
            sb.Append("machine that is normal - the class simply does not exist there.</p>\n  <ul class=\"probs\">\n");
            foreach (var line in d.Problems)
                sb.Append("    <li>").Append(Esc(line)).Append("</li>\n");
            sb.Append("  </ul>\n</section>\n");
        }

        static void AppendFooter(StringBuilder sb, HardwareSnapshot d)
        {
            sb.Append("<footer class=\"foot\"><span>MimeRex ").Append(Esc(MainFormVersion)).Append("</span>")
              .Append("<span>Generated ").Append(d.Taken.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture))
              .Append("</span><span><a href=\"https://").Append(AppSite).Append("\">")
              .Append(Esc(AppCopyright)).Append("</a></span></footer>\n");
        }

        /// <summary>A lowercase hyphenated slug for a section heading, used as the in-page anchor.</summary>
        static string Anchor(string title)
        {
            // Lowercases the title and turns every character that is not a letter or digit into a
            // hyphen, without collapsing runs of hyphens. For example, "Disk drives" gives
            // "disk-drives" and "USB / Ports" gives "usb---ports".
            var sb = new StringBuilder(title.Length);
            foreach (var ch in title.ToLowerInvariant())
                sb.Append(char.IsLetterOrDigit(ch) ? ch : '-');
            // Only leading and trailing hyphens are dropped, so "(Extra)" gives "extra". A title
            // with no letters or digits gives an empty id.
            return sb.ToString().Trim('-');
        }

        /// <summary>
        /// The ampersand is replaced first, so the entities made by the later replacements are not
        /// escaped twice; "&lt;a&amp;b&gt;" becomes "&amp;lt;a&amp;amp;b&amp;gt;". Single quotes
        /// are left as they are, and every attribute this class writes uses double quotes.
        /// </summary>
        static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }
}
