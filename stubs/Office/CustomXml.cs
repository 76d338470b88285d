/*
 * STAND-IN for the custom XML parts of Microsoft.Office.Core, which can't be had here: a document's
 * list of XML strings, selected by the namespace of their root element. Not Office.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Microsoft.Office.Core
{
    public class CustomXMLParts
    {
        private readonly List<CustomXMLPart> parts;
        private readonly List<CustomXMLPart> selected;
        private readonly Action changed;

        internal CustomXMLParts(List<CustomXMLPart> parts, Action changed, List<CustomXMLPart> selected = null)
        {
            this.parts = parts;
            this.changed = changed;
            this.selected = selected ?? parts;
        }

        public int Count => selected.Count;

        /// <summary>Office collections are 1-based.</summary>
        public CustomXMLPart this[object index] => selected[Convert.ToInt32(index) - 1];

        public CustomXMLParts SelectByNamespace(string namespaceUri)
        {
            return new CustomXMLParts(parts, changed, parts.Where(part => part.NamespaceUri == namespaceUri).ToList());
        }

        /// <summary>
        /// The schemaCollection argument is ignored in this stub, whereas Office attaches the given
        /// schema collection to the new part.
        /// </summary>
        public CustomXMLPart Add(string xml, object schemaCollection)
        {
            var document = new XmlDocument { XmlResolver = null };
            document.LoadXml(xml);
            var part = new CustomXMLPart(xml, document.DocumentElement.NamespaceURI, () => { parts.RemoveAll(p => p.Deleted); changed(); });
            parts.Add(part);
            changed();
            return part;
        }
    }

    public class CustomXMLPart
    {
        private readonly Action deleted;

        internal CustomXMLPart(string xml, string namespaceUri, Action deleted)
        {
            XML = xml;
            NamespaceUri = namespaceUri;
            this.deleted = deleted;
        }

        public string XML { get; }
        internal string NamespaceUri { get; }
        internal bool Deleted { get; private set; }

        public void Delete()
        {
            Deleted = true;
            deleted();
        }
    }
}
