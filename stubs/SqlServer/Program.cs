// Stand-in for SQL Server, which no package registry serves: a console program that speaks enough
// TDS 7.4 for System.Data.SqlClient under Mono. Usage: SqlServer.exe <port> <folder>. It listens on
// 127.0.0.1, answers pre-login with encryption not supported, accepts any login and remembers its
// database, and answers SQL batches with one NVARCHAR column: "SELECT @@version" from
// <folder>/version.txt, and the INFORMATION_SCHEMA.COLUMNS query for a table's column type from the
// CREATE TABLE statements in <folder>/<database>.sql. Any other batch gets a TDS error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    static class Program
    {
        const byte PreLogin = 0x12, Login = 0x10, SqlBatch = 0x01, TabularResult = 0x04;
        const int PacketSize = 4096, HeaderSize = 8;
        const RegexOptions IgnoreCase = RegexOptions.IgnoreCase;

        static string folder;

        static void Main(string[] args)
        {
            folder = args[1];
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                string database = null;
                try
                {
                    for (var message = ReadMessage(stream, out var type); message != null; message = ReadMessage(stream, out type))
                    {
                        var response = new BinaryWriter(new MemoryStream());
                        if (type == PreLogin)
                        {
                            // VERSION, ENCRYPTION (not supported), INSTOPT and MARS options, then their data.
                            response.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2, 0, 0 });
                        }
                        else if (type == Login)
                        {
                            // The database's offset and length (in characters) sit at 68 and 70 of LOGIN7.
                            database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                            // Any login succeeds here, and the database is kept as sent without a
                            // check that it exists. SQL Server checks the credentials and rejects
                            // a database it does not hold. Only the database change is reported,
                            // not SQL Server's other environment changes such as packet size or
                            // collation.
                            WriteToken(response, 0xE3, token => { token.Write((byte)1); WriteBVarChar(token, database); WriteBVarChar(token, ""); });
                            WriteToken(response, 0xAD, token =>
                            {
                                // The login acknowledgement carries a fixed program name and
                                // version, where SQL Server gives its own.
                                token.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                                WriteBVarChar(token, "SQL Server stand-in");
                                token.Write(new byte[] { 14, 0, 0, 0 });
                            });
                            WriteDone(response, 0, 0, 0);
                        }
                        else if (type == SqlBatch)
                        {
                            // The batch text follows the ALL_HEADERS block, whose first four bytes give its length.
                            var headersLength = BitConverter.ToInt32(message, 0);
                            WriteAnswer(response, database, Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength));
                        }
                        else
                        {
                            // Message types other than pre-login, login and SQL batch, such as RPC
                            // requests and attention signals, get an error here, where SQL Server
                            // would handle them.
                            WriteError(response, $"Message type {type} is not supported.");
                        }
                        Send(stream, ((MemoryStream)response.BaseStream).ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        static void WriteAnswer(BinaryWriter response, string database, string batch)
        {
            List<string> rows;
            string columnName;
            try
            {
                var columnType = Regex.Match(batch, @"^\s*SELECT\s+DATA_TYPE\s+FROM\s+INFORMATION_SCHEMA\.COLUMNS\s+WHERE\s+TABLE_NAME\s*=\s*'([^']*)'\s+AND\s+COLUMN_NAME\s*=\s*'([^']*)'\s*;?\s*$", IgnoreCase);
                if (Regex.IsMatch(batch, @"^\s*SELECT\s+@@version\s*;?\s*$", IgnoreCase))
                {
                    columnName = "";
                    rows = new List<string> { File.ReadAllText(Path.Combine(folder, "version.txt")) };
                }
                else if (columnType.Success)
                {
                    columnName = "DATA_TYPE";
                    var schema = File.ReadAllText(Path.Combine(folder, database + ".sql"));
                    rows = DataTypes(schema, columnType.Groups[1].Value, columnType.Groups[2].Value).ToList();
                }
                else
                {
                    throw new NotSupportedException($"The stand-in does not answer: {batch}");
                }
            }
            catch (Exception exception)
            {
                WriteError(response, exception.Message);
                return;
            }

            // COLMETADATA: one nullable NVARCHAR(4000) column, collation SQL_Latin1_General_CP1_CI_AS.
            response.Write((byte)0x81);
            response.Write((ushort)1);
            response.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
            WriteBVarChar(response, columnName);
            foreach (var row in rows)
            {
                var bytes = Encoding.Unicode.GetBytes(row);
                response.Write((byte)0xD1);
                response.Write((ushort)bytes.Length);
                response.Write(bytes);
            }
            WriteDone(response, 0x10, 0xC1, rows.Count);
        }

        /// <summary>
        /// The lower-case type names, without length, of the named column in each CREATE TABLE
        /// statement of the named table, as INFORMATION_SCHEMA.COLUMNS gives them.
        /// </summary>
        static IEnumerable<string> DataTypes(string schema, string table, string column)
        {
            foreach (Match create in Regex.Matches(schema, @"CREATE\s+TABLE\s+(?:\[?\w+\]?\.)*\[?(\w+)\]?\s*\(", IgnoreCase))
            {
                if (!create.Groups[1].Value.Equals(table, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Column definitions are split at the commas outside parentheses such as nvarchar(50).
                var start = create.Index + create.Length;
                for (int index = start, depth = 1; depth > 0; index++)
                {
                    depth += schema[index] == '(' ? 1 : schema[index] == ')' ? -1 : 0;
                    if (depth == 0 || (depth == 1 && schema[index] == ','))
                    {
                        var definition = Regex.Match(schema.Substring(start, index - start), @"^\s*\[?(\w+)\]?\s+\[?(\w+)");
                        if (definition.Groups[1].Value.Equals(column, StringComparison.OrdinalIgnoreCase))
                        {
                            yield return definition.Groups[2].Value.ToLowerInvariant();
                        }
                        start = index + 1;
                    }
                }
            }
        }

        static void WriteError(BinaryWriter response, string text)
        {
            WriteToken(response, 0xAA, token =>
            {
                // Every error goes out as number 50000, state 1 and severity 16, with empty server
                // and procedure names. SQL Server gives the number and severity of the actual
                // error.
                token.Write(50000);
                token.Write(new byte[] { 1, 16 });
                token.Write((ushort)text.Length);
                token.Write(Encoding.Unicode.GetBytes(text));
                WriteBVarChar(token, "");
                WriteBVarChar(token, "");
                token.Write(1);
            });
            WriteDone(response, 0x02, 0, 0);
        }

        static void WriteDone(BinaryWriter response, ushort status, ushort command, long rowCount)
        {
            response.Write((byte)0xFD);
            response.Write(status);
            response.Write(command);
            response.Write(rowCount);
        }

        static void WriteToken(BinaryWriter response, byte type, Action<BinaryWriter> writeContent)
        {
            var content = new BinaryWriter(new MemoryStream());
            writeContent(content);
            var bytes = ((MemoryStream)content.BaseStream).ToArray();
            response.Write(type);
            response.Write((ushort)bytes.Length);
            response.Write(bytes);
        }

        static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>Joins the packets of one message; null once the client has gone.</summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[HeaderSize];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header))
                {
                    return null;
                }
                var body = new byte[((header[2] << 8) | header[3]) - HeaderSize];
                if (!ReadExactly(stream, body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Sends one message as tabular-result packets of at most the default packet size.</summary>
        static void Send(Stream stream, byte[] message)
        {
            for (int offset = 0, packetId = 1; ; offset += PacketSize - HeaderSize, packetId++)
            {
                var length = Math.Min(PacketSize - HeaderSize, message.Length - offset);
                var isLast = offset + length == message.Length;
                var packetLength = length + HeaderSize;
                stream.Write(new byte[] { TabularResult, (byte)(isLast ? 1 : 0), (byte)(packetLength >> 8), (byte)packetLength, 0, 0, (byte)packetId, 0 }, 0, HeaderSize);
                stream.Write(message, offset, length);
                if (isLast)
                {
                    return;
                }
            }
        }
    }
}
