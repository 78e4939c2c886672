// Stand-in for CDO for Windows (CDOSYS) and ADO's Stream (ADODB), COM libraries that can't be had
// here: the message, body parts and streams that RALVOVELEmailProvider's receiver uses, over MimeKit.
// A body part's GetStream() is the part with its headers, and text written to it replaces the part on
// Flush; GetDecodedContentStream() is its decoded content; the message's GetStream() is the whole
// message.
using System;
using System.IO;
using System.Text;
using MimeKit;

namespace CDOSYS
{
    public interface IBodyPart
    {
        string ContentMediaType { get; }
        ADODB.Stream GetDecodedContentStream();
        ADODB.Stream GetStream();
    }

    public class MessageClass
    {
        internal readonly MimeMessage Mime;

        internal MessageClass(string text)
        {
            Mime = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }

        public string ContentMediaType { get { return Mime.Body.ContentType.MimeType; } }
        public IBodyPart BodyPart { get { return new BodyPart(Mime.Body, part => Mime.Body = part); } }
        public BodyParts BodyParts { get { return new BodyParts(Mime.Body as Multipart); } }
        public string From { get { return Mime.From.ToString(); } }
        public string To { get { return Mime.To.ToString(); } set { Set(Mime.To, value); } }
        public string CC { get { return Mime.Cc.ToString(); } set { Set(Mime.Cc, value); } }
        public string BCC { get { return Mime.Bcc.ToString(); } set { Set(Mime.Bcc, value); } }

        public ADODB.Stream GetStream()
        {
            return new ADODB.Stream(Bytes(s => Mime.WriteTo(s)), null);
        }

        // CDO takes addresses separated by commas or semicolons.
        private static void Set(InternetAddressList list, string addresses)
        {
            list.Clear();
            if (addresses.Trim(';', ',', ' ').Length > 0)
                list.AddRange(InternetAddressList.Parse(addresses.Replace(';', ',').Trim(',')));
        }

        internal static byte[] Bytes(Action<Stream> write)
        {
            MemoryStream stream = new MemoryStream();
            write(stream);
            return stream.ToArray();
        }
    }

    public class BodyParts
    {
        private readonly Multipart multipart;

        internal BodyParts(Multipart multipart) { this.multipart = multipart; }

        public int Count { get { return multipart == null ? 0 : multipart.Count; } }
        public IBodyPart this[int index] { get { return new BodyPart(multipart[index - 1], part => multipart[index - 1] = part); } }
        public void Delete(IBodyPart part) { multipart.Remove(((BodyPart)part).Entity); }
    }

    internal class BodyPart : IBodyPart
    {
        internal MimeEntity Entity;
        private readonly Action<MimeEntity> replace;

        internal BodyPart(MimeEntity entity, Action<MimeEntity> replace)
        {
            Entity = entity;
            this.replace = replace;
        }

        public string ContentMediaType { get { return Entity.ContentType.MimeType; } }

        public ADODB.Stream GetDecodedContentStream()
        {
            return new ADODB.Stream(MessageClass.Bytes(s => ((MimePart)Entity).Content.DecodeTo(s)), null);
        }

        public ADODB.Stream GetStream()
        {
            return new ADODB.Stream(MessageClass.Bytes(s => Entity.WriteTo(s)), text =>
            {
                Entity = MimeEntity.Load(new MemoryStream(Encoding.UTF8.GetBytes(text)));
                replace(Entity);
            });
        }
    }
}

namespace ADODB
{
    public enum StreamWriteEnum { adWriteChar = 0, adWriteLine = 1 }

    public class Stream
    {
        private readonly byte[] content;
        private readonly Action<string> flush;
        private readonly StringBuilder written = new StringBuilder();

        internal Stream(byte[] content, Action<string> flush)
        {
            this.content = content;
            this.flush = flush;
        }

        // Only -1, the whole stream, is read here.
        public object Read(int numBytes) { return content; }
        /// <summary>
        /// numChars is ignored and the whole content comes back as UTF-8, whereas ADO reads that
        /// many characters in the stream's Charset.
        /// </summary>
        public string ReadText(int numChars) { return Encoding.UTF8.GetString(content); }
        /// <summary>
        /// options is ignored, so adWriteLine adds no line separator here as it does in ADO.
        /// </summary>
        public void WriteText(string data, StreamWriteEnum options) { written.Append(data); }
        public void Flush() { flush(written.ToString()); }
        /// <summary>
        /// SetEOS does nothing here, while ADO cuts the stream off at the current position.
        /// </summary>
        public void SetEOS() { }
        public void Close() { }
    }
}
