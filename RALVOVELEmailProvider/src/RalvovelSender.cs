/*
 * Sends CRM email activities over SMTP, optionally signed and encrypted with X.509 certificates.
 * The constructor reads the organization id, a license string, the profile name, the certificates,
 * the transfer encoding and the plain-text options once. PrepareMessage then builds a
 * SecureMailMessage from each email and converts it to a MailMessage. It sets the body and HTML
 * wrapping, priority, attachments, sign and encrypt flags, recipients with their own certificates,
 * and the sender. Polling is throttled by the time since Run last started.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Crm.Sdk.Proxy;
using Microsoft.Crm.Tools.Email.Providers;

namespace RALVOVELEmailProvider
{
    #region Ralvovel Sender
    public class RalvovelSender : SmtpPollingSendEmailProvider
    {
        #region Private Members
        /// <summary>
        /// Either certificate stays null when it is not configured or not found. A null certificate
        /// turns signing or encryption off for every message. It also decides whether a failed
        /// PrepareMessage falls back to ordinary sending.
        /// </summary>
        private X509Certificate2 signingCert;
        private X509Certificate2 encryptionCert;
        private DateTime lastTimeRan = DateTime.MinValue;
        /// <summary>
        /// Defaults are no plain-text alternative and HTML on. SetPlainTextAlternative can change
        /// both.
        /// </summary>
        private bool HasPlainText;
        private bool HasHTML = true;
        private string serverUri;
        private ServiceLogger logger;
        /// <summary>
        /// Stays Base64 unless the TransferEncoding config value parses to another value.
        /// </summary>
        private TransferEncoding transferEncoding = TransferEncoding.Base64;
        private string profileName;
        private string license;
        private Guid organizationId;
        #endregion

        #region Construct / Destruct
        /// <summary>
        /// Runs a WhoAmI request against the CRM service during construction to get the
        /// organization id used by the license check in SetContent. The setup calls below run in
        /// order, and the profile name is read before the certificates because the certificate
        /// warnings include it.
        /// </summary>
        public RalvovelSender(ProviderConfiguration providerConfiguration, ManualResetEvent shutdownEvent)
            : base(providerConfiguration, shutdownEvent)
        {
            //organizationid
            this.organizationId = ((WhoAmIResponse)base.GetCrmService().Execute(new WhoAmIRequest())).OrganizationId;

            //serveruri
            this.serverUri = providerConfiguration.CrmServerUri.ToString();

            //logger
            this.logger = providerConfiguration.ServiceLogger;

            // Defaults to an empty string. SetContent compares it against a hash of the
            // organization id.
            this.license = providerConfiguration.ConfigNodeReader.GetCheckedStringValue("RALVOVELLicense", "", false);

            // Set the profilename to be used for logging errors
            SetProfileName(providerConfiguration);

            // Set the encryption and signing certificates to be used
            this.SetCertificates(providerConfiguration);

            // Set the message transfer encoding to be used
            this.SetTransferEncoding(providerConfiguration);

            // Set send as PlainTextAlternative if config is set to true
            SetPlainTextAlternative(providerConfiguration);
        }

        #endregion

        #region Public Static Methods

        #endregion

        #region Public Methods
        // Override the AcceptQueuing method to add a polling period.
        public override bool AcceptQueuing()
        {
            // True once PollingPeriod milliseconds have passed since the last Run began. It is
            // also true on the first call, because lastTimeRan starts at MinValue.
            return (DateTime.Now - this.lastTimeRan).TotalMilliseconds > this.PollingPeriod;
        }
        // Override the Run method to stamp the last time the ship sailed away.
        public override void Run()
        {
            this.lastTimeRan = DateTime.Now;
            base.Run();
        }
        #endregion

        #region Protected Properties
        #endregion

        #region Protected Methods
        // Override the PrepareMessage method to add additional settings to the SecureMailMessage.
        protected override MailMessage PrepareMessage(email sendEmail)
        {
            MailMessage mailMessage = null;
            try
            {
                // ToMailMessage is called inside the using block, so the conversion happens before
                // the SecureMailMessage is disposed.
                using (SecureMailMessage message = new SecureMailMessage())
                {
                    message.BodyTransferEncoding = this.transferEncoding;

                    // Prepare the body
                    this.SetContent(sendEmail.subject, sendEmail.description, message);

                    // Set the mail priority
                    this.SetPriority(sendEmail.prioritycode, message);

                    // Get the email attachments and set them on the mail message
                    this.SetAttachments(sendEmail, message);

                    // Set the IsSigned flag on the message
                    message.IsSigned = !(this.signingCert == null);

                    // Set the IsEncrypted flag on the message
                    message.IsEncrypted = !(this.encryptionCert == null);

                    //Recipients
                    this.SetRecipients(sendEmail.to, message.To);
                    // Recipients in To, CC and BCC each get a per-address certificate lookup in
                    // SetRecipients. The sign and encrypt flags set above depend only on whether
                    // the startup certificates were found.
                    this.SetRecipients(sendEmail.cc, message.CC);
                    this.SetRecipients(sendEmail.bcc, message.Bcc);

                    // The email needs to be converted from GUID to SenderEmailAddress otherwise it will
                    // fail on the crm server if the sender is anyone but the logged in user.
                    this.SetSender(sendEmail, message);

                    // Return prepared mail message
                    mailMessage = message.ToMailMessage();
                }
                return mailMessage;
            }
            catch (Exception exception)
            {
                // Any failure while building the secure message is logged here, including invalid
                // base64 attachment data or a missing sender address.
                this.logger.Log(EventLogEntryType.Error, LogLevel.High,
                    String.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}", EmailConstants.cLogErrorSender, sendEmail.subject, sendEmail.torecipients, this.serverUri, exception.ToString()));
                // A mail that is to be signed or encrypted is not sent in plain form instead.
                if (this.signingCert != null || this.encryptionCert != null)
                {
                    throw;
                }
            }
            // Reached only when no certificate is configured. The base provider then builds an
            // ordinary message from the same email.
            return base.PrepareMessage(sendEmail);
        }
        private void SetAttachments(email sendEmail, SecureMailMessage mailMessage)
        {
            // activityid.Value is read without a check, so the email needs an activity id. A null
            // collection means no attachments are added.
            BusinessEntityCollection attachments = this.RetrieveAttachments(sendEmail.activityid.Value);
            if (attachments != null)
            {
                foreach (BusinessEntity be in attachments.BusinessEntities)
                {
                    activitymimeattachment attachment = (activitymimeattachment)be;

                    // Extract attachment data
                    string body = attachment.body;
                    if (body == null)
                    {
                        body = String.Empty;
                    }
                    string filename = attachment.filename;
                    if (String.IsNullOrEmpty(filename))
                    {
                        // Example generated name: "RALVOVEL{…}.bin", where the B format wraps the
                        // GUID in braces.
                        filename = string.Format(CultureInfo.InvariantCulture, "RALVOVEL{0}.bin", Guid.NewGuid().ToString("B", CultureInfo.InvariantCulture));
                    }
                    string mediaType = attachment.mimetype;
                    if (String.IsNullOrEmpty(mediaType))
                    {
                        mediaType = "application/base64";
                    }
                    // Attachment bodies are base64 text. Convert.FromBase64String throws
                    // FormatException on malformed data, which PrepareMessage catches. A null body
                    // becomes an empty attachment.
                    MemoryStream ms = new MemoryStream(Convert.FromBase64String(body));
                    SecureAttachment stmAttachment = new SecureAttachment(
                        ms,
                        filename);
                    stmAttachment.ContentType.MediaType = mediaType;
                    // The Name parameter is set only when GetEncoding returns ASCII, meaning the
                    // file name has no character above 127 and no underscore. For example,
                    // "report.pdf" gets it but "report_1.pdf" does not.
                    if (ASCIIEncoding.ASCII == GetEncoding(filename))
                    {
                        stmAttachment.ContentType.Name = filename;
                    }
                    mailMessage.Attachments.Add(stmAttachment);
                }
            }
        }
        private void SetPriority(Picklist priority, SecureMailMessage mailMessage)
        {
            // A value of 0 or below maps to Low, and 2 or above maps to High. A value of 1 leaves
            // the message's priority unchanged.
            if (priority.Value <= 0)
            {
                mailMessage.Priority = SecureMailPriority.Low;
            }
            if (priority.Value >= 2)
            {
                mailMessage.Priority = SecureMailPriority.High;
            }
        }
        private void SetSender(email sendEmail, SecureMailMessage mailMessage)
        {
            // A sender address is required. A missing from, an empty array or an empty addressused
            // throws, and PrepareMessage logs it.
            if (sendEmail.from == null || sendEmail.from.Length <= 0 || String.IsNullOrEmpty(sendEmail.from[0].addressused))
            {
                throw new Exception(String.Format(CultureInfo.InvariantCulture, "Recipient Email Address Check Failed", sendEmail.subject));
            }
            string name = String.Empty;
            if (sendEmail.from[0].partyid != null && !String.IsNullOrEmpty(sendEmail.from[0].partyid.name))
            {
                name = sendEmail.from[0].partyid.name;
            }
            // The sender address carries both configured certificates, either of which may be
            // null.
            mailMessage.From = new SecureMailAddress(sendEmail.from[0].addressused, name, this.encryptionCert, this.signingCert);
        }
        private void SetContent(string subject, string body, SecureMailMessage mailMessage)
        {
            string style = String.Empty;
            subject = subject ?? String.Empty;
            body = body ?? String.Empty;
            // Cleanup body so that it matches RFC
            body = TransferEncoder.NormalizeLinefeeds(body);
            body = regexTbody.Replace(body, String.Empty);
            if (regexStyle.IsMatch(body))
            {
                // Every matched style block is concatenated into style and then removed from the
                // body.
                foreach (Match s in regexStyle.Matches(body))
                {
                    style += s.Groups[0].ToString();
                }
                body = regexStyle.Replace(body, String.Empty);
            }
            // The footer link is appended when the license does not contain the hash of this
            // organization id, unless the body already holds the cEB banner.
            if (!license.Contains(CryptoHelper.getHash(organizationId)) && !body.Contains(EmailConstants.cEB))
            {
                body += EmailConstants.cRB;
            }
            // Bodies without "<body " are wrapped in cModelHtml. For example, subject "Hi" and
            // body "<p>x</p>" give a head of "<title>Hi</title>" plus any lifted styles, with the
            // body placed inside body tags. Bodies that already contain "<body " keep their own
            // markup, and the lifted styles are not put back.
            if (!body.Contains("<body "))
            {
                String head = String.Format("<title>{0}</title>{1}", subject, style);
                body = String.Format(EmailConstants.cModelHtml, head, body);
            }
            mailMessage.Subject = subject;
            mailMessage.BodyEncoding = this.GetEncoding();
            // With HTML on, the body stays HTML and HasPlainText adds a stripped text alternative.
            // With PlainTextOnly set, the HTML is stripped and sent as the only body.
            if (HasHTML)
            {
                mailMessage.Body = body;
                mailMessage.IsBodyHtml = true;
                if (HasPlainText)
                {
                    mailMessage.PlainText = Utils.StripHTML(body);
                }
            }
            else
            {
                mailMessage.IsBodyHtml = false;
                mailMessage.Body = Utils.StripHTML(body);
            }
        }
        private void SetRecipients(activityparty[] recipients, SecureMailAddressCollection mailAddressCollection)
        {
            // Check if email has any recipients
            if (recipients == null || recipients.Length == 0)
            {
                return;
            }
            foreach (activityparty party in recipients)
            {
                string name = String.Empty;
                if (party.partyid != null && !String.IsNullOrEmpty(party.partyid.name))
                {
                    name = party.partyid.name;
                }
                // Each recipient gets its own certificate, looked up by address with the
                // KeyEncipherment usage. The certificate may be null.
                // SecureMailAddressCollection.Add drops null items and items whose text is empty.
                X509Certificate2 Certificate = CryptoHelper.FindCertificate(party.addressused, X509KeyUsageFlags.KeyEncipherment, true);
                mailAddressCollection.Add(new SecureMailAddress(party.addressused, name, Certificate));
            }

        }
        private void SetCertificates(ProviderConfiguration providerConfiguration)
        {
            ConfigNodeReader configParser = providerConfiguration.ConfigNodeReader;

            // Spaces are stripped, so a thumbprint entered as "ab cd" is looked up as "abcd".
            string signCertificateThumbPrint = configParser.GetCheckedStringValue(
                "SignCertificate", String.Empty, false).Replace(" ", String.Empty);
            string encryptCertificateThumbPrint = configParser.GetCheckedStringValue(
                "EncryptCertificate", String.Empty, false).Replace(" ", String.Empty);

            if (!String.IsNullOrEmpty(signCertificateThumbPrint))
            {
                this.signingCert = CryptoHelper.FindCertificate(signCertificateThumbPrint);
            }

            if (!String.IsNullOrEmpty(encryptCertificateThumbPrint))
            {
                this.encryptionCert = CryptoHelper.FindCertificate(encryptCertificateThumbPrint);
            }

            //If the signing or encrypting certificate is null, then log a warning in the event viewer
            if (this.signingCert == null)
            {
                // A warning is logged for each missing certificate, including when none was
                // configured, and startup continues.
                this.logger.Log(EventLogEntryType.Warning, LogLevel.High,
                    String.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}", EmailConstants.cLogWarningConfigSignCertificate, signCertificateThumbPrint, profileName, this.serverUri, ""));
            }

            if (this.encryptionCert == null)
            {
                this.logger.Log(EventLogEntryType.Warning, LogLevel.High,
                    String.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}", EmailConstants.cLogWarningConfigEncryptCertificate, encryptCertificateThumbPrint, profileName, this.serverUri, ""));
            }
        }

        private Encoding GetEncoding(string data)
        {
            if (!String.IsNullOrEmpty(data))
            {
                foreach (char ch in data)
                {
                    // Anything outside of legal 7bit ASCII forces the use of UTF8
                    if ((127 < ch) || (ch == '_'))
                    {
                        // Reached for any character above 127 and also for an underscore. A null
                        // or empty string yields ASCII.
                        return this.GetEncoding();
                    }
                }
            }
            return ASCIIEncoding.ASCII;
        }
        private void SetTransferEncoding(ProviderConfiguration providerConfiguration)
        {
            string strTransferEncoding = providerConfiguration.ConfigNodeReader.GetCheckedStringValue("TransferEncoding", "Base64", false);
            // An empty configured value leaves Base64 in place.
            if (String.IsNullOrEmpty(strTransferEncoding))
            {
                return;
            }
            try
            {
                // Parsing ignores case, so "quotedprintable" selects QuotedPrintable. An unknown
                // name throws and is logged, and the previous value is kept.
                transferEncoding = (TransferEncoding)Enum.Parse(typeof(TransferEncoding), strTransferEncoding, true);
            }
            catch (Exception exception)
            {
                this.logger.Log(EventLogEntryType.Warning, LogLevel.High,
                   String.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}", EmailConstants.cLogWarningConfigTransferEncoding, strTransferEncoding, transferEncoding, this.serverUri, exception.ToString()));
            }
        }
        private void SetPlainTextAlternative(ProviderConfiguration providerConfiguration)
        {
            ConfigNodeReader configParser = providerConfiguration.ConfigNodeReader;

            // Each flag has its own try, so a bad value for one does not stop the other from being
            // read. The value logged on failure is the default left in place.
            try
            {
                this.HasPlainText = configParser.GetCheckedBoolValue("PlainTextAlternative", false, false);
            }
            catch (Exception exception)
            {
                this.logger.Log(EventLogEntryType.Warning, LogLevel.High,
                   String.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}", EmailConstants.cLogWarningConfigPlainText, "", HasPlainText, this.serverUri, exception.ToString()));
            }

            try
            {
                // PlainTextOnly is inverted here: a true value turns HTML off.
                this.HasHTML = !configParser.GetCheckedBoolValue("PlainTextOnly", false, false);
            }
            catch (Exception exception)
            {
                this.logger.Log(EventLogEntryType.Warning, LogLevel.High,
                   String.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}", EmailConstants.cLogWarningConfigPlainTextOnly, "", HasHTML, this.serverUri, exception.ToString()));
            }
        }

        private void SetProfileName(ProviderConfiguration providerConfiguration)
        {
            ConfigNodeReader configParser = providerConfiguration.ConfigNodeReader;

            this.profileName = configParser.GetCheckedStringValue("ProfileName", String.Empty, false);
            // An empty profile name only logs a warning that names the provider class.
            if (String.IsNullOrEmpty(this.profileName))
            {
                this.logger.Log(EventLogEntryType.Warning, LogLevel.High,
                   String.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}", EmailConstants.cLogWarningConfigProfileName, "", "", this.serverUri, providerConfiguration.ProviderClass));
            }
        }
        #endregion

        #region Proected Events
        #endregion

        #region Private Properties
        #endregion

        #region Private Methods
        #endregion

        #region Private Events
        #endregion

        #region Reg Ex
        /// <summary>
        /// Removes opening and closing tbody tags, attributes included.
        /// </summary>
        private Regex regexTbody = new Regex(@"</?tbody[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures a whole style element. A block whose content contains '&lt;' does not match and
        /// stays in the body.
        /// </summary>
        private Regex regexStyle = new Regex(@"(<style[^>]*>[^<]*</style>)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        #endregion
    }
    #endregion
}
