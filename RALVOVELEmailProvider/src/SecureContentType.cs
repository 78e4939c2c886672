using System.Net.Mime;

namespace RALVOVELEmailProvider
{
    // The media type and parameters of a part of the secured email.
    internal class SecureContentType : ContentType
    {
        public SecureContentType(string contentType)
            : base(contentType)
        {
        }
    }
}
