using System.Collections.Generic;
using System.Linq;

namespace MimeRex
{
    enum RowKind { Normal, Header, Alarm }

    /// <summary>
    /// One category, or a block inside one: either key/value rows or a table with its own
    /// columns, and optionally a second block shown under it.
    /// </summary>
    sealed class InfoSection
    {
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
        public string Empty { get; set; } = "Nothing reported.";
        public bool KeyValue { get; set; } = true;
        public string[] Columns { get; set; } = { "Item", "Value" };
        public List<InfoRow> Rows { get; } = new List<InfoRow>();
        public InfoSection Extra { get; set; }

        /// <summary>The values in this block: every row but the group headers.</summary>
        public int Count => Rows.Count(r => r.Kind != RowKind.Header);

        public void Add(string key, string value, bool alarm = false)
            => Rows.Add(new InfoRow { Values = new[] { key, value }, Kind = alarm ? RowKind.Alarm : RowKind.Normal });

        public void AddIf(bool condition, string key, string value)
        {
            if (condition) Add(key, value);
        }

        public void Group(string title) => Rows.Add(InfoRow.Group(title));

        public void Row(string[] cells) => Rows.Add(InfoRow.Cells(cells));
    }

    sealed class InfoRow
    {
        public const string NotReported = "not reported";

        string[] _values = new string[0];
        double _metric = double.NaN;

        /// <summary>Never holds a null: a value Windows did not report reads "not reported".</summary>
        public string[] Values
        {
            get => _values;
            set => _values = (value ?? new string[0]).Select(v => v ?? NotReported).ToArray();
        }

        public RowKind Kind { get; set; }

        /// <summary>Spans the table: the first cell, then the second across the remaining columns.</summary>
        public bool Wide { get; set; }

        /// <summary>The row's figure for a bar (percent used, life left); NaN when it has none, so .Value never throws.</summary>
        public double? Metric
        {
            get => _metric;
            set => _metric = value ?? double.NaN;
        }

        public string Cell(int i) => i >= 0 && i < _values.Length ? _values[i] : "";

        /// <summary>The row as one line of text; a header row is its title.</summary>
        public string Flat()
        {
            if (Kind == RowKind.Header) return Cell(0);
            // A wide row's blank first cell is only there to push the text across the table.
            return string.Join("  |  ", Wide ? _values.Where(v => v.Length > 0) : _values);
        }

        public static InfoRow Cells(params string[] values) => new InfoRow { Values = values };

        public static InfoRow Group(string title) => new InfoRow { Values = new[] { title }, Kind = RowKind.Header };
    }
}
