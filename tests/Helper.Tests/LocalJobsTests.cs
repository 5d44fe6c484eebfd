/*
 * Checks the Helper jobs that need no SQL server: registry lookups, service dependencies, version
 * parsing, file rewriting, delete checks, the install log, sorting and process lookups. The
 * registry, temp-file and process tests remove what they create, in a finally block or at the end.
 * The log test reads the file the Helper writes into the C: folder, which the shared fixture
 * creates before any test runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace QuariRo.AndromedaSetup.Tests
{
    /// <summary>
    /// Joining the Helper collection shares one HelperFixture with the other classes, and tests in
    /// one collection do not run in parallel.
    /// </summary>
    [Collection("Helper")]
    public class LocalJobsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh Helper.
        /// </summary>
        private readonly Helper helper = new Helper();

        [Fact]
        public void FrameworkDirectoryAndIISVersionComeFromTheRegistry()
        {
            // With the registry values unset, the framework directory falls back to a fixed
            // Windows path and the IIS version to all zeros. This holds only if no earlier run
            // left the values behind.
            Assert.Equal(@"c:\windows\Microsoft.NET\Framework\v2.0.50727", helper.GetFrameworkDirectory());
            Assert.Equal("0.0.0.0", helper.GetIISVersion());

            // CreateSubKey opens the key, or makes it if it is absent, so the test also works on a
            // clean registry.
            using (RegistryKey framework = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\.NETFramework"))
            using (RegistryKey iis = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\InetStp"))
            {
                framework.SetValue("InstallRoot", @"d:\Windows\Framework\");
                iis.SetValue("MajorVersion", 6);
                iis.SetValue("MinorVersion", 1);
                try
                {
                    // v2.0.50727 is appended to InstallRoot without doubling its trailing
                    // backslash. Major 6 and minor 1 become 6.1.0.0.
                    Assert.Equal(@"d:\Windows\Framework\v2.0.50727", helper.GetFrameworkDirectory());
                    Assert.Equal("6.1.0.0", helper.GetIISVersion());
                }
                finally
                {
                    // Deleting the values restores the unset state that the first two asserts rely
                    // on.
                    framework.DeleteValue("InstallRoot");
                    iis.DeleteValue("MajorVersion");
                    iis.DeleteValue("MinorVersion");
                }
            }
        }

        [Fact]
        public void AddDependToServiceAddsEachEntryOnce()
        {
            // A random service name keeps the key from clashing with a real service or an earlier
            // run.
            string service = "HelperTest" + Guid.NewGuid().ToString("N");
            string key = @"SYSTEM\CurrentControlSet\Services\" + service;
            try
            {
                helper.AddDependToService(service, "RpcSs");
                helper.AddDependToService(service, "MSMQ");
                // Adding RpcSs a second time must leave the multi-string list unchanged, in
                // first-added order.
                helper.AddDependToService(service, "RpcSs");
                Assert.Equal(new[] { "RpcSs", "MSMQ" }, (string[])Registry.LocalMachine.OpenSubKey(key).GetValue("DependOnService"));
            }
            finally
            {
                // Removes the service key that AddDependToService created, even when an assert
                // failed.
                Registry.LocalMachine.DeleteSubKeyTree(key);
            }
        }

        [Fact]
        public void GetVersionAndCheckSqlForSP2()
        {
            // An empty string gives four zeros, and a short string is padded with zeros: 9.00.3042
            // becomes 9, 0, 3042, 0. Five parts throw FormatException.
            Assert.Equal(new int[4], helper.GetVersion(""));
            Assert.Equal(new[] { 9, 0, 3042, 0 }, helper.GetVersion("9.00.3042"));
            Assert.Throws<FormatException>(() => helper.GetVersion("9.00.3042.00.1"));
            // The cases expect SP2 only for major version 9 with a build of 3042 or more: 4035
            // passes, 2047 fails, and major 10 fails even with build 3042.
            Assert.True(helper.CheckSqlForSP2("9.00.3042.00"));
            Assert.True(helper.CheckSqlForSP2("9.00.4035"));
            Assert.False(helper.CheckSqlForSP2("9.00.2047"));
            Assert.False(helper.CheckSqlForSP2("10.0.3042"));
        }

        [Fact]
        public void StringReplaceKeepsCodePage1251AndStringReplaceUTF8ReplacesEveryLine()
        {
            string file = Path.GetTempFileName();
            Encoding cp1251 = Encoding.GetEncoding(1251);
            // The file is written as raw code page 1251 bytes, so the byte comparison fails if
            // StringReplace re-encodes the text or drops the CRLF.
            File.WriteAllBytes(file, cp1251.GetBytes("Сервер: <Server>; путь\r\n"));
            helper.StringReplace(file, "<Server>", "SQL01");
            Assert.Equal(cp1251.GetBytes("Сервер: SQL01; путь\r\n"), File.ReadAllBytes(file));

            File.WriteAllText(file, "a=<X>\nb=<X>\n", Encoding.UTF8);
            // Both lines hold the placeholder, so a replace that stopped after the first match
            // would leave b=<X>.
            helper.StringReplaceUTF8(file, "<X>", "ё");
            Assert.Equal(new[] { "a=ё", "b=ё" }, File.ReadAllLines(file, Encoding.UTF8));
            File.Delete(file);
        }

        [Fact]
        public void CheckFileForDeleteTellsWritableMissingAndLockedFiles()
        {
            string file = Path.GetTempFileName();
            // CheckFileForDelete returns 0 for a deletable file, 2 for a missing file or folder,
            // and 1 for a locked file.
            Assert.Equal(0, helper.CheckFileForDelete(file));
            Assert.Equal(2, helper.CheckFileForDelete(file + ".missing"));
            Assert.Equal(2, helper.CheckFileForDelete(Path.Combine(file + ".folder", "file")));
            // FileShare.None keeps the file locked only inside this block.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.Equal(1, helper.CheckFileForDelete(file));
            }
            File.Delete(file);
        }

        [Fact]
        public void AddToLogAppendsEntriesWithAndWithoutLogInfo()
        {
            // The random id makes the regexes match only this test's lines, because the log keeps
            // entries from earlier tests and runs.
            string id = Guid.NewGuid().ToString("N");
            helper.AddToLog("Step", "with info " + id);
            helper.AddToLog("", "without info " + id);
            Assert.Matches(@"\d+-\d+-\d+ \d+:\d+:\d+: SqlHelper - Step - with info " + id + "\r\n", HelperFixture.Log);
            // With empty info, the step part and its separator are left out.
            Assert.Matches(@"\d+:\d+: SqlHelper - without info " + id + "\r\n", HelperFixture.Log);
        }

        [Fact]
        public void SortStringArrayAndGetComputerName()
        {
            string[] names = { "b", "c", "a" };
            // Assert.Same shows that the array is sorted in place and the same reference is
            // returned.
            Assert.Same(names, helper.SortStringArray(names));
            Assert.Equal(new[] { "a", "b", "c" }, names);
            Assert.Equal(Environment.MachineName, helper.GetComputerName());
        }

        [Fact]
        public void ProcessJobsFindRunningProcesses()
        {
            string self = Process.GetCurrentProcess().ProcessName;
            // A copy of sleep named rundll32 gives the test a process of that name that it
            // controls.
            string rundll32 = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, "rundll32");
            File.Copy("/bin/sleep", rundll32);
            // No match yields one empty string, not an empty array. With no rundll32 running,
            // StartInstallWhithRunDll32 returns 0.
            Assert.Equal(new[] { "" }, helper.GetProcessInfoByName("no-such-process"));
            Assert.Equal(0, helper.StartInstallWhithRunDll32(self));

            using (Process process = Process.Start(rundll32, "60"))
            {
                try
                {
                    // Polls up to 100 times at 50 ms, about five seconds, until the process is
                    // visible by name.
                    for (int i = 0; i < 100 && Process.GetProcessesByName("rundll32").Length == 0; i++) Thread.Sleep(50);
                    Assert.Equal(rundll32, helper.GetProcessInfoByName("rundll32")[0]);
                    Assert.Equal(1, helper.StartInstallWhithRunDll32(self));
                }
                finally
                {
                    // Killing the process and waiting for it to exit comes before deleting the
                    // folder that holds its executable.
                    process.Kill();
                    process.WaitForExit();
                    Directory.Delete(Path.GetDirectoryName(rundll32), true);
                }
            }
        }
    }
}
