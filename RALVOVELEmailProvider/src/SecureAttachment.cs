/*
 * A plain mail attachment built from a stream and a name; SecureMailMessage copies the stream into
 * its own MIME body.
 */
using System.IO;
using System.Net.Mail;

namespace RALVOVELEmailProvider
{
    // An attachment of a SecureMailMessage.
    internal class SecureAttachment : Attachment
    {
        public SecureAttachment(Stream contentStream, string name)
            : base(contentStream, name)
        {
        }
    }
}
