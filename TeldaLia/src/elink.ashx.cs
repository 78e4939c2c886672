/*
 * Tracks opens and link clicks on CRM e-mail activities and serves subscription and profile pages
 * built from CRM e-mail templates. A query string is parsed into a dictionary whose short keys
 * feed every other method. Those keys are "r" for the recipient, "e" for the value matched against
 * the e-mail's activityid, "o" for the organization, "l" for a tracked link, "m" for list ids, and
 * "p" or "s" for a template id. Link targets, encoded organization names, list types and the
 * compiled XSLT are kept in HttpRuntime.Cache under fixed key prefixes. mergeTemplate writes the
 * template name plus a bracketed form suffix into "tn", the same key makeEClick decodes into a
 * click type. getXslTemplate needs mapPath to hold a physical root before its first call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Web;
using System.Web.Configuration;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Query;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;
using System.IO;
using System.Net;
using System.Security;
using Ralvovel4Core;
using System.Web.SessionState;

namespace TeldaLia{
    public partial class elink : IHttpHandler {

        /// <summary>
        /// Unwraps the CDATA text from a template's subject XML:
        /// "&lt;template&gt;&lt;text&gt;&lt;![CDATA[Hello]]&gt;&lt;/text&gt;&lt;/template&gt;" is
        /// replaced by "Hello". Without Singleline, the pattern does not match a subject that
        /// contains a line break, and such a subject is left as it is.
        /// </summary>
        static readonly Regex xsubjPattern = new Regex(@"<template><text><!\[CDATA\[(.*)\]\]></text></template>", RegexOptions.Compiled);
        /// <summary>
        /// Matches one complete style element whose body has no '&lt;'. Group 0 and group 1 are the
        /// same text.
        /// </summary>
        static readonly Regex stylePattern = new Regex(@"(<style[^>]*>[^<]*</style>)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Expected as "user,password" or "user,password,domain". A value with no comma makes
        /// getCreds fall back to the process's default credentials.
        /// </summary>
        static string NetCreds = WebConfigurationManager.AppSettings.Get("NetworkCredential");
        static string mapPath;
        /// <summary>
        /// The Database setting with every match of the shared regexProvider pattern stripped out.
        /// </summary>
        static string sqlcon = RalvovelServices.regexProvider.Replace(WebConfigurationManager.AppSettings.Get("Database"), string.Empty);
        static string AdminGUID = WebConfigurationManager.AppSettings.Get("AdminGUID");

        /// <summary>
        /// Template data assembled by getTemplateBody. TemplateLCID is the template's numeric
        /// languagecode as a string, and mergeTemplate copies it into the caller's language.
        /// </summary>
        private class TemplateInfo {
            public string TemplateBody;
            public string TemplateName;
            public string TemplateLCID;
        }

        /// <summary>
        /// Returns the encoded organization name, computing it with RalvovelServices.Encode only on
        /// a cache miss. A cached empty string counts as a miss, so it is recomputed each time.
        /// </summary>
        private static string getCachedEncorg(string orgname) {
            string ekey = string.Format("ralvovel_Enc_{0}", orgname);
            string encorg = (string)HttpRuntime.Cache[ekey];
            if (string.IsNullOrEmpty(encorg)) {
                encorg = RalvovelServices.Encode(orgname);
                RalvovelServices.addCacheObject(ekey, encorg);
            }
            return encorg;
        }
        
        /// <summary>
        /// Two comma parts give a user/password credential and three or more give
        /// user/password/domain, with parts after the third ignored. The setting must be present,
        /// because Contains is called on it directly.
        /// </summary>
        private static ICredentials getCreds() {
            if (NetCreds.Contains(",")) {
                string[] creds = NetCreds.Split(',');
                if (creds.Length>2)
                    return new NetworkCredential(creds[0], creds[1], creds[2]);
                else
                    return new NetworkCredential(creds[0], creds[1]);
            } return CredentialCache.DefaultCredentials;
        }

        /// <summary>
        /// Splits on '&amp;' and then on '=', with no URL decoding. Only the first value of a
        /// repeated key is kept: "r=a&amp;r=b" yields r=a. Only the text between the first and
        /// second '=' is stored: "x=a=b" yields x=a. Segments that are empty or have no '=' are
        /// skipped. A dictionary passed in as null is created here, so callers can keep adding to
        /// one dictionary across several query strings.
        /// </summary>
        private static void parseQuerystring(string qstr, ref Dictionary<string, string> qParms) {
            string[] atts = qstr.Split(new char[] { '&' });
            string[] pair = null;
            if (qParms == null)
                qParms = new Dictionary<string, string>();
            for (int i = 0; i < atts.Length; i++) {
                if (atts[i].Equals(string.Empty)) continue;
                pair = atts[i].Split(new char[] { '=' });
                if (pair.Length > 1 && !qParms.ContainsKey(pair[0])) qParms.Add(pair[0], pair[1]);
            }
        }

        /// <summary>
        /// Reloads the e-mail by the activityid of the passed entity and replaces the caller's
        /// reference with the fresh copy. It then raises ralvovel_readcount by one (a stored 4
        /// becomes 5, and an absent count becomes 1) and stamps ralvovel_lastread with the current
        /// UTC time. The whole reloaded entity is sent back in a single update.
        /// </summary>
        private static void updateLastRead(ref DynamicEntity emd, CrmService svc) {
            int readc = 1;
            DateTime rnow = DateTime.UtcNow;
            emd = (DynamicEntity)((RetrieveResponse)svc.Execute(new RetrieveRequest() {
                Target = new TargetRetrieveDynamic() { EntityName = "email", EntityId = ((Key)emd.Properties["activityid"]).Value },
                ReturnDynamicEntities = true,
                ColumnSet = new ColumnSet(Columns.Email)
            })).BusinessEntity;
            // The old property is removed before a new one with the same name is added, so the
            // update carries one value per attribute.
            if (emd.Properties.Contains("ralvovel_readcount")) {
                readc = ((CrmNumber)emd.Properties["ralvovel_readcount"]).Value + 1;
                emd.Properties.Remove("ralvovel_readcount");
            }
            emd.Properties.Add(new CrmNumberProperty("ralvovel_readcount", new CrmNumber(readc)));
            if (emd.Properties.Contains("ralvovel_lastread")) emd.Properties.Remove("ralvovel_lastread");
            emd.Properties.Add(new CrmDateTimeProperty("ralvovel_lastread", CrmDateTime.FromUniversal(rnow)));
            svc.Execute(new UpdateRequest() { Target = new TargetUpdateDynamic() { Entity = emd } }); 
        }

        /// <summary>
        /// Resolves a tracked link id to its ralvovel_clickurl, caching the URL per link id. elid
        /// must parse as a GUID or the Guid constructor throws before any CRM call is made.
        /// </summary>
        private static void setLinkRedirect(string elid, ref string redir, CrmService svc) {
            string redirkey = string.Format("ralvovel_elink_{0}", elid);
            string cached = (string)HttpRuntime.Cache[redirkey];
            if (!string.IsNullOrEmpty(cached)) {
                redir = cached;
                return;
            }
            RetrieveResponse res = (RetrieveResponse)svc.Execute(new RetrieveRequest() { 
                Target = new TargetRetrieveDynamic() { EntityName = "ralvovel_emaillink", EntityId = new Guid(elid) },
                ReturnDynamicEntities = true,
                ColumnSet = new ColumnSet("ralvovel_clickurl")
            });
            DynamicEntity emd = (DynamicEntity)res.BusinessEntity;
            redir = emd.Properties["ralvovel_clickurl"].ToString();
            RalvovelServices.addCacheObject(redirkey, redir);
        }

        /// <summary>
        /// With an "l" key, the redirect target is first set to the link's URL. Outside CRM (incrm
        /// false), when the e-mail entity carries more than one property, a ralvovel_emailclick
        /// record is created describing who clicked and what was clicked. In the other case only a
        /// WhoAmIRequest is sent.
        /// </summary>
        private static void makeEClick(Dictionary<string, string> qParms, bool incrm, DynamicEntity emd, ref string redir, CrmService svc) {
            if (qParms.ContainsKey("l")) {
                setLinkRedirect(qParms["l"], ref redir, svc);
                // The regarding type is tested as a substring of "bulkoperationcampaignactivity".
                // So "bulkoperation" and "campaignactivity" both put the regarding record's name
                // in place of $$$campaign$$$, and any other type puts "Bulk E-mail".
                if (redir.Contains(@"$$$campaign$$$") && emd.Properties.Contains("regardingobjectid")) {
                    Lookup regarding = (Lookup)emd.Properties["regardingobjectid"];
                    redir = redir.Replace(@"$$$campaign$$$", "bulkoperationcampaignactivity".Contains(regarding.type) ? regarding.name : @"Bulk E-mail"); 
                }
            }
            if (!incrm && emd.Properties.Count > 1) {
                // Takes the first party of the "to" list, so "to" must be present and non-empty.
                DynamicEntity emdto = ((DynamicEntity[])emd.Properties["to"])[0];
                string recipid = qParms["r"];
                // Prefers the party's own partyid lookup. Otherwise it builds one from "r" using
                // the type looked up by GetRecipientType.
                Lookup recipLup = (emdto.Properties.Contains("partyid")) ? (Lookup)emdto.Properties["partyid"] : new Lookup(RalvovelServices.GetRecipientType(recipid, svc), new Guid(recipid));
                Lookup emlrefLup = new Lookup("email", ((Key)emd.Properties["activityid"]).Value);
                Lookup regardLup = emd.Properties.Contains("regardingobjectid") ? (Lookup)emd.Properties["regardingobjectid"] : null;
                PropertyCollection ecProps = new PropertyCollection();
                ecProps.Add(CrmTypes.CreateOwnerProperty("ownerid", (Owner)emd.Properties["ownerid"]));
                ecProps.Add(CrmTypes.CreateStringProperty("ralvovel_name", (string)emd.Properties["subject"]));
                // The attribute name follows the recipient type: a "contact" lookup is stored in
                // ralvovel_contactid.
                ecProps.Add(CrmTypes.CreateLookupProperty(string.Format("ralvovel_{0}id", recipLup.type), recipLup));
                ecProps.Add(CrmTypes.CreateStringProperty("ralvovel_email", qParms["e"]));
                if (qParms.ContainsKey("l")) {
                    ecProps.Add(CrmTypes.CreateLookupProperty("ralvovel_emaillinkid", new Lookup("ralvovel_emaillink", new Guid(qParms["l"]))));
                    // Click type 5 marks a tracked-link click.
                    ecProps.Add(CrmTypes.CreatePicklistProperty("ralvovel_clicktype", new Picklist(5)));
                }

                // "tn" holds a template name ending in a bracketed form code, as written by
                // mergeTemplate. For "Welcome [s]", '[' sits at index 8 and Length is 11, so
                // Substring(9, 1) gives "s" and click type 3. The codes map as p=1, pu=2, s=3,
                // su=4. Anything else leaves pickval at 0 and adds no click type here.
                if (qParms.ContainsKey("tn")) {
                    string templatep = qParms["tn"];
                    int bracket = templatep.LastIndexOf(@"[");
                    int pickval = 0;
                    switch (templatep.Substring(bracket + 1, templatep.Length - bracket - 2)) {
                        case "p":
                            pickval = 1;
                            break;
                        case "pu":
                            pickval = 2;
                            break;
                        case "s":
                            pickval = 3;
                            break;
                        case "su":
                            pickval = 4;
                            break;
                    }
                    ecProps.Add(CrmTypes.CreateStringProperty("ralvovel_templatename", templatep));
                    if (pickval > 0)
                        ecProps.Add(CrmTypes.CreatePicklistProperty("ralvovel_clicktype", new Picklist(pickval)));
                }
                XPathNavigator actvrec;
                // Reads the e-mail whose activityid equals "e", outer-joined through
                // regardingobjectid to both campaignactivity (alias ca) and bulkoperation (alias
                // bo). The alias prefixes the result columns, which is why the XPath lookups below
                // use "ca." and "bo." names.
                var em = svc.Fetch(string.Format("<fetch mapping=\"logical\" count=\"50\" version=\"1.0\"><entity name=\"email\"><filter><condition attribute=\"activityid\" operator=\"eq\" value=\"{0}\" /></filter><link-entity name=\"campaignactivity\" from=\"activityid\" to=\"regardingobjectid\" alias=\"ca\" link-type=\"outer\"><attribute name=\"subject\" /><attribute name=\"regardingobjectid\" /></link-entity><link-entity name=\"bulkoperation\" from=\"activityid\" to=\"regardingobjectid\" alias=\"bo\" link-type=\"outer\"><attribute name=\"subject\" /></link-entity></entity></fetch>", SecurityElement.Escape(qParms["e"])));
                // A null regarding lookup matches no case, so no campaign or activity fields are
                // added.
                switch (regardLup == null ? null : regardLup.type) {
                    case "campaignactivity":
                        actvrec = RalvovelServices.getNode(em, "//ca.regardingobjectid");
                        if (actvrec != null) {
                            // The campaign activity's regardingobjectid is its parent campaign.
                            ecProps.Add(CrmTypes.CreateLookupProperty("ralvovel_campaignid", new Lookup("campaign", new Guid(actvrec.Value))));
                            ecProps.Add(CrmTypes.CreateStringProperty("ralvovel_activity", RalvovelServices.getNode(em, "//ca.subject").Value));
                        }
                        break;
                    case "bulkoperation":
                        actvrec = RalvovelServices.getNode(em, "//bo.subject");
                        if (actvrec != null)
                            ecProps.Add(CrmTypes.CreateStringProperty("ralvovel_activity", actvrec.Value));
                        break;
                }
                // Click type 6 is the fallback when neither a link nor a recognised template
                // suffix set one.
                if (!ecProps.Contains("ralvovel_clicktype")) ecProps.Add(CrmTypes.CreatePicklistProperty("ralvovel_clicktype", new Picklist(6)));
                DynamicEntity emdc = new DynamicEntity(@"ralvovel_emailclick");
                emdc.Properties = ecProps;
                svc.Execute(new CreateRequest { Target = new TargetCreateDynamic { Entity = emdc } });
            } else {
                svc.Execute(new WhoAmIRequest());
            }
        }

        /// <summary>
        /// "m" is a comma-separated list of list ids. One fetch returns each list, outer-joined to
        /// its members filtered to this recipient, or to null. The reply is built as HTML and
        /// passed to mergeTemplate, which fills the submit button's "{0}" value with the
        /// LblBtnSubmit label and returns the template name.
        /// </summary>
        private static string makeSubsForm(Dictionary<string, string> qParms, ref string reply, bool lastSubs, string hashid,
            string lang, CrmService svc, string encorg, string localizationsPath, string trackUrl) {
            bool inlist = false;
            bool bUpdatable = false;
            string listId = null;
            string listName = null;
            
            string recipid = qParms["r"];
            StringBuilder ilb = new StringBuilder();
            string[] ll = qParms["m"].Split(new char[] { ',' });
            for (int i = 0; i < ll.Length; i++) {
                ilb.AppendFormat(@"<value>{0}</value>", SecurityElement.Escape(ll[i]));
            }
            // The "in" condition takes one escaped value element per id. The outer link's filter
            // lets a list row come back even when the recipient is not a member.
            string fetchXml = string.Format(@"<fetch mapping=""logical"" count=""50"" distinct=""true""><entity name=""list""><attribute name=""listname"" /><attribute name=""listid"" /><filter><condition attribute=""listid"" operator=""in"">{0}</condition></filter><link-entity name=""listmember"" from=""listid"" to=""listid"" link-type=""outer"" alias=""listmember""><attribute name=""entityid"" /><filter type=""or""><condition attribute=""entityid"" operator=""null"" /><condition attribute=""entityid"" operator=""eq"" value=""{1}"" /></filter></link-entity></entity></fetch>", ilb.ToString(), SecurityElement.Escape(recipid));
            string lmbrxml = ((ExecuteFetchResponse)svc.Execute(new ExecuteFetchRequest() {
                FetchXml = fetchXml
            })).FetchXmlResult;
            
            // Hidden field named by hashid with the value "hash". updateSubs recognises it by that
            // value and skips it when applying changes.
            reply = string.Format("<input type=hidden name=\"{0}\" value=\"{1}\" />", hashid, @"hash");

            for (int i = 0; i < ll.Length; i++) {
                listId = ll[i];
                inlist = false;
                listName = string.Empty;
                // Builds an XPath such as //result[listid='{id}'] from the doubled braces. The id
                // from "m" must therefore match the fetch output's text exactly, case included, or
                // that list is skipped.
                string xpath = string.Format(@"//result[listid='{{{0}}}']", listId);
                XPathNavigator lrec = RalvovelServices.getNode(lmbrxml, xpath);
                if (lrec != null) {
                    // A matching member row adds an entityid element to the result, which marks
                    // the recipient as already on the list.
                    inlist = lrec.InnerXml.Contains("entityid");
                    lrec.MoveToChild("listname", string.Empty);
                    listName = lrec.Value;
                    // Each list produces two inputs with the same name: a hidden one whose value
                    // is True or False (current membership) and a checkbox that posts "on" when
                    // ticked. updateSubs combines the two posted values to decide the change.
                    reply += string.Format(@"<div><input type=hidden name=""{1}"" value={3} /><input type=checkbox {0} name=""{1}"" title='{2}'><span title='{2}'>{2}</span></div>", inlist ? " checked " : string.Empty, HttpUtility.HtmlAttributeEncode(listId), listName, inlist);
                }
            }
            // The button's value is left as the literal "{0}" so mergeTemplate can place the
            // localized label there.
            reply = string.Format("<div>{0}<input type=submit value='{1}' /></div>", reply, @"{0}");
            return mergeTemplate(qParms, ref reply, @"LblBtnSubmit", ref lang, ref bUpdatable, svc, encorg, localizationsPath, trackUrl);
        }

        /// <summary>
        /// Called once per posted "key=value" pair, and collects the pairs in qAction until
        /// lastSubs is true. Only then are list membership changes applied and the confirmation
        /// page merged. Earlier calls return null.
        /// </summary>
        private static string updateSubs(Dictionary<string, string> qParms, ref Dictionary<string, string> qAction, ref string reply,
            bool lastSubs, string qstr, string lang, CrmService svc, string encorg, string localizationsPath, string trackUrl) {
            string[] pair = qstr.Split(new char[] { '=' });
            string key = pair[0];
            string val = pair[1];
            string values = string.Empty;
            bool hasKey;
            if (qAction == null) qAction = new Dictionary<string, string>();
            // The hash field is stored under "hash" with its field name as the value, and is
            // skipped when changes are applied.
            if (val.Equals(@"hash") || key.Equals(@"hash")) {
                if (!qAction.ContainsKey(@"hash")) qAction.Add(@"hash", key);
            } else {
                hasKey = qAction.ContainsKey(key);
                // Values for one list are concatenated, so arrival order does not matter. Not a
                // member and ticked: "False" plus "on" gives "+", meaning add. Member and ticked:
                // "True" plus "on" removes the entry, meaning no change. Member and unticked: only
                // "True" arrives and stays, meaning remove. Not a member and unticked: "False"
                // stays, meaning nothing.
                values = hasKey ? qAction[key] + val : val;
                if (values.Contains(@"False") && values.Contains("on")) {
                    if (hasKey)
                        qAction[key] = "+";
                    else
                        qAction.Add(key, "+");
                } else if (values.Contains(@"True") && values.Contains("on")) {
                    if (hasKey) qAction.Remove(key);
                } else {
                    qAction.Add(key, val);
                }
            }
            if (!lastSubs) return null;
            Guid recipid = new Guid(qParms["r"]);
            foreach (string kstr in qAction.Keys) {
                if (kstr.Equals("hash")) continue;
                Guid listId = new Guid(kstr);
                // "+" maps to 1 (add), "True" maps to -1 (remove), and every other value maps to
                // 0.
                int addOrRemove = qAction[kstr].Equals("+") ? 1 : qAction[kstr].Equals(@"True") ? -1 : 0;
                if (addOrRemove == 1) {
                    AddMemberListRequest list = new AddMemberListRequest();
                    list.EntityId = recipid;
                    list.ListId = listId;
                    svc.Execute(list);
                } else if (addOrRemove == -1) {
                    RemoveMemberListRequest rem = new RemoveMemberListRequest();
                    rem.EntityId = recipid;
                    rem.ListId = listId;
                    svc.Execute(rem);
                }

                // After an add or remove, a ralvovel_listsubscription record logs the change. Its
                // recipient lookup attribute is named from the list's member type, for example
                // ralvovel_contactid. Any exception while creating this record is caught and
                // ignored, so the membership change already sent stays in place.
                if (addOrRemove != 0) {
                    try {
                        string reciptype = getListType(listId, svc);
                        DynamicEntity dem = new DynamicEntity("ralvovel_listsubscription");
                        dem.Properties.Add(new CrmBooleanProperty("ralvovel_subscribed", new CrmBoolean(addOrRemove == 1)));
                        dem.Properties.Add(new LookupProperty("ralvovel_listid", new Lookup(@"list", listId)));
                        dem.Properties.Add(new LookupProperty(string.Format("ralvovel_{0}id", reciptype), new Lookup(reciptype, recipid)));
                        // Stores the recipient id as lowercase text inside braces.
                        dem.Properties.Add(new StringProperty(@"ralvovel_entityid", string.Format("{{{0}}}", recipid.ToString().ToLower())));
                        svc.Execute(new CreateRequest {
                            Target = new TargetCreateDynamic {
                                Entity = dem
                            }
                        });
                    } catch { }
                }
            }
            bool bUpdatable = false;
            return mergeTemplate(qParms, ref reply, @"MsgSubscriptionsUpdated", ref lang, ref bUpdatable, svc, encorg, localizationsPath, trackUrl);
        }

        /// <summary>
        /// Applies posted profile fields to the e-mail's recipient and, where one exists, to a
        /// related record: a contact's parent customer or an account's primary contact. Keys take
        /// the form "type:attribute/…", and only keys whose type prefix matches one of these two
        /// records are used. Returns the merged MsgProfileUpdated page, or an empty string with
        /// reply unchanged when no key matched.
        /// </summary>
        private static string updateProfile(Dictionary<string, string> qParms, ref string reply, string lang, CrmService svc, string encorg, string localizationsPath, string trackUrl) {
            DynamicEntity de = new DynamicEntity();
            DynamicEntity dep = new DynamicEntity();
            string surl = RalvovelServices.getCachedSetting("ServerUrl");
            MetadataService ms = RalvovelServices.GetMetadataService(surl, qParms["o"], Guid.Empty, svc.Credentials);
            string recipty = string.Empty;
            string othertype = string.Empty;
            bool bUpdated = false;
            string rresult = string.Empty;
            int rectype = 0;
            Guid recipid = new Guid(qParms["r"]);
            Guid otherid = Guid.Empty;

            // Finds the party with participation type 2 on the e-mail whose activityid equals "e",
            // outer-joined to contact and account to pick up the related record.
            var em = svc.Fetch(string.Format("<fetch mapping=\"logical\" count=\"50\" version=\"1.0\"><entity name=\"activityparty\"><attribute name=\"partyid\" /><filter><condition attribute=\"participationtypemask\" operator=\"eq\" value=\"2\" /></filter><link-entity name=\"email\" from=\"activityid\" to=\"activityid\"><filter><condition attribute=\"activityid\" operator=\"eq\" value=\"{0}\" /></filter></link-entity><link-entity name=\"contact\" from=\"contactid\" to=\"partyid\" alias=\"c\" link-type=\"outer\"><attribute name=\"parentcustomerid\" /></link-entity><link-entity name=\"account\" from=\"accountid\" to=\"partyid\" alias=\"a\" link-type=\"outer\"><attribute name=\"primarycontactid\" /></link-entity></entity></fetch>", SecurityElement.Escape(qParms["e"])));
            XPathNavigator nav = RalvovelServices.getNode(em, @"//partyid");
            if (nav != null) {
                rectype = int.Parse(nav.GetAttribute("type", string.Empty));
                // The party's type code chooses the entity: 2 is contact, 1 is account, and any
                // other code is treated as lead.
                recipty = rectype == 2 ? @"contact" : rectype == 1 ? @"account" : @"lead";
                XPathNavigator orec = RalvovelServices.getNode(em, "//c.parentcustomerid | //a.primarycontactid");
                if (orec != null) {
                    switch (orec.Name) {
                        case "c.parentcustomerid":
                            othertype = @"account";
                            break;
                        case "a.primarycontactid":
                            othertype = @"contact";
                            break;
                    }
                    // The related record keeps its id here, and othertype tells the loop below to
                    // test a second prefix.
                    otherid = new Guid(orec.Value);
                }
            } else {
                recipty = RalvovelServices.GetRecipientType(recipid.ToString(), svc);
            }

            // Keys and values are URL-decoded here, because parseQuerystring leaves them encoded.
            // A value "Ann+Lee" becomes "Ann Lee". A key "contact%3Afirstname/x" becomes
            // "contact:firstname/x", which gives the attribute name "firstname".
            foreach (string kr in qParms.Keys) {
                string key = Uri.UnescapeDataString(kr);
                for (int attsrc = 0; attsrc < (!string.IsNullOrEmpty(othertype) ? 2 : 1); attsrc++) {
                    string enttype = (attsrc == 0) ? recipty : othertype;
                    DynamicEntity demod = (attsrc == 0) ? de : dep;
                    if (enttype.Length > 0 && key.StartsWith(enttype + ':')) {
                        string aname = key.Split(':')[1].Split('/')[0];
                        string avalue = Uri.UnescapeDataString(qParms[kr].Replace('+', ' '));
                        // The attribute's metadata type picks the CRM property type. Empty or
                        // unparsable picklist, boolean, money and integer values are skipped, and
                        // other attribute types add nothing.
                        AttributeMetadata attributeMetadata = RalvovelServices.getAttributeMetadata(key, ms);
                        switch (attributeMetadata.AttributeType.Value) {
                            case AttributeType.String:
                            case AttributeType.Memo:
                                demod.Properties.Add(CrmTypes.CreateStringProperty(aname, avalue ?? string.Empty));
                                break;
                            case AttributeType.Picklist:
                                if (string.IsNullOrEmpty(avalue)) break;
                                int pickvalue;
                                if (!int.TryParse(avalue, out pickvalue)) break;
                                demod.Properties.Add(CrmTypes.CreatePicklistProperty(aname, new Picklist(pickvalue)));
                                break;
                            case AttributeType.Boolean:
                                if (string.IsNullOrEmpty(avalue)) break;
                                bool boolvalue;
                                if (!bool.TryParse(avalue, out boolvalue)) break;
                                demod.Properties.Add(CrmTypes.CreateCrmBooleanProperty(aname, new CrmBoolean(boolvalue)));
                                break;
                            case AttributeType.Money:
                                if (string.IsNullOrEmpty(avalue)) break;
                                decimal moneyvalue;
                                if (!decimal.TryParse(avalue, out moneyvalue)) break;
                                demod.Properties.Add(CrmTypes.CreateCrmMoneyProperty(aname, new CrmMoney(moneyvalue)));
                                break;
                            case AttributeType.Integer:
                                if (string.IsNullOrEmpty(avalue)) break;
                                int numbervalue;
                                if (!int.TryParse(avalue, out numbervalue)) break;
                                demod.Properties.Add(CrmTypes.CreateCrmNumberProperty(aname, new CrmNumber(numbervalue)));
                                break;
                        }
                        // Set as soon as a key matches a prefix, even when its value was skipped.
                        // A matched key therefore still sends the recipient update, with at least
                        // its key property.
                        bUpdated = true;
                        break;
                    }
                }
            }

            if (bUpdated) {
                de.Name = recipty;
                de.Properties.Add(CrmTypes.CreateKeyProperty(string.Format("{0}id", recipty), new Key(recipid)));
                svc.Execute(new UpdateRequest {
                    Target = new TargetUpdateDynamic {
                        Entity = de
                    }
                });
                // The related record is updated only when at least one field was aimed at its
                // type.
                if (dep.Properties.Count > 0) {
                    dep.Name = othertype;
                    dep.Properties.Add(CrmTypes.CreateKeyProperty(string.Format("{0}id", othertype), new Key(otherid)));
                    svc.Execute(new UpdateRequest {
                        Target = new TargetUpdateDynamic {
                            Entity = dep
                        }
                    });
                }
                bool bUpdatable = false;
                rresult = mergeTemplate(qParms, ref reply, "MsgProfileUpdated", ref lang, ref bUpdatable, svc, encorg, localizationsPath, trackUrl);
            }
            return rresult;
        }

        /// <summary>
        /// Shows the profile form inside the template. reply starts as "{0}", so after
        /// mergeTemplate the template's own "{0}" still marks where the fields go. When bUpdatable
        /// stays true, every current query parameter is echoed as a hidden field, including the
        /// "tn" that mergeTemplate just set. A pu=True marker and a localized submit button are
        /// added after them. Otherwise the placeholder is replaced with nothing.
        /// </summary>
        private static string makeProfileForm(Dictionary<string, string> qParms, ref string reply, bool lastSubs, string hashid,
            string lang, CrmService svc, string encorg, string localizationsPath, string trackUrl) {
            StringBuilder sb = new StringBuilder();
            bool bUpdatable = true;
            reply = "{0}";
            string templateName = mergeTemplate(qParms, ref reply, null, ref lang, ref bUpdatable, svc, encorg, localizationsPath, trackUrl);
            if (bUpdatable) {
                foreach (string qkey in qParms.Keys) {
                    sb.AppendFormat(@"<input type=""hidden"" name=""{0}"" value=""{1}"" />", HttpUtility.HtmlAttributeEncode(qkey), HttpUtility.HtmlAttributeEncode(qParms[qkey]));
                }
                // The posted "pu" key makes mergeTemplate use the " [pu]" suffix, which makeEClick
                // reads as click type 2.
                sb.AppendFormat(@"<input type=""hidden"" name=""{0}"" value=""{1}"" />", @"pu", true);
                sb.AppendFormat(@"<input type=""submit"" title=""{0}"" value=""{0}"" />", RalvovelServices.getLabel(@"LblBtnSubmit", lang, localizationsPath, getCreds()));
            }
            reply = reply.Replace("{0}", sb.ToString());
            return templateName;
        }

        /// <summary>
        /// Chooses a template from "p" (suffix " [p]") or else "s" (" [s]"). "pu" overrides the
        /// suffix with " [pu]", and "ml" sets " [su]" when "pu" is absent. The template's language
        /// replaces lang, and its body is rendered with the recipient's data. "tn" becomes the
        /// template name plus the suffix, for example "Welcome [pu]". Setting "tn" again uses the
        /// fresh name, so the suffix never doubles. Returns the template name, or an empty string
        /// when no template id is given.
        /// </summary>
        private static string mergeTemplate(Dictionary<string, string> qParms, ref string reply, string label, ref string lang, ref bool bUpdatable,
            CrmService svc, string encorg, string localizationsPath, string trackUrl) {
            string templateId = null;
            string recipid = qParms["r"];
            string reciptxt = string.Empty;
            string templateName = string.Empty;
            string stype = string.Empty;
            string surl = RalvovelServices.getCachedSetting("ServerUrl");
            MetadataService ms = RalvovelServices.GetMetadataService(surl, qParms["o"], Guid.Empty, svc.Credentials);
            if (qParms.ContainsKey(@"p")) { templateId = qParms[@"p"]; stype = " [p]"; }
            else if (qParms.ContainsKey(@"s")) { templateId = qParms[@"s"]; stype = " [s]"; }
            if (qParms.ContainsKey(@"pu")) { stype = " [pu]"; }
            else if (qParms.ContainsKey(@"ml")) { stype = " [su]"; }
            if (templateId != null) {
                TemplateInfo tinfo = getTemplateBody(templateId, svc);
                reciptxt = tinfo.TemplateBody;
                lang = tinfo.TemplateLCID;
                templateName = tinfo.TemplateName;
                // A template without a "{0}" slot has nowhere to place form content, so the form
                // is marked as not updatable before rendering.
                if (!reciptxt.Contains("{0}")) bUpdatable = false;
                reciptxt = RalvovelServices.renderRalvovelMarkup(reciptxt, qParms["e"], qParms["u"], qParms["r"], lang, ref bUpdatable, qParms["o"], svc, ms, encorg, trackUrl);
                if (qParms.ContainsKey("tn"))
                    qParms["tn"] = templateName;
                else
                    qParms.Add("tn", templateName);
                qParms["tn"] += stype;
            }
            if (!string.IsNullOrEmpty(label)) {
                string revresp = RalvovelServices.getLabel(label, lang, localizationsPath);
                // The localized label fills reply's "{0}" when there is one, and is appended
                // otherwise.
                reply = reply.Contains("{0}") ? reply.Replace("{0}", revresp) : reply + revresp;
            }
            if (!string.IsNullOrEmpty(reciptxt)) {
                // reply is placed into the template's "{0}". A template without that slot replaces
                // reply entirely.
                reply = reciptxt.Contains("{0}") ? reciptxt.Replace("{0}", reply) : reciptxt;
            }
            return templateName;
        }

        /// <summary>
        /// Returns the lowercased picklist name of the list's createdfromcode, caching it per list
        /// id. updateSubs uses it to name the recipient lookup attribute.
        /// </summary>
        private static string getListType(Guid listId, CrmService svc) {
            string lstkey = string.Format("ralvovel_listtype_{0}", listId.ToString());
            string ltype = (string)HttpRuntime.Cache[lstkey];
            if (string.IsNullOrEmpty(ltype)) {
                DynamicEntity llist = (DynamicEntity)((RetrieveResponse)svc.Execute(new RetrieveRequest() {
                    Target = new TargetRetrieveDynamic() {
                        EntityName = @"list",
                        EntityId = listId
                    },
                    ReturnDynamicEntities = true,
                    ColumnSet = new ColumnSet(@"createdfromcode")
                })).BusinessEntity;
                ltype = ((Picklist)llist.Properties["createdfromcode"]).name.ToLower();
                RalvovelServices.addCacheObject(lstkey, ltype);
            }
            return ltype;
        }

        /// <summary>
        /// Builds the page body of a CRM template. The plain subject comes out of its CDATA
        /// wrapper, and the presentation XML is run through styles/template.xslt. Style elements
        /// are then moved into the $$$styles$$$ token and the subject into $$$title$$$. The result
        /// is stored in the cache under the template id.
        /// </summary>
        private static TemplateInfo getTemplateBody(string tmplId, CrmService svc) {
            string tempkey = string.Format("ralvovel_template_{0}", tmplId);
            TemplateInfo tinfo = (TemplateInfo)HttpRuntime.Cache[tempkey];
            DynamicEntity demt = (DynamicEntity)((RetrieveResponse)svc.Execute(new RetrieveRequest() {
                Target = new TargetRetrieveDynamic() {
                    EntityName = @"template", 
                    EntityId = new Guid(tmplId)
                },
                ReturnDynamicEntities = true,
                ColumnSet = new ColumnSet(Columns.Template)
            })).BusinessEntity;
            tinfo = new TemplateInfo();
            tinfo.TemplateLCID = ((CrmNumber)demt.Properties["languagecode"]).Value.ToString();
            tinfo.TemplateName = demt.Properties["title"].ToString();
            string templateSub = xsubjPattern.Replace(demt.Properties["subjectpresentationxml"].ToString(), "$1");
            string styles = string.Empty;
            string templateValue = demt.Properties["presentationxml"].ToString();
            // The presentation XML is read from its UTF-8 bytes.
            XPathDocument doc = new XPathDocument(new MemoryStream(Encoding.UTF8.GetBytes(templateValue)));

            XslCompiledTransform xsl = getXslTemplate();
            using (MemoryStream sw = new MemoryStream()) {
                xsl.Transform(doc, null, sw);
                // The stream is rewound after the transform, because otherwise ReadToEnd would
                // start at the end and return nothing.
                sw.Position = 0;
                using (StreamReader tsr = new StreamReader(sw))
                    templateValue = tsr.ReadToEnd();
            }

            // Every style block is collected in document order and removed from the body, then
            // inserted as one string at the $$$styles$$$ token. If the body has no such token, the
            // styles are dropped.
            if (stylePattern.IsMatch(templateValue)) {
                foreach (Match m in stylePattern.Matches(templateValue)) {
                    styles += m.Groups[0].ToString();
                }
                templateValue = stylePattern.Replace(templateValue, string.Empty);
            }
            templateValue = templateValue.Replace(@"$$$styles$$$", styles);

            templateValue = templateValue.Replace(@"$$$title$$$", templateSub);

            tinfo.TemplateBody = templateValue;
            RalvovelServices.addCacheObject(tempkey, tinfo, 0, 5);
            return tinfo;
        }

        /// <summary>
        /// Loads the compiled stylesheet from mapPath once and caches it under its relative path.
        /// </summary>
        private static XslCompiledTransform getXslTemplate() {
            string ekey = @"styles/template.xslt";
            XslCompiledTransform xsl = (XslCompiledTransform)HttpRuntime.Cache[ekey];
            if (xsl == null) {
                string spath = Path.Combine(mapPath, @"styles/template.xslt");
                xsl = new XslCompiledTransform();
                using (XmlTextReader reader = new XmlTextReader(spath))
                    xsl.Load(reader);
                RalvovelServices.addCacheObject(ekey, xsl);
            }
            return xsl;
        }

        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable {
            get { return false; }
        }

    }
}
