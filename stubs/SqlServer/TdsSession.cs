// Stand-in for Microsoft SQL Server: one client connection. It reads TDS messages, answers
// PRELOGIN and LOGIN7, runs SQL batches, sp_executesql and local transactions on SQLite, and
// writes the results back as TDS tokens.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal class TdsSession
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// TYPE_INFO of each result type: the nullable type's token and its length.
        /// </summary>
        private static readonly Dictionary<Type, byte[]> TypeInfos = new Dictionary<Type, byte[]>
        {
            { typeof(int), new byte[] { 0x26, 4 } }, { typeof(short), new byte[] { 0x26, 2 } },
            { typeof(long), new byte[] { 0x26, 8 } }, { typeof(bool), new byte[] { 0x68, 1 } },
            { typeof(Guid), new byte[] { 0x24, 16 } }, { typeof(DateTime), new byte[] { 0x6F, 8 } },
            { typeof(decimal), new byte[] { 0x6A, 17 } }, { typeof(double), new byte[] { 0x6D, 8 } },
        };

        private readonly TdsServer server;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private int packetSize = 4096;
        private SqliteConnection db;
        private string database, loginDatabase;
        private bool inTransaction;
        private long transactionId;
        private MemoryStream output;
        private BinaryWriter w;

        internal TdsSession(TdsServer server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            stream = client.GetStream();
        }

        internal void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    bool reset;
                    byte[] message = ReadMessage(out type, out reset);
                    w = new BinaryWriter(output = new MemoryStream(), Encoding.Unicode);
                    if (reset)
                        Reset();
                    int headers = type == 0x01 || type == 0x03 || type == 0x0E ? BitConverter.ToInt32(message, 0) : 0;
                    switch (type)
                    {
                        case 0x12: // PRELOGIN: VERSION, ENCRYPTION (not supported), terminator
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                            break;
                        case 0x10:
                            if (!Login7(message))
                            {
                                Send();
                                return;
                            }
                            break;
                        case 0x01: // SQL batch
                            Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<SqliteParameter>());
                            break;
                        case 0x03:
                            Rpc(message, headers);
                            break;
                        case 0x0E:
                            TransactionRequest(BitConverter.ToUInt16(message, headers));
                            break;
                        case 0x06: // attention
                            // An attention message only gets a DONE answer here, as each request
                            // has been served before the next message is read; SQL Server also
                            // cancels a request still running.
                            Done(0x20, 0);
                            break;
                    }
                    Send();
                }
            }
            catch (EndOfStreamException) { }
            catch (IOException) { }
            finally
            {
                if (db != null)
                    db.Dispose();
                client.Close();
            }
        }

        private byte[] ReadMessage(out byte type, out bool reset)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            reset = false;
            do
            {
                stream.ReadExactly(header);
                reset |= (header[1] & 0x08) != 0;
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        /// <summary>
        /// Sends the response in packets of the negotiated size.
        /// </summary>
        private void Send()
        {
            byte[] data = output.ToArray();
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(packetSize - 8, data.Length - offset);
                byte last = (byte)(offset + n == data.Length ? 1 : 0);
                stream.Write(new byte[] { 4, last, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
                stream.Write(data, offset, n);
                offset += n;
            } while (offset < data.Length);
        }

        /// <summary>
        /// A pooled connection taken again: roll back what was left open and go back to the login's database.
        /// </summary>
        private void Reset()
        {
            // Only an open transaction and the current database are reset; SQL Server's connection
            // reset also drops temporary tables and other session state, which here survive while
            // the database stays the same.
            if (inTransaction)
                Run("ROLLBACK");
            inTransaction = false;
            if (database != loginDatabase)
                Open(loginDatabase);
            EnvChange(18, new byte[0], new byte[0]);
        }

        private bool Login7(byte[] m)
        {
            int requestedSize = BitConverter.ToInt32(m, 8);
            string user = LoginString(m, 40), name = LoginString(m, 68);
            byte[] password = new byte[BitConverter.ToUInt16(m, 46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int b = m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5;
                password[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            // Only the one login and password the server was started with are accepted, so
            // integrated Windows login, which sends neither, fails here, unlike SQL Server.
            if (user != server.Login || Encoding.Unicode.GetString(password) != server.Password)
                return LoginError(18456, string.Format("Login failed for user '{0}'.", user));
            loginDatabase = name.Length == 0 ? "master" : name;
            if (!File.Exists(server.DatabaseFile(loginDatabase)))
                return LoginError(4060, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", loginDatabase));
            Open(loginDatabase);
            byte[] program = Encoding.Unicode.GetBytes("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + program.Length));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(program.Length / 2) });
            w.Write(program);
            w.Write(new byte[] { 16, 0, 0, 0 });
            EnvChange(1, loginDatabase, "master");
            EnvChange(7, Collation, new byte[0]);
            EnvChange(4, requestedSize.ToString(Invariant), "4096");
            Done(0, 0);
            packetSize = requestedSize;
            return true;
        }

        private static string LoginString(byte[] m, int at)
        {
            return Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        }

        private bool LoginError(int number, string message)
        {
            Error(number, message);
            Done(0x02, 0);
            return false;
        }

        /// <summary>
        /// RPC sp_executesql: @stmt, @params, then the parameters themselves.
        /// </summary>
        private void Rpc(byte[] m, int p)
        {
            ushort nameLength = BitConverter.ToUInt16(m, p);
            // The procedure's name or id is skipped unread and the second parameter, the
            // declarations, is dropped, so any RPC runs its first parameter as SQL with the rest
            // bound by name; SQL Server runs the named procedure and checks the declarations.
            p += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            string sql = null;
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            for (int index = 0; p < m.Length; index++)
            {
                string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
                p += 1 + m[p] * 2 + 1;
                object value = ReadValue(m, ref p);
                if (index == 0)
                    sql = (string)value;
                else if (index > 1)
                    parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
            }
            Execute(sql, parameters);
        }

        /// <summary>
        /// Reads a parameter's TYPE_INFO and value, as SQLite stores it: Guid and DateTime as text, bit as 0 or 1.
        /// </summary>
        private static object ReadValue(byte[] m, ref int p)
        {
            byte type = m[p++];
            if (type == 0xE7 || type == 0xA7 || type == 0x63 || type == 0x23)
            {
                Encoding encoding = type == 0xE7 || type == 0x63 ? Encoding.Unicode : Encoding.Latin1;
                MemoryStream text = new MemoryStream();
                if (type == 0x63 || type == 0x23)
                {
                    int length = BitConverter.ToInt32(m, p + 9);
                    p += 13;
                    if (length == -1)
                        return null;
                    text.Write(m, p, length);
                    p += length;
                }
                else if (BitConverter.ToUInt16(m, p) == 0xFFFF)
                {
                    bool isNull = BitConverter.ToUInt64(m, p + 7) == ulong.MaxValue;
                    p += 15;
                    if (isNull)
                        return null;
                    for (int chunk; (chunk = BitConverter.ToInt32(m, p)) != 0; p += 4 + chunk)
                        text.Write(m, p + 4, chunk);
                    p += 4;
                }
                else
                {
                    ushort length = BitConverter.ToUInt16(m, p + 7);
                    p += 9;
                    if (length == 0xFFFF)
                        return null;
                    text.Write(m, p, length);
                    p += length;
                }
                return encoding.GetString(text.ToArray());
            }
            byte scale = 0;
            if (type == 0x6A || type == 0x6C)
            {
                scale = m[p + 2];
                p += 2;
            }
            int size = m[p + 1];
            p += 2;
            if (size == 0)
                return null;
            object value = null;
            switch (type)
            {
                case 0x24:
                    value = new Guid(m.AsSpan(p, 16)).ToString();
                    break;
                case 0x26:
                    value = size == 1 ? m[p] : size == 2 ? BitConverter.ToInt16(m, p) : size == 4 ? BitConverter.ToInt32(m, p) : BitConverter.ToInt64(m, p);
                    break;
                case 0x68:
                    value = m[p] != 0 ? 1 : 0;
                    break;
                case 0x6F:
                    DateTime date = new DateTime(1900, 1, 1).AddDays(size == 4 ? BitConverter.ToUInt16(m, p) : BitConverter.ToInt32(m, p));
                    date = size == 4 ? date.AddMinutes(BitConverter.ToUInt16(m, p + 2)) : date.AddMilliseconds(Math.Round(BitConverter.ToUInt32(m, p + 4) / 0.3));
                    value = date.ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant);
                    break;
                case 0x6A:
                case 0x6C:
                    int[] data = new int[4];
                    Buffer.BlockCopy(m, p + 1, data, 0, size - 1);
                    value = new SqlDecimal(38, scale, m[p] == 1, data).Value;
                    break;
                case 0x6D:
                    value = size == 4 ? BitConverter.ToSingle(m, p) : BitConverter.ToDouble(m, p);
                    break;
            }
            p += size;
            return value;
        }

        /// <summary>
        /// Transaction manager request: begin (5), commit (7) or roll back (8) on this SQLite connection.
        /// </summary>
        private void TransactionRequest(ushort request)
        {
            // Any request that is not begin or commit runs as ROLLBACK, and everything in the
            // request past its type is ignored; SQL Server also reads the isolation level and name
            // and serves other requests, such as savepoints.
            byte[] descriptor = BitConverter.GetBytes(request == 5 ? ++transactionId : transactionId);
            Run(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK");
            inTransaction = request == 5;
            if (request == 5)
                EnvChange(8, descriptor, new byte[0]);
            else
                EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], descriptor);
            Done(0, 0);
        }

        private void Open(string name)
        {
            if (db != null)
                db.Dispose();
            db = new SqliteConnection("Pooling=False;Data Source=" + server.DatabaseFile(name));
            db.Open();
            // Here getdate gives local time as text and newid a Guid string, whereas SQL Server
            // returns datetime and uniqueidentifier values.
            db.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant));
            db.CreateFunction("newid", () => Guid.NewGuid().ToString());
            // This sysobjects lists only name and type for the open database's main schema, unlike
            // SQL Server's, which has many more columns.
            Run("create temp view sysobjects as select name, case type when 'table' then 'U' when 'view' then 'V' else type end as type from main.sqlite_master");
            database = name;
        }

        private void Run(string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, db))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs one batch; an error is an ERROR token that ends it, in place of all it wrote.
        /// </summary>
        private void Execute(string sql, List<SqliteParameter> parameters)
        {
            long start = output.Length;
            try
            {
                sql = Translate(sql, parameters);
                if (sql == null)
                    return;
                using (SqliteCommand command = new SqliteCommand(sql, db))
                {
                    command.Parameters.AddRange(parameters);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                WriteResult(reader);
                        } while (reader.NextResult());
                        Done((ushort)(reader.RecordsAffected >= 0 ? 0x10 : 0), Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
            catch (Exception ex)
            {
                output.SetLength(start);
                // Every SQLite error goes out as number 50000 with SQLite's own message, not the
                // number and text SQL Server would give.
                Error(ex is SqlError ? ((SqlError)ex).Number : 50000, ex.Message);
                Done(0x02, 0);
            }
        }

        /// <summary>
        /// The T-SQL that this project writes, where SQLite differs. Returns null when the statement was served here.
        /// </summary>
        private string Translate(string sql, List<SqliteParameter> parameters)
        {
            const string Name = @"\[((?:[^\]]|\]\])+)\]";
            RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            // Create database only makes an empty file and ignores anything after the name, unlike
            // SQL Server, which also takes file and collation options.
            Match match = Regex.Match(sql, @"^\s*create\s+database\s+" + Name, options);
            if (match.Success)
            {
                string name = match.Groups[1].Value.Replace("]]", "]"), file = server.DatabaseFile(name);
                if (File.Exists(file))
                    throw new SqlError(1801, string.Format("Database '{0}' already exists. Choose a different database name.", name));
                File.Create(file).Dispose();
                Done(0, 0);
                return null;
            }
            match = Regex.Match(sql, @"^\s*use\s+" + Name + @"\s*;?\s*$", options);
            if (match.Success)
            {
                string name = match.Groups[1].Value.Replace("]]", "]"), old = database;
                if (!File.Exists(server.DatabaseFile(name)))
                    throw new SqlError(911, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name));
                Open(name);
                EnvChange(1, name, old);
                Done(0, 0);
                return null;
            }
            // IF exists(...) <one statement>; the rest
            match = Regex.Match(sql, @"^\s*IF\s+(exists\s*\(.*?\))([^;]*;)(.*)$", options);
            // The condition ends at the first closing parenthesis and the guarded statement at the
            // first semicolon, whereas SQL Server parses IF with nested parentheses and
            // BEGIN...END blocks.
            if (match.Success)
            {
                using (SqliteCommand command = new SqliteCommand("select " + match.Groups[1].Value, db))
                    sql = (long)command.ExecuteScalar() != 0 ? match.Groups[2].Value + match.Groups[3].Value : match.Groups[3].Value;
            }
            string databases = string.Join(" union all ", Directory.GetFiles(server.DataFolder, "*.db")
                .Select(f => string.Format("select '{0}' as name", Path.GetFileNameWithoutExtension(f).Replace("'", "''"))));
            // sysdatabases becomes a list of names only, one per file in the data folder, not SQL
            // Server's catalog with its other columns.
            sql = Regex.Replace(sql, @"master\.dbo\.sysdatabases", "(" + databases + ")", options);
            // Top is rewritten only when the whole batch is one select that starts with it, while
            // SQL Server takes top in any select.
            sql = Regex.Replace(sql, @"^(\s*select\s+)top\s+(\d+)\s+(.*?);?\s*$", "$1$3 limit $2", options);
            // SQLite adds no column with a default that is not constant: add it, then give each row its own id.
            return Regex.Replace(sql, @"^\s*alter\s+table\s+(\S+)\s+add\s+(\S+)\s+uniqueidentifier\s+not\s+null\s+default\s+newid\(\)\s*$",
                "alter table $1 add $2 uniqueidentifier; update $1 set $2 = newid()", options);
        }

        /// <summary>
        /// COLMETADATA, the ROWs and their DONE, each column typed by its declared type as SQL Server types it.
        /// </summary>
        private void WriteResult(SqliteDataReader reader)
        {
            int count = reader.FieldCount;
            Type[] types = new Type[count];
            for (int i = 0; i < count; i++)
                types[i] = ColumnType(reader.GetDataTypeName(i));
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[count];
                for (int i = 0; i < count; i++)
                    row[i] = ToValue(reader.GetValue(i), types[i]);
                rows.Add(row);
            }
            w.Write((byte)0x81);
            w.Write((ushort)count);
            byte[] scales = new byte[count];
            for (int i = 0; i < count; i++)
            {
                w.Write(0);
                w.Write((ushort)1); // nullable
                if (types[i] == typeof(string))
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                else
                    w.Write(TypeInfos[types[i]]);
                // Precision is always 38 and the scale is the largest among the rows sent, where
                // SQL Server reports the column's declared precision and scale.
                if (types[i] == typeof(decimal))
                {
                    scales[i] = (byte)rows.Select(r => r[i] == null ? 0 : decimal.GetBits((decimal)r[i])[3] >> 16 & 0xFF).DefaultIfEmpty(0).Max();
                    w.Write(new byte[] { 38, scales[i] });
                }
                WriteName(reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < count; i++)
                    WriteValue(row[i], types[i], scales[i]);
            }
            Done(0x11, rows.Count, 0xC1);
        }

        private static Type ColumnType(string declared)
        {
            switch (declared.ToLowerInvariant())
            {
                case "uniqueidentifier": return typeof(Guid);
                case "int": case "integer": return typeof(int);
                case "smallint": case "tinyint": return typeof(short);
                case "bigint": return typeof(long);
                case "bit": return typeof(bool);
                case "datetime": case "smalldatetime": case "date": return typeof(DateTime);
                case "decimal": case "numeric": case "money": return typeof(decimal);
                case "float": case "real": return typeof(double);
                default: return typeof(string);
            }
        }

        private static object ToValue(object value, Type type)
        {
            if (value is DBNull)
                return null;
            if (type == typeof(Guid))
                return Guid.Parse(Convert.ToString(value, Invariant));
            if (type == typeof(bool))
                return Convert.ToInt64(value, Invariant) != 0;
            if (type == typeof(DateTime))
                return DateTime.Parse(Convert.ToString(value, Invariant), Invariant);
            return Convert.ChangeType(value, type, Invariant);
        }

        private void WriteValue(object value, Type type, byte scale)
        {
            if (type == typeof(string))
            {
                byte[] text = value == null ? null : Encoding.Unicode.GetBytes((string)value);
                w.Write((ushort)(text == null ? 0xFFFF : text.Length));
                if (text != null)
                    w.Write(text);
                return;
            }
            w.Write((byte)(value == null ? 0 : TypeInfos[type][1]));
            if (value is DateTime)
            {
                DateTime date = (DateTime)value;
                w.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
            }
            else if (value is decimal)
            {
                SqlDecimal number = SqlDecimal.ConvertToPrecScale((decimal)value, 38, scale);
                w.Write(number.IsPositive);
                foreach (int part in number.Data)
                    w.Write(part);
            }
            else if (value is Guid)
                w.Write(((Guid)value).ToByteArray());
            else if (value != null)
                ((dynamic)w).Write((dynamic)value);
        }

        private void WriteName(string name)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        private void EnvChange(byte type, object newValue, object oldValue)
        {
            byte[] newBytes = newValue as byte[] ?? Encoding.Unicode.GetBytes((string)newValue);
            byte[] oldBytes = oldValue as byte[] ?? Encoding.Unicode.GetBytes((string)oldValue);
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + newBytes.Length + oldBytes.Length));
            w.Write(type);
            w.Write((byte)(newValue is string ? newBytes.Length / 2 : newBytes.Length));
            w.Write(newBytes);
            w.Write((byte)(oldValue is string ? oldBytes.Length / 2 : oldBytes.Length));
            w.Write(oldBytes);
        }

        private void Error(int number, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write((ushort)0); // no server and procedure name
            w.Write(1);
        }

        private void Done(ushort status, long count, ushort command = 0)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        private class SqlError : Exception
        {
            internal readonly int Number;

            internal SqlError(int number, string message)
                : base(message)
            {
                Number = number;
            }
        }
    }
}
