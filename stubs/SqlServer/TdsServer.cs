// STAND-IN for the store's SQL Server, for development and tests on machines where none runs.
// A small TDS 7.4 server on a loopback port that answers System.Data.SqlClient: pre-login (no
// encryption), login with any user, SQL batches, sp_executesql and the GetStoreSetting procedure.
// The data lives in a SQLite file; T-SQL forms that SQLite lacks are rewritten before running.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public sealed class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        // SQL_Latin1_General_CP1_CI_AS: code page 1252.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Encoding Ansi;
        private readonly TcpListener listener;
        private readonly string connectionString;
        private readonly object databaseLock = new object();

        static TdsServer()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Ansi = Encoding.GetEncoding(1252);
        }

        private TdsServer(int port, string databaseFile)
        {
            connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString();
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Creates the schema in a new database file, runs the seed file if one is given, and
        /// starts listening; port 0 takes a free port.
        /// </summary>
        public static TdsServer Start(int port, string databaseFile, string seedFile = null)
        {
            TdsServer server = new TdsServer(port, databaseFile);
            bool created = !File.Exists(databaseFile) || new FileInfo(databaseFile).Length == 0;
            using (SqliteConnection connection = server.Open())
            {
                if (created)
                    Execute(connection, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
                if (seedFile != null)
                    Execute(connection, File.ReadAllText(seedFile));
            }
            server.listener.Start();
            new Thread(server.Accept) { IsBackground = true }.Start();
            return server;
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private static void Execute(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
                command.ExecuteNonQuery();
        }

        private SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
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
                        TokenWriter reply = new TokenWriter();
                        switch (type)
                        {
                            case 0x12: PreLogin(reply); break;
                            // Any login is accepted without reading the login packet, so user,
                            // password and requested database are ignored here, unlike SQL Server,
                            // which checks them and refuses a failed login.
                            case 0x10: Login(reply); break;
                            case 0x01: Batch(message, reply); break;
                            case 0x03: Rpc(message, reply); break;
                            case 0x06: reply.Done(0xFD, 0x20, null); break;
                            // Other request types, such as the transaction manager requests that
                            // SqlClient sends for BeginTransaction, get this error here, whereas
                            // SQL Server carries them out.
                            default: reply.Error("Request type " + type + " is not supported by the stand-in."); reply.Done(0xFD, 0x02, null); break;
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header)) return null;
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0) return false;
                read += count;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < payload.Length);
            stream.Flush();
        }

        /// <summary>
        /// Because the encryption option is answered as not supported, a client connection that
        /// requires encryption fails against this stub, while SQL Server would negotiate TLS.
        /// </summary>
        private static void PreLogin(TokenWriter reply)
        {
            // Options: version, encryption (2 = not supported), instance, thread id, MARS.
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                reply.Byte((byte)i);
                reply.Raw(new[] { (byte)(offset >> 8), (byte)offset, (byte)(values[i].Length >> 8), (byte)values[i].Length });
                offset += values[i].Length;
            }
            reply.Byte(0xFF);
            foreach (byte[] value in values) reply.Raw(value);
        }

        private static void Login(TokenWriter reply)
        {
            // The database is always reported as store, whatever the login asked for, where SQL
            // Server reports the database actually entered.
            reply.EnvChange(1, "store", "master");
            reply.EnvChange(2, "us_english", "");
            reply.EnvChange(4, PacketSize.ToString(CultureInfo.InvariantCulture), PacketSize.ToString(CultureInfo.InvariantCulture));
            TokenWriter collation = new TokenWriter();
            collation.Byte(7);
            collation.Byte((byte)Collation.Length);
            collation.Raw(Collation);
            collation.Byte(0);
            reply.Byte(0xE3);
            reply.UShort(collation.Length);
            reply.Raw(collation.ToArray());

            TokenWriter ack = new TokenWriter();
            ack.Byte(1);
            ack.Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("SQL Server stand-in");
            ack.Raw(new byte[] { 15, 0, 0x07, 0xD0 });
            reply.Byte(0xAD);
            reply.UShort(ack.Length);
            reply.Raw(ack.ToArray());
            reply.Done(0xFD, 0, null);
        }

        private void Batch(byte[] message, TokenWriter reply)
        {
            int start = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            Run(sql, new Dictionary<string, object>(), reply, 0xFD);
            reply.Done(0xFD, 0, null);
        }

        private void Rpc(byte[] message, TokenWriter reply)
        {
            TdsReader reader = new TdsReader(message);
            reader.Position = BitConverter.ToInt32(message, 0);
            int nameLength = reader.UShort();
            string procedure = nameLength == 0xFFFF ? "#" + reader.UShort() : reader.Chars(nameLength);
            reader.UShort();
            List<RpcParameter> parameters = new List<RpcParameter>();
            while (reader.Position < message.Length && message[reader.Position] != 0x80 && message[reader.Position] != 0xFF)
            {
                RpcParameter parameter = new RpcParameter { Ordinal = parameters.Count, Name = reader.Chars(reader.Byte()) };
                parameter.IsOutput = (reader.Byte() & 0x01) != 0;
                parameter.Value = reader.Value(Ansi);
                parameters.Add(parameter);
            }

            string name = procedure.Replace("[", "").Replace("]", "");
            name = name.Substring(name.LastIndexOf('.') + 1);
            bool ok;
            if (procedure == "#10" || name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                Dictionary<string, object> values = parameters.Skip(2).ToDictionary(p => p.Name, p => p.Value);
                ok = Run((string)parameters[0].Value, values, reply, 0xFF);
            }
            else if (name.Equals("GetStoreSetting", StringComparison.OrdinalIgnoreCase))
            {
                ok = Guard(reply, () => GetStoreSetting(parameters));
            }
            else
            {
                // Only sp_executesql and GetStoreSetting exist in this stub, so calling any other
                // procedure ends here, unlike SQL Server, where any procedure defined in the
                // database can be called.
                reply.Error("Could not find stored procedure '" + procedure + "'.");
                ok = false;
            }

            if (ok)
            {
                // The return status is always 0 here, where SQL Server passes on the value the
                // procedure returns.
                reply.ReturnStatus(0);
                foreach (RpcParameter parameter in parameters.Where(p => p.IsOutput))
                    reply.ReturnValue(parameter.Ordinal, parameter.Name, parameter.Value, Collation, Ansi);
            }
            reply.Done(0xFE, (ushort)(ok ? 0 : 0x02), null);
        }

        private bool Guard(TokenWriter reply, Action action)
        {
            try
            {
                lock (databaseLock) action();
                return true;
            }
            catch (Exception ex)
            {
                reply.Error(ex is SqliteException ? ((SqliteException)ex).Message : ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The database's GetStoreSetting procedure: the most specific StoreSetup row with that
        /// name and attribute, else a new store row holding the default, which is returned.
        /// </summary>
        private void GetStoreSetting(List<RpcParameter> parameters)
        {
            Func<string, object> get = name => parameters.Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault() ?? DBNull.Value;
            RpcParameter result = parameters.First(p => p.Name.Equals("@Result", StringComparison.OrdinalIgnoreCase));
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                foreach (string name in new[] { "@StoreId", "@CashRegister", "@ParameterName", "@ParameterAttribute", "@ParameterDescription", "@DefaultValue", "@IsSystemSetting" })
                    command.Parameters.AddWithValue(name, get(name));
                command.CommandText =
                    "SELECT ParameterValue FROM StoreSetup WHERE ParameterName = @ParameterName AND ParameterAttribute IS @ParameterAttribute " +
                    "AND ((StoreId = @StoreId AND CashRegister = @CashRegister) OR (StoreId = @StoreId AND CashRegister IS NULL) OR (StoreId IS NULL AND CashRegister IS NULL)) " +
                    "ORDER BY StoreId IS NULL, CashRegister IS NULL LIMIT 1";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        result.Value = reader.IsDBNull(0) ? null : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture);
                        return;
                    }
                }
                command.CommandText =
                    "INSERT INTO StoreSetup (StoreId, CashRegister, ParameterName, ParameterAttribute, ParameterValue, ParameterDescription, IsSystemSetting) " +
                    "VALUES (@StoreId, NULL, @ParameterName, @ParameterAttribute, @DefaultValue, @ParameterDescription, IFNULL(@IsSystemSetting, 0))";
                command.ExecuteNonQuery();
                result.Value = get("@DefaultValue") is string ? get("@DefaultValue") : null;
            }
        }

        /// <summary>
        /// Runs T-SQL on SQLite and writes its result sets and row counts; false after an error.
        /// </summary>
        private bool Run(string sql, Dictionary<string, object> values, TokenWriter reply, byte doneToken)
        {
            return Guard(reply, () =>
            {
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = new SqliteCommand(Rewrite(sql), connection))
                {
                    foreach (KeyValuePair<string, object> value in values)
                        command.Parameters.AddWithValue(value.Key, value.Value ?? DBNull.Value);
                    TokenWriter results = new TokenWriter();
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0) continue;
                            List<object[]> rows = new List<object[]>();
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row);
                            }
                            string[] names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                            results.ResultSet(names, rows, Collation);
                            results.Done(doneToken, 0x11, rows.Count);
                        } while (reader.NextResult());
                        if (reader.RecordsAffected >= 0)
                            results.Done(doneToken, 0x11, reader.RecordsAffected);
                    }
                    reply.Raw(results.ToArray());
                }
            });
        }

        /// <summary>
        /// Rewrites the T-SQL forms the project uses that SQLite lacks: TOP n, ISNULL, GETDATE().
        /// </summary>
        internal static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "datetime('now', 'localtime')", RegexOptions.IgnoreCase);
            Match top = Regex.Match(sql, @"\bTOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            return sql;
        }

        private sealed class RpcParameter
        {
            public int Ordinal;
            public string Name;
            public bool IsOutput;
            public object Value;
        }
    }
}
