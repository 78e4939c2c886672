using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CDOSYS;
using Microsoft.Crm.Tools.Email.Providers;
using MimeKit;
using RALVOVELEmailProvider;
using Xunit;

namespace Ralvovel.Tests
{
    public class EmailProviderTests
    {
        private static readonly string Sales = Import("sales");
        private static readonly string Ann = Import("ann");

        public EmailProviderTests()
        {
            Crm.Reset();
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string folder in new[] { "pickup", "mailbox" })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        // The certificate into the current user's My store, as the README does it; its thumbprint.
        private static string Import(string name)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs", name + ".pfx");
            Process.Start(new ProcessStartInfo("certmgr", "-add -c -p test My " + file) { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
            return new X509Certificate2(file, "test").Thumbprint;
        }

        private static ProviderConfiguration Configuration(string settings)
        {
            File.WriteAllText("router.xml", "<provider><CrmServerUri>http://crm.example/</CrmServerUri><PickupFolder>pickup</PickupFolder><MailboxFolder>mailbox</MailboxFolder>" + settings + "</provider>");
            return new ProviderConfiguration("router.xml");
        }

        // The router's sending pass; the one mail it writes.
        private static string Send(string settings)
        {
            new RalvovelSender(Configuration(settings), new ManualResetEvent(false)).Run();
            return File.ReadAllText(Directory.GetFiles("pickup").Single());
        }

        [Fact]
        public void SenderWritesThePendingEmailAsHtmlMail()
        {
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            string eml;
            try { eml = Send("<SignCertificate>00 11</SignCertificate><TransferEncoding>QuotedPrintable</TransferEncoding><PlainTextAlternative>true</PlainTextAlternative>"); }
            finally { Console.SetOut(console); }

            MimeMessage mail = MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(eml)));
            Assert.Contains("RALVOVEL Unable to set signing certificate:\r\n0011", log.ToString());
            Assert.Equal(MessageImportance.High, mail.Importance);
            Assert.Equal("\"Ann\" <ann@example.com>", mail.To.ToString());
            Assert.Equal("boss@contoso.example", mail.Cc.ToString());
            Assert.Equal("\"Sales\" <sales@contoso.example>", mail.From.ToString());
            Assert.Contains("<title>Offer</title><style>td { color: red; }</style></head><body><table><tr><td>Hi Ann</td></tr></table>", mail.HtmlBody);
            Assert.Contains(">~~~ RALVOVEL - adding intelligence to email ~~~</a>", mail.HtmlBody);
            Assert.Equal("Hi Ann\n~~~ RALVOVEL - adding intelligence to email ~~~", mail.TextBody.Replace("\r", ""));
            Assert.All(mail.BodyParts.OfType<TextPart>().Where(part => !part.IsAttachment), part => Assert.Equal(ContentEncoding.QuotedPrintable, part.ContentTransferEncoding));
            MimePart[] attachments = mail.Attachments.OfType<MimePart>().ToArray();
            Assert.Equal("hello.txt", attachments[0].FileName);
            Assert.Equal("text/plain", attachments[0].ContentType.MimeType);
            Assert.StartsWith("RALVOVEL{", attachments[1].FileName);
            Assert.Equal("application/base64", attachments[1].ContentType.MimeType);
            Assert.Equal("3", (string)Crm.Records("email").Single(e => e.Element("subject").Value == "Offer").Element("statuscode"));
        }

        [Fact]
        public void SenderSignsAndEncryptsForTheRecipient()
        {
            string secure = "<SignCertificate>" + Sales + "</SignCertificate><EncryptCertificate>" + Sales + "</EncryptCertificate>";
            string records = File.ReadAllText(Crm.File);
            // An attachment that can't be decoded: the mail is not sent in plain form instead.
            File.WriteAllText(Crm.File, records.Replace("aGVsbG8=", "*"));
            new RalvovelSender(Configuration(secure), new ManualResetEvent(false)).Run();
            Assert.Empty(Directory.GetFiles("pickup"));
            File.WriteAllText(Crm.File, records);

            MimeMessage mail = MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Send(secure))));

            Assert.Equal("application/x-pkcs7-mime", mail.Body.ContentType.MimeType);
            Assert.Equal("enveloped-data", mail.Body.ContentType.Parameters["smime-type"]);
            EnvelopedCms enveloped = new EnvelopedCms();
            enveloped.Decode(Decoded((MimePart)mail.Body));
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            enveloped.Decrypt(new X509Certificate2Collection(store.Certificates.Find(X509FindType.FindByThumbprint, Ann, false)));
            MimePart signed = (MimePart)MimeEntity.Load(new MemoryStream(enveloped.ContentInfo.Content));
            SignedCms cms = new SignedCms();
            cms.Decode(Decoded(signed));
            cms.CheckSignature(true);
            Assert.Equal(Sales, cms.SignerInfos[0].Certificate.Thumbprint);
            Assert.Contains("<td>Hi Ann</td>", ((TextPart)((Multipart)MimeEntity.Load(new MemoryStream(cms.ContentInfo.Content)))[0]).Text);
        }

        [Fact]
        public void ReceiverDeliversTheSignedAndEncryptedMailInClear()
        {
            string eml = Send("<SignCertificate>" + Sales + "</SignCertificate><EncryptCertificate>" + Sales + "</EncryptCertificate>");
            Directory.CreateDirectory("mailbox");
            File.WriteAllText("mailbox/1.eml", eml);

            new RalvovelReceiver(Configuration(""), new ManualResetEvent(false)).Run();

            string description = Crm.Records("email").Last().Element("description").Value;
            Assert.Contains("<td>Hi Ann</td>", description);
            Assert.Empty(Directory.GetFiles("mailbox"));
        }

        [Fact]
        public void ReceiverStoresTheSignersCertificateAndRemovesTheSignature()
        {
            string eml = Send("<SignCertificate>" + Sales + "</SignCertificate>");
            X509Store book = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
            book.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 certificate in book.Certificates.Find(X509FindType.FindByThumbprint, Sales, false)) book.Remove(certificate);
            Pop3EmailMessage message = new Pop3EmailMessage(eml, new ServiceLogger(), 1);

            new RalvovelReceiver(Configuration(""), new ManualResetEvent(false)).DeliverMessageInternal(message);

            BodyParts parts = ((MessageClass)message.EnvelopeMessage).BodyParts;
            Assert.Equal(1, parts.Count);
            Assert.Equal("multipart/mixed", parts[1].ContentMediaType);
            book = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
            book.Open(OpenFlags.ReadOnly);
            Assert.Single(book.Certificates.Find(X509FindType.FindByThumbprint, Sales, false));
        }

        [Fact]
        public void ReceiverPromotesCCAndBccIntoTo()
        {
            Directory.CreateDirectory("mailbox");
            File.WriteAllText("mailbox/1.eml", "From: bob@example.org\r\nTo: sales@contoso.example\r\nCc: \"Lee, Ann\" <ann@example.com>\r\nBcc: boss@contoso.example\r\nSubject: Hello\r\n\r\nHi\r\n");

            new RalvovelReceiver(Configuration("<PromoteCCBCC>true</PromoteCCBCC>"), new ManualResetEvent(false)).Run();

            Assert.Equal(new[] { "sales@contoso.example", "ann@example.com", "boss@contoso.example" },
                Crm.Records("email").Last().Element("to").Elements("party").Select(p => (string)p.Attribute("address")));
        }

        private static byte[] Decoded(MimePart part)
        {
            MemoryStream content = new MemoryStream();
            part.Content.DecodeTo(content);
            return content.ToArray();
        }
    }
}
