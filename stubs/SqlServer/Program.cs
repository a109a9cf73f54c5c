// SQL Server stand-in (stubs/SqlServer): SQL Server cannot be had on these machines, so this small program
// listens on loopback TCP and answers SqlClient over TDS 7.4 for exactly the stored procedures that
// src/Leap.Diagnostics/Data calls (Database.cs), with its tables in memory for as long as it runs.
// Written from those callers and the public TDS protocol description. Usage: SqlServer.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        private const int PacketSize = 4096;
        private static readonly Database database = new Database();
        private static readonly Encoding codePage = Encoding.GetEncoding(1252);
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime sqlEpoch = new DateTime(1900, 1, 1);
        private static long transactions;

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        Send(stream, Answer(type, message));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>Reads the packets of one request up to the one marked end of message.</summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8)) return null;
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0) return false;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            byte packetId = 1;
            for (int offset = 0; offset < payload.Length || offset == 0; offset += PacketSize - 8)
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                if (last) break;
            }
        }

        private static byte[] Answer(byte type, byte[] message)
        {
            MemoryStream buffer = new MemoryStream();
            BinaryWriter w = new BinaryWriter(buffer, Encoding.Unicode);
            switch (type)
            {
                case 0x12: // PRELOGIN: VERSION, ENCRYPTION = NOT_SUP, INSTOPT, MARS
                    w.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF });
                    w.Write(new byte[] { 11, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 });
                    break;
                case 0x10: // LOGIN7: any login is accepted
                    // Whatever database the login names, the session is reported as switched to
                    // Diagnostics, where SQL Server would move to the named database or refuse the
                    // login.
                    EnvChange(w, 1, BVarChar("Diagnostics"), BVarChar("master"));
                    EnvChange(w, 7, BVarByte(collation), BVarByte(new byte[0]));
                    EnvChange(w, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
                    byte[] name = BVarChar("SqlServer stand-in");
                    w.Write((byte)0xAD);
                    w.Write((ushort)(1 + 4 + name.Length + 4));
                    w.Write((byte)1);
                    w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                    w.Write(name);
                    w.Write(new byte[] { 11, 0, 0, 0 });
                    Done(w, 0xFD, 0, 0);
                    break;
                case 0x0E: // transaction manager: 5 begin, 7 commit, 8 rollback; changes apply at once
                    int request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
                    byte[] descriptor = BitConverter.GetBytes(request == 5 ? Interlocked.Increment(ref transactions) : 0);
                    if (request == 5) EnvChange(w, 8, BVarByte(descriptor), BVarByte(new byte[0]));
                    else EnvChange(w, (byte)(request == 7 ? 9 : 10), BVarByte(new byte[0]), BVarByte(descriptor));
                    Done(w, 0xFD, 0, 0);
                    break;
                case 0x03: // RPC: one stored procedure
                    Rpc(w, message);
                    break;
                // Any other request type, a plain SQL batch among them, gets an empty DONE and
                // nothing runs, unlike SQL Server, which executes the batch.
                default:
                    Done(w, 0xFD, 0, 0);
                    break;
            }
            return buffer.ToArray();
        }

        private static void Rpc(BinaryWriter w, byte[] message)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32();
            string procedure = new string(r.ReadChars(r.ReadUInt16()));
            r.ReadUInt16();
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            List<string> outputs = new List<string>();
            try
            {
                while (r.BaseStream.Position < message.Length)
                {
                    string name = new string(r.ReadChars(r.ReadByte()));
                    if ((r.ReadByte() & 0x01) != 0) outputs.Add(name);
                    parameters[name] = ReadValue(r);
                }
                Result result = database.Execute(procedure, parameters);
                if (result.Table != null) WriteRows(w, result);
                w.Write((byte)0x79);
                w.Write(0);
                for (int i = 0; i < outputs.Count; i++)
                {
                    object value;
                    result.Outputs.TryGetValue(outputs[i], out value);
                    w.Write((byte)0xAC);
                    w.Write((ushort)i);
                    w.Write(BVarChar(outputs[i]));
                    w.Write((byte)0x01);
                    w.Write(0);
                    w.Write((ushort)0x0001);
                    // Each output parameter goes back typed as a nullable int, whatever its
                    // declared type, where SQL Server returns the type the procedure declares.
                    w.Write(new byte[] { 0x26, 4 });
                    WriteValue(w, typeof(int), value);
                }
                Done(w, 0xFE, 0, 0);
            }
            catch (Exception e)
            {
                byte[] text = Encoding.Unicode.GetBytes(e.Message), server = BVarChar("standin"), proc = BVarChar(procedure);
                w.Write((byte)0xAA);
                w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + proc.Length + 4));
                // Every failure is sent as error 50000, state 1, severity 16, where SQL Server
                // would send the number and severity of the actual error.
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)(text.Length / 2));
                w.Write(text);
                w.Write(server);
                w.Write(proc);
                w.Write(1);
                Done(w, 0xFE, 0x02, 0);
            }
        }

        /// <summary>Reads one RPC parameter's TYPE_INFO and value.</summary>
        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x6F: // DATETIMN
                case 0x24: // GUIDN
                    r.ReadByte();
                    byte length = r.ReadByte();
                    if (length == 0) return null;
                    byte[] bytes = r.ReadBytes(length);
                    if (type == 0x24) return new Guid(bytes);
                    if (type == 0x6F) return sqlEpoch.AddDays(BitConverter.ToInt32(bytes, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(bytes, 4) * 100000.0 / 3));
                    return BitConverter.ToInt32(bytes, 0);
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                case 0xEF: // NCHAR
                    Encoding encoding = type == 0xEF ? Encoding.Unicode : codePage;
                    ushort max = r.ReadUInt16();
                    // The five collation bytes are skipped, so char, varchar and text values are
                    // always decoded as code page 1252, where SQL Server decodes by the collation
                    // it is sent.
                    r.ReadBytes(5);
                    if (max == 0xFFFF) return ReadPlp(r, encoding);
                    ushort size = r.ReadUInt16();
                    return size == 0xFFFF ? null : encoding.GetString(r.ReadBytes(size));
                case 0x23: // TEXT
                    r.ReadInt32();
                    r.ReadBytes(5);
                    int textLength = r.ReadInt32();
                    return textLength == -1 ? null : codePage.GetString(r.ReadBytes(textLength));
                default:
                    // Any type outside this list, nvarchar, bit and bigint among them, is refused,
                    // though SQL Server accepts them. The exception is thrown inside Rpc's try, so
                    // the client gets it as an error token.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        private static string ReadPlp(BinaryReader r, Encoding encoding)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            MemoryStream data = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) != 0; ) data.Write(r.ReadBytes(chunk), 0, chunk);
            return encoding.GetString(data.ToArray());
        }

        /// <summary>COLMETADATA, a ROW each, DONEINPROC. Ids are int, ThrownAt datetime, the rest nvarchar(max).</summary>
        private static void WriteRows(BinaryWriter w, Result result)
        {
            string[] columns = result.Table.Columns;
            Type[] types = Array.ConvertAll(columns, c => c.EndsWith("Id") ? typeof(int) : c == "ThrownAt" ? typeof(DateTime) : typeof(string));
            w.Write((byte)0x81);
            w.Write((ushort)columns.Length);
            for (int i = 0; i < columns.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                if (types[i] == typeof(int)) w.Write(new byte[] { 0x26, 4 });
                else if (types[i] == typeof(DateTime)) w.Write(new byte[] { 0x6F, 8 });
                else
                {
                    w.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                    w.Write(collation);
                }
                w.Write(BVarChar(columns[i]));
            }
            foreach (object[] row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns.Length; i++) WriteValue(w, types[i], row[i]);
            }
            Done(w, 0xFF, 0x11, result.Rows.Count);
        }

        private static void WriteValue(BinaryWriter w, Type type, object value)
        {
            if (type == typeof(string))
            {
                if (value == null)
                {
                    w.Write(ulong.MaxValue);
                    return;
                }
                byte[] text = Encoding.Unicode.GetBytes((string)value);
                w.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    w.Write(text.Length);
                    w.Write(text);
                }
                w.Write(0);
            }
            else if (value == null) w.Write((byte)0);
            else if (type == typeof(int))
            {
                w.Write((byte)4);
                w.Write(Convert.ToInt32(value));
            }
            else
            {
                long ticks = (long)Math.Round(((DateTime)value - sqlEpoch).Ticks * 3 / 100000.0);
                w.Write((byte)8);
                w.Write((int)(ticks / (300L * 86400)));
                w.Write((int)(ticks % (300L * 86400)));
            }
        }

        private static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        private static void Done(BinaryWriter w, byte token, ushort status, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        private static byte[] BVarChar(string text)
        {
            byte[] bytes = new byte[1 + text.Length * 2];
            bytes[0] = (byte)text.Length;
            Encoding.Unicode.GetBytes(text, 0, text.Length, bytes, 1);
            return bytes;
        }

        private static byte[] BVarByte(byte[] value)
        {
            byte[] bytes = new byte[1 + value.Length];
            bytes[0] = (byte)value.Length;
            value.CopyTo(bytes, 1);
            return bytes;
        }
    }
}
