// STAND-IN for System.Management (WMI). WMI is a Windows service and Mono's System.Management does
// not work, so on builds that are not Windows this file is compiled into the program in its place.
// It answers the program's WQL queries from a machine description - wmi.xml in the folder named by
// the environment variable MIMEREX_MACHINE - instead of a live Windows:
//
//   <machine>
//     <namespace name="root\CIMV2">
//       <class name="Win32_Processor">              a class with no <instance> is an empty answer
//         <instance>
//           <p name="Name">Intel(R) Core(TM) i7-1165G7</p>              string (the default type)
//           <p name="NumberOfCores" type="uint32">4</p>               uint8/16/32/64, sint*, boolean, real*
//           <p name="ChassisTypes" type="uint16[]">10</p>             arrays: <v> items, or numbers split by spaces
//           <instance class="MSFT_StorageReliabilityCounter">…</instance>   what GetRelated(class) returns
//
// Only the members the program calls are here.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) { Path = path; }
        internal string Path { get; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }
        internal string QueryString { get; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly ManagementScope _scope;
        readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public IEnumerable<ManagementBaseObject> Get() => Wql.Run(_scope.Path, _query.QueryString);

        public void Dispose() { }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A property the instance does not have throws "Not found", as WMI does.</summary>
        public object this[string propertyName]
            => Properties.TryGetValue(propertyName, out object value) ? value : throw new ManagementException("Not found ");

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal XElement Source;

        /// <summary>The instances of <paramref name="relatedClass"/> that sit inside this one in the description.</summary>
        public IEnumerable<ManagementBaseObject> GetRelated(string relatedClass)
            => Source.Elements("instance")
                     .Where(e => string.Equals((string)e.Attribute("class"), relatedClass, StringComparison.OrdinalIgnoreCase))
                     .Select(e => Wql.Instance(e, null))
                     .ToList();
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>A DMTF datetime, yyyyMMddHHmmss.ffffff±UUU with UUU the offset in minutes, as local time.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || dmtfDate[14] != '.' || (dmtfDate[21] != '+' && dmtfDate[21] != '-'))
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            DateTime clock = DateTime.ParseExact(dmtfDate.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            long micro = long.Parse(dmtfDate.Substring(15, 6), NumberStyles.None, CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            DateTime utc = DateTime.SpecifyKind(clock.AddTicks(micro * 10).AddMinutes(-offset), DateTimeKind.Utc);
            return utc.ToLocalTime();
        }
    }

    /// <summary>The query engine: SELECT * | a, b FROM Class [WHERE …] over the machine description.</summary>
    static class Wql
    {
        static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<props>\*|[\w\s,]+?)\s+FROM\s+(?<cls>\w+)(?:\s+WHERE\s+(?<where>.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // Tokens of a WHERE clause: quoted strings with WQL's backslash escape, operators, words and numbers.
        static readonly Regex Token = new Regex(@"\s*(?:(?<str>'(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*"")|(?<op><>|!=|=)|(?<word>[\w.\-]+))",
            RegexOptions.IgnoreCase);

        internal static List<ManagementBaseObject> Run(string ns, string query)
        {
            string folder = Environment.GetEnvironmentVariable("MIMEREX_MACHINE");
            if (string.IsNullOrEmpty(folder))
                throw new ManagementException("No machine description - set MIMEREX_MACHINE to a folder that holds wmi.xml (for example stubs/machine)");
            string file = System.IO.Path.Combine(folder, "wmi.xml");
            if (!File.Exists(file))
                throw new ManagementException("No machine description at " + file + " - MIMEREX_MACHINE must name a folder that holds wmi.xml");

            XElement space = XDocument.Load(file).Root.Elements("namespace")
                .FirstOrDefault(e => string.Equals((string)e.Attribute("name"), ns, StringComparison.OrdinalIgnoreCase))
                ?? throw new ManagementException("Invalid namespace ");

            Match m = Select.Match(query);
            if (!m.Success) throw new ManagementException("Invalid query ");
            XElement cls = space.Elements("class")
                .FirstOrDefault(e => string.Equals((string)e.Attribute("name"), m.Groups["cls"].Value, StringComparison.OrdinalIgnoreCase))
                ?? throw new ManagementException("Invalid class ");

            string[] keep = m.Groups["props"].Value.Trim() == "*"
                ? null
                : m.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            Func<ManagementBaseObject, bool> where = m.Groups["where"].Success ? Where(m.Groups["where"].Value) : _ => true;

            var result = new List<ManagementBaseObject>();
            foreach (XElement e in cls.Elements("instance"))
            {
                ManagementObject mo = Instance(e, null);
                if (!where(mo)) continue;
                // A property list keeps only those properties - tested after the WHERE, which may name others.
                result.Add(keep == null ? mo : Instance(e, keep));
            }
            return result;
        }

        internal static ManagementObject Instance(XElement e, string[] keep)
        {
            var mo = new ManagementObject { Source = e };
            foreach (XElement p in e.Elements("p"))
            {
                string name = (string)p.Attribute("name");
                if (keep == null || keep.Contains(name, StringComparer.OrdinalIgnoreCase))
                    mo.Properties[name] = Value(p);
            }
            return mo;
        }

        /// <summary>A property's value typed as WMI gives it: uint32 as uint, uint16[] as ushort[] and so on.</summary>
        static object Value(XElement p)
        {
            string type = ((string)p.Attribute("type") ?? "string").ToLowerInvariant();
            bool array = type.EndsWith("[]", StringComparison.Ordinal);
            Type clr = ClrType(array ? type.Substring(0, type.Length - 2) : type);
            if (!array) return Convert.ChangeType(p.Value, clr, CultureInfo.InvariantCulture);

            string[] items = p.Elements("v").Any()
                ? p.Elements("v").Select(v => v.Value).ToArray()
                : p.Value.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Array values = Array.CreateInstance(clr, items.Length);
            for (int i = 0; i < items.Length; i++)
                values.SetValue(Convert.ChangeType(items[i], clr, CultureInfo.InvariantCulture), i);
            return values;
        }

        static Type ClrType(string cim)
        {
            switch (cim)
            {
                case "string": case "datetime": case "reference": return typeof(string);
                case "boolean": return typeof(bool);
                case "uint8": return typeof(byte);
                case "sint8": return typeof(sbyte);
                case "uint16": return typeof(ushort);
                case "sint16": return typeof(short);
                case "uint32": return typeof(uint);
                case "sint32": return typeof(int);
                case "uint64": return typeof(ulong);
                case "sint64": return typeof(long);
                case "real32": return typeof(float);
                case "real64": return typeof(double);
                case "char16": return typeof(char);
                default: throw new ManagementException("Type mismatch - unknown CIM type " + cim);
            }
        }

        /// <summary>
        /// The WHERE forms WQL gives the program: comparisons with = and &lt;&gt;, LIKE with % and _,
        /// IS [NOT] NULL, joined by AND. A comparison with a property that is null or absent is
        /// false, as in WQL.
        /// </summary>
        static Func<ManagementBaseObject, bool> Where(string clause)
        {
            var tokens = new List<Match>();
            for (Match t = Token.Match(clause); t.Success && t.Length > 0; t = t.NextMatch())
                tokens.Add(t);
            if (tokens.Sum(t => t.Length) != clause.Length) throw new ManagementException("Invalid query ");

            var tests = new List<Func<ManagementBaseObject, bool>>();
            int i = 0;
            string Word(int at) => at < tokens.Count && tokens[at].Groups["word"].Success ? tokens[at].Value.Trim().ToUpperInvariant() : null;
            while (true)
            {
                if (Word(i) == null || i + 1 >= tokens.Count) throw new ManagementException("Invalid query ");
                string prop = tokens[i].Value.Trim();
                if (Word(i + 1) == "IS")
                {
                    bool not = Word(i + 2) == "NOT";
                    if (Word(not ? i + 3 : i + 2) != "NULL") throw new ManagementException("Invalid query ");
                    tests.Add(o => (Get(o, prop) == null) != not);
                    i += not ? 4 : 3;
                }
                else
                {
                    string op = Word(i + 1) == "LIKE" ? "LIKE" : tokens[i + 1].Groups["op"].Success ? tokens[i + 1].Value.Trim() : null;
                    if (op == null || i + 2 >= tokens.Count) throw new ManagementException("Invalid query ");
                    object literal = Literal(tokens[i + 2]);
                    if (op == "LIKE")
                    {
                        var like = new Regex("^" + string.Concat(Convert.ToString(literal, CultureInfo.InvariantCulture)
                            .Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$",
                            RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        tests.Add(o => Get(o, prop) is object v && like.IsMatch(Convert.ToString(v, CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        bool equal = op == "=";
                        tests.Add(o => Get(o, prop) is object v && Same(v, literal) == equal);
                    }
                    i += 3;
                }
                if (i == tokens.Count) break;
                if (Word(i) != "AND") throw new ManagementException("Invalid query ");
                i++;
            }
            return o => tests.All(t => t(o));
        }

        static object Get(ManagementBaseObject o, string prop) => o.Properties.TryGetValue(prop, out object v) ? v : null;

        static object Literal(Match token)
        {
            string text = token.Value.Trim();
            if (token.Groups["str"].Success)
            {
                var sb = new StringBuilder();
                for (int i = 1; i < text.Length - 1; i++)
                    sb.Append(text[i] == '\\' ? text[++i] : text[i]);
                return sb.ToString();
            }
            if (string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(text, "FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number)) return number;
            throw new ManagementException("Invalid query ");
        }

        static bool Same(object value, object literal)
        {
            if (literal is bool b) return value is bool v && v == b;
            if (literal is decimal d) return !(value is string) && !(value is bool) && !(value is Array) && Convert.ToDecimal(value, CultureInfo.InvariantCulture) == d;
            return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), (string)literal, StringComparison.OrdinalIgnoreCase);
        }
    }
}
