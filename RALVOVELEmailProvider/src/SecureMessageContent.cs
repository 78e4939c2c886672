/*
 * Holds one body part of a secured message: its bytes, content type and transfer encoding, all
 * fixed at construction. When encodeBody is true, the constructor encodes the bytes itself.
 * Otherwise the bytes are stored as given.
 */
using System;
using System.Text;

namespace RALVOVELEmailProvider
{
    #region Internal Classes

    // Represents the content of the secured email.
    internal class SecureMessageContent
    {
        #region Properties

        /// <summary>
        /// All three properties have private setters, so they cannot change after the constructor
        /// runs.
        /// </summary>
        public SecureContentType ContentType { get; private set; }
        public SecureTransferEncoding TransferEncoding { get; private set; }
        public byte[] Body { get; private set; }

        #endregion

        #region Construct / Destruct

        // Constructor.
        public SecureMessageContent(byte[] body, SecureContentType contentType,
            SecureTransferEncoding transferEncoding, bool encodeBody)
        {
            // Quoted-printable and base64 produce text that is stored as its UTF-8 bytes. SevenBit
            // keeps the bytes unchanged, and any other value throws ArgumentOutOfRangeException.
            if (encodeBody)
            {
                switch (transferEncoding)
                {
                    case SecureTransferEncoding.QuotedPrintable:
                        this.Body = System.Text.Encoding.UTF8.GetBytes(TransferEncoder.ToQuotedPrintable(
                            body, false));
                        break;
                    case SecureTransferEncoding.Base64:
                        this.Body = System.Text.Encoding.UTF8.GetBytes(TransferEncoder.ToBase64(body));
                        break;
                    case SecureTransferEncoding.SevenBit:
                        this.Body = body;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("transferEncoding", "Invalid Transfer Encoding");
                }
            }
            else
            {
                // Without encoding, the bytes are stored as passed, and TransferEncoding only
                // records the label.
                this.Body = body;
            }
            this.TransferEncoding = transferEncoding;
            this.ContentType = contentType;
        }

        #endregion
    }
    #endregion
}
