/*
 * Holds an email's headers, body, attachments and recipients, each address carrying its
 * certificates, and turns them into one System.Net.Mail MailMessage whose content is written here
 * as raw MIME. ToMailMessage builds the content in layers: the body, an optional plain-text
 * alternative, the attachments, a signature and then encryption. Part turns each layer into an
 * entity string before the next layer wraps it. Only the outermost layer becomes the message's
 * alternate view, so the mail library writes the top-level headers and this class writes every
 * nested part.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;

namespace RALVOVELEmailProvider
{
    // An email that can be signed and/or encrypted with S/MIME.
    internal class SecureMailMessage : IDisposable
    {
        #region Properties

        /// <summary>
        /// Text casts this by number to SecureTransferEncoding, and Part uses that number to index
        /// TransferEncodingNames: 0 is quoted-printable, 1 is base64 and 2 is 7bit.
        /// </summary>
        public TransferEncoding BodyTransferEncoding { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// The constructor leaves this unset, but Text reads it for both the bytes and the charset
        /// parameter, so it must be set before ToMailMessage is called.
        /// </summary>
        public Encoding BodyEncoding { get; set; }
        public bool IsBodyHtml { get; set; }
        /// <summary>
        /// When this is not null, the body becomes the second alternative of a
        /// multipart/alternative, after this plain text.
        /// </summary>
        public string PlainText { get; set; }
        /// <summary>
        /// Converted to MailPriority by number, so the two enums' values must line up.
        /// </summary>
        public SecureMailPriority Priority { get; set; }
        public Collection<SecureAttachment> Attachments { get; private set; }
        public bool IsSigned { get; set; }
        public bool IsEncrypted { get; set; }
        public SecureMailAddressCollection To { get; private set; }
        public SecureMailAddressCollection CC { get; private set; }
        public SecureMailAddressCollection Bcc { get; private set; }
        /// <summary>
        /// Sign reads this address's SigningCertificate and Encrypt reads its
        /// EncryptionCertificate, so it must be set before a signed or encrypted message is built.
        /// </summary>
        public SecureMailAddress From { get; set; }

        #endregion

        #region Construct / Destruct

        public SecureMailMessage()
        {
            this.Attachments = new Collection<SecureAttachment>();
            this.To = new SecureMailAddressCollection();
            this.CC = new SecureMailAddressCollection();
            this.Bcc = new SecureMailAddressCollection();
        }

        public void Dispose()
        {
            foreach (SecureAttachment attachment in this.Attachments)
            {
                attachment.Dispose();
            }
        }

        #endregion

        #region Public Methods

        // The mail to send: the headers on the MailMessage, and the content, built here, as its one view.
        public MailMessage ToMailMessage()
        {
            MailMessage mailMessage = new MailMessage();
            mailMessage.From = this.From;
            mailMessage.Subject = this.Subject;
            mailMessage.Priority = (MailPriority)this.Priority;
            foreach (SecureMailAddress address in this.To) mailMessage.To.Add(address);
            foreach (SecureMailAddress address in this.CC) mailMessage.CC.Add(address);
            foreach (SecureMailAddress address in this.Bcc) mailMessage.Bcc.Add(address);

            // For example, an HTML body with PlainText, one attachment, signed and encrypted,
            // becomes: alternative(plain, html), then mixed(alternative, attachment), then opaque
            // signed-data, then enveloped-data.
            SecureMessageContent content = this.Text(this.Body, this.IsBodyHtml ? "text/html" : "text/plain");
            if (this.PlainText != null)
            {
                // RFC 2046 has readers show the last alternative they can display, so the richer
                // body goes after the plain text.
                content = Multipart("multipart/alternative", Part(this.Text(this.PlainText, "text/plain"), ""), Part(content, ""));
            }
            if (this.Attachments.Count > 0)
            {
                // The first part is the content built so far. Each attachment follows as base64,
                // with a Content-Disposition header that carries its name.
                content = Multipart("multipart/mixed", new string[] { Part(content, "") }.Concat(this.Attachments.Select(a => Part(Attachment(a),
                    String.Format("Content-Disposition: attachment; filename=\"{0}\"\r\n", a.Name)))).ToArray());
            }
            if (this.IsSigned)
            {
                // Opaque when it is encrypted too, so that the receiver decrypts, then extracts the signed content.
                string entity = Part(content, "");
                // Without encryption, the multipart/signed holds the entity and its detached
                // signature. The signature covers exactly the entity string, so the same text must
                // go to Sign and into the multipart.
                content = this.IsEncrypted ? this.Sign(entity, false) : Multipart(
                    "multipart/signed; protocol=\"application/x-pkcs7-signature\"; micalg=sha-256", entity, Part(this.Sign(entity, true), ""));
            }
            if (this.IsEncrypted)
            {
                // The whole entity, including its own headers, is encrypted, so the receiver finds
                // a complete MIME part after decrypting.
                content = this.Encrypt(Part(content, ""));
            }

            // The outer layer's raw bytes are handed over unencoded; the mail library applies
            // view.TransferEncoding when it writes the view.
            AlternateView view = new AlternateView(new MemoryStream(content.Body), content.ContentType);
            view.TransferEncoding = (TransferEncoding)content.TransferEncoding;
            mailMessage.AlternateViews.Add(view);
            return mailMessage;
        }

        #endregion

        #region Private Methods

        private SecureMessageContent Text(string text, string mediaType)
        {
            return new SecureMessageContent(this.BodyEncoding.GetBytes(text), new SecureContentType(mediaType + "; charset=" + this.BodyEncoding.WebName),
                (SecureTransferEncoding)this.BodyTransferEncoding, false);
        }

        private static SecureMessageContent Attachment(SecureAttachment attachment)
        {
            MemoryStream data = new MemoryStream();
            attachment.ContentStream.CopyTo(data);
            return new SecureMessageContent(data.ToArray(), new SecureContentType(attachment.ContentType.ToString()), SecureTransferEncoding.Base64, false);
        }

        // A MIME entity: its headers, then its body in its transfer encoding.
        private static string Part(SecureMessageContent content, string headers)
        {
            SecureMessageContent encoded = new SecureMessageContent(content.Body, content.ContentType, content.TransferEncoding, true);
            // The headers argument must be empty or end in CRLF, because the "\r\n" after it is
            // the blank line that ends the header block. For example, a plain-text body with no
            // extra headers gives "Content-Type: text/plain; charset=utf-8", the transfer-encoding
            // line, a blank line and then the encoded body.
            return String.Format("Content-Type: {0}\r\nContent-Transfer-Encoding: {1}\r\n{2}\r\n{3}", content.ContentType,
                TransferEncodingNames[(int)content.TransferEncoding], headers, Encoding.UTF8.GetString(encoded.Body));
        }

        private static SecureMessageContent Multipart(string mediaType, params string[] parts)
        {
            SecureContentType contentType = new SecureContentType(mediaType);
            // Each multipart gets a fresh GUID, so nested boundaries differ. "=_" cannot occur in
            // base64 output, nor in quoted-printable output, where "=" is followed only by hex
            // digits or a line break.
            contentType.Boundary = "=_" + Guid.NewGuid().ToString("N");
            // For parts P1 and P2 the body is "--B\r\nP1\r\n--B\r\nP2\r\n--B--\r\n".
            string body = String.Concat(parts.Select(part => "--" + contentType.Boundary + "\r\n" + part + "\r\n")) + "--" + contentType.Boundary + "--\r\n";
            // Labelled 7bit because the body is just the parts' text, which is already in each
            // part's own encoding.
            return new SecureMessageContent(Encoding.UTF8.GetBytes(body), contentType, SecureTransferEncoding.SevenBit, false);
        }

        // A CMS signature of the entity by the sender's signing certificate: detached, or opaque signed-data.
        private SecureMessageContent Sign(string entity, bool detached)
        {
            SignedCms cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(entity)), detached);
            CmsSigner signer = new CmsSigner(this.From.SigningCertificate);
            // This is the SHA-256 digest OID, the one that the micalg=sha-256 parameter of the
            // multipart/signed type names.
            signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");
            // Signing needs the private key of From's signing certificate.
            cms.ComputeSignature(signer);
            return new SecureMessageContent(cms.Encode(), new SecureContentType(detached ? "application/x-pkcs7-signature; name=smime.p7s"
                : "application/x-pkcs7-mime; smime-type=signed-data; name=smime.p7m"), SecureTransferEncoding.Base64, false);
        }

        // The entity as CMS enveloped-data for every recipient with a certificate and for the sender's encryption certificate.
        // BouncyCastle writes it: Mono's EnvelopedCms wraps the content in an extra OCTET STRING that other mail readers keep.
        private SecureMessageContent Encrypt(string entity)
        {
            CmsEnvelopedDataGenerator generator = new CmsEnvelopedDataGenerator();
            // Addresses without an encryption certificate are skipped. Including From means the
            // sender's own key can also decrypt the message.
            foreach (X509Certificate2 certificate in this.To.Concat(this.CC).Concat(this.Bcc).Concat(new SecureMailAddress[] { this.From })
                .Select(a => a.EncryptionCertificate).Where(c => c != null))
            {
                // BouncyCastle takes its own certificate type, so each .NET certificate is
                // converted first.
                generator.AddKeyTransRecipient(DotNetUtilities.FromX509Certificate(certificate));
            }
            // The content is encrypted with AES-256 in CBC mode.
            CmsEnvelopedData cms = generator.Generate(new CmsProcessableByteArray(Encoding.UTF8.GetBytes(entity)), CmsEnvelopedGenerator.Aes256Cbc);
            return new SecureMessageContent(cms.GetEncoded(), new SecureContentType("application/x-pkcs7-mime; smime-type=enveloped-data; name=smime.p7m"),
                SecureTransferEncoding.Base64, false);
        }

        /// <summary>
        /// Indexed by the number of a SecureTransferEncoding value.
        /// </summary>
        private static readonly string[] TransferEncodingNames = { "quoted-printable", "base64", "7bit" };

        #endregion
    }
}
