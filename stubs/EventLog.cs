// STAND-IN for System.Diagnostics.Eventing.Reader (the Windows event log). Mono has none of these
// types at run time, so on builds that are not Windows this file is compiled into the program and
// its types take the place of the reference assembly's. A log is read from <log>.xml in the folder
// named by MIMEREX_MACHINE: <Event> elements as `wevtutil qe System /f:xml` prints them, oldest
// first. The query is the structured XPath that Windows takes, evaluated for real with
// System.Xml.XPath; timediff(@SystemTime) is supplied as the milliseconds from that time to now.
//
// Only the members the program calls are here.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2,
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Type = pathType;
            Query = query;
        }

        public bool ReverseDirection { get; set; }

        internal string Path { get; }
        internal PathType Type { get; }
        internal string Query { get; }
    }

    public class EventLogReader : IDisposable
    {
        readonly Queue<EventRecord> _records;

        public EventLogReader(EventLogQuery eventQuery)
        {
            string file = eventQuery.Path;
            if (eventQuery.Type == PathType.LogName)
            {
                string folder = Environment.GetEnvironmentVariable("MIMEREX_MACHINE");
                if (string.IsNullOrEmpty(folder))
                    throw new InvalidOperationException("No machine description - set MIMEREX_MACHINE to a folder that holds " + eventQuery.Path + ".xml");
                file = System.IO.Path.Combine(folder, eventQuery.Path + ".xml");
            }
            // Windows throws for a channel it does not know.
            if (!File.Exists(file)) throw new FileNotFoundException("The specified channel could not be found", file);

            // The events go under one root, with the event schema's namespace dropped, so the
            // query's bare names (System, Provider, EventID) match.
            var root = new XElement("Events", ReadEvents(file).Select(Bare));
            XPathExpression expression = XPathExpression.Compile(eventQuery.Query);
            expression.SetContext(new QueryContext());
            var records = new List<EventRecord>();
            foreach (XPathNavigator hit in root.CreateNavigator().Select(expression))
                records.Add(new EventRecord((XElement)hit.UnderlyingObject));
            if (eventQuery.ReverseDirection) records.Reverse();
            _records = new Queue<EventRecord>(records);
        }

        /// <summary>The next record, or null after the last.</summary>
        public EventRecord ReadEvent() => _records.Count > 0 ? _records.Dequeue() : null;

        public void Dispose() { }

        // wevtutil prints the events one after another with no root element, so the file is read
        // as a fragment; a file with an <Events> root reads the same.
        static IEnumerable<XElement> ReadEvents(string file)
        {
            var settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, DtdProcessing = DtdProcessing.Ignore };
            using (XmlReader reader = XmlReader.Create(file, settings))
            {
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Event")
                        yield return (XElement)XNode.ReadFrom(reader);
                    else
                        reader.Read();
                }
            }
        }

        static XElement Bare(XElement e)
            => new XElement(e.Name.LocalName,
                e.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value)),
                e.Nodes().Select(n => n is XElement child ? Bare(child) : n));

        /// <summary>Supplies the event log's one XPath extension, timediff.</summary>
        sealed class QueryContext : XsltContext
        {
            public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] argTypes)
                => prefix.Length == 0 && name == "timediff" ? new TimeDiff() : null;

            public override IXsltContextVariable ResolveVariable(string prefix, string name)
                => throw new XPathException("Unknown variable $" + name);

            public override bool Whitespace => true;

            public override bool PreserveWhitespace(XPathNavigator node) => true;

            public override int CompareDocument(string baseUri, string nextbaseUri) => 0;
        }

        /// <summary>timediff(@SystemTime): milliseconds from that UTC time to now; NaN when there is none.</summary>
        sealed class TimeDiff : IXsltContextFunction
        {
            public int Minargs => 1;
            public int Maxargs => 1;
            public XPathResultType ReturnType => XPathResultType.Number;
            public XPathResultType[] ArgTypes => new[] { XPathResultType.NodeSet };

            public object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
            {
                string text = args[0] is XPathNodeIterator nodes ? (nodes.MoveNext() ? nodes.Current.Value : "") : Convert.ToString(args[0], CultureInfo.InvariantCulture);
                return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime when)
                    ? (DateTime.UtcNow - when).TotalMilliseconds
                    : double.NaN;
            }
        }
    }

    public class EventRecord : IDisposable
    {
        internal EventRecord(XElement e)
        {
            XElement system = e.Element("System");
            string created = (string)system?.Element("TimeCreated")?.Attribute("SystemTime");
            if (created != null && DateTime.TryParse(created, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime utc))
                TimeCreated = utc.ToLocalTime();
            Properties = (e.Element("EventData")?.Elements("Data") ?? Enumerable.Empty<XElement>())
                .Select(d => new EventProperty(d.Value)).ToList();
        }

        /// <summary>When the event was logged, in local time.</summary>
        public DateTime? TimeCreated { get; }

        /// <summary>The event's EventData values in order.</summary>
        public IList<EventProperty> Properties { get; }

        public void Dispose() { }
    }

    public sealed class EventProperty
    {
        internal EventProperty(object value) { Value = value; }

        public object Value { get; }
    }
}
