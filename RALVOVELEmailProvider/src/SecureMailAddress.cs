using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;

namespace RALVOVELEmailProvider
{
    // An e-mail address with the certificates used to encrypt mail to it and to sign mail from it.
    internal class SecureMailAddress : MailAddress
    {
        public X509Certificate2 EncryptionCertificate { get; private set; }
        public X509Certificate2 SigningCertificate { get; private set; }

        public SecureMailAddress(string address, string displayName, X509Certificate2 encryptionCertificate)
            : this(address, displayName, encryptionCertificate, null)
        {
        }

        public SecureMailAddress(string address, string displayName, X509Certificate2 encryptionCertificate, X509Certificate2 signingCertificate)
            : base(address, displayName)
        {
            this.EncryptionCertificate = encryptionCertificate;
            this.SigningCertificate = signingCertificate;
        }
    }
}
