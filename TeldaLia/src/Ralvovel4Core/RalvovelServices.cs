/*
 * Shared helpers for the CRM 4.0 web handlers: settings kept in the ASP.NET cache, SDK service
 * setup, FetchXML lookups, labels from a translations file, and filling in a template's data
 * fields. renderRalvovelMarkup is the main path. It finds every field in the template and learns
 * the recipient's entity by fetching contact, account and lead in turn. It then retrieves only the
 * named attributes from that record and from its related record, and replaces each field with a
 * value, its default or an input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Caching;
using System.Web.Configuration;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Query;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;

namespace Ralvovel4Core {
    public static class RalvovelServices {

        // The OLE DB provider part of a connection string.
        public static readonly Regex regexProvider = new Regex(@"Provider=[^;]*;", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        // A template's data field, as CRM 4.0 templates write it: {!entity:attribute;default}
        static readonly Regex fieldPattern = new Regex(@"\{!(\w+):(\w+);?([^}]*)\}", RegexOptions.Compiled);

        public static string Encode(string orgname) {
            // For example, "Acme Ltd" becomes "Acme%20Ltd".
            return Uri.EscapeDataString(orgname);
        }

        public static void addCacheObject(string key, object value) {
            // Without an expiry the entry stays until the cache evicts it under memory pressure or
            // the application restarts.
            HttpRuntime.Cache.Insert(key, value);
        }

        public static void addCacheObject(string key, object value, int hours, int minutes) {
            // The expiry is absolute, counted from now in UTC: 1 hour and 30 minutes expires the
            // entry 90 minutes after insertion, however often it is read.
            HttpRuntime.Cache.Insert(key, value, null, DateTime.UtcNow.Add(new TimeSpan(hours, minutes, 0)), Cache.NoSlidingExpiration);
        }

        public static string getCachedSetting(string name) {
            // Each setting is cached under its own key, so an edit to web.config reaches callers
            // only after that entry is evicted.
            string key = string.Format("ralvovel_setting_{0}", name);
            string setting = (string)HttpRuntime.Cache[key];
            if (setting == null) {
                setting = WebConfigurationManager.AppSettings.Get(name);
                addCacheObject(key, setting);
            }
            return setting;
        }

        public static MetadataService GetMetadataService(string surl, string orgname, Guid callerId, ICredentials creds) {
            MetadataService ms = new MetadataService();
            // surl must not end in "/", because the service path is appended directly.
            ms.Url = surl + "/mscrmservices/2007/metadataservice.asmx";
            ms.Credentials = creds;
            // Every call made through this service runs as the user given by callerId in the named
            // organization.
            ms.CrmAuthenticationTokenValue = new CrmAuthenticationToken() { OrganizationName = orgname, CallerId = callerId };
            return ms;
        }

        // field: "entity:attribute", optionally followed by "/..."
        public static AttributeMetadata getAttributeMetadata(string field, MetadataService ms) {
            // "contact:firstname/x" gives "contact" and "firstname". A field without ":" makes
            // parts[1] throw IndexOutOfRangeException.
            string[] parts = field.Split('/')[0].Split(':');
            return ((RetrieveAttributeResponse)ms.Execute(new RetrieveAttributeRequest() { EntityLogicalName = parts[0], LogicalName = parts[1] })).AttributeMetadata;
        }

        // contact, account or lead: whichever holds the id.
        public static string GetRecipientType(string recipid, CrmService svc) {
            // Tries each entity in turn, at one Fetch each, so a lead costs three round trips and
            // an unknown id three misses before null. The id is escaped because it goes inside an
            // XML attribute.
            foreach (string type in new string[] { "contact", "account", "lead" }) {
                string fetch = string.Format(@"<fetch mapping=""logical""><entity name=""{0}""><attribute name=""{0}id"" /><filter><condition attribute=""{0}id"" operator=""eq"" value=""{1}"" /></filter></entity></fetch>", type, SecurityElement.Escape(recipid));
                if (getNode(svc.Fetch(fetch), "//result") != null) return type;
            }
            return null;
        }

        public static XPathNavigator getNode(string xml, string xpath) {
            // Returns null when nothing matches the XPath; the xml must be well-formed.
            return new XPathDocument(new StringReader(xml)).CreateNavigator().SelectSingleNode(xpath);
        }

        public static string getLabel(string label, string lcid, string localizationsPath) {
            // Uses the process's default credentials when localizationsPath is a URL.
            return getLabel(label, lcid, localizationsPath, CredentialCache.DefaultCredentials);
        }

        // A label's display text for an lcid, from the translations XML (a file or a URL).
        public static string getLabel(string label, string lcid, string localizationsPath, ICredentials creds) {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = new XmlUrlResolver() { Credentials = creds };
            // The whole translations file is loaded again on every call.
            doc.Load(localizationsPath);
            // For example, label "Unsubscribe" with lcid "1031" returns that entry's display
            // attribute; with no such entry the label name itself comes back.
            XmlNode node = doc.SelectSingleNode(string.Format("//labels[@name='{0}']/label[@lcid='{1}']/@display", label, lcid));
            return node == null ? label : node.Value;
        }

        // Replaces the template's data fields with the recipient's values (its own entity and, for a
        // contact its parent account, for an account its primary contact), or the field's default.
        // When bUpdatable, those fields become inputs; bUpdatable turns false when there are none.
        public static string renderRalvovelMarkup(string text, string e, string u, string r, string lang, ref bool bUpdatable,
            string o, CrmService svc, MetadataService ms, string encorg, string trackUrl) {
            // For "{!contact:firstname;friend}", group 1 is contact, group 2 is firstname and
            // group 3 is friend; without ";" the default is empty.
            MatchCollection fields = fieldPattern.Matches(text);
            string recipty = GetRecipientType(r, svc);
            // A contact also reads its parent customer, an account reads its primary contact, and
            // a lead reads nothing more.
            string related = recipty == "contact" ? "parentcustomerid" : recipty == "account" ? "primarycontactid" : null;
            List<DynamicEntity> sources = new List<DynamicEntity>();
            // The recipient's own record is always sources[0]. The related column is added to its
            // column set so that the lookup comes back with it.
            sources.Add(retrieveFields(recipty, new Guid(r), fields, related, svc));
            // An empty lookup is not among the returned properties, so no second retrieve is made.
            if (related != null && sources[0].Properties.Contains(related)) {
                Lookup other = (Lookup)sources[0].Properties[related];
                // The related record's entity comes from the lookup itself; parentcustomerid, for
                // example, can point at an account or a contact.
                sources.Add(retrieveFields(other.type, other.Value, fields, null, svc));
            }
            // A lambda cannot use a ref parameter, so the flag is copied in here and the result is
            // written back after the replacement.
            bool inputs = bUpdatable;
            bool hasInputs = false;
            text = fieldPattern.Replace(text, m => {
                // A field whose entity was not retrieved gets its default and never becomes an
                // input. For example, "{!account:name;ACME}" shows the parent account's name for a
                // contact but "ACME" for a lead.
                DynamicEntity source = sources.FirstOrDefault(s => s.Name == m.Groups[1].Value);
                // An attribute that is absent from the retrieved properties also falls back to the
                // field's default.
                string value = source != null && source.Properties.Contains(m.Groups[2].Value) ? display(source.Properties[m.Groups[2].Value]) : m.Groups[3].Value;
                if (!inputs || source == null) return HttpUtility.HtmlEncode(value);
                hasInputs = true;
                // The input is named "entity:attribute", which getAttributeMetadata can split back
                // apart.
                return string.Format(@"<input type=""text"" name=""{0}:{1}"" value=""{2}"" />", m.Groups[1].Value, m.Groups[2].Value, HttpUtility.HtmlAttributeEncode(value));
            });
            // A template that asks for inputs but has no fields from retrieved records comes back
            // as not updatable.
            bUpdatable = hasInputs;
            return text;
        }

        private static DynamicEntity retrieveFields(string entity, Guid id, MatchCollection fields, string related, CrmService svc) {
            // Only the attributes that this entity's fields name are requested, plus the related
            // lookup column.
            List<string> columns = fields.Cast<Match>().Where(m => m.Groups[1].Value == entity).Select(m => m.Groups[2].Value).ToList();
            if (related != null) columns.Add(related);
            return (DynamicEntity)((RetrieveResponse)svc.Execute(new RetrieveRequest() {
                Target = new TargetRetrieveDynamic() { EntityName = entity, EntityId = id },
                ReturnDynamicEntities = true,
                ColumnSet = new ColumnSet(columns.ToArray())
            })).BusinessEntity;
        }

        private static string display(object value) {
            // Numbers and money use ToString in the current culture: money of 12.5 shows as "12.5"
            // in en-US but as "12,5" in cultures that use a comma.
            if (value is CrmNumber) return ((CrmNumber)value).Value.ToString();
            if (value is Picklist) return ((Picklist)value).Value.ToString();
            if (value is CrmMoney) return ((CrmMoney)value).Value.ToString();
            if (value is CrmBoolean) return ((CrmBoolean)value).Value.ToString();
            // The date is shown as CRM's own string form, unformatted.
            if (value is CrmDateTime) return ((CrmDateTime)value).Value;
            // A lookup shows the name of the record it points at, not its id.
            if (value is Lookup) return ((Lookup)value).name;
            return value.ToString();
        }
    }
}
