// Stand-in for IIS's ADSI provider behind System.DirectoryServices (IIS://localhost/...), which
// neither this machine nor Mono's LDAP-only System.DirectoryServices has. The metabase is kept as
// one XML file named by the environment variable IIS_METABASE: each element is a node, its tag the
// schema class, its attribute Name the key and its other attributes the properties, several values
// of one property split by line feeds (&#10;). The document element is the machine (/LM), reached
// as IIS://localhost; names match without regard to case.
// Only the members that VFSetup calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Xml;

namespace System.DirectoryServices {

    public class DirectoryEntry : Component {
        private readonly string path;
        private XmlElement node;

        public DirectoryEntry(string path) {
            this.path = path;
        }

        internal DirectoryEntry(XmlElement node) {
            this.node = node;
        }

        // the node, found on first use; a path that names no node throws, as ADSI does
        internal XmlElement Node {
            get {
                if (node == null) {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(Environment.GetEnvironmentVariable("IIS_METABASE"));
                    XmlElement found = doc.DocumentElement;
                    foreach (string name in path.Substring("IIS://localhost".Length).Split(
                            new char[] {'/'}, StringSplitOptions.RemoveEmptyEntries)) {
                        found = DirectoryEntries.Find(found, null, name);
                        if (found == null)
                            throw new COMException("The system cannot find the path specified: " + path);
                    }
                    node = found;
                }
                return node;
            }
        }

        public string Name {
            get { return Node.GetAttribute("Name"); }
        }

        public string SchemaClassName {
            get { return Node.Name; }
        }

        public DirectoryEntries Children {
            get { return new DirectoryEntries(Node); }
        }

        public PropertyCollection Properties {
            get { return new PropertyCollection(Node); }
        }

        public object Invoke(string methodName, params object[] args) {
            switch (methodName) {
                case "Delete":
                    XmlElement child = DirectoryEntries.Find(Node, (string)args[0], (string)args[1]);
                    if (child == null)
                        throw new COMException("The system cannot find the path specified: " + args[1]);
                    Node.RemoveChild(child);
                    return null;
                case "AppCreate2":
                    Node.SetAttribute("AppIsolated", args[0].ToString());
                    string metabasePath = "";
                    for (XmlNode n = Node; n is XmlElement; n = n.ParentNode)
                        metabasePath = "/" + ((XmlElement)n).GetAttribute("Name") + metabasePath;
                    Node.SetAttribute("AppRoot", metabasePath);
                    return null;
                default:
                    throw new NotSupportedException("Unknown method: " + methodName);
            }
        }

        // writes the whole metabase
        public void CommitChanges() {
            Node.OwnerDocument.Save(Environment.GetEnvironmentVariable("IIS_METABASE"));
        }

        public void Close() {
        }
    }

    public class DirectoryEntries : IEnumerable {
        private readonly XmlElement parent;

        internal DirectoryEntries(XmlElement parent) {
            this.parent = parent;
        }

        // the child of that name, and of that class where one is given
        internal static XmlElement Find(XmlElement parent, string schemaClassName, string name) {
            foreach (XmlNode n in parent.ChildNodes) {
                XmlElement e = n as XmlElement;
                if (e != null && string.Equals(e.GetAttribute("Name"), name, StringComparison.OrdinalIgnoreCase)
                        && (schemaClassName == null || e.Name == schemaClassName))
                    return e;
            }
            return null;
        }

        // adds the node in memory; CommitChanges writes it
        public DirectoryEntry Add(string name, string schemaClassName) {
            XmlElement e = parent.OwnerDocument.CreateElement(schemaClassName);
            e.SetAttribute("Name", name);
            parent.AppendChild(e);
            return new DirectoryEntry(e);
        }

        public IEnumerator GetEnumerator() {
            List<DirectoryEntry> entries = new List<DirectoryEntry>();
            foreach (XmlNode n in parent.ChildNodes) {
                if (n is XmlElement)
                    entries.Add(new DirectoryEntry((XmlElement)n));
            }
            return entries.GetEnumerator();
        }
    }

    public class PropertyCollection {
        private readonly XmlElement node;

        internal PropertyCollection(XmlElement node) {
            this.node = node;
        }

        public PropertyValueCollection this[string propertyName] {
            get { return new PropertyValueCollection(node, propertyName); }
        }
    }

    public class PropertyValueCollection {
        private readonly XmlElement node;
        private readonly string name;

        internal PropertyValueCollection(XmlElement node, string name) {
            this.node = node;
            this.name = name;
        }

        // a property that is not set is an empty collection
        public object this[int index] {
            get {
                if (!node.HasAttribute(name) || index < 0 || index >= Values.Length)
                    throw new ArgumentOutOfRangeException("index");
                return Values[index];
            }
            set {
                if (index != 0)
                    throw new ArgumentOutOfRangeException("index");
                node.SetAttribute(name, value.ToString());
            }
        }

        // one value as itself, several as an array
        public object Value {
            get { return !node.HasAttribute(name) ? null : Values.Length == 1 ? Values[0] : (object)Values; }
        }

        private string[] Values {
            get { return node.GetAttribute(name).Split('\n'); }
        }
    }
}
