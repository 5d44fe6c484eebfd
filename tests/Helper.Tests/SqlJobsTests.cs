/*
 * Runs the SQL jobs against the server that HelperFixture starts; the constructor takes its
 * address and DATA folder. The database and backup files are SQLite files, so Query opens them
 * directly to check what RestoreDatabase and RunScript wrote. Script writes SQL to temp files for
 * the jobs that take a path. Because all tests share one server, GetDatabases returning exactly
 * Archive and Shop depends on no other test restoring a database.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using Mono.Data.Sqlite;
using Xunit;

namespace QuariRo.AndromedaSetup.Tests
{
    /// <summary>
    /// The SQL jobs against the stand-in SQL Server, with the SQL login sa.
    /// </summary>
    [Collection("Helper")]
    public class SqlJobsTests
    {
        private const string Password = HelperFixture.Password;

        private readonly Helper helper = new Helper();

        /// <summary>
        /// The tests expect the server to report and use these Data, Log and Backup folders under
        /// the fixture's DATA folder.
        /// </summary>
        private readonly string server, dataFolder, logFolder, backupFolder;

        public SqlJobsTests(HelperFixture fixture)
        {
            server = fixture.Server;
            dataFolder = Path.Combine(fixture.Data, "Data");
            logFolder = Path.Combine(fixture.Data, "Log");
            backupFolder = Path.Combine(fixture.Data, "Backup");
        }

        /// <summary>
        /// Returns the path of a new temp file holding the SQL. The file is never deleted.
        /// </summary>
        private static string Script(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// Opens the file as a SQLite database, creating it if it is absent, and returns the first
        /// column of the first row.
        /// </summary>
        private static object Query(string databaseFile, string sql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + databaseFile))
            {
                connection.Open();
                return new SqliteCommand(sql, connection).ExecuteScalar();
            }
        }

        [Fact]
        public void ServerJobsDescribeTheServer()
        {
            Assert.Equal("9.0.3042.00", helper.GetSQLVersion(server, "sa", Password, false));
            Assert.Equal("Standard Edition", helper.GetServerType(server, "sa", Password, false));
            // GetInstanceNames lists names in the form machine\instance.
            Assert.Contains(Environment.MachineName + @"\" + HelperFixture.Instance, helper.GetInstanceNames(true));
        }

        [Fact]
        public void RestoredDatabasesAreListedWithTheirPathsAndRunScripts()
        {
            // RestoreDatabase takes the backup's name after the application's folder as it stands.
            string backup = Guid.NewGuid().ToString("N") + ".bak";
            // Creating a table in a new file beside the application makes that file the backup.
            Query(AppDomain.CurrentDomain.BaseDirectory + backup, "CREATE TABLE items(name TEXT); INSERT INTO items VALUES ('pen')");
            helper.RestoreDatabase(server, "sa", Password, false, backup, "Shop", dataFolder, logFolder);
            helper.RestoreDatabase(server, "sa", Password, false, backup, "Archive", dataFolder, logFolder);
            // A missing backup raises SqlException instead of returning a code.
            Assert.Throws<SqlException>(() => helper.RestoreDatabase(server, "sa", Password, false, "missing.bak", "Lost", dataFolder, logFolder));

            // The names come back sorted, Archive before Shop, not in restore order.
            Assert.Equal(new[] { "Archive", "Shop" }, helper.GetDatabases(server, "sa", Password, false));
            // The folders come in the order data, log, backup.
            Assert.Equal(new[] { dataFolder, logFolder, backupFolder }, helper.GetDBPath(server, "sa", Password, false, "Shop"));
            // The restore leaves an empty log file named after the database plus _Log.ldf.
            Assert.Equal(0L, new FileInfo(Path.Combine(logFolder, "Shop_Log.ldf")).Length);

            helper.RunScript(server, "sa", Password, false, "Shop", Script("INSERT INTO items VALUES ('ink');"));
            // The file overload runs against Shop, so pen plus ink makes a count of 2 in Shop.mdf.
            Assert.Equal(2L, Query(Path.Combine(dataFolder, "Shop.mdf"), "SELECT count(*) FROM items"));
            // The array overload takes no database name; the CREATE statement precedes the INSERT
            // that needs its table.
            helper.RunScript(server, "sa", Password, false, new[] { "CREATE TABLE settings(name TEXT);", "INSERT INTO settings VALUES ('a');" });
            Assert.Equal(1, helper.CheckDatabase(server, "sa", Password, false, Script("SELECT count(*) FROM settings")));
        }

        [Fact]
        public void ParseAndRunScriptReturnsItsErrorTypes()
        {
            string script = Script("CREATE TABLE paths(value TEXT);\r\nINSERT INTO paths VALUES ('<PathDataBase>|<PathLog>|<PathBackup>');");
            Assert.Equal(0, helper.ParseAndRunScript(server, "sa", Password, false, script, "", "", ""));
            // With empty path arguments, the job uses the server's own folders, each followed by a
            // backslash.
            string ran = dataFolder + @"\|" + logFolder + @"\|" + backupFolder + @"\";
            Assert.Equal(1, helper.CheckDatabase(server, "sa", Password, false, Script("SELECT count(*) FROM paths WHERE value = '" + ran + "'")));

            // A missing data folder gives 2, a port where no server listens gives 1, and a failing
            // statement gives 10.
            Assert.Equal(2, helper.ParseAndRunScript(server, "sa", Password, false, script, "", Path.Combine(dataFolder, "missing"), ""));
            Assert.Equal(1, helper.ParseAndRunScript("127.0.0.1," + HelperFixture.FreePort(), "sa", Password, false, script, "", "", ""));
            Assert.Equal(10, helper.ParseAndRunScript(server, "sa", Password, false, Script("SELECT * FROM no_such_table"), "", "", ""));
        }

        [Fact]
        public void ParseScriptReplacesEveryPlaceholder()
        {
            string script = Script("<PathBackup>;<PathDataBase>\r\n<PathLog>;<PathWindows>");
            // Each script line becomes one array entry, and <PathWindows> becomes the framework
            // directory.
            Assert.Equal(new[] { "b;d", "l;" + helper.GetFrameworkDirectory() }, helper.ParseScript(script, "b", "d", "l"));
        }

        [Fact]
        public void CheckDatabaseReturnsTheScriptsInt()
        {
            string script = Script("SELECT 6 * 7");
            Assert.Equal(42, helper.CheckDatabase(server, "sa", Password, false, script));
            // The named-instance form localhost\HELPERTEST reaches the same server as the address
            // with its port.
            Assert.Equal(42, helper.CheckDatabase(@"localhost\" + HelperFixture.Instance, "sa", Password, false, script));
            // A wrong password throws SqlException, and a text result throws InvalidCastException,
            // instead of returning a code.
            Assert.Throws<SqlException>(() => helper.CheckDatabase(server, "sa", "wrong", false, script));
            Assert.Throws<InvalidCastException>(() => helper.CheckDatabase(server, "sa", Password, false, Script("SELECT 'forty-two'")));
        }
    }
}
