// Stand-in for Microsoft SQL Server, which these machines cannot have. It speaks just enough of the
// TDS protocol on loopback to serve what this project sends: prelogin and login without encryption
// or sign-in, SET CONTEXT_INFO 0x... and SELECT CONTEXT_INFO(). Any other batch answers an error.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public class SqlServer
    {
        TcpListener listener;

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        static void Main(string[] args)
        {
            new SqlServer().Start(args.Length > 0 ? int.Parse(args[0]) : 14330);
            Console.WriteLine("SQL Server stand-in listening; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        // One connection is one session; its context lives as long as the connection.
        static void Serve(TcpClient client)
        {
            byte[] context = null;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        // Each message is answered by its type alone, so an attention or any other
                        // type gets a reply with an empty payload here, whereas SQL Server
                        // acknowledges an attention with a DONE token.
                        byte[] payload = Answer(type, message, ref context);
                        byte[] header = { 0x04, 0x01, (byte)((payload.Length + 8) >> 8), (byte)(payload.Length + 8), 0, 0, 1, 0 };
                        stream.Write(header, 0, 8);
                        stream.Write(payload, 0, payload.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        // The reply to one prelogin, login or SQL batch message.
        static byte[] Answer(byte type, byte[] message, ref byte[] context)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);
            // This prelogin reply is fixed and ignores every option the client sent, whereas SQL
            // Server answers based on the client's request and its own settings.
            if (type == 0x12)
            {
                // VERSION at offset 11 (6 bytes), ENCRYPTION at offset 17 (1 byte): not supported.
                writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
            }
            else if (type == 0x10)
            {
                // Every login is acknowledged without reading the user name, password or database
                // in it, unlike SQL Server, which authenticates the login before acknowledging it.
                writer.Write((byte)0xAD);
                writer.Write((short)10);
                writer.Write(new byte[] { 1, 0x74, 0, 0, 4, 0, 11, 0, 0, 0 });
                WriteDone(writer, 0, 0);
            }
            else if (type == 0x01)
            {
                int headers = BitConverter.ToInt32(message, 0);
                string text = Encoding.Unicode.GetString(message, headers, message.Length - headers).Trim();
                Match set = Regex.Match(text, "^SET CONTEXT_INFO 0x([0-9A-F]*)$", RegexOptions.IgnoreCase);
                if (set.Success)
                {
                    string hex = set.Groups[1].Value;
                    context = new byte[Math.Min(hex.Length / 2, 128)];
                    for (int i = 0; i < context.Length; ++i)
                        context[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
                    WriteDone(writer, 0, 0);
                }
                else if (Regex.IsMatch(text, @"^SELECT CONTEXT_INFO\(\)$", RegexOptions.IgnoreCase))
                {
                    // One nullable varbinary(128) column without a name, then one row.
                    writer.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 1, 0, 0xA5, 128, 0, 0, 0xD1 });
                    writer.Write((ushort)(context == null ? 0xFFFF : context.Length));
                    writer.Write(context ?? new byte[0]);
                    WriteDone(writer, 0x10, 1);
                }
                else
                {
                    string error = "The SQL Server stand-in does not serve: " + text;
                    writer.Write((byte)0xAA);
                    writer.Write((short)(14 + 2 * error.Length));
                    writer.Write(50000);
                    writer.Write(new byte[] { 1, 16 });
                    writer.Write((short)error.Length);
                    writer.Write(error.ToCharArray());
                    writer.Write(new byte[6]);
                    WriteDone(writer, 0x02, 0);
                }
            }
            return reply.ToArray();
        }

        static void WriteDone(BinaryWriter writer, short status, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((short)0);
            writer.Write(rowCount);
        }

        // Reads packets until the one whose status ends the message; null when the client has gone.
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                    return null;
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) <= 0)
                    return false;
            return true;
        }
    }
}
