// Stand-in for the CRM 4.0 E-mail Router's provider framework (Microsoft.Crm.Tools.Email.Providers),
// which can't be had here: configuration, logger, messages and the polling providers that
// RALVOVELEmailProvider's sender and receiver derive from. Each Run is one polling pass. The sender's
// pass takes the CRM stand-in's pending e-mails (statuscode 6), calls PrepareMessage and sends with
// SmtpClient to the pickup folder, then marks them sent (3); the receiver's pass reads each .eml file
// of its mailbox folder, calls DeliverMessageInternal and removes the file. The settings are the
// elements of one XML file; the logger writes to standard output.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using CDOSYS;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy;
using MimeKit;
using Proxy = Microsoft.Crm.Sdk.Proxy;

namespace Microsoft.Crm.Tools.Email.Providers
{
    public enum LogLevel { Low, Medium, High }

    public class ServiceLogger
    {
        public void Log(EventLogEntryType type, LogLevel level, string message)
        {
            Console.WriteLine("{0} ({1}): {2}", type, level, message);
        }
    }

    public class ConfigNodeReader
    {
        private readonly XElement node;

        internal ConfigNodeReader(XElement node) { this.node = node; }

        public string GetCheckedStringValue(string name, string defaultValue, bool required)
        {
            XElement setting = node.Element(name);
            if (setting == null && required) throw new ArgumentException("Missing setting " + name);
            return setting == null ? defaultValue : setting.Value;
        }

        // A value that is no bool throws.
        public bool GetCheckedBoolValue(string name, bool defaultValue, bool required)
        {
            return bool.Parse(GetCheckedStringValue(name, defaultValue.ToString(), required));
        }
    }

    public class ProviderConfiguration
    {
        public Uri CrmServerUri { get; private set; }
        public ServiceLogger ServiceLogger { get; private set; }
        public ConfigNodeReader ConfigNodeReader { get; private set; }
        public string ProviderClass { get; private set; }

        public ProviderConfiguration(string file)
        {
            ConfigNodeReader = new ConfigNodeReader(XElement.Load(file));
            CrmServerUri = new Uri(ConfigNodeReader.GetCheckedStringValue("CrmServerUri", null, true));
            ProviderClass = ConfigNodeReader.GetCheckedStringValue("ProviderClass", "", false);
            ServiceLogger = new ServiceLogger();
        }
    }

    public abstract class EmailProvider
    {
        protected readonly ProviderConfiguration Configuration;

        protected EmailProvider(ProviderConfiguration configuration) { Configuration = configuration; }

        public int PollingPeriod { get { return int.Parse(Configuration.ConfigNodeReader.GetCheckedStringValue("PollingPeriod", "60000", false)); } }

        public virtual bool AcceptQueuing() { return true; }
        public abstract void Run();

        protected string Folder(string name)
        {
            return Directory.CreateDirectory(Configuration.ConfigNodeReader.GetCheckedStringValue(name, null, true)).FullName;
        }
    }

    public class SmtpPollingSendEmailProvider : EmailProvider
    {
        private readonly CrmService service = new CrmService();

        public SmtpPollingSendEmailProvider(ProviderConfiguration configuration, ManualResetEvent shutdownEvent) : base(configuration) { }

        public Proxy.CrmService GetCrmService()
        {
            return new Proxy.CrmService { Url = Configuration.CrmServerUri + "mscrmservices/2007/crmservice.asmx", UseDefaultCredentials = true };
        }

        protected Encoding GetEncoding() { return Encoding.UTF8; }

        public override void Run()
        {
            SmtpClient smtp = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = Folder("PickupFolder") };
            string pending = service.Fetch("<fetch mapping='logical'><entity name='email'><attribute name='activityid' /><filter><condition attribute='statuscode' operator='eq' value='6' /></filter></entity></fetch>");
            foreach (XElement id in XElement.Parse(pending).Descendants("activityid"))
            {
                DynamicEntity email = (DynamicEntity)((RetrieveResponse)service.Execute(new RetrieveRequest
                {
                    Target = new TargetRetrieveDynamic { EntityName = "email", EntityId = new Guid(id.Value) },
                    ColumnSet = new Microsoft.Crm.Sdk.Query.ColumnSet("activityid", "subject", "description", "prioritycode", "from", "to", "cc", "bcc")
                })).BusinessEntity;
                try
                {
                    using (MailMessage message = PrepareMessage(ToEmail(email))) smtp.Send(message);
                    email = new DynamicEntity("email") { Properties = { new Property("activityid", email.Properties["activityid"]), new Property("statuscode", new Picklist(3)) } };
                    service.Execute(new UpdateRequest { Target = new TargetUpdateDynamic { Entity = email } });
                }
                catch (Exception exception)
                {
                    Configuration.ServiceLogger.Log(EventLogEntryType.Error, LogLevel.High, exception.ToString());
                }
            }
        }

        // The router's own message: the description as HTML, from the first sender to the To recipients.
        protected virtual MailMessage PrepareMessage(Proxy.email email)
        {
            MailMessage message = new MailMessage { From = new MailAddress(email.from[0].addressused), Subject = email.subject, Body = email.description, IsBodyHtml = true };
            foreach (Proxy.activityparty party in email.to) message.To.Add(party.addressused);
            return message;
        }

        public Proxy.BusinessEntityCollection RetrieveAttachments(Guid emailId)
        {
            string result = service.Fetch("<fetch mapping='logical'><entity name='activitymimeattachment'><attribute name='body' /><attribute name='filename' /><attribute name='mimetype' />" +
                "<filter><condition attribute='activityid' operator='eq' value='" + emailId + "' /></filter></entity></fetch>");
            return new Proxy.BusinessEntityCollection
            {
                BusinessEntities = XElement.Parse(result).Elements("result").Select(r => new Proxy.activitymimeattachment
                {
                    body = (string)r.Element("body"), filename = (string)r.Element("filename"), mimetype = (string)r.Element("mimetype")
                }).ToArray()
            };
        }

        private static Proxy.email ToEmail(DynamicEntity email)
        {
            Proxy.activityparty[] to = Parties(email, "to");
            return new Proxy.email
            {
                activityid = new Proxy.Key { Value = ((Key)email.Properties["activityid"]).Value },
                subject = (string)Value(email, "subject"),
                description = (string)Value(email, "description"),
                prioritycode = new Proxy.Picklist { Value = email.Properties.Contains("prioritycode") ? ((Picklist)email.Properties["prioritycode"]).Value : 1 },
                from = Parties(email, "from"), to = to, cc = Parties(email, "cc"), bcc = Parties(email, "bcc"),
                torecipients = to == null ? null : string.Join(";", to.Select(p => p.addressused))
            };
        }

        private static object Value(DynamicEntity entity, string name)
        {
            return entity.Properties.Contains(name) ? entity.Properties[name] : null;
        }

        private static Proxy.activityparty[] Parties(DynamicEntity email, string name)
        {
            DynamicEntity[] parties = (DynamicEntity[])Value(email, name);
            return parties == null ? null : parties.Select(p =>
            {
                Lookup party = p.Properties.Contains("partyid") ? (Lookup)p.Properties["partyid"] : null;
                return new Proxy.activityparty
                {
                    addressused = (string)p.Properties["addressused"],
                    partyid = party == null ? null : new Proxy.Lookup { type = party.type, name = party.name, Value = party.Value }
                };
            }).ToArray();
        }
    }

    public class Pop3PollingMailboxProvider : EmailProvider
    {
        public Pop3PollingMailboxProvider(ProviderConfiguration configuration, ManualResetEvent shutdownEvent) : base(configuration) { }

        public string MailboxName { get { return Configuration.ConfigNodeReader.GetCheckedStringValue("MailboxName", "", false); } }

        public override void Run()
        {
            string[] files = Directory.GetFiles(Folder("MailboxFolder"), "*.eml");
            Array.Sort(files);
            for (int position = 1; position <= files.Length; position++)
            {
                DeliverMessageInternal(new Pop3EmailMessage(File.ReadAllText(files[position - 1]), Configuration.ServiceLogger, position));
                File.Delete(files[position - 1]);
            }
        }

        // Creates the e-mail in CRM from the envelope message as it stands.
        public virtual void DeliverMessageInternal(EmailMessage emailMessage)
        {
            MimeMessage message = ((MessageClass)((Pop3EmailMessage)emailMessage).EnvelopeMessage).Mime;
            DynamicEntity email = new DynamicEntity("email");
            email.Properties.Add(new Property("activityid", new Key(Guid.NewGuid())));
            email.Properties.Add(new Property("subject", message.Subject));
            email.Properties.Add(new Property("description", message.HtmlBody ?? message.TextBody ?? string.Empty));
            email.Properties.Add(new Property("from", Parties(message.From)));
            email.Properties.Add(new Property("to", Parties(message.To)));
            new CrmService().Execute(new CreateRequest { Target = new TargetCreateDynamic { Entity = email } });
        }

        private static DynamicEntity[] Parties(InternetAddressList addresses)
        {
            return addresses.Mailboxes.Select(a => new DynamicEntity("activityparty") { Properties = { new Property("addressused", a.Address) } }).ToArray();
        }
    }

    public class EmailMessage
    {
        public string Subject { get; protected set; }
    }

    public class Pop3EmailMessage : EmailMessage
    {
        public int Position { get; private set; }
        public object EnvelopeMessage { get; private set; }

        public Pop3EmailMessage(string text, ServiceLogger logger, int position)
        {
            MessageClass message = new MessageClass(text);
            EnvelopeMessage = message;
            Subject = message.Mime.Subject;
            Position = position;
        }
    }
}
