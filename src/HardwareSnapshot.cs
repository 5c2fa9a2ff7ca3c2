using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MimeRex
{
    /// <summary>What one scan found: the machine's identity, the categories and the headline tiles.</summary>
    sealed class HardwareSnapshot
    {
        // Never null, so a failed scan's bare snapshot can still be measured and shown.
        public string Vendor { get; set; } = "";
        public string Model { get; set; } = "";
        public string Family { get; set; } = "";
        public string Serial { get; set; } = "";
        public string Chassis { get; set; } = "";
        public string OsName { get; set; } = "";

        public bool Elevated { get; set; }
        public List<string> Problems { get; } = new List<string>();
        public List<InfoSection> Sections { get; } = new List<InfoSection>();
        public List<InfoTile> Tiles { get; set; } = new List<InfoTile>();
        public TimeSpan Duration { get; set; }
        public DateTime Taken { get; } = DateTime.Now;

        /// <summary>Vendor and model as one line, or the computer name when the firmware names neither.</summary>
        public string MachineTitle
        {
            get
            {
                string title = string.Join(" ", new[] { Vendor, Model }.Where(s => s.Length > 0));
                return title.Length > 0 ? title : Environment.MachineName;
            }
        }

        /// <summary>
        /// The machine title made safe for a file name: letters, digits and hyphens stay, every
        /// other run of characters becomes one underscore. "Contoso Book 14 (2024)" gives
        /// "Contoso_Book_14_2024".
        /// </summary>
        public string FileStem
        {
            get
            {
                var sb = new StringBuilder();
                foreach (char ch in MachineTitle)
                {
                    if (char.IsLetterOrDigit(ch) || ch == '-') sb.Append(ch);
                    else if (sb.Length > 0 && sb[sb.Length - 1] != '_') sb.Append('_');
                }
                string stem = sb.ToString().Trim('_');
                return stem.Length > 0 ? stem : "machine";
            }
        }
    }

    /// <summary>One headline figure under the table: "Processor", "Intel Core i7-1165G7".</summary>
    sealed class InfoTile
    {
        public InfoTile(string label, string value)
        {
            Label = label;
            Value = value;
        }

        public string Label { get; }
        public string Value { get; }
    }
}
