/*
 * Lists the body encodings SecureMessageContent can apply when asked to encode.
 */
namespace RALVOVELEmailProvider
{
    #region Internal Classes
    //TransferEncoding Enumerated Type
    internal enum SecureTransferEncoding
    {
        QuotedPrintable,
        Base64,
        SevenBit
    }
    #endregion
}
