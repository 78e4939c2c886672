/*
 * Serves one request of the link handler. It merges the query string and the posted body into one
 * parameter set and connects to organization o as the admin user. The first key found among pu, p
 * and m picks the reply: update a profile, show the profile form, update subscriptions from a
 * post, or show the subscription form. For the email with id e, it then calls updateLastRead
 * unless the hit came from a page of the CRM server, and makeEClick, which may set a redirect that
 * replaces the reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy;
using Ralvovel4Core;

namespace TeldaLia{
    public partial class elink {

        public void ProcessRequest(HttpContext context) {
            mapPath = HttpRuntime.AppDomainAppPath;
            Dictionary<string, string> qParms = null;
            parseQuerystring(context.Request.Url.Query.TrimStart('?'), ref qParms);
            // The body is kept in posted because the m branch splits it again below.
            string posted = new StreamReader(context.Request.InputStream).ReadToEnd();
            parseQuerystring(posted, ref qParms);

            string surl = RalvovelServices.getCachedSetting("ServerUrl");
            CrmService svc = new CrmService();
            svc.Url = surl + "/mscrmservices/2007/crmservice.asmx";
            svc.Credentials = getCreds();
            // o and e must be present: the Dictionary indexer throws KeyNotFoundException for a
            // missing key, and e must also be a GUID at the line that builds the key.
            svc.CrmAuthenticationTokenValue = new CrmAuthenticationToken() { OrganizationName = qParms["o"], CallerId = new Guid(AdminGUID) };
            string encorg = getCachedEncorg(qParms["o"]);
            string localizationsPath = Path.Combine(mapPath, RalvovelServices.getCachedSetting("Localizations"));
            string trackUrl = context.Request.Url.GetLeftPart(UriPartial.Path);
            string reply = string.Empty;
            // Every reply is built for lcid 1033.
            string lang = "1033";

            // The checks run in order, so a request with both p and m gets the profile form.
            if (qParms.ContainsKey("pu")) {
                updateProfile(qParms, ref reply, lang, svc, encorg, localizationsPath, trackUrl);
            } else if (qParms.ContainsKey("p")) {
                makeProfileForm(qParms, ref reply, false, "hash", lang, svc, encorg, localizationsPath, trackUrl);
                reply = formPage(reply, trackUrl);
            } else if (qParms.ContainsKey("m") && posted.Length > 0) {
                Dictionary<string, string> qAction = null;
                string[] pairs = posted.Split('&');
                // Each pair is handled separately, and only the last one gets true: "a=1&b=2"
                // calls updateSubs with false and then true.
                for (int i = 0; i < pairs.Length; i++)
                    updateSubs(qParms, ref qAction, ref reply, i == pairs.Length - 1, pairs[i], lang, svc, encorg, localizationsPath, trackUrl);
            } else if (qParms.ContainsKey("m")) {
                makeSubsForm(qParms, ref reply, false, "hash", lang, svc, encorg, localizationsPath, trackUrl);
                // The form posts back to the same URL with "&ml=1" added.
                reply = formPage(reply, context.Request.RawUrl + "&ml=1");
            }

            // A hit from a page of the CRM server itself is not the recipient's.
            bool incrm = context.Request.UrlReferrer != null && context.Request.UrlReferrer.ToString().StartsWith(surl, StringComparison.OrdinalIgnoreCase);
            DynamicEntity emd = new DynamicEntity("email");
            emd.Properties.Add(CrmTypes.CreateKeyProperty("activityid", new Key(new Guid(qParms["e"]))));
            // emd carries only the email's key; updateLastRead receives it by ref.
            if (!incrm) updateLastRead(ref emd, svc);
            string redir = null;
            makeEClick(qParms, incrm, emd, ref redir, svc);
            if (redir != null)
                context.Response.Redirect(redir, false);
            else
                context.Response.Write(reply);
        }

        // The page's body inside a form that posts to the handler.
        private static string formPage(string page, string action) {
            // Only an exact "<body>" tag is wrapped; a body tag with attributes gets no form.
            return page.Replace("<body>", string.Format("<body><form method=\"post\" action=\"{0}\">", HttpUtility.HtmlAttributeEncode(action)))
                .Replace("</body>", "</form></body>");
        }
    }
}
