// Stand-in for SQL Server Management Objects (SMO, Microsoft.SqlServer.Management.Smo and .Common):
// the real package fails to connect under Mono (it needs a Windows DLL). Like SMO, it is a client of
// the server through System.Data.SqlClient; here the server is the stand-in of stubs/SqlServer,
// whose catalog is the tables databases and server_properties of master.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ServerConnection
    {
        private readonly SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();

        private SqlConnection connection;

        /// <summary>
        /// Windows authentication.
        /// </summary>
        public ServerConnection(string serverInstance)
        {
            builder.DataSource = serverInstance;
            builder.IntegratedSecurity = true;
        }

        /// <summary>
        /// SQL Server authentication.
        /// </summary>
        public ServerConnection(string serverInstance, string login, string password)
        {
            builder.DataSource = serverInstance;
            builder.UserID = login;
            builder.Password = password;
        }

        /// <summary>
        /// This starts at 0, which SqlCommand takes as no time limit, while SMO's ServerConnection
        /// defaults to 600 seconds.
        /// </summary>
        public int StatementTimeout { get; set; }

        public int ConnectTimeout
        {
            get { return builder.ConnectTimeout; }
            set { builder.ConnectTimeout = value; }
        }

        public bool IsOpen
        {
            get { return connection != null && connection.State == ConnectionState.Open; }
        }

        public void Connect()
        {
            connection = Open("master");
        }

        public void Disconnect()
        {
            if (connection != null) connection.Close();
            connection = null;
        }

        /// <summary>
        /// Runs a batch in the database, on a connection of its own.
        /// </summary>
        internal void ExecuteNonQuery(string database, string sql)
        {
            using (SqlConnection databaseConnection = Open(database))
            {
                Command(databaseConnection, sql).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs a query in master, connecting first when not open; the values are bound as @p0, @p1, ...
        /// </summary>
        internal List<object[]> ExecuteWithResults(string sql, params object[] values)
        {
            if (!IsOpen) Connect();
            SqlCommand command = Command(connection, sql);
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
            List<object[]> rows = new List<object[]>();
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        private SqlConnection Open(string database)
        {
            SqlConnectionStringBuilder databaseBuilder = new SqlConnectionStringBuilder(builder.ConnectionString);
            databaseBuilder.InitialCatalog = database;
            SqlConnection databaseConnection = new SqlConnection(databaseBuilder.ConnectionString);
            try
            {
                databaseConnection.Open();
            }
            catch (SqlException error)
            {
                throw new ConnectionFailureException("Failed to connect to server " + builder.DataSource + ".", error);
            }
            return databaseConnection;
        }

        private SqlCommand Command(SqlConnection commandConnection, string sql)
        {
            SqlCommand command = new SqlCommand(sql, commandConnection);
            command.CommandTimeout = StatementTimeout;
            return command;
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public enum DeviceType { File = 2 }

    public class Server
    {
        public Server(ServerConnection connection)
        {
            ConnectionContext = connection;
        }

        public ServerConnection ConnectionContext { get; private set; }

        public Information Information
        {
            get { return new Information(this); }
        }

        public Settings Settings
        {
            get { return new Settings(this); }
        }

        public DatabaseCollection Databases
        {
            get { return new DatabaseCollection(this); }
        }

        internal string Property(string name)
        {
            return (string)ConnectionContext.ExecuteWithResults("SELECT value FROM server_properties WHERE name = @p0", name)[0][0];
        }
    }

    public class Information
    {
        internal Information(Server server)
        {
            Version = new Version(server.Property("ProductVersion"));
            Edition = server.Property("Edition");
        }

        public Version Version { get; private set; }

        public string Edition { get; private set; }
    }

    public class Settings
    {
        internal Settings(Server server)
        {
            DefaultFile = server.Property("DefaultFile");
            DefaultLog = server.Property("DefaultLog");
            BackupDirectory = server.Property("BackupDirectory");
        }

        public string DefaultFile { get; private set; }

        public string DefaultLog { get; private set; }

        public string BackupDirectory { get; private set; }
    }

    public class DatabaseCollection : IEnumerable<Database>
    {
        private readonly Server server;

        internal DatabaseCollection(Server server)
        {
            this.server = server;
        }

        /// <summary>
        /// null when the server has no database of that name.
        /// </summary>
        public Database this[string name]
        {
            get { return server.ConnectionContext.ExecuteWithResults("SELECT 1 FROM databases WHERE name = @p0", name).Count > 0 ? new Database(server, name) : null; }
        }

        public IEnumerator<Database> GetEnumerator()
        {
            foreach (object[] row in server.ConnectionContext.ExecuteWithResults("SELECT name FROM databases"))
            {
                yield return new Database(server, (string)row[0]);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Database
    {
        private readonly Server server;

        public Database(Server server, string name)
        {
            this.server = server;
            Name = name;
        }

        public string Name { get; private set; }

        public bool IsSystemObject
        {
            get { return Convert.ToInt32(Catalog()[0]) != 0; }
        }

        public string PrimaryFilePath
        {
            get { return System.IO.Path.GetDirectoryName((string)Catalog()[1]); }
        }

        public List<LogFile> LogFiles
        {
            // This always lists exactly one log file, the catalog's log_file, where SMO lists
            // every log file of the database.
            get { return new List<LogFile> { new LogFile { FileName = (string)Catalog()[2] } }; }
        }

        public void ExecuteNonQuery(string sqlCommand)
        {
            server.ConnectionContext.ExecuteNonQuery(Name, sqlCommand);
        }

        // The database's row of the catalog: is_system, data_file, log_file.
        private object[] Catalog()
        {
            return server.ConnectionContext.ExecuteWithResults("SELECT is_system, data_file, log_file FROM databases WHERE name = @p0", Name)[0];
        }
    }

    public class LogFile
    {
        public string FileName { get; internal set; }
    }

    public class BackupDeviceItem
    {
        public BackupDeviceItem(string name, DeviceType deviceType)
        {
            // The deviceType argument is dropped, while SMO's BackupDeviceItem keeps it in its
            // DeviceType property.
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class RelocateFile
    {
        public RelocateFile(string logicalFileName, string physicalFileName)
        {
            LogicalFileName = logicalFileName;
            PhysicalFileName = physicalFileName;
        }

        public string LogicalFileName { get; private set; }

        public string PhysicalFileName { get; private set; }
    }

    /// <summary>
    /// A backup is an SQLite database file: its data becomes the file of the logical name Database,
    /// and an empty log file the one of Database + "_Log".
    /// </summary>
    public class Restore
    {
        public Restore()
        {
            Devices = new List<BackupDeviceItem>();
            RelocateFiles = new List<RelocateFile>();
        }

        public string Database { get; set; }

        public bool ReplaceDatabase { get; set; }

        public List<BackupDeviceItem> Devices { get; private set; }

        public List<RelocateFile> RelocateFiles { get; private set; }

        public void SqlRestore(Server srv)
        {
            string dataFile = null, logFile = null;
            foreach (RelocateFile file in RelocateFiles)
            {
                if (String.Equals(file.LogicalFileName, Database, StringComparison.OrdinalIgnoreCase)) dataFile = file.PhysicalFileName;
                else if (String.Equals(file.LogicalFileName, Database + "_Log", StringComparison.OrdinalIgnoreCase)) logFile = file.PhysicalFileName;
                else throw new InvalidOperationException("Restore failed for Server: logical file '" + file.LogicalFileName + "' is not part of the backup of " + Database + ".");
            }
            // SMO restores from the backup's own file list, needs no relocation, and throws
            // FailedOperationException when a restore fails. This stub needs both files relocated
            // and exactly one device, and it throws InvalidOperationException.
            if (dataFile == null || logFile == null || Devices.Count != 1)
                throw new InvalidOperationException("Restore failed for Server: one backup file and the files of " + Database + " are needed.");
            if (!ReplaceDatabase && srv.Databases[Database] != null)
                throw new InvalidOperationException("Restore failed for Server: the database " + Database + " already exists.");

            // copy_file is the stand-in server's: it copies the backup (or makes an empty file from
            // NULL) and gives back the file's name as the server keeps it.
            srv.ConnectionContext.ExecuteWithResults("INSERT OR REPLACE INTO databases SELECT @p0, 0, copy_file(@p1, @p2), copy_file(NULL, @p3)",
                Database, Devices[0].Name, dataFile, logFile);
        }
    }

    public class SmoApplication
    {
        /// <summary>
        /// Asks the SQL Browser of 127.0.0.1, the only machine reachable here, for its instances:
        /// the columns are Name, Server, Instance, IsClustered, Version and IsLocal.
        /// </summary>
        public static DataTable EnumAvailableSqlServers(bool localOnly)
        {
            // localOnly is ignored and every row's IsLocal is true, since only the loopback
            // address is asked. SMO searches the network when localOnly is false.
            DataTable servers = new DataTable();
            foreach (string column in new string[] { "Name", "Server", "Instance", "IsClustered", "Version", "IsLocal" })
            {
                // Columns.Add with a name alone makes a string column, so IsClustered and IsLocal
                // hold the text True or False, where SMO's table has Boolean columns.
                servers.Columns.Add(column);
            }
            using (UdpClient browser = new UdpClient())
            {
                browser.Client.ReceiveTimeout = 1000;
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Loopback, 1434);
                byte[] answer;
                try
                {
                    browser.Send(new byte[] { 0x03 }, 1, endPoint);
                    answer = browser.Receive(ref endPoint);
                }
                catch (SocketException)
                {
                    return servers;
                }
                // 0x05, the length, then "ServerName;S;InstanceName;I;IsClustered;No;Version;V;tcp;P;;" for each instance.
                foreach (string instance in Encoding.ASCII.GetString(answer, 3, answer.Length - 3).Split(new string[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Dictionary<string, string> fields = new Dictionary<string, string>();
                    string[] parts = instance.Split(';');
                    for (int i = 0; i + 1 < parts.Length; i += 2) fields[parts[i]] = parts[i + 1];
                    string name = fields["InstanceName"] == "MSSQLSERVER" ? fields["ServerName"] : fields["ServerName"] + @"\" + fields["InstanceName"];
                    servers.Rows.Add(name, fields["ServerName"], fields["InstanceName"], fields["IsClustered"] == "Yes", fields["Version"], true);
                }
            }
            return servers;
        }
    }
}
