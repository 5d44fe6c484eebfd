// The setup program's part, in short: it calls the jobs of Helper as a setup does and prints each
// result on a line. Arguments: SQL instance, login, password, install script, check script.
using System;
using QuariRo.AndromedaSetup;

namespace Setup
{
    public static class Program
    {
        /// <summary>
        /// One name serves both QueueExists and CreateQueue, so the queue that is created is the
        /// one just looked for.
        /// </summary>
        private const string QueueName = "AndromedaSetup";

        public static void Main(string[] args)
        {
            // With fewer than three arguments this line throws IndexOutOfRangeException. The
            // program reads args[3] and args[4] only further down, so with three or four arguments
            // the run stops partway, after printing the earlier lines.
            string instance = args[0], login = args[1], password = args[2];
            Helper helper = new Helper();
            Console.WriteLine("GetComputerName: " + helper.GetComputerName());
            Console.WriteLine("GetFrameworkDirectory: " + helper.GetFrameworkDirectory());
            Console.WriteLine("GetIISVersion: " + helper.GetIISVersion());
            Console.WriteLine("GetInstanceNames: " + String.Join(", ", helper.GetInstanceNames(true)));
            // The version string is kept because CheckSqlForSP2 takes it as its input instead of
            // the connection details.
            string version = helper.GetSQLVersion(instance, login, password, false);
            Console.WriteLine("GetSQLVersion: " + version);
            Console.WriteLine("CheckSqlForSP2: " + helper.CheckSqlForSP2(version));
            Console.WriteLine("GetServerType: " + helper.GetServerType(instance, login, password, false));
            Console.WriteLine("ParseAndRunScript: " + helper.ParseAndRunScript(instance, login, password, false, args[3], "", "", ""));
            Console.WriteLine("GetDatabases: " + String.Join(", ", helper.GetDatabases(instance, login, password, false)));
            // The result is kept so that the log entry written at the end can carry it.
            int check = helper.CheckDatabase(instance, login, password, false, args[4]);
            Console.WriteLine("CheckDatabase: " + check);
            Console.WriteLine("MSMQInstalled: " + helper.MSMQInstalled());
            // "." names the local machine. CreateQueue runs only when this gives 1, and any other
            // value skips it.
            int queue = helper.QueueExists(".", QueueName);
            Console.WriteLine("QueueExists: " + queue);
            if (queue == 1) Console.WriteLine("CreateQueue: " + helper.CreateQueue(QueueName));
            helper.AddToLog("Setup", "CheckDatabase returned " + check);
        }
    }
}
