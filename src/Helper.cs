/*
 * Supports an installer by reading the .NET Framework folder and IIS version from the registry,
 * turning version strings into numbers, and rewriting text files. It also logs to a fixed file,
 * adds service dependencies in the registry, inspects running processes, works with SQL Server
 * through SMO and SqlClient, and checks for or creates MSMQ private queues. Most SQL methods build
 * a connection with GetConnection, do one operation and disconnect in the same call.
 * ParseAndRunScript depends on ParseScript, which calls GetFrameworkDirectory to fill its path
 * placeholders. Failures are mostly written through AddToLog, and many methods report results as
 * integer codes instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.DirectoryServices;
using System.Data.SqlClient;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using System.Data;
using System.Management;
using System.Security.Principal;
using System.Messaging;

namespace QuariRo.AndromedaSetup
{
    public class Helper
    {
        /// <summary>
        /// ParseAndRunScript returns these values cast to int; etUnknownError is set to 10, so the
        /// possible codes are 0, 1, 2 and 10.
        /// </summary>
        public enum ErrorTypes { etOK = 0, etConnectionError, etFileOrDirectoryNotExist, etUnknownError = 10 };

        //Имя ветки реестра для получения информации о .NET Frmework
        private const string regFrameworkRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\.NETFramework";

        //Параметр реестра InstallRoot, задает корневую директорию для .NET Frmework
        private const string regFrameworkRootParam = "InstallRoot";

        //Папка .NET Frmework по-умолчанию
        private const string defaultFrameworkPath = @"c:\windows\Microsoft.NET\Framework\";

        /// <summary>
        /// GetFrameworkDirectory appends this directly to InstallRoot, so the result is a valid
        /// path only if the registry value ends with a separator, as defaultFrameworkPath does.
        /// </summary>
        private const string versionFramework = "v2.0.50727";

        //Имя ветки реестра для получения информации о IIS
        private const string regIISRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp";

        //Параметр реестра MajorVersion, задает основой номер версии IIS
        private const string regIISMajorVersionParam = "MajorVersion";

        //Параметр реестра MinorVersion, задает дополнительный (минорный) номер версии IIS
        private const string regIISMinorVersionParam = "MinorVersion";

        /// <summary>
        /// Every AddToLog call appends to this one file, so all runs of the installer add to the
        /// same log.
        /// </summary>
        private const string LogFileName = @"C:\Andromeda_Install.log";

        //Строки для устранения ошибки в .NET 2.0
        private const string startInstallExplorer = "explorer";

        /// <summary>
        /// StartInstallWhithRunDll32 compares process names with this value.
        /// </summary>
        private const string startInstallRundll32 = "rundll32";

        /// <summary>
        /// The line-array RunScript and ParseAndRunScript run their batches here, and
        /// GetSqlConnection uses it as the initial catalog.
        /// </summary>
        private const string masterDatabase = "master";

        /// <summary>
        /// CreateQueue appends the queue name to this prefix, so queues are always created as
        /// private queues on the local machine.
        /// </summary>
        private const string QUEUE_PATH = @".\private$\";

        /// <summary>
        /// The version folder is appended to the InstallRoot value, or to the default folder when
        /// that value is missing under an existing key. Example:
        /// "c:\windows\Microsoft.NET\Framework\" gives
        /// "c:\windows\Microsoft.NET\Framework\v2.0.50727".
        /// </summary>
        public string GetFrameworkDirectory()
        {
            string directory = (string)Registry.GetValue(regFrameworkRoot, regFrameworkRootParam, defaultFrameworkPath);
            return directory + versionFramework;
        }

        public string GetIISVersion()
        {
            // The default 0 covers a missing value, and "?? 0" covers a missing key, where
            // GetValue returns null. The cast to int expects a DWORD value.
            int majorVersion = (int)(Registry.GetValue(regIISRoot, regIISMajorVersionParam, 0) ?? 0);
            int minorVersion = (int)(Registry.GetValue(regIISRoot, regIISMinorVersionParam, 0) ?? 0);
            return String.Format("{0}.{1}.0.0", majorVersion, minorVersion);
        }

        /// <summary>
        /// Always returns four numbers, and parts that are absent stay 0. Example: "9.00.3042"
        /// gives {9, 0, 3042, 0}, and "" gives {0, 0, 0, 0}. Because Split is capped at four parts,
        /// any text after the third dot stays in the fourth part, so "1.2.3.4.5" fails to parse
        /// "4.5". A non-numeric part throws FormatException.
        /// </summary>
        public int[] GetVersion(string stringRepresentation)
        {
            int[] intVersion = new int[4];
            if (stringRepresentation != "")
            {
                String[] stringVersion = stringRepresentation.Split(new char[1] { '.' }, 4); //Максимально возмоное кол-во элементов типа 1.2.3.44444
                for (int i = 0; i < stringVersion.Length; i++)
                { 
                    intVersion[i] = Int32.Parse(stringVersion[i]);
                }
            }
            return intVersion;
        }

        /// <summary>
        /// Reads and writes the whole file in code page 1251, so the file keeps that encoding.
        /// Every occurrence is replaced, even across line breaks.
        /// </summary>
        public void StringReplace(string fileName, string oldValue, string newValue)
        {
            string text = File.ReadAllText(fileName, Encoding.GetEncoding(1251));
            text = text.Replace(oldValue, newValue);
            File.WriteAllText(fileName, text, Encoding.GetEncoding(1251));
        }

        /// <summary>
        /// Replacement runs line by line, so an oldValue that spans a line break never matches. The
        /// file is read with the default encoding detection and written back as UTF-8 with a
        /// byte-order mark, line endings become Environment.NewLine, and a final newline is added.
        /// </summary>
        public void StringReplaceUTF8(string fileName, string oldValue, string newValue)
        {
            string[] lines = File.ReadAllLines(fileName);

            for (int i = 0; i < lines.Length; i++)
						{
                lines[i] = lines[i].Replace(oldValue, newValue);

            }

            File.WriteAllLines(fileName, lines, Encoding.UTF8);
        }


        public string GetComputerName()
        {
            return Environment.MachineName;
        }

        public string[] SortStringArray(string[] arrayToSort)
        {
            // Sorts in place, so the caller's array is reordered too; the returned reference is
            // the same array.
            Array.Sort(arrayToSort);
            return arrayToSort;
        }

        /// <summary>
        /// Tests whether the file can be opened for writing, which is used as a sign that it can be
        /// deleted. Results are 0 when it opens, 1 for another I/O error such as a file held open
        /// by another process, 2 when the file or folder is missing, and 3 when access is denied.
        /// FileNotFoundException and DirectoryNotFoundException derive from IOException, so their
        /// catches must come before the IOException catch or they would return 1.
        /// </summary>
        public int CheckFileForDelete(string filePath)
        {
            FileStream delStream = null;
            try
            {
                // FileMode.Open never creates the file. Exceptions not caught below, such as
                // ArgumentException for a malformed path, reach the caller.
                delStream = new FileStream(filePath, FileMode.Open, FileAccess.Write);
                return 0;
            }
            catch (UnauthorizedAccessException errorUnauthorized)
            {
                AddToLog("CheckFileForDelete", errorUnauthorized.Message);
                return 3;
            }
            catch (FileNotFoundException errorNotFound)
            {
                AddToLog("CheckFileForDelete", errorNotFound.Message);
                return 2;
            }
            catch (DirectoryNotFoundException errorDirectoryNotFaund)
            {
                AddToLog("CheckFileForDelete", errorDirectoryNotFaund.Message);
                return 2;
            }
            catch (IOException errorIO)
            {
                AddToLog("CheckFileForDelete", errorIO.ToString());
                return 1;
            }
            finally
            {
                // The stream exists only on success; closing it in finally releases the file
                // before the caller tries to delete it.
                if (delStream != null)
                {
                    delStream.Close();
                }
            }
        }

        /// <summary>
        /// Each entry is one line of month-day-year and hour:minute:second without zero padding, so
        /// minute 5 appears as "5". Every line is tagged "SqlHelper". An empty LogInfo drops the
        /// middle segment.
        /// </summary>
        public void AddToLog(string LogInfo, string LogString)
        {
            DateTime LogDateTime = DateTime.Now;
            string LogDataString;

            if (LogInfo != "")
            {
                LogDataString = string.Format("{0}-{1}-{2} {3}:{4}:{5}: SqlHelper - {6} - {7}\r\n",
                                  LogDateTime.Month, LogDateTime.Day, LogDateTime.Year, LogDateTime.Hour,
                                  LogDateTime.Minute, LogDateTime.Second, LogInfo, LogString);
            }
            else
            {
                LogDataString = string.Format("{0}-{1}-{2} {3}:{4}:{5}: SqlHelper - {6}\r\n", LogDateTime.Month,
                                  LogDateTime.Day, LogDateTime.Year, LogDateTime.Hour, LogDateTime.Minute,
                                  LogDateTime.Second, LogString);
            }
            // A failed write shows a message box containing the lost entry and is not rethrown, so
            // callers inside catch blocks are not interrupted by a logging failure.
            try
            {
                File.AppendAllText(LogFileName, LogDataString, Encoding.GetEncoding(1251));
            }
            catch (Exception emergencyError)
            {
                MessageBox.Show(String.Format("Andromeda installation helper unexpected error:\r\n{0}\r\n Failed to add string to installation log:\r\n{1}", emergencyError.Message, LogDataString));
            }
        }

        /// <summary>
        /// Adds DependString to the service's DependOnService multi-string value, unless it is
        /// already there. Matching is exact and case-sensitive. All exceptions are logged and
        /// swallowed, so the caller cannot tell whether the write happened.
        /// </summary>
        public void AddDependToService(string ServiceName, string DependString)
        {
            try
            {
                bool isStringExists = false;
                string regKeyPath;

                regKeyPath = "HKEY_LOCAL_MACHINE" + @"\" +
                          @"SYSTEM\CurrentControlSet\Services\" + @"\" + ServiceName;

                // The cast expects a multi-string value; any other value type throws here and goes
                // to the catch.
                string[] serviceDepend = (string[])Microsoft.Win32.Registry.GetValue(regKeyPath, "DependOnService", null);
                if (serviceDepend != null)
                {
                    for (int i = 0; i < serviceDepend.Length; i++)
                    {
                        if (serviceDepend[i] == DependString)
                        {
                            isStringExists = true;
                            break;
                        }
                    }
                    if (!isStringExists)
                    {
                        // The array grows by one and the new name goes in the last slot, so
                        // existing dependencies keep their order.
                        Array.Resize<string>(ref serviceDepend, serviceDepend.Length + 1);
                        serviceDepend[serviceDepend.Length - 1] = DependString;
                        Microsoft.Win32.Registry.SetValue(regKeyPath, "DependOnService", serviceDepend);

                    }
                }
                else
                {
                    // With no existing value, a one-item list is written, and SetValue stores the
                    // string array as a multi-string.
                    serviceDepend = new string[] { DependString };
                    Microsoft.Win32.Registry.SetValue(regKeyPath, "DependOnService", serviceDepend);

                }
            }
            catch (Exception errorAddDependency)
            {
                AddToLog("AddDependToService (" + ServiceName + ", " + DependString + ")", errorAddDependency.ToString());
            }

        }

        /// <summary>
        /// Returns the executable path and main window title of the first process with this name
        /// whose MainModule is readable. If reading any process throws, the search ends and the
        /// fallback result is returned, so later processes are not tried.
        /// </summary>
        public string[] GetProcessInfoByName(string processName)
        {
            Process[] procList;
            try
            {
                procList = Process.GetProcessesByName(processName);

                for (int i = 0; i < procList.Length; i++)
                {
                    if (procList[i].MainModule != null)
                    {
                        return new string[] { procList[i].MainModule.FileName, procList[i].MainWindowTitle };
                    }
                }

            }
            catch (Exception errorGetProcessInfo)
            {
                AddToLog("GetProcessInfoByName (" + processName + ") ", errorGetProcessInfo.ToString());
            }

            // The "not found" result is an array holding one empty string, not an empty array, so
            // callers must test the first element.
            return new string[] { String.Empty };
        }
        /// <summary>
        /// Returns 1 only when at least one process named nameProcess is running and some process
        /// named "rundll32" also exists; otherwise it returns 0. Both process lists are snapshots
        /// taken at the start.
        /// </summary>
        public int StartInstallWhithRunDll32(string nameProcess)
        {
            Process[] procByName = Process.GetProcessesByName(nameProcess);
            Process[] procList = Process.GetProcesses();
            Process curProcess = Process.GetCurrentProcess();
            if (procByName.Length != 0)
            {
                // The current process is looked up in the snapshot before the rundll32 scan
                // begins.
                if (GetProcessByID(procList, curProcess.Id) != null)
                {
                    for (int i = 0; i < procList.Length; i++)
                    {
                        if (procList[i].ProcessName == startInstallRundll32)
                        {
                            return 1;
                        }
                    }
                }
                
            }
            return 0;
            
        }

        /// <summary>
        /// Linear search of a snapshot; returns null when no process has that id.
        /// </summary>
        private static Process GetProcessByID(Process[] procList, int id)
        {
            for (int i = 0; i < procList.Length; i++)
            {
                if (procList[i].Id == id)
                {
                    return procList[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Walks up the parent chain by reading ParentProcessId from WMI win32_process for each id
        /// in turn. A message box shows each ancestor's name. The loop has no exit condition. It
        /// ends only through an exception, such as WMI failing to find the id, or a parent missing
        /// from procList making tempProcess null. That exception is swallowed and the ancestors
        /// gathered so far are returned.
        /// </summary>
        private static List<Process> GetParentProcesses(int Id, Process[] procList)
        {
            List<Process> pr = new List<Process>();
            Process tempProcess = null;
            int pId = Id;
            try
            {
             
                while (true)
                {
                    using (ManagementObject mo = new ManagementObject("win32_process.handle='" + pId.ToString() + "'"))
                    {
                        mo.Get();
                        pId = Convert.ToInt32(mo["ParentProcessId"]);
                        tempProcess = GetProcessByID(procList, pId);
                        MessageBox.Show(String.Format("PNAME={0}", tempProcess.ProcessName));
                        pr.Add(tempProcess);
                    }
                }
            }
            catch (Exception)
            {
            }

            return pr;
        }

        /// <summary>
        /// Example: a server version 9.0.3042 gives "9.0.3042.00". ToString(3) keeps three parts
        /// and does not pad the minor number.
        /// </summary>
        public string GetSQLVersion(string instanceName, string login, string password, bool isWindowsAuthenification)
        {
            ServerConnection connection = GetConnection(instanceName, login, password, isWindowsAuthenification);
            Server sqlServer = new Server(connection);
            // A timeout of 0 means the connection waits without limit. It is set before the
            // Information property is first read, which opens the connection.
            sqlServer.ConnectionContext.ConnectTimeout = 0;

            string result = sqlServer.Information.Version.ToString(3) + ".00";
            connection.Disconnect();

            return result;
        }

        /// <summary>
        /// Results are always filtered to SQL Server 2005 SP2 or later and sorted with the default
        /// culture-aware string comparer.
        /// </summary>
        public string[] GetInstanceNames(bool isLocal)
        {
            List<string> namesList = GetSQLInstanceNames(isLocal, true);
            string[] names = new string[namesList.Count];
            namesList.CopyTo(names);
            System.Array.Sort(names);

            return names;
        }

        /// <summary>
        /// Enumerates SQL Server instances through SMO, visible on the network or local only
        /// depending on isLocal. Column 0 of each row is used as the name and column 4 as the
        /// version.
        /// </summary>
        private List<string> GetSQLInstanceNames(bool isLocal, bool isCheckForSP2)
        {
            DataTable servers = SmoApplication.EnumAvailableSqlServers(isLocal);

            List<string> instanceNames = new List<string>();
            foreach (DataRow drServer in servers.Rows)
            {
                // With the filter on, only the name is kept. With the filter off, six columns are
                // joined with " - " for display.
                if (isCheckForSP2)
                {
                    if (CheckSqlForSP2(drServer[4].ToString()))
                    {
                        instanceNames.Add(drServer[0].ToString());
                    }
                }
                else
                {
                    instanceNames.Add(drServer[0].ToString() + " - " + drServer[1].ToString() + " - " + drServer[2].ToString() + " - " + drServer[3].ToString() + " - " + drServer[4].ToString() + " - " + drServer[5].ToString());
                }                
            }
            return instanceNames;
        }

        /// <summary>
        /// GetVersion parses the string again for each part. A non-numeric part throws
        /// FormatException to the caller, and an empty version gives zeros, which fails the check.
        /// </summary>
        public bool CheckSqlForSP2(string version)
        {
            int majorVersion = 9; //SQL2005
            int buildVersion = 3042; //Build for SP2
            // Only the major number and the build (index 2) are compared, and the minor number is
            // ignored. "9.00.3042.00" and later builds such as "9.00.4035" pass, while "9.00.2047" or
            // "10.0.3042" does not.
            return ((GetVersion(version)[0] == majorVersion) && (GetVersion(version)[2] >= buildVersion));
        }

        /// <summary>
        /// Returns the edition text that SMO reports and closes the connection after the single
        /// read.
        /// </summary>
        public string GetServerType(string instanceName, string login, string password, bool isWindowsAuthenification)
        {
            ServerConnection connection = GetConnection(instanceName, login, password, isWindowsAuthenification);
            Server sqlServer = new Server(connection);

            string result = sqlServer.Information.Edition;
            connection.Disconnect();

            return result;
        }

        /// <summary>
        /// Layout of the result: [0] is the primary data path, [1..n] are the folders of the n log
        /// files, and the last entry is the server backup folder. Example: a database with one log
        /// file gives a three-item array. The log entries hold folders only, because
        /// GetDirectoryName removes the file name.
        /// </summary>
        public string[] GetDBPath(string instanceName, string login, string password, bool isWindowsAuthenification, string databaseName)
        {
            ServerConnection connection = GetConnection(instanceName, login, password, isWindowsAuthenification);
            Server sqlServer = new Server(connection);

            Database db = sqlServer.Databases[databaseName];
            string[] result = new string[db.LogFiles.Count + 2];
            result[0] = db.PrimaryFilePath;

            int i = 1;
            foreach (LogFile logFile in db.LogFiles)
            {
                result[i] = System.IO.Path.GetDirectoryName(logFile.FileName);
                i++;
            }

            // After the loop, i equals LogFiles.Count + 1, the last slot of the array.
            result[i] = sqlServer.Settings.BackupDirectory;
            connection.Disconnect();

            return result;
        }

        /// <summary>
        /// Lists only non-system databases and sorts them, so master, model, msdb and tempdb are
        /// not included.
        /// </summary>
        public string[] GetDatabases(string instanceName, string login, string password, bool isWindowsAuthenification)
        {
            ServerConnection connection = GetConnection(instanceName, login, password, isWindowsAuthenification);
            Server sqlServer = new Server(connection);

            List<string> databasesList = new List<string>();
            foreach (Database database in sqlServer.Databases)
            {
                if (!database.IsSystemObject)
                {
                    databasesList.Add(database.Name);
                }
            }
            connection.Disconnect();

            string[] databases = new string[databasesList.Count];
            databasesList.CopyTo(databases);
            Array.Sort(databases);

            return databases;
        }

        public void RunScript(string instanceName, string login, string password, bool isWindowsAuthenification, string database, string fileName)
        {
            // The file is read as code page 1251 before any connection is created, so a missing
            // file throws without connecting.
            string fileContent = File.ReadAllText(fileName, System.Text.Encoding.GetEncoding(1251));

            ServerConnection connection = GetConnection(instanceName, login, password, isWindowsAuthenification);
            try
            {
                Server sqlServer = new Server(connection);
                Database db = new Database(sqlServer, database);
                // The whole file goes to the server as one call. Errors are logged with the file
                // name and rethrown, and the finally block always disconnects.
                db.ExecuteNonQuery(fileContent);
            }
            catch (Exception errorRun)
            {
                AddToLog("RunScript (" + fileName + ")", errorRun.ToString());
                throw;
            }
            finally
            {
                connection.Disconnect();
            }
        }

        /// <summary>
        /// Joins the lines with newlines and runs them as a single call against master. The log
        /// entry on failure contains the full script text.
        /// </summary>
        public void RunScript(string instanceName, string login, string password, bool isWindowsAuthenification, string[] lines)
        {
            StringBuilder builder = new StringBuilder();

            foreach (string line in lines)
            {
                builder.AppendLine(line);
            } 

                ServerConnection connection = GetConnection(instanceName, login, password, isWindowsAuthenification);
                {
                    try
                    {
                        Server sqlServer = new Server(connection);
                        Database db = new Database(sqlServer, masterDatabase);
                        db.ExecuteNonQuery(builder.ToString());
                    }
                    catch (Exception errorRun)
                    {
                        AddToLog("RunScript (" + builder.ToString() + ")", errorRun.ToString());
                        throw;
                    }
                    finally
                    {
                        connection.Disconnect();
                    }
                }
            
        }

        /// <summary>
        /// Restores a backup over dbName, replacing any existing database, and moves its files. The
        /// logical file names in the backup must be dbName and dbName_Log for the relocation to
        /// apply. Example: dbName "Sales" with filePath "D:\Data" gives "D:\Data\Sales.mdf".
        /// </summary>
        public void RestoreDatabase(string instanceName, string login, string password, bool isWindowsAuthenification, string restoreFile, string dbName, string filePath, string logPath)
        {
            ServerConnection connection = GetConnection(instanceName, login, password, isWindowsAuthenification);
            Server sqlServer = new Server(connection);
            string databaseFile = string.Format(filePath + @"\{0}.mdf", dbName);
            string logFile = string.Format(logPath + @"\{0}_Log.ldf", dbName);

            // BaseDirectory ends with a separator, so restoreFile is a path relative to the
            // application folder.
            BackupDeviceItem restoreFromFile = new BackupDeviceItem(AppDomain.CurrentDomain.BaseDirectory + restoreFile, DeviceType.File);
            Restore res = new Restore();
            res.ReplaceDatabase = true;
            res.Database = dbName;
            res.Devices.Add(restoreFromFile);
            RelocateFile rf = new RelocateFile(dbName, databaseFile);
            RelocateFile rl = new RelocateFile(dbName + "_Log", logFile);
            res.RelocateFiles.Add(rf);
            res.RelocateFiles.Add(rl);

            try
            {
                // The restore runs on the server, which reads the backup and writes the relocated
                // files with its own file-system access.
                res.SqlRestore(sqlServer);
            }
            finally
            {
                connection.Disconnect();
            }
        }

        /// <summary>
        /// Connects, fills in any missing paths, checks that the folders exist, replaces
        /// placeholders in the script and runs it on master. The codes are 0 on success, 1 when the
        /// connection fails, 2 when a folder is missing, and 10 for any other error. Only the 1 and
        /// 10 cases are logged; a missing folder returns 2 without a log entry.
        /// </summary>
        public int ParseAndRunScript(string instanceName, string login, string password, bool isWindowsAuthenification, string pathScript, string pathBackup, string pathDatabase, string pathLog)
        {
            ServerConnection connection = GetConnection(instanceName, login, password, isWindowsAuthenification);

            try
            {
                // Connecting explicitly makes a connection failure appear here as
                // ConnectionFailureException, which the first catch turns into code 1.
                connection.Connect();
                if (!connection.IsOpen) return (int)ErrorTypes.etConnectionError;

                Server sqlServer = new Server(connection);
                Database db = new Database(sqlServer, masterDatabase);

                //Устанавливаем директорию для базы данных и лога по-умолчанию, если не передавалось других значений
                if (pathDatabase == null || pathDatabase == string.Empty) pathDatabase = sqlServer.Settings.DefaultFile + @"\" ;
                // Null and empty are both treated as unset. Server defaults get a trailing
                // separator, but paths supplied by the caller are used as given.
                if (pathLog == null || pathLog == string.Empty) pathLog = sqlServer.Settings.DefaultLog + @"\";
                if (pathBackup == null || pathBackup == string.Empty) pathBackup = sqlServer.Settings.BackupDirectory + @"\"; 

                //Проверяем путь к файлам, если путь некорректный не создаем базу данных
                if(!Directory.Exists(pathDatabase) || !Directory.Exists(pathLog) || !Directory.Exists(pathBackup))
                  return (int)ErrorTypes.etFileOrDirectoryNotExist;

                // The folder check uses the file system of the machine running this code, so for a
                // remote server the paths are checked only against local folders.
                StringBuilder builder = new StringBuilder();

                foreach (string line in ParseScript(pathScript, pathBackup, pathDatabase, pathLog))
                {
                    builder.AppendLine(line);
                }

                // Lines are rejoined with newlines and sent as one batch.
                db.ExecuteNonQuery(builder.ToString());

                return (int)ErrorTypes.etOK;
            }
            catch (ConnectionFailureException errorConnection)
            {
                AddToLog("ParseAndRunScript (" + pathScript + ")", errorConnection.ToString());
                return (int)ErrorTypes.etConnectionError;
            }
            catch (Exception errorRun)
            {
                AddToLog("ParseAndRunScript (" + pathScript + ")", errorRun.ToString());
                return (int)ErrorTypes.etUnknownError;
            }
            finally
            {
                // Disconnects only when the connection is open, so early returns and failed
                // connects also pass through here.
                if (connection != null && connection.IsOpen) connection.Disconnect();
            }
        }

        /// <summary>
        /// Replaces the placeholders &lt;PathBackup&gt;, &lt;PathDataBase&gt;, &lt;PathLog&gt; and
        /// &lt;PathWindows&gt; in every line of the script, which is read as code page 1251.
        /// Matching is case-sensitive. Replacement values are inserted as they are, so a script
        /// line "&lt;PathBackup&gt;db.bak" with "E:\Backup\" gives "E:\Backup\db.bak". Because of
        /// this, each path must end with a separator. ParseAndRunScript's server defaults do.
        /// </summary>
        public string[] ParseScript(string pathScript, string pathBackup, string pathDatabase, string pathLog)
        {
            string[] patterns = { @"<PathBackup>", @"<PathDataBase>", @"<PathLog>", @"<PathWindows>" };
            // GetFrameworkDirectory is read once per call and used for every <PathWindows>.
            string[] replaceStrings = { pathBackup, pathDatabase, pathLog, GetFrameworkDirectory() };
            string[] script = File.ReadAllLines(pathScript, System.Text.Encoding.GetEncoding(1251));

            //Заменяем пути в файле скрипта на переданные в параметрах
            for (int i = 0; i < script.Length; i++)
            {
                for (int j = 0; j < patterns.Length; j++)
                {
                    script[i] = script[i].Replace(patterns[j], replaceStrings[j]);
                }
            }

            return script;
        }

        /// <summary>
        /// Runs the script on master and returns the first column of the first row as an int. A
        /// null result or a non-int value throws. The error is logged and rethrown, and the finally
        /// block closes the connection. Unlike the other script readers, this one reads the file
        /// with the default encoding, not code page 1251.
        /// </summary>
        public int CheckDatabase(string instanceName, string login, string password, bool isWindowsAuthenification, string pathScript)
        {
            SqlConnection connection = GetSqlConnection(instanceName, login, password, isWindowsAuthenification);
            try
            {
                string prepareDatabase = File.ReadAllText(pathScript);

                SqlCommand command = new SqlCommand(prepareDatabase, connection);
                connection.Open();
                int result = (int)command.ExecuteScalar();

                return result;
            }
            catch (Exception errResult)
            {
                AddToLog("CheckDatabase (" + pathScript + ")", errResult.ToString());
                throw errResult;
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Turns null arguments into empty strings. Windows authentication uses only the instance
        /// name. StatementTimeout 0 removes the command time limit, so long scripts and restores
        /// run to completion.
        /// </summary>
        private ServerConnection GetConnection(string instanceName, string login, string password, bool isWindowsAuthenification)
        {
            if (instanceName == null) instanceName = "";
            if (login == null) login = "";
            if (password == null) password = "";

            if (isWindowsAuthenification)
            {
                ServerConnection connection = new ServerConnection(instanceName);
                connection.StatementTimeout = 0;
                return connection;
            }
            else
            {
                ServerConnection connection = new ServerConnection(instanceName, login, password);
                connection.StatementTimeout = 0;
                return connection;
            }
        }

        /// <summary>
        /// Builds a SqlClient connection to master without opening it; the caller opens and closes
        /// it. With IntegratedSecurity set, Windows authentication is used even though the login
        /// and password are also placed in the string.
        /// </summary>
        private SqlConnection GetSqlConnection(string instanceName, string login, string password, bool isWindowsAuthenification)
        {
            if (instanceName == null) instanceName = "";
            if (login == null) login = "";
            if (password == null) password = "";

            SqlConnectionStringBuilder conString = new SqlConnectionStringBuilder();
            conString.DataSource = instanceName;
            conString.InitialCatalog = masterDatabase;
            conString.Password = password;
            conString.UserID = login;
            conString.IntegratedSecurity = isWindowsAuthenification;

            return new SqlConnection(conString.ToString());
        }

        /// <summary>
        /// Returns 0 when local private queues can be listed and 1 when that fails with an
        /// InvalidOperationException from System.Messaging. An InvalidOperationException from any
        /// other source is logged but still returns 0, and other exception types reach the caller.
        /// </summary>
        public int MSMQInstalled()
        {
            try
            {
                System.Messaging.MessageQueue.GetPrivateQueuesByMachine("localhost");
            }
            catch (InvalidOperationException err)
            {
                AddToLog("MSMQInstalled", err.ToString());
                if (err.Source == "System.Messaging")
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns true when the current domain can be resolved, and false, with a log entry, only
        /// on ActiveDirectoryOperationException.
        /// </summary>
        private bool CheckForDomain()
        {
            try
            {
                System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain();
            }
            catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryOperationException err)
            {
                AddToLog("CheckForDomain", err.ToString());
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Returns 1 without doing anything when MSMQ is not available. Otherwise it creates the
        /// private queue and returns 0. Create throws when the queue already exists, and that
        /// exception reaches the caller. Permissions are granted only when the machine is in a
        /// domain.
        /// </summary>
        public int CreateQueue(string QueueName) 
        {
            
            if (MSMQInstalled() == 0)
            {
                System.Messaging.MessageQueue.Create(QUEUE_PATH + QueueName);


                if (CheckForDomain())
                {
                    // Open the queue.
                    System.Messaging.MessageQueue q = new System.Messaging.MessageQueue(QUEUE_PATH + QueueName);

                    // The name is resolved from the well-known World SID, so it is correct on
                    // systems where the Everyone group has a localized name.
                    string everyonesAccountName = (new SecurityIdentifier(WellKnownSidType.WorldSid, null)).Translate(typeof(NTAccount)).ToString();

                    // Everyone may receive and peek messages. No send right is granted here.
                    q.SetPermissions(everyonesAccountName, MessageQueueAccessRights.ReceiveMessage, AccessControlEntryType.Allow);
                    q.SetPermissions(everyonesAccountName, MessageQueueAccessRights.PeekMessage, AccessControlEntryType.Allow);

                }
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Returns 0 when a private queue named queueName exists on queueServer, 1 when it does
        /// not, and 2 if listing fails (logged).
        /// </summary>
        public int QueueExists(string queueServer, string queueName)
        {
            try
            {
                MessageQueue[] MessageQueues = MessageQueue.GetPrivateQueuesByMachine(queueServer);

                foreach (MessageQueue Queue in MessageQueues)
                {
                    // Private queue names have the form "private$\name"; Substring(9) removes the
                    // nine characters of "private$\" before an exact, case-sensitive comparison.
                    if (String.Equals(Queue.QueueName.Substring(9), queueName))
                    {
                        return 0; //Такая очередь уже есть
                    }
                }

                return 1; //Такой очереди в системе еще нет
            }
            catch (Exception err)
            {
                AddToLog("QueueExists", err.ToString());
                return 2; //Ошибка
            }

        }

 
    }
}
