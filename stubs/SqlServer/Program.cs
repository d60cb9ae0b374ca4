// A stand-in for SQL Server, written for this project: these machines have no SQL Server. It speaks
// as much of the TDS 7.4 wire protocol as System.Data.SqlClient needs to log in and run GetPath's one
// query (SELECT filename FROM master..sysdatabases WHERE name = @name), and answers it from the
// databases named on its command line. The login is accepted as sent and nothing is encrypted.
//
// Start: dotnet run --project stubs/SqlServer -- PORT NAME=FILE [NAME=FILE ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStub
{
    public class Program
    {
        // SQL_Latin1_General_CP1_CI_AS, the default collation; its names compare without regard to case.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        static readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static void Main(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                int pos = args[i].IndexOf('=');
                Files[args[i].Substring(0, pos)] = args[i].Substring(pos + 1);
            }

            TcpListener listener = new TcpListener(IPAddress.Any, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on port " + ((IPEndPoint)listener.LocalEndpoint).Port);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        // Serves one connection until the client closes it: a pooled connection sends its next
        // request on the same socket.
        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    ServeMessages(client.GetStream());
                }
                catch (IOException)
                {
                    // The client dropped the connection.
                }
            }
        }

        static void ServeMessages(Stream stream)
        {
            byte type;
            byte[] message;

            while ((message = ReadMessage(stream, out type)) != null)
            {
                MemoryStream reply = new MemoryStream();
                reply.Write(new byte[8]);
                BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);

                switch (type)
                {
                    case 0x12:
                        // PRELOGIN: VERSION 15.0.2000 and ENCRYPTION = not supported.
                        writer.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF });
                        writer.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
                        break;
                    case 0x10:
                        // LOGIN7: ENVCHANGE to the SQL collation, LOGINACK for TDS 7.4, DONE.
                        writer.Write((byte)0xE3);
                        writer.Write((ushort)8);
                        writer.Write(new byte[] { 7, 5 });
                        writer.Write(Collation);
                        writer.Write((byte)0);
                        writer.Write((byte)0xAD);
                        writer.Write((ushort)(1 + 4 + 1 + 2 * "SqlServer".Length + 4));
                        writer.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
                        WriteName(writer, "SqlServer");
                        writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                        WriteDone(writer, 0, 0);
                        break;
                    case 0x03:
                        WriteFilenames(writer, ReadNameParameter(message));
                        break;
                    default:
                        return;
                }

                // One reply packet: type 0x04, end of message, its length, packet number 1.
                byte[] packet = reply.ToArray();
                packet[0] = 0x04;
                packet[1] = 0x01;
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = 1;
                stream.Write(packet);
            }
        }

        // Joins the packets of one message; null once the client has closed the connection.
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;

            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    return null;
                }

                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            }
            while ((header[1] & 0x01) == 0);

            return message.ToArray();
        }

        // The value of @name in an RPC request (sp_executesql and its NVARCHAR parameters); null
        // when it is the null value or not sent.
        static string ReadNameParameter(byte[] message)
        {
            int pos = BitConverter.ToInt32(message, 0);
            pos += BitConverter.ToUInt16(message, pos) == 0xFFFF ? 4 : 2 + 2 * BitConverter.ToUInt16(message, pos);
            pos += 2;
            string name = null;

            while (pos < message.Length)
            {
                string parameter = Encoding.Unicode.GetString(message, pos + 1, 2 * message[pos]);
                // name, status flags, NVARCHAR type, its maximum length and collation
                pos += 1 + 2 * message[pos] + 1 + 1 + 2 + 5;
                int length = BitConverter.ToUInt16(message, pos);
                pos += 2;

                if (length != 0xFFFF)
                {
                    if (parameter == "@name")
                    {
                        name = Encoding.Unicode.GetString(message, pos, length);
                    }

                    pos += length;
                }
            }

            return name;
        }

        // One NVARCHAR column, filename, with a row for the database of that name if it is held.
        static void WriteFilenames(BinaryWriter writer, string name)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)1);
            writer.Write(0);
            writer.Write((ushort)0x0001);
            writer.Write((byte)0xE7);
            writer.Write((ushort)520);
            writer.Write(Collation);
            WriteName(writer, "filename");

            string file;
            ulong rows = 0;

            if (name != null && Files.TryGetValue(name, out file))
            {
                writer.Write((byte)0xD1);
                writer.Write((ushort)(2 * file.Length));
                writer.Write(file.ToCharArray());
                rows = 1;
            }

            WriteDone(writer, 0x0010, rows);
        }

        static void WriteName(BinaryWriter writer, string name)
        {
            writer.Write((byte)name.Length);
            writer.Write(name.ToCharArray());
        }

        static void WriteDone(BinaryWriter writer, ushort status, ulong rows)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0xC1);
            writer.Write(rows);
        }
    }
}
