// Stand-in for SQL Server, so that the library's database templates can be read on a machine with no SQL
// Server. A TCP server speaks the part of TDS that System.Data.SqlClient's SqlConnection, SqlCommand and
// SqlDataReader use, turns the library's T-SQL into SQLite's, and hands it to an in-memory SQLite database
// (Mono.Data.Sqlite), which does the real work. The .sql files it is given are run at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace Stubs
{
    public class SqlServerStub
    {
        const int PacketSize = 8000;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpListener listener;
        readonly SqliteConnection database = new SqliteConnection("Data Source=:memory:");

        public SqlServerStub(int port, IEnumerable<string> sqlFiles)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            database.Open();
            foreach (string file in sqlFiles)
            {
                using (var command = new SqliteCommand(File.ReadAllText(file), database))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        int type;
                        byte[] message = Read(stream, out type);
                        var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        switch (type)
                        {
                            case 0x12: PreLogin(reply); break;
                            // Login answers with a fixed success without reading the login packet,
                            // so any user name and password is accepted, unlike SQL Server, which
                            // checks them.
                            case 0x10: Login(reply); break;
                            case 0x01: Execute(reply, Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), new Dictionary<string, string>(), false); break;
                            case 0x03: Rpc(reply, message); break;
                            default: continue;
                        }
                        Write(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        static byte[] Read(Stream stream, out int type)
        {
            var message = new MemoryStream();
            byte[] header;
            do
            {
                header = ReadExactly(stream, 8);
                int length = (header[2] << 8) | header[3];
                byte[] payload = ReadExactly(stream, length - 8);
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int got = stream.Read(buffer, read, count - read);
                if (got == 0)
                {
                    throw new EndOfStreamException();
                }
                read += got;
            }
            return buffer;
        }

        static void Write(Stream stream, byte[] payload)
        {
            int packetId = 1;
            for (int offset = 0; offset == 0 || offset < payload.Length; offset += PacketSize - 8)
            {
                int size = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + size >= payload.Length;
                int length = size + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(length >> 8), (byte)length, 0, 0, (byte)packetId++, 0 }, 0, 8);
                stream.Write(payload, offset, size);
            }
        }

        static int HeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        static void PreLogin(BinaryWriter reply)
        {
            // Option headers (token, offset and length, big-endian) point into the data after the 0xFF.
            reply.Write(new byte[]
            {
                0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00
            });
        }

        static void Login(BinaryWriter reply)
        {
            EnvChange(reply, 1, "EasyEmail", "master");
            reply.Write((byte)0xE3);
            reply.Write((short)8);
            reply.Write(new byte[] { 7, 5 });
            reply.Write(Collation);
            reply.Write((byte)0);
            EnvChange(reply, 4, PacketSize.ToString(), "4096");

            string program = "Stubs";
            reply.Write((byte)0xAD);
            reply.Write((short)(1 + 4 + 1 + program.Length * 2 + 4));
            reply.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            BVarChar(reply, program);
            reply.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Done(reply, 0xFD, 0, 0, 0);
        }

        static void EnvChange(BinaryWriter reply, byte type, string newValue, string oldValue)
        {
            reply.Write((byte)0xE3);
            reply.Write((short)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
            reply.Write(type);
            BVarChar(reply, newValue);
            BVarChar(reply, oldValue);
        }

        static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        static void Done(BinaryWriter reply, byte token, int status, int command, long rows)
        {
            reply.Write(token);
            reply.Write((short)status);
            reply.Write((short)command);
            reply.Write(rows);
        }

        /// <summary>
        /// An RPC call of sp_executesql: the statement, its declarations, then the named values.
        /// </summary>
        void Rpc(BinaryWriter reply, byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message, HeadersLength(message), message.Length - HeadersLength(message)));
            // Only an RPC that names sp_executesql by its number is run; SQL Server also runs
            // other procedures and calls made by name.
            if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
            {
                Error(reply, "Only sp_executesql is supported.");
                return;
            }
            reader.ReadUInt16();
            var values = new List<KeyValuePair<string, string>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                // A parameter of any type but nvarchar ends the call with an error, where SQL
                // Server would accept it.
                if (reader.ReadByte() != 0xE7)
                {
                    Error(reply, "Only nvarchar parameters are supported.");
                    return;
                }
                int maxLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                values.Add(new KeyValuePair<string, string>(name, maxLength == 0xFFFF ? ReadPlp(reader) : ReadShortValue(reader)));
            }
            Execute(reply, values[0].Value, values.Skip(2).ToDictionary(value => value.Key, value => value.Value), true);
        }

        static string ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            var bytes = new MemoryStream();
            for (int chunk = reader.ReadInt32(); chunk != 0; chunk = reader.ReadInt32())
            {
                bytes.Write(reader.ReadBytes(chunk), 0, chunk);
            }
            return Encoding.Unicode.GetString(bytes.ToArray());
        }

        static string ReadShortValue(BinaryReader reader)
        {
            int length = reader.ReadUInt16();
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
        }

        /// <summary>
        /// The T-SQL the library writes, in SQLite's dialect: table hints dropped, "select top N" as "limit N".
        /// </summary>
        public static string ToSqlite(string sql)
        {
            // Only these table hints and a leading top N are rewritten; any other T-SQL goes to
            // SQLite as written and fails there wherever SQLite's dialect lacks it.
            sql = Regex.Replace(sql, @"(\bwith\s*)?\(\s*(nolock|readuncommitted|holdlock|updlock|rowlock)\s*\)", "", RegexOptions.IgnoreCase);
            Match top = Regex.Match(sql, @"^\s*select\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                sql = "select " + sql.Substring(top.Length).Trim().TrimEnd(';') + " limit " + top.Groups[1].Value;
            }
            return sql;
        }

        void Execute(BinaryWriter reply, string sql, Dictionary<string, string> parameters, bool rpc)
        {
            Console.WriteLine("SQL: {0} {1}", sql, string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)));
            long rows = 0;
            try
            {
                lock (database)
                {
                    using (var command = new SqliteCommand(ToSqlite(sql), database))
                    {
                        foreach (var parameter in parameters.Where(p => Regex.IsMatch(sql, Regex.Escape(p.Key) + @"\b", RegexOptions.IgnoreCase)))
                        {
                            command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                        }
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            if (reader.FieldCount > 0)
                            {
                                Columns(reply, reader);
                                while (reader.Read())
                                {
                                    Row(reply, reader);
                                    rows++;
                                }
                            }
                            else
                            {
                                rows = reader.RecordsAffected;
                            }
                        }
                    }
                }
            }
            catch (SqliteException ex)
            {
                Error(reply, Regex.Replace(ex.Message, @"\s*\r?\n", ": "));
                return;
            }
            if (rpc)
            {
                Done(reply, 0xFF, 0x0011, 0x00C1, rows);
                reply.Write((byte)0x79);
                reply.Write(0);
                Done(reply, 0xFE, 0, 0, 0);
            }
            else
            {
                Done(reply, 0xFD, 0x0010, 0x00C1, rows);
            }
        }

        static void Columns(BinaryWriter reply, SqliteDataReader reader)
        {
            reply.Write((byte)0x81);
            reply.Write((short)reader.FieldCount);
            for (int column = 0; column < reader.FieldCount; column++)
            {
                reply.Write(0);
                reply.Write((short)0x0001);
                // Every column is described as nvarchar(max) whatever its SQLite type, and Row
                // sends every value as text, where SQL Server reports each column's own type.
                reply.Write((byte)0xE7);
                reply.Write((ushort)0xFFFF);
                reply.Write(Collation);
                BVarChar(reply, reader.GetName(column));
            }
        }

        static void Row(BinaryWriter reply, SqliteDataReader reader)
        {
            reply.Write((byte)0xD1);
            for (int column = 0; column < reader.FieldCount; column++)
            {
                if (reader.IsDBNull(column))
                {
                    reply.Write(ulong.MaxValue);
                    continue;
                }
                byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(column), System.Globalization.CultureInfo.InvariantCulture));
                reply.Write((long)value.Length);
                if (value.Length > 0)
                {
                    reply.Write(value.Length);
                    reply.Write(value);
                }
                reply.Write(0);
            }
        }

        static void Error(BinaryWriter reply, string message)
        {
            string server = "Stubs";
            reply.Write((byte)0xAA);
            reply.Write((short)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            // Every failure carries error number 50000 and severity 16 with SQLite's message, not
            // the number SQL Server would give for the same fault.
            reply.Write(50000);
            reply.Write((byte)1);
            reply.Write((byte)16);
            reply.Write((short)message.Length);
            reply.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(reply, server);
            BVarChar(reply, "");
            reply.Write(0);
            Done(reply, 0xFD, 0x0002, 0, 0);
        }
    }
}
