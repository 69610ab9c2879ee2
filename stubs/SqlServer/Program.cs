/*
 * Stand-in for SQL Server, which cannot be had on these machines. It listens on 127.0.0.1 at the
 * port it is given and speaks as much TDS as the managed SqlClient of Mono's System.Data needs:
 * PRELOGIN (no encryption), LOGIN7 (any user and password are taken), SQL batches and
 * sp_executesql calls. Each statement runs for real on the SQLite database file it is given;
 * columns go back as NVARCHAR, NULL as NULL, a failed statement as an ERROR token.
 *
 * usage: mono SqlServer.exe <port> <sqlite database file>
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        const byte Reply = 0x04, PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03;
        const int PacketSize = 4096;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static string database;

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServer.exe <port> <sqlite database file>");
                return 2;
            }
            database = args[1];
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1," + args[0] + " with " + database);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (var db = new SqliteConnection("Data Source=" + database))
            {
                db.Open();
                var stream = client.GetStream();
                try
                {
                    while (ReadMessage(stream, out var type, out var body))
                    {
                        var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        switch (type)
                        {
                            case PreLogin: WritePreLogin(reply); break;
                            case Login7: WriteLoginAck(reply); break;
                            case SqlBatch: Execute(db, reply, ReadBatch(body), new List<SqliteParameter>(), false); break;
                            case Rpc: ExecuteRpc(db, reply, body); break;
                            // Any other message type, including an attention (cancel), gets an
                            // ERROR here; SQL Server answers an attention with a DONE that carries
                            // the attention bit.
                            default: WriteError(reply, "unsupported TDS message type " + type, 0xFD); break;
                        }
                        WriteMessage(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        /// <summary>Reads the packets of one message up to the one marked end of message.</summary>
        static bool ReadMessage(Stream stream, out byte type, out byte[] body)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            body = null;
            while (true)
            {
                if (!ReadFully(stream, header, 8))
                    return false;
                type = header[0];
                var data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, data, data.Length))
                    return false;
                message.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0)
                    break;
            }
            body = message.ToArray();
            return true;
        }

        static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        static void WriteMessage(Stream stream, byte[] body)
        {
            byte packetId = 1;
            var offset = 0;
            do
            {
                var length = Math.Min(PacketSize - 8, body.Length - offset);
                var last = offset + length == body.Length;
                var total = length + 8;
                var packet = new byte[total];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(total >> 8);
                packet[3] = (byte)total;
                // The SPID bytes at 4 and 5 stay zero here, where SQL Server puts the session ID.
                packet[6] = packetId++;
                Array.Copy(body, offset, packet, 8, length);
                stream.Write(packet, 0, total);
                offset += length;
            } while (offset < body.Length);
        }

        /// <summary>Options VERSION and ENCRYPTION; encryption is not supported.</summary>
        static void WritePreLogin(BinaryWriter w)
        {
            w.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF });
            w.Write(new byte[] { 0x0B, 0x00, 0x00, 0x00, 0x00, 0x00 });
            w.Write((byte)0x02);
        }

        /// <summary>ENVCHANGE for the database and the collation, LOGINACK for TDS 7.4, then DONE.</summary>
        static void WriteLoginAck(BinaryWriter w)
        {
            // Reports the SQLite file's name as the current database whatever database LOGIN7
            // named, since the login body is never read; SQL Server switches to the requested
            // database or fails the login.
            var name = Path.GetFileNameWithoutExtension(database);
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * name.Length));
            w.Write((byte)1);
            WriteBVarChar(w, name);
            w.Write((byte)0);
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + Collation.Length));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
            const string program = "SQLite stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * program.Length));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, program);
            w.Write(new byte[] { 11, 0, 0, 0 });
            WriteDone(w, 0xFD, 0, 0);
        }

        /// <summary>The batch's text, after its ALL_HEADERS.</summary>
        static string ReadBatch(byte[] body)
        {
            var headers = BitConverter.ToInt32(body, 0);
            return Encoding.Unicode.GetString(body, headers, body.Length - headers);
        }

        /// <summary>sp_executesql: the statement, its parameter declarations (not needed), then the values.</summary>
        static void ExecuteRpc(SqliteConnection db, BinaryWriter reply, byte[] body)
        {
            var r = new BinaryReader(new MemoryStream(body), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32();
            var nameLength = r.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? r.ReadUInt16().ToString(CultureInfo.InvariantCulture) : new string(r.ReadChars(nameLength));
            if (procedure != "10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                WriteError(reply, "stand-in runs sp_executesql only, not " + procedure, 0xFE);
                return;
            }
            r.ReadUInt16();
            string sql = null;
            var parameters = new List<SqliteParameter>();
            try
            {
                for (var index = 0; r.BaseStream.Position < body.Length; index++)
                {
                    var name = new string(r.ReadChars(r.ReadByte()));
                    r.ReadByte();
                    var value = ReadValue(r);
                    if (index == 0)
                        sql = (string)value;
                    else if (index > 1)
                        parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
                }
            }
            catch (NotSupportedException e)
            {
                WriteError(reply, e.Message, 0xFE);
                return;
            }
            Execute(db, reply, sql, parameters, true);
        }

        /// <summary>One parameter's TYPE_INFO and value; null for NULL.</summary>
        static object ReadValue(BinaryReader r)
        {
            var type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                    r.ReadByte();
                    var size = r.ReadByte();
                    if (size == 0)
                        return null;
                    var bytes = r.ReadBytes(size);
                    if (type == 0x6D)
                        return size == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                    return size == 1 ? bytes[0] : size == 2 ? BitConverter.ToInt16(bytes, 0) : size == 4 ? BitConverter.ToInt32(bytes, 0) : BitConverter.ToInt64(bytes, 0);
                case 0xE7: // NVARCHAR
                case 0xA7: // VARCHAR
                    var maxLength = r.ReadUInt16();
                    r.ReadBytes(Collation.Length);
                    var text = maxLength == 0xFFFF ? ReadPlp(r) : ReadShortLength(r);
                    if (text == null)
                        return null;
                    // VARCHAR is decoded as code page 1252 whatever collation the parameter
                    // carries, where SQL Server uses that collation's code page.
                    return type == 0xE7 ? Encoding.Unicode.GetString(text) : Encoding.GetEncoding(1252).GetString(text);
                default:
                    // Only INTN, BITN, FLTN, NVARCHAR and VARCHAR parameters are read; one of any
                    // other type, such as a date or decimal, fails the whole call here, while SQL
                    // Server accepts it.
                    throw new NotSupportedException("stand-in does not take parameters of TDS type 0x" + type.ToString("X2"));
            }
        }

        static byte[] ReadShortLength(BinaryReader r)
        {
            var length = r.ReadUInt16();
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var data = new MemoryStream();
            for (var chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
                data.Write(r.ReadBytes(chunk), 0, chunk);
            return data.ToArray();
        }

        /// <summary>Runs the statements on SQLite: each result set as COLMETADATA and ROWs, then DONE (DONEPROC for a call).</summary>
        static void Execute(SqliteConnection db, BinaryWriter reply, string sql, List<SqliteParameter> parameters, bool call)
        {
            var tokens = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            int affected;
            try
            {
                using (var command = db.CreateCommand())
                {
                    command.CommandText = sql;
                    command.Parameters.AddRange(parameters);
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                WriteResultSet(tokens, reader, call ? (byte)0xFF : (byte)0xFD);
                        } while (reader.NextResult());
                        affected = reader.RecordsAffected;
                    }
                }
            }
            catch (SqliteException e)
            {
                WriteError(reply, e.Message, call ? (byte)0xFE : (byte)0xFD);
                return;
            }
            reply.Write(((MemoryStream)tokens.BaseStream).ToArray());
            WriteDone(reply, call ? (byte)0xFE : (byte)0xFD, (ushort)(affected >= 0 ? 0x10 : 0), Math.Max(affected, 0));
        }

        static void WriteResultSet(BinaryWriter w, SqliteDataReader reader, byte done)
        {
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                w.Write((byte)0xE7);
                w.Write((ushort)8000);
                w.Write(Collation);
                WriteBVarChar(w, reader.GetName(i));
            }
            var rows = 0;
            while (reader.Read())
            {
                rows++;
                w.Write((byte)0xD1);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.IsDBNull(i))
                    {
                        w.Write((ushort)0xFFFF);
                        continue;
                    }
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                }
            }
            WriteDone(w, done, 0x11, rows);
        }

        static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0xC1);
            w.Write(count);
        }

        /// <summary>ERROR of class 16, then the closing token with its error bit.</summary>
        static void WriteError(BinaryWriter w, string message, byte done)
        {
            const string server = "stand-in";
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(w, server);
            w.Write((byte)0);
            w.Write(1);
            WriteDone(w, done, 0x02, 0);
        }

        static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
