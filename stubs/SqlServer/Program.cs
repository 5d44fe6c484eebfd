// Stand-in for SQL Server 2005, which can't be had on these machines: a small server that speaks
// TDS on 127.0.0.1:PORT as Mono's System.Data.SqlClient does, and answers as the SQL Browser on UDP
// 127.0.0.1:1434. SQLite does the SQL work: every database is an SQLite file and batches are
// SQLite's SQL; master holds the catalog, the tables databases and server_properties.
// Start: mono SqlServer.exe DATA PORT PASSWORD [INSTANCE [VERSION]]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        internal static string Password, Instance, Version, Master;

        internal static int Port;

        public static void Main(string[] args)
        {
            string data = Path.GetFullPath(args[0]);
            Port = Int32.Parse(args[1]);
            Password = args[2];
            Instance = args.Length > 3 ? args[3] : "MSSQLSERVER";
            Version = args.Length > 4 ? args[4] : "9.00.3042.00";
            string dataFolder = Path.Combine(data, "Data"), logFolder = Path.Combine(data, "Log"), backupFolder = Path.Combine(data, "Backup");
            foreach (string folder in new string[] { dataFolder, logFolder, backupFolder }) Directory.CreateDirectory(folder);
            Master = Path.Combine(dataFolder, "master.mdf");

            SqliteFunction.RegisterFunction(typeof(CopyFile));
            using (SqliteConnection master = Open(Master))
            {
                Scalar(master, "CREATE TABLE IF NOT EXISTS databases(name TEXT PRIMARY KEY COLLATE NOCASE, is_system INTEGER, data_file TEXT, log_file TEXT);"
                    + "CREATE TABLE IF NOT EXISTS server_properties(name TEXT PRIMARY KEY, value TEXT)");
                foreach (string name in new string[] { "master", "model", "msdb", "tempdb" })
                    Scalar(master, "INSERT OR IGNORE INTO databases VALUES (@p0, 1, @p1, @p2)", name, Path.Combine(dataFolder, name + ".mdf"), Path.Combine(logFolder, name + "_log.ldf"));
                // Edition is always Standard Edition here, while SQL Server reports the edition it
                // was installed as.
                string[] properties = { "ProductVersion", Version, "Edition", "Standard Edition", "DefaultFile", dataFolder, "DefaultLog", logFolder, "BackupDirectory", backupFolder };
                for (int i = 0; i < properties.Length; i += 2)
                    Scalar(master, "INSERT OR REPLACE INTO server_properties VALUES (@p0, @p1)", properties[i], properties[i + 1]);
            }

            new Thread(Browser) { IsBackground = true }.Start();
            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Console.WriteLine("SQL Server {0} ({1}) listening on 127.0.0.1:{2}", Instance, Version, Port);
            while (true)
            {
                new Thread(new Session(listener.AcceptTcpClient()).Run) { IsBackground = true }.Start();
            }
        }

        internal static SqliteConnection Open(string file)
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
            return connection;
        }

        internal static object Scalar(SqliteConnection connection, string sql, params object[] values)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++) command.Parameters.Add(new SqliteParameter("@p" + i, values[i]));
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The data file of a database in the catalog, or null.
        /// </summary>
        internal static string DataFile(string database)
        {
            using (SqliteConnection master = Open(Master))
            {
                return Scalar(master, "SELECT data_file FROM databases WHERE name = @p0", database) as string;
            }
        }

        // The SQL Browser: 0x02 and 0x03 ask for every instance, 0x04 for the one named after it.
        private static void Browser()
        {
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434)))
            {
                while (true)
                {
                    IPEndPoint client = null;
                    byte[] request = udp.Receive(ref client);
                    if (request[0] == 2 || request[0] == 3 || request[0] == 4
                        && String.Equals(Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0'), Instance, StringComparison.OrdinalIgnoreCase))
                    {
                        byte[] text = Encoding.ASCII.GetBytes(String.Format("ServerName;{0};InstanceName;{1};IsClustered;No;Version;{2};tcp;{3};;",
                            Environment.MachineName, Instance, Version, Port));
                        byte[] answer = new byte[text.Length + 3];
                        answer[0] = 5;
                        answer[1] = (byte)text.Length;
                        answer[2] = (byte)(text.Length >> 8);
                        text.CopyTo(answer, 3);
                        udp.Send(answer, answer.Length, client);
                    }
                }
            }
        }
    }

    /// <summary>
    /// copy_file(backup, target) restores an SQLite file onto the target, or makes the target an
    /// empty file when the backup is NULL, and gives back the target's name. A backslash in a name
    /// is a folder separator, as on the Windows server that this stands in for.
    /// </summary>
    [SqliteFunction(Name = "copy_file", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class CopyFile : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            try
            {
                string target = ((string)args[1]).Replace('\\', '/');
                if (args[0] is DBNull) File.WriteAllBytes(target, new byte[0]);
                else File.Copy(((string)args[0]).Replace('\\', '/'), target, true);
                return target;
            }
            catch (Exception error)
            {
                return error;
            }
        }
    }

    /// <summary>
    /// One client connection: TDS messages in, token streams out.
    /// </summary>
    public class Session
    {
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient client;

        private readonly NetworkStream stream;

        private SqliteConnection database;

        private MemoryStream reply;

        private BinaryWriter writer;

        public Session(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = Read(out type)) != null)
                {
                    writer = new BinaryWriter(reply = new MemoryStream());
                    try
                    {
                        // Any other message type, such as an attention or a transaction manager
                        // request, gets a reply with no tokens, where SQL Server acts on it.
                        if (type == 0x12) PreLogin();
                        else if (type == 0x10) Login(message);
                        else if (type == 0x01) Execute(Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)), new List<SqliteParameter>());
                        else if (type == 0x03) Rpc(message);
                    }
                    catch (Exception error)
                    {
                        writer = new BinaryWriter(reply = new MemoryStream());
                        // Every failure becomes error 50000 at severity 16 with the exception's
                        // message, not SQL Server's own error number and severity.
                        Error(50000, 16, error.Message);
                    }
                    Send();
                    // A failed login ends the session.
                    if (type == 0x10 && database == null) break;
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                client.Close();
                if (database != null) database.Close();
            }
        }

        // A message is one or more packets: an 8-byte header (type, status with 0x01 on the last,
        // length big-endian), then the data.
        private byte[] Read(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!Fill(header)) return null;
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(data)) return null;
                message.Write(data, 0, data.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private bool Fill(byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            }
            return true;
        }

        private void Send()
        {
            byte[] data = reply.ToArray();
            int offset = 0;
            do
            {
                // Packets carry at most 4088 bytes of data, 4096 with the header, whatever packet
                // size the client asked for at login; SQL Server sends in the negotiated size.
                int length = Math.Min(data.Length - offset, 4088);
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length == data.Length ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = 1;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < data.Length);
        }

        private static byte[] VersionBytes()
        {
            Version version = new Version(Program.Version);
            return new byte[] { (byte)version.Major, (byte)version.Minor, (byte)(version.Build >> 8), (byte)version.Build };
        }

        // Options VERSION, ENCRYPTION (2: not supported), INSTOPT and MARS, each an offset and a
        // length big-endian, then their data.
        private void PreLogin()
        {
            writer.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF });
            writer.Write(VersionBytes());
            writer.Write(new byte[] { 0, 0, 2, 0, 0 });
        }

        // LOGIN7: offsets and lengths (in characters) of its strings from byte 36 on; the password
        // has each byte's halves swapped and XORed with 0xA5.
        private void Login(byte[] login)
        {
            string user = Field(login, 40), databaseName = Field(login, 68);
            byte[] password = new byte[BitConverter.ToUInt16(login, 46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int value = login[BitConverter.ToUInt16(login, 44) + i] ^ 0xA5;
                password[i] = (byte)(value << 4 | value >> 4);
            }
            if (databaseName == "") databaseName = "master";

            // Only the login sa with the password given at start gets in. Other logins, and
            // Windows authentication, which SQL Server also accepts, always fail here.
            if (!String.Equals(user, "sa", StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(password) != Program.Password)
            {
                Error(18456, 14, "Login failed for user '" + user + "'.");
                return;
            }
            string file = Program.DataFile(databaseName);
            if (file == null)
            {
                Error(4060, 11, "Cannot open database \"" + databaseName + "\" requested by the login. The login failed.");
                return;
            }
            database = Program.Open(file);

            // SQL Server's login reply also carries a packet size change and informational
            // messages. This one sends only the database, the collation and the login
            // acknowledgement.
            Token(0xE3, body => { body.Write((byte)1); BVarChar(body, databaseName); BVarChar(body, ""); });
            Token(0xE3, body => { body.Write((byte)7); body.Write((byte)Collation.Length); body.Write(Collation); body.Write((byte)0); });
            Token(0xAD, body => { body.Write((byte)1); body.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(body, "Microsoft SQL Server"); body.Write(VersionBytes()); });
            Done(0, 0);
        }

        private static string Field(byte[] login, int position)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, position), BitConverter.ToUInt16(login, position + 2) * 2);
        }

        // RPC sp_executesql (procedure 10): the statement, the declaration of its parameters, then
        // the parameters.
        private void Rpc(byte[] message)
        {
            int position = BitConverter.ToInt32(message, 0);
            int nameLength = BitConverter.ToUInt16(message, position);
            string procedure = nameLength == 0xFFFF ? (BitConverter.ToUInt16(message, position + 2) == 10 ? "sp_executesql" : "")
                : Encoding.Unicode.GetString(message, position + 2, nameLength * 2);
            if (!String.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only sp_executesql can be called.");
            position += (nameLength == 0xFFFF ? 4 : 2 + nameLength * 2) + 2;

            string sql = null;
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            for (int index = 0; position < message.Length; index++)
            {
                string name = Encoding.Unicode.GetString(message, position + 1, message[position] * 2);
                position += 1 + message[position] * 2 + 1;
                object value = Value(message, ref position);
                // The second parameter, the declaration of the others' types, is read and dropped.
                // SQLite binds the values by name as they come, where SQL Server checks them
                // against the declaration.
                if (index == 0) sql = (string)value;
                else if (index > 1) parameters.Add(new SqliteParameter(name, value));
            }
            Execute(sql, parameters);
        }

        // A parameter's value: INTN, or NVARCHAR (its length in bytes, or in chunks when its
        // maximum length is 0xFFFF).
        private static object Value(byte[] message, ref int position)
        {
            byte type = message[position++];
            if (type == 0x26)
            {
                int length = message[position + 1];
                position += 2 + length;
                if (length == 0) return DBNull.Value;
                return length == 4 ? (object)BitConverter.ToInt32(message, position - 4) : BitConverter.ToInt64(message, position - 8);
            }
            if (type != 0xE7) throw new NotSupportedException("Parameters of type 0x" + type.ToString("X2") + " are not supported.");

            int maximum = BitConverter.ToUInt16(message, position);
            position += 7;
            if (maximum != 0xFFFF)
            {
                int length = BitConverter.ToUInt16(message, position);
                position += 2;
                if (length == 0xFFFF) return DBNull.Value;
                position += length;
                return Encoding.Unicode.GetString(message, position - length, length);
            }
            bool isNull = BitConverter.ToUInt64(message, position) == UInt64.MaxValue;
            position += 8;
            if (isNull) return DBNull.Value;
            MemoryStream text = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(message, position)) != 0; position += 4 + chunk)
            {
                text.Write(message, position + 4, chunk);
            }
            position += 4;
            return Encoding.Unicode.GetString(text.ToArray());
        }

        private void Execute(string sql, List<SqliteParameter> parameters)
        {
            using (SqliteCommand command = new SqliteCommand(sql, database))
            {
                foreach (SqliteParameter parameter in parameters) command.Parameters.Add(parameter);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0) ResultSet(reader);
                    } while (reader.NextResult());
                    int affected = reader.RecordsAffected;
                    // The whole batch ends with one DONE, whose count is SQLite's affected-row
                    // total, where SQL Server sends a DONE for each statement.
                    Done(affected < 0 ? 0 : 0x10, Math.Max(affected, 0));
                }
            }
        }

        // COLMETADATA, ROWs and DONE. A column is int (4) while every value fits in 32 bits, bigint (8)
        // while every value is an integer, else nvarchar(max) (0); NULL fits each.
        private void ResultSet(SqliteDataReader reader)
        {
            byte[] types = new byte[reader.FieldCount];
            // A column's type comes from the values it holds, not from a declared type as in SQL
            // Server. So an empty result gives int columns, and a REAL value is sent as text.
            for (int i = 0; i < types.Length; i++) types[i] = 4;
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[types.Length];
                reader.GetValues(row);
                for (int i = 0; i < types.Length; i++)
                {
                    TypeCode code = Convert.GetTypeCode(row[i]);
                    if (code >= TypeCode.SByte && code <= TypeCode.Int64)
                    {
                        long value = Convert.ToInt64(row[i]);
                        row[i] = value;
                        if (types[i] == 4 && value != (int)value) types[i] = 8;
                    }
                    else if (code != TypeCode.DBNull)
                    {
                        row[i] = Convert.ToString(row[i], CultureInfo.InvariantCulture);
                        types[i] = 0;
                    }
                }
                rows.Add(row);
            }

            writer.Write((byte)0x81);
            writer.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                writer.Write(0);
                // Every column is flagged nullable, whatever SQLite's schema says.
                writer.Write((ushort)1);
                if (types[i] == 0)
                {
                    writer.Write((byte)0xE7);
                    writer.Write((ushort)0xFFFF);
                    writer.Write(Collation);
                }
                else
                {
                    writer.Write((byte)0x26);
                    writer.Write(types[i]);
                }
                BVarChar(writer, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                writer.Write((byte)0xD1);
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i] == 0 && row[i] is DBNull) writer.Write(UInt64.MaxValue);
                    else if (types[i] == 0)
                    {
                        byte[] text = Encoding.Unicode.GetBytes((string)row[i]);
                        writer.Write((long)text.Length);
                        if (text.Length > 0)
                        {
                            writer.Write(text.Length);
                            writer.Write(text);
                        }
                        writer.Write(0);
                    }
                    else if (row[i] is DBNull) writer.Write((byte)0);
                    else
                    {
                        writer.Write(types[i]);
                        if (types[i] == 4) writer.Write((int)(long)row[i]);
                        else writer.Write((long)row[i]);
                    }
                }
            }
            Done(0x11, rows.Count);
        }

        private void Token(byte token, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            write(new BinaryWriter(body));
            writer.Write(token);
            writer.Write((ushort)body.Length);
            writer.Write(body.ToArray());
        }

        private void Error(int number, byte severity, string message)
        {
            Token(0xAA, body =>
            {
                body.Write(number);
                // State and line number are always 1, not the ones SQL Server reports for the
                // failing statement.
                body.Write((byte)1);
                body.Write(severity);
                body.Write((ushort)message.Length);
                body.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(body, Environment.MachineName);
                BVarChar(body, "");
                body.Write(1);
            });
            Done(2, 0);
        }

        // DONE: status (0x01 more, 0x02 error, 0x10 count), the current command, the row count.
        private void Done(int status, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write((ushort)status);
            writer.Write((ushort)0);
            writer.Write(count);
        }

        private static void BVarChar(BinaryWriter body, string text)
        {
            body.Write((byte)text.Length);
            body.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
