using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace RALVOVELEmailProvider
{
    // Certificates of the current user's stores (its own in My, other people's in AddressBook), and CMS.
    internal static class CryptoHelper
    {
        #region Certificates

        // The certificate with that thumbprint in the My store; null when there is none.
        public static X509Certificate2 FindCertificate(string thumbprint)
        {
            return Certificates(StoreName.My).Find(X509FindType.FindByThumbprint, thumbprint, false).OfType<X509Certificate2>().FirstOrDefault();
        }

        // A certificate for that e-mail address with that key usage, only time-valid ones when asked; null when there is none.
        public static X509Certificate2 FindCertificate(string address, X509KeyUsageFlags keyUsage, bool validOnly)
        {
            foreach (StoreName name in new StoreName[] { StoreName.My, StoreName.AddressBook })
            {
                X509Certificate2Collection certificates = Certificates(name);
                if (validOnly)
                {
                    certificates = certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                }
                foreach (X509Certificate2 certificate in certificates)
                {
                    X509KeyUsageExtension usage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
                    if (String.Equals(certificate.GetNameInfo(X509NameType.EmailName, false), address, StringComparison.OrdinalIgnoreCase)
                        && (usage == null || (usage.KeyUsages & keyUsage) == keyUsage))
                    {
                        return certificate;
                    }
                }
            }
            return null;
        }

        // The signer's certificate of a detached CMS signature, added to the AddressBook store.
        public static X509Certificate2 StoreRecipientCertificate(byte[] signature, out Exception error)
        {
            return Try(() =>
            {
                SignedCms cms = new SignedCms();
                cms.Decode(signature);
                X509Certificate2 certificate = cms.SignerInfos[0].Certificate;
                X509Store store = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                store.Close();
                return certificate;
            }, out error);
        }

        private static X509Certificate2Collection Certificates(StoreName name)
        {
            X509Store store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certificates = new X509Certificate2Collection(store.Certificates);
            store.Close();
            return certificates;
        }

        #endregion

        #region CMS

        // The content of a CMS enveloped-data blob, decrypted with the private key of a certificate in the My store.
        public static byte[] DecryptMessage(byte[] data, out Exception error)
        {
            return Try(() =>
            {
                EnvelopedCms cms = new EnvelopedCms();
                cms.Decode(data);
                cms.Decrypt(Certificates(StoreName.My));
                return cms.ContentInfo.Content;
            }, out error);
        }

        // The content of an opaque CMS signed-data blob.
        public static byte[] ExtractSignedContent(byte[] data, out Exception error)
        {
            return Try(() =>
            {
                SignedCms cms = new SignedCms();
                cms.Decode(data);
                return cms.ContentInfo.Content;
            }, out error);
        }

        private static T Try<T>(Func<T> action, out Exception error) where T : class
        {
            error = null;
            try
            {
                return action();
            }
            catch (Exception exception)
            {
                error = exception;
                return null;
            }
        }

        #endregion

        // The hash of the organization that a licence holds.
        public static string getHash(Guid organizationId)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(organizationId.ToByteArray())).Replace("-", String.Empty);
            }
        }
    }
}
