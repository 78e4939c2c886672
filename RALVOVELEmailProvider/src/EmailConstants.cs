/*
 * Holds the string constants shared by the receiver and sender: MIME content-type fragments the
 * receiver looks for in incoming messages, the prefixes that open each multi-line event log entry,
 * and the HTML pieces the sender uses to wrap and mark outgoing bodies.
 */
namespace RALVOVELEmailProvider
{
    static class EmailConstants
    {
        /// <summary>
        /// These three are matched as case-insensitive substrings anywhere in a content type, so
        /// "signed" also matches a type such as "multipart/signed".
        /// </summary>
        internal const string cCompareEncryptedContentType = "x-pkcs7-mime";
        internal const string cCompareSignedContentType = "signed";
        internal const string cCompareSignatureBodyPartContentType = "x-pkcs7-signature";

        /// <summary>
        /// Each log prefix becomes the first of five lines joined by CRLF in the String.Format
        /// calls that write event log entries.
        /// </summary>
        internal const string cLogErrorReceiver = "RALVOVEL Receiver Error:";
        internal const string cLogErrorStoringCertificate = "RALVOVEL Error Storing Certificate:";
        internal const string cLogErrorDecryptingMessage = "RALVOVEL Error Decrypting Message:";
        internal const string cLogErrorGettingSignedContent = "RALVOVEL Error Getting Signed Content:";
        internal const string cLogDecryptingMessage = "RALVOVEL Decrypting message:";
        internal const string cLogStoringCertificate = "RALVOVEL Storing Certificate:";
        internal const string cLogErrorSender = "RALVOVEL Sender Error:";
        internal const string cLogWarningConfigTransferEncoding = "RALVOVEL Problem Parsing Config Transfer Encoding:";
        internal const string cLogWarningConfigPlainText = "RALVOVEL Problem Parsing Config Set Plain Text:";
        internal const string cLogWarningConfigPlainTextOnly = "RALVOVEL Problem Parsing Config Set Plain Text Only:";
        internal const string cLogWarningConfigProfileName = "RALVOVEL Problem Parsing Config Profile Name:";
        internal const string cLogWarningConfigSignCertificate = "RALVOVEL Unable to set signing certificate:";
        internal const string cLogWarningConfigEncryptCertificate = "RALVOVEL Unable to set encrypting certificate:";

        /// <summary>
        /// Composite format string: {0} receives the head markup (a title plus any style blocks
        /// lifted out of the body) and {1} receives the body.
        /// </summary>
        internal const string cModelHtml = "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\" />{0}</head><body>{1}</body></html>";
        /// <summary>
        /// RalvovelSender.SetContent appends this footer link when the license string lacks the
        /// organization hash and the body does not already contain cEB.
        /// </summary>
        internal const string cRB = "<a style=\"FONT-SIZE: xx-small; VERTICAL-ALIGN: middle; WIDTH: 100%; FONT-FAMILY: tahoma; TEXT-ALIGN: center; TEXT-DECORATION: none;\" href=\"http://www.ralvovel-vendor.example/ralvovel\">~~~ RALVOVEL - adding intelligence to email ~~~</a>";
        internal const string cEB = "<div style=\"width:100%;height:40px;background:#cc3333;padding-left:20px;vertical-align:middle;color:#ffffff;font-family:Arial, Helvetica, sans-serif;font-size:30px;\"><a href=\"http://www.ralvovel-vendor.example/ralvovel\">RALVOVEL Evaluation version</a></div>";
    }
}
