using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using TeldaLia;
using Xunit;

namespace Ralvovel.Tests
{
    // The handler as ASP.NET hosts it: in an application domain over the tests' folder and its web.config.
    public class WebHost : MarshalByRefObject
    {
        // One hit on the handler: the page it writes, and where it redirects.
        public string Hit(string query, string posted, out string location)
        {
            StringWriter output = new StringWriter();
            HttpContext context = new HttpContext(new Request(query, posted, output));
            new elink().ProcessRequest(context);
            context.Response.Flush();
            location = context.Response.RedirectLocation;
            return output.ToString();
        }

        private class Request : SimpleWorkerRequest
        {
            private readonly byte[] body;

            public Request(string query, string posted, TextWriter output) : base("elink.ashx", query, output)
            {
                body = posted == null ? null : Encoding.ASCII.GetBytes(posted);
            }

            public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }
            public override byte[] GetPreloadedEntityBody() { return body; }
            public override string GetKnownRequestHeader(int index)
            {
                return body != null && index == HeaderContentLength ? body.Length.ToString() : base.GetKnownRequestHeader(index);
            }
        }
    }

    public class TeldaLiaTests
    {
        private const string Recipient = "r=C0000000-0000-0000-0000-000000000001&e=F0000000-0000-0000-0000-000000000001&o=Contoso&u=1";
        private const string Lists = "&m=B0000000-0000-0000-0000-000000000001,B0000000-0000-0000-0000-000000000002&s=D0000000-0000-0000-0000-000000000002";

        private static readonly WebHost web = (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", AppDomain.CurrentDomain.BaseDirectory);

        public TeldaLiaTests()
        {
            Crm.Reset();
        }

        [Fact]
        public void LinkHitCountsTheReadRecordsTheClickAndRedirects()
        {
            string location;
            web.Hit(Recipient + "&l=1E000000-0000-0000-0000-000000000001", null, out location);

            Assert.Equal("http://www.example.com/offers?from=Spring mailing", location);
            Assert.Equal("2", (string)Crm.Record("email", "activityid", "{F0000000-0000-0000-0000-000000000001}").Element("ralvovel_readcount"));
            var click = Crm.Records("ralvovel_emailclick").Single();
            Assert.Equal(new Guid("1E000000-0000-0000-0000-000000000001"), new Guid(click.Element("ralvovel_emaillinkid").Value));
            Assert.Equal(new Guid("E0000000-0000-0000-0000-000000000001"), new Guid(click.Element("ralvovel_campaignid").Value));
            Assert.Equal("Spring mailing", (string)click.Element("ralvovel_activity"));
            Assert.Equal("5", (string)click.Element("ralvovel_clicktype"));

            // An e-mail regarding no record: the click is still recorded.
            web.Hit(Recipient.Replace("F0000000-0000-0000-0000-000000000001", "F0000000-0000-0000-0000-000000000011") + "&l=1E000000-0000-0000-0000-000000000001", null, out location);
            Assert.Equal("Offer", (string)Crm.Records("ralvovel_emailclick").Last().Element("ralvovel_name"));
        }

        [Fact]
        public void SubscriptionPageTicksTheRecipientsListsAndItsUpdateChangesThem()
        {
            string location;
            string page = web.Hit(Recipient + Lists, null, out location);
            Assert.Contains("Dear Ann", page);
            Assert.Contains("<input type=checkbox  checked  name=\"B0000000-0000-0000-0000-000000000001\"", page);
            Assert.Contains("<input type=checkbox  name=\"B0000000-0000-0000-0000-000000000002\"", page);
            Assert.Contains("<input type=submit value='Submit' />", page);
            Assert.Contains("&amp;ml=1\">", page);

            page = web.Hit(Recipient + Lists + "&ml=1", "hash=hash&B0000000-0000-0000-0000-000000000001=True&B0000000-0000-0000-0000-000000000002=False&B0000000-0000-0000-0000-000000000002=on", out location);

            Assert.Contains("Your subscriptions have been updated.", page);
            Assert.Equal(new Guid("B0000000-0000-0000-0000-000000000002"), new Guid(Crm.Records("listmember").Single().Element("listid").Value));
            Assert.Equal("False", (string)Crm.Record("ralvovel_listsubscription", "ralvovel_listid", "{B0000000-0000-0000-0000-000000000001}").Element("ralvovel_subscribed"));
            Assert.Equal("True", (string)Crm.Record("ralvovel_listsubscription", "ralvovel_listid", "{B0000000-0000-0000-0000-000000000002}").Element("ralvovel_subscribed"));
            Assert.Equal("Lists [su]", (string)Crm.Record("ralvovel_emailclick", "ralvovel_clicktype", "4").Element("ralvovel_templatename"));
        }

        [Fact]
        public void ProfilePageShowsTheFieldsAndItsUpdateSetsThemByType()
        {
            string location;
            string page = web.Hit(Recipient + "&p=D0000000-0000-0000-0000-000000000001", null, out location);
            Assert.Contains("<input type=\"text\" name=\"contact:numberofchildren\" value=\"1\" />", page);
            Assert.Contains("<input type=\"text\" name=\"account:numberofemployees\" value=\"10\" />", page);
            Assert.Contains("<input type=\"hidden\" name=\"pu\" value=\"True\" />", page);
            Assert.Contains("<input type=\"submit\" title=\"Submit\" value=\"Submit\" />", page);

            page = web.Hit("", Recipient + "&p=D0000000-0000-0000-0000-000000000001&pu=True&contact%3Afirstname=Annie+B&contact%3Anumberofchildren=3" +
                "&contact%3Apreferredcontactmethodcode=1&account%3Anumberofemployees=many", out location);

            Assert.Contains("Your profile has been updated.", page);
            var contact = Crm.Records("contact").Single();
            Assert.Equal("Annie B", (string)contact.Element("firstname"));
            Assert.Equal("3", (string)contact.Element("numberofchildren"));
            Assert.Equal("1", (string)contact.Element("preferredcontactmethodcode"));
            Assert.Equal("10", (string)Crm.Records("account").Single().Element("numberofemployees"));
        }
    }
}
