/*
 * Holds filter rules, each giving a resource, an inclusion or exclusion action, a location, a
 * name, a value and optional display text for the last three. Rules come from an XML file, an XML
 * tree or direct calls. AddFile loads the file and hands its root to AddXml, which turns every
 * item element at any depth into a rule. The list keeps rules in the order added and does not
 * check for duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BusinessLayer.Snapshots
{
    public class ExclusionList : List<ExclusionList.ExclusionListItem>
    {
        public class ExclusionListItem
        {
            public string Resource { get; set; }
            public Snapshots.Filtering.ExlusionListItemType Action { get; set; }
            public string Location { get; set; }
            public string Name { get; set; }
            public string Value { get; set; }

            public string NameText { get; set; }
            public string LocationText { get; set; }
            public string ValueText { get; set; }
        }

        public void AddFile(string path)
        {
            XDocument doc;
            using (System.Xml.XmlTextReader xmlReader = new System.Xml.XmlTextReader(path))
            {
                // With a null resolver, the reader does not fetch external resources such as DTDs
                // or entities while loading.
                xmlReader.XmlResolver = null;
                doc = XDocument.Load(xmlReader,LoadOptions.None) ;
            }

            AddXml(doc.Root);
        }

        public void AddXml(XContainer document)
        {
            // A null container adds nothing and raises no error.
            if (document == null)
            {
                return;
            }

            // The resource, action, location, name and value attributes are required, and a
            // missing one throws when the query runs. The action counts as an inclusion only for
            // the exact, case-sensitive text Inclusion, and any other text becomes an exclusion.
            // The three _text attributes fall back to an empty string.
            var items =
                document.Descendants("item")
                            .Select(elem => new ExclusionListItem
                            {
                                Resource = elem.Attribute("resource").Value,
                                Action = elem.Attribute("action").Value.Equals("Inclusion") ? Snapshots.Filtering.ExlusionListItemType.Inclusion : Snapshots.Filtering.ExlusionListItemType.Exclusion,
                                Location = elem.Attribute("location").Value,
                                Name = elem.Attribute("name").Value,
                                Value = elem.Attribute("value").Value,
                                NameText = elem.Attribute("name_text") != null ? elem.Attribute("name_text").Value : string.Empty,
                                LocationText = elem.Attribute("location_text") != null ? elem.Attribute("location_text").Value : string.Empty,
                                ValueText = elem.Attribute("value_text") != null ? elem.Attribute("value_text").Value : string.Empty
                            });

            // The query is read in full first, so an error on one item stops the call with
            // nothing from it added.
            AddRange(items.ToList());
        }

        public void Add(string resource, Snapshots.Filtering.ExlusionListItemType type, string location, string name, string value)
        {
            // Leaves all three display texts empty.
            Add(resource, type, location, name, value, string.Empty, string.Empty, string.Empty);
        }

        public void Add(string resource, Snapshots.Filtering.ExlusionListItemType type, string location, string name, string value, string locationText, string nameText, string valueText)
        {
            base.Add(new ExclusionListItem()
            {
                Resource = resource,
                Action = type,
                Location = location,
                Name = name,
                Value = value,
                NameText = nameText,
                LocationText = locationText,
                ValueText = valueText
            });
        }
    }
}
