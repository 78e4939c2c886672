/*
 * Receives mail from a POP3 mailbox and rewrites each message before handing it on for delivery.
 * Polling is throttled by comparing the time since Run last started with PollingPeriod. For each
 * message, DeliverMessageInternal works on the CDO envelope. An encrypted body is decrypted and
 * its signed content extracted, and a signature part has its certificate stored and is then
 * removed. CC and BCC can also be folded into To. After each of these changes the envelope is
 * reserialized into a new Pop3EmailMessage, and the latest copy is delivered even if a later step
 * fails.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Web;
using System.Text;
using ADODB;
using CDOSYS;
using Microsoft.Crm.Tools.Email.Providers;

namespace RALVOVELEmailProvider
{
    public class RalvovelReceiver : Pop3PollingMailboxProvider
    {
        #region Private Members
        private String serverUri;
        private ServiceLogger logger;
        /// <summary>
        /// Set once from the PromoteCCBCC config flag. When true, every delivered message has its
        /// CC and BCC moved into To.
        /// </summary>
        private bool bPromoteCCBCC;
        #endregion

        #region Construct / Destruct
        public RalvovelReceiver(ProviderConfiguration providerConfiguration, ManualResetEvent shutdownEvent)
            : base(providerConfiguration, shutdownEvent)
        {
            //serveruri
            this.serverUri = providerConfiguration.CrmServerUri.ToString();

            //logger
            this.logger = providerConfiguration.ServiceLogger;

            //Set Config Settings
            SetConfig(providerConfiguration);
        }

        #endregion

        #region Public Static Methods

        #endregion

        #region Public Methods
        /// <summary>
        /// Starts at DateTime.MinValue, so the first AcceptQueuing call always returns true.
        /// </summary>
        private DateTime lastTimeRan = DateTime.MinValue;

        public override bool AcceptQueuing()
        {
            // True only when more milliseconds than PollingPeriod have passed since Run last
            // started. For example, with 60000 and a run begun 45 seconds ago, it returns false.
            return (DateTime.Now - this.lastTimeRan).TotalMilliseconds > this.PollingPeriod;
        }

        public override void Run()
        {
            // Stamped before base.Run, so AcceptQueuing measures from the start of this run rather
            // than its end.
            this.lastTimeRan = DateTime.Now;
            base.Run();
        }
        #endregion

        #region Protected Properties
        #endregion

        #region Protected Methods
        // Override the DeliverMessageInternal method to process the certificate
        //    and/or decrypt the message before delivering it.
        public override void DeliverMessageInternal(EmailMessage emailMessage)
        {
            Exception storeException = null;
            MessageClass oMessage;
            IBodyPart mbodyPart;
            Stream mStream = null;
            byte[] bContent = null;
            // The cast sits outside the try, so a message of another type throws to the caller
            // instead of being logged. position is kept so every rebuilt copy carries the original
            // value.
            Pop3EmailMessage pop3EmailMessage = (Pop3EmailMessage)emailMessage;
            int position = pop3EmailMessage.Position;
            try {
                oMessage = (MessageClass)pop3EmailMessage.EnvelopeMessage;

                if (oMessage.ContentMediaType.IndexOf(EmailConstants.cCompareEncryptedContentType, 0, StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    this.logger.Log(EventLogEntryType.Information, LogLevel.High, String.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}",
                        EmailConstants.cLogDecryptingMessage, emailMessage.Subject, this.MailboxName, this.serverUri, oMessage.From));
                    // The message is encrypted then decrypt the content
                    mStream = oMessage.BodyPart.GetDecodedContentStream();
                    // Read(-1) returns the whole decoded body. A failure comes back through the
                    // out parameter, which is checked and rethrown so the catch below logs it.
                    bContent = CryptoHelper.DecryptMessage((byte[])mStream.Read(-1), out storeException);
                    if (storeException != null) 
                        throw new Exception(EmailConstants.cLogErrorDecryptingMessage, storeException);
                    // Save the decrypted content
                    mStream = oMessage.BodyPart.GetStream();
                    // Writing the UTF-8 text into the part's encoded stream and then calling
                    // SetEOS replaces the old content and truncates any bytes left beyond the new
                    // end.
                    mStream.WriteText(Encoding.UTF8.GetString(bContent), StreamWriteEnum.adWriteChar);
                    mStream.Flush();
                    mStream.SetEOS();
                    mStream = oMessage.BodyPart.GetDecodedContentStream();
                    // The decrypted payload is read back decoded and unwrapped a second time to
                    // take the content out of its signed wrapper, then written back the same way.
                    bContent = CryptoHelper.ExtractSignedContent((byte[])mStream.Read(-1), out storeException);
                    if (storeException != null)
                        throw new Exception(EmailConstants.cLogErrorGettingSignedContent, storeException);
                    // Save the decrypted content
                    mStream = oMessage.BodyPart.GetStream();
                    mStream.WriteText(Encoding.UTF8.GetString(bContent), StreamWriteEnum.adWriteChar);
                    mStream.Flush();
                    mStream.SetEOS();
                    mStream = oMessage.GetStream();
                    // The whole envelope is reserialized, so the delivered message reflects the
                    // replaced body.
                    pop3EmailMessage = new Pop3EmailMessage(mStream.ReadText(-1), this.logger, position);
                    mStream.Close();
                    mStream = null;
                }

                // This check runs after decryption and reads the envelope's content type as it
                // stands at that point.
                if (oMessage.ContentMediaType.IndexOf(EmailConstants.cCompareSignedContentType, 0, StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    this.logger.Log(EventLogEntryType.Information, LogLevel.High, String.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}",
                        EmailConstants.cLogStoringCertificate, emailMessage.Subject, this.MailboxName, this.serverUri, oMessage.From));
                    // The message is signed then store the certificate
                    for (int i = 1; i <= oMessage.BodyParts.Count; i++)
                    {
                        // CDO body part collections are indexed from 1, hence the 1..Count loop.
                        // The break means only the first signature part is handled.
                        mbodyPart = oMessage.BodyParts[i];
                        if (mbodyPart.ContentMediaType.IndexOf(EmailConstants.cCompareSignatureBodyPartContentType, 0, StringComparison.InvariantCultureIgnoreCase) > -1)
                        {
                            mStream = mbodyPart.GetDecodedContentStream();
                            CryptoHelper.StoreRecipientCertificate((byte[])mStream.Read(-1), out storeException);
                            if (storeException != null)
                                throw new Exception(EmailConstants.cLogErrorStoringCertificate, storeException);
                            // The signature part is removed once its certificate is stored, so the
                            // delivered copy no longer carries it. The loop breaks right after, so
                            // the shifted indexes are never used.
                            oMessage.BodyParts.Delete(mbodyPart);
                            mStream = oMessage.GetStream();
                            pop3EmailMessage = new Pop3EmailMessage(mStream.ReadText(-1), this.logger, position);
                            mStream.Close();
                            mStream = null;
                            break;
                        }
                    }
                }

                if (bPromoteCCBCC)
                {
                    if (!String.IsNullOrEmpty(oMessage.CC))
                    {
                        // Example: To "A" and CC "B" give To "A;B". An empty To would start with a
                        // semicolon.
                        oMessage.To = oMessage.To + ";" + oMessage.CC;
                        oMessage.CC = String.Empty;
                    }
                    if (!String.IsNullOrEmpty(oMessage.BCC))
                    {
                        oMessage.To = oMessage.To + ";" + oMessage.BCC;
                        oMessage.BCC = String.Empty;
                    }
                    // The message is rebuilt even when neither CC nor BCC was set, so with this
                    // flag on the delivered copy always comes from the envelope.
                    mStream = oMessage.GetStream();
                    pop3EmailMessage = new Pop3EmailMessage(mStream.ReadText(-1), this.logger, position);
                    mStream.Close();
                    mStream = null;
                }
            }
            catch (Exception exception)
            {
                // The error is logged with the subject, mailbox and server, and delivery then
                // still goes ahead below. The delivered copy is whichever one was built last, or
                // the original if none was.
                this.logger.Log(EventLogEntryType.Error, LogLevel.High,
                    String.Format("{0}\r\n{1}\r\n{2}\r\n{3}\r\n{4}", EmailConstants.cLogErrorReceiver, emailMessage.Subject, this.MailboxName, this.serverUri, exception.ToString()));
            }
            base.DeliverMessageInternal(pop3EmailMessage);
        }
        #endregion

        #region Protected Events
        #endregion

        #region Private Properties
        #endregion

        #region Private Methods
        
        private void SetConfig(ProviderConfiguration providerConfiguration)
        {
            ConfigNodeReader configParser = providerConfiguration.ConfigNodeReader;
            // Read only at construction and defaults to false.
            this.bPromoteCCBCC = configParser.GetCheckedBoolValue("PromoteCCBCC", false, false);
        }
        #endregion

        #region Private Events
        #endregion
    }
}
