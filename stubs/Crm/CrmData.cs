// Stand-in for the Microsoft CRM 4.0 server behind the SDK services: one XML data file, named by the
// CrmStandInData app setting (relative to the program's folder), read and written on each call.
// Its root carries organizationid; each child is a record named by its entity, each
// record's child an attribute with its type (see AttributeType), lookups with entity and name:
//   <contact><contactid type="primarykey">{...}</contactid><firstname type="string">Ann</firstname></contact>
//   <email>... <to type="partylist"><party entity="contact" name="Ann" address="ann@example.com">{...}</party></to></email>
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;

namespace CrmStandIn
{
    internal static class CrmData
    {
        // Entity type codes that CRM 4.0 gives lookups in fetch results.
        private static readonly Dictionary<string, int> TypeCodes = new Dictionary<string, int> { { "account", 1 }, { "contact", 2 }, { "lead", 4 }, { "systemuser", 8 } };
        // Participation type masks of an activity's party lists.
        private static readonly Dictionary<string, int> Participations = new Dictionary<string, int> { { "from", 1 }, { "to", 2 }, { "cc", 3 }, { "bcc", 4 } };

        private static string FileName
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["CrmStandInData"]); }
        }

        internal static Guid Id(string name)
        {
            return new Guid(XElement.Load(FileName).Attribute(name).Value);
        }

        internal static DynamicEntity Retrieve(string entity, Guid id, string[] columns)
        {
            XElement record = Find(XElement.Load(FileName), entity, id);
            DynamicEntity result = new DynamicEntity(entity);
            foreach (XElement attribute in columns.Select(c => record.Element(c)).Where(a => a != null))
                result.Properties.Add(new Property(attribute.Name.LocalName, Value(attribute)));
            return result;
        }

        internal static void Create(DynamicEntity entity)
        {
            XElement data = XElement.Load(FileName);
            XElement record = new XElement(entity.Name);
            if (!entity.Properties.Select(p => p.Value).OfType<Key>().Any())
            {
                record.Add(Attribute(entity.Name + "id", new Key(Guid.NewGuid()), null));
            }
            record.Add(entity.Properties.Select(p => Attribute(p.Name, p.Value, null)));
            data.Add(record);
            data.Save(FileName);
        }

        internal static void Update(DynamicEntity entity)
        {
            XElement data = XElement.Load(FileName);
            XElement record = Find(data, entity.Name, entity.Properties.Select(p => p.Value).OfType<Key>().First().Value);
            foreach (Property property in entity.Properties)
            {
                XElement old = record.Element(property.Name);
                XElement changed = Attribute(property.Name, property.Value, old == null ? null : (string)old.Attribute("type"));
                if (old == null) record.Add(changed); else old.ReplaceWith(changed);
            }
            data.Save(FileName);
        }

        internal static void AddMember(Guid listId, Guid entityId)
        {
            XElement data = XElement.Load(FileName);
            string entity = data.Elements().First(r => Same(Key(r), entityId.ToString())).Name.LocalName;
            data.Add(new XElement("listmember", Attribute("listmemberid", new Key(Guid.NewGuid()), null),
                Attribute("listid", new Lookup("list", listId), null), Attribute("entityid", new Lookup(entity, entityId), null)));
            data.Save(FileName);
        }

        internal static void RemoveMember(Guid listId, Guid entityId)
        {
            XElement data = XElement.Load(FileName);
            data.Elements("listmember").Where(m => Same(m.Element("listid"), listId.ToString()) && Same(m.Element("entityid"), entityId.ToString())).Remove();
            data.Save(FileName);
        }

        internal static AttributeType Metadata(string entity, string attribute)
        {
            // The type comes from the first record in the file that holds this attribute, so this
            // throws when no record has it; CRM's metadata describes an attribute whether or not
            // any record has a value.
            return Type(XElement.Load(FileName).Elements(entity).Elements(attribute).First());
        }

        // FetchXML: entity, attributes, filters (and/or; eq, in, null), inner and outer link-entity
        // with alias, distinct. Results as CRM 4.0 gives them.
        internal static string Fetch(string fetchXml)
        {
            XElement data = XElement.Load(FileName);
            XElement fetch = XElement.Parse(fetchXml);
            XElement entity = fetch.Element("entity");
            // Only filters and link-entities shape the result. Order elements and the count and
            // page attributes are ignored, so rows come in file order and without limit, whereas
            // CRM applies them.
            IEnumerable<string> results = Records(data, (string)entity.Attribute("name")).Where(r => Matches(r, entity))
                .SelectMany(r => Rows(data, r, entity, null))
                .Select(row => new XElement("result", row).ToString(SaveOptions.DisableFormatting));
            if ((string)fetch.Attribute("distinct") == "true") results = results.Distinct();
            return "<resultset>" + string.Concat(results) + "</resultset>";
        }

        // The columns of one record joined with its linked records: one list per result row.
        private static IEnumerable<List<XElement>> Rows(XElement data, XElement record, XElement node, string alias)
        {
            IEnumerable<List<XElement>> rows = new[] { node.Elements("attribute").Select(a => record.Element((string)a.Attribute("name")))
                .Where(a => a != null).Select(a => Column(a, alias)).ToList() };
            foreach (XElement link in node.Elements("link-entity"))
            {
                List<List<XElement>> linked = Records(data, (string)link.Attribute("name"))
                    .Where(r => Same(r.Element((string)link.Attribute("from")), record.Element((string)link.Attribute("to"))) && Matches(r, link))
                    .SelectMany(r => Rows(data, r, link, (string)link.Attribute("alias") ?? (string)link.Attribute("name"))).ToList();
                if (linked.Count == 0 && (string)link.Attribute("link-type") == "outer") linked.Add(new List<XElement>());
                rows = rows.SelectMany(row => linked.Select(more => row.Concat(more).ToList())).ToList();
            }
            return rows;
        }

        private static bool Matches(XElement record, XElement node)
        {
            return node.Elements("filter").All(f => Matches(record, f, (string)f.Attribute("type") == "or"));
        }

        private static bool Matches(XElement record, XElement filter, bool any)
        {
            IEnumerable<bool> tests = filter.Elements("condition").Select(c => Condition(record, c))
                .Concat(filter.Elements("filter").Select(f => Matches(record, f, (string)f.Attribute("type") == "or")));
            return any ? tests.Any(t => t) : tests.All(t => t);
        }

        private static bool Condition(XElement record, XElement condition)
        {
            XElement attribute = record.Element((string)condition.Attribute("attribute"));
            switch ((string)condition.Attribute("operator"))
            {
                case "null": return attribute == null;
                case "eq": return Same(attribute, (string)condition.Attribute("value"));
                case "in": return condition.Elements("value").Any(v => Same(attribute, v.Value));
            }
            // Any other operator, such as ne or like, throws here, whereas CRM's FetchXML accepts
            // them.
            throw new NotSupportedException((string)condition.Attribute("operator"));
        }

        private static bool Same(XElement attribute, XElement other)
        {
            return other != null && Same(attribute, other.Value);
        }

        // GUIDs compare whatever their case and braces.
        private static bool Same(XElement attribute, string value)
        {
            Guid x, y;
            return attribute != null && (Guid.TryParse(attribute.Value, out x) && Guid.TryParse(value, out y) ? x == y : attribute.Value == value);
        }

        private static XElement Column(XElement attribute, string alias)
        {
            XElement column = new XElement(alias == null ? attribute.Name.LocalName : alias + "." + attribute.Name.LocalName, attribute.Attribute("name"));
            Guid id;
            column.Value = Guid.TryParse(attribute.Value, out id) ? id.ToString("B").ToUpperInvariant() : attribute.Value;
            string entity = (string)attribute.Attribute("entity");
            int code;
            if (entity != null) column.SetAttributeValue("type", TypeCodes.TryGetValue(entity, out code) ? code.ToString() : entity);
            return column;
        }

        private static IEnumerable<XElement> Records(XElement data, string entity)
        {
            if (entity != "activityparty") return data.Elements(entity);
            // Activity parties are the party lists of the activities.
            return from activity in data.Elements()
                   from list in activity.Elements().Where(a => Type(a) == AttributeType.PartyList)
                   from party in list.Elements("party")
                   select new XElement("activityparty",
                       Attribute("activityid", new Lookup(activity.Name.LocalName, new Guid(Key(activity).Value)), null),
                       Attribute("participationtypemask", new Picklist(Participations[list.Name.LocalName]), null),
                       Attribute("addressused", (string)party.Attribute("address"), null),
                       party.Value == "" ? null : new XElement(party) { Name = "partyid" });
        }

        private static XElement Find(XElement data, string entity, Guid id)
        {
            XElement record = data.Elements(entity).FirstOrDefault(r => Same(Key(r), id.ToString()));
            if (record == null) throw new SoapException(entity + " With Id = " + id + " Does Not Exist", SoapException.ServerFaultCode);
            return record;
        }

        private static XElement Key(XElement record)
        {
            return record.Elements().First(a => Type(a) == AttributeType.PrimaryKey);
        }

        private static AttributeType Type(XElement attribute)
        {
            return (AttributeType)Enum.Parse(typeof(AttributeType), (string)attribute.Attribute("type") ?? "lookup", true);
        }

        // An attribute of the data file as the SDK's value.
        private static object Value(XElement attribute)
        {
            switch (Type(attribute))
            {
                case AttributeType.PrimaryKey: return new Key(new Guid(attribute.Value));
                case AttributeType.Integer: return new CrmNumber(int.Parse(attribute.Value));
                case AttributeType.Boolean: return new CrmBoolean(bool.Parse(attribute.Value));
                case AttributeType.Money: return new CrmMoney(decimal.Parse(attribute.Value, CultureInfo.InvariantCulture));
                case AttributeType.DateTime: return new CrmDateTime { Value = attribute.Value };
                case AttributeType.Picklist: return new Picklist(int.Parse(attribute.Value)) { name = (string)attribute.Attribute("name") };
                case AttributeType.Owner: return new Owner { type = (string)attribute.Attribute("entity"), Value = new Guid(attribute.Value) };
                case AttributeType.Lookup:
                case AttributeType.Customer:
                    return new Lookup((string)attribute.Attribute("entity"), new Guid(attribute.Value)) { name = (string)attribute.Attribute("name") };
                case AttributeType.PartyList:
                    return attribute.Elements("party").Select(party =>
                    {
                        DynamicEntity activityparty = new DynamicEntity("activityparty");
                        if (party.Value != "") activityparty.Properties.Add(new Property("partyid", Value(party)));
                        activityparty.Properties.Add(new Property("addressused", (string)party.Attribute("address")));
                        return activityparty;
                    }).ToArray();
            }
            return attribute.Value;
        }

        // An SDK value as an attribute of the data file, keeping the type that it had there.
        private static XElement Attribute(string name, object value, string type)
        {
            XElement attribute = new XElement(name);
            if (value is Key) { type = type ?? "primarykey"; attribute.Value = ((Key)value).Value.ToString("B"); }
            else if (value is CrmNumber) { type = type ?? "integer"; attribute.Value = ((CrmNumber)value).Value.ToString(); }
            else if (value is CrmBoolean) { type = type ?? "boolean"; attribute.Value = ((CrmBoolean)value).Value.ToString(); }
            else if (value is CrmMoney) { type = type ?? "money"; attribute.Value = ((CrmMoney)value).Value.ToString(CultureInfo.InvariantCulture); }
            else if (value is CrmDateTime) { type = type ?? "datetime"; attribute.Value = ((CrmDateTime)value).Value; }
            else if (value is Picklist) { type = type ?? "picklist"; attribute.Value = ((Picklist)value).Value.ToString(); attribute.SetAttributeValue("name", ((Picklist)value).name); }
            else if (value is Owner) { type = "owner"; attribute.Add(new XAttribute("entity", ((Owner)value).type), ((Owner)value).Value.ToString("B")); }
            else if (value is Lookup) { type = type ?? "lookup"; attribute.Add(Reference((Lookup)value)); }
            else if (value is DynamicEntity[])
            {
                type = "partylist";
                foreach (DynamicEntity party in (DynamicEntity[])value)
                    attribute.Add(new XElement("party", party.Properties.Contains("partyid") ? Reference((Lookup)party.Properties["partyid"]) : null,
                        new XAttribute("address", party.Properties["addressused"])));
            }
            else { type = type ?? "string"; attribute.Value = (string)value; }
            attribute.SetAttributeValue("type", type);
            return attribute;
        }

        private static object[] Reference(Lookup lookup)
        {
            return new object[] { new XAttribute("entity", lookup.type), lookup.name == null ? null : new XAttribute("name", lookup.name), lookup.Value.ToString("B") };
        }
    }
}
