// Stand-in for Microsoft SQL Server, which can't be had here: a small TDS listener on 127.0.0.1
// that accepts any login and runs each SQL batch on a SQLite file through Mono.Data.Sqlite.
// Written from what Mono's SqlClient sends: PRELOGIN, LOGIN7, then SQL batches and transaction requests.
// Start: mono SqlServerStandIn.exe <port> <sqlite file>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class TdsListener
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, SQLite file {1}", args[0], args[1]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, args[1])) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client, string file)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (SqliteConnection db = new SqliteConnection("Data Source=" + file))
            {
                db.Open();
                byte type;
                byte[] message;
                while ((message = Receive(stream, out type)) != null)
                {
                    if (type == 0x12) // PRELOGIN: VERSION and ENCRYPTION options, encryption not supported
                        Send(stream, new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2 });
                    else if (type == 0x10) // LOGIN7: LOGINACK with the client's TDS version, then DONE
                        Send(stream, Concat(LoginAck(message), Done(0, 0)));
                    else if (type == 0x01) // SQL batch
                        Send(stream, Run(db, message));
                    else if (type == 0x0E) // transaction manager request: begin, commit or rollback
                        Send(stream, Transaction(db, message));
                }
            }
        }

        // One client message, joined from its packets; null when the client has gone.
        private static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header)) return null;
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, payload)) return null;
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        // A tabular result in one packet.
        private static void Send(Stream stream, byte[] payload)
        {
            int length = payload.Length + 8;
            stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
            stream.Write(payload, 0, payload.Length);
        }

        private static byte[] Run(SqliteConnection db, byte[] batch)
        {
            // ALL_HEADERS comes first; its length is its first field.
            int headers = BitConverter.ToInt32(batch, 0);
            string sql = Encoding.Unicode.GetString(batch, headers, batch.Length - headers);
            // T-SQL needs no semicolon between statements; SQLite does.
            sql = Regex.Replace(sql, @"^\s*(?=(insert|delete|update|create|drop)\b)", ";", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return Execute(db, sql);
        }

        private static byte[] Execute(SqliteConnection db, string sql)
        {
            try
            {
                using (SqliteCommand command = new SqliteCommand(sql, db))
                    return Done(0x10, command.ExecuteNonQuery());
            }
            catch (Exception exception)
            {
                return Concat(Error(exception.Message), Done(0x02, 0));
            }
        }

        // Request types 5, 7 and 8 after ALL_HEADERS; the ENVCHANGE (8, 9 or 10) gives the client the
        // one transaction descriptor of the connection as begun or ended.
        private static byte[] Transaction(SqliteConnection db, byte[] request)
        {
            int kind = BitConverter.ToUInt16(request, BitConverter.ToInt32(request, 0));
            byte[] descriptor = { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
            byte[] change = kind == 5 ? Concat(Concat(new byte[] { 8 }, descriptor), new byte[] { 0 }) : Concat(new byte[] { (byte)(kind + 2), 0 }, descriptor);
            return Concat(Token(0xE3, change), Execute(db, kind == 5 ? "begin" : kind == 7 ? "commit" : "rollback"));
        }

        private static byte[] LoginAck(byte[] login)
        {
            MemoryStream token = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(token);
            writer.Write((byte)1);
            writer.Write(new byte[] { login[7], login[6], login[5], login[4] });
            BVarChar(writer, "SQLite stand-in");
            writer.Write(new byte[] { 14, 0, 0, 0 });
            return Token(0xAD, token.ToArray());
        }

        private static byte[] Error(string text)
        {
            MemoryStream token = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(token);
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
            BVarChar(writer, "127.0.0.1");
            BVarChar(writer, "");
            writer.Write(1);
            return Token(0xAA, token.ToArray());
        }

        private static byte[] Done(ushort status, long rows)
        {
            MemoryStream token = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(token);
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rows);
            return token.ToArray();
        }

        private static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static byte[] Token(byte type, byte[] body)
        {
            return Concat(new byte[] { type, (byte)body.Length, (byte)(body.Length >> 8) }, body);
        }

        private static byte[] Concat(byte[] first, byte[] second)
        {
            byte[] both = new byte[first.Length + second.Length];
            first.CopyTo(both, 0);
            second.CopyTo(both, first.Length);
            return both;
        }
    }
}
