using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BulkInstall.Util;
using JSONAdaptor;
using Xunit;

// Every run of the program rewrites the same host list, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BulkInstall.Tests
{
    public class BulkInstallTests
    {
        private static readonly string ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BulkInstall.exe");
        /// <summary>
        /// The program reads and rewrites this file next to the executable, so the tests both seed
        /// it and check it.
        /// </summary>
        private static readonly string HostListPath = Path.Combine(Path.GetDirectoryName(ExePath), GeneralUtility.APMHOSTS_JSON);
        private static readonly string LogPath = Path.Combine(GeneralUtility.GetAgentLogsPath(), "BulkInstall.exe.log");

        /// <summary>
        /// Eight random hex characters, as in bulkinstall-test-3f9a0c1d, keep each test's server
        /// folders and log lines apart from those of earlier runs.
        /// </summary>
        private static string NewServerName()
        {
            return "bulkinstall-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Builds one JSON object keyed by server name; for ("a", "b") it gives
        /// {"a":{...},"b":{...}} with status 0, installtaskstatus 0 and an empty mesg each. Names
        /// go in unescaped, so they must hold no quote or backslash, which NewServerName's never
        /// do.
        /// </summary>
        private static void WriteHostList(params string[] serverNames)
        {
            File.WriteAllText(HostListPath, "{" + string.Join(",", serverNames.Select(name =>
                "\"" + name + "\":{\"status\":0,\"installtaskstatus\":0,\"mesg\":\"\"}")) + "}");
        }

        /// <summary>
        /// Starts the built BulkInstall.exe under Mono, as the README does.
        /// </summary>
        private static void RunProgram(string arguments)
        {
            var startInfo = new ProcessStartInfo("mono", "\"" + ExePath + "\" " + arguments) { UseShellExecute = false };
            // MONO_IOMAP=all asks Mono to map Windows-style paths, such as backslash separators
            // and differing case, onto the Unix file system.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(startInfo))
            {
                // A run still going after 60 seconds fails the test rather than hanging it.
                Assert.True(process.WaitForExit(60000), "BulkInstall did not end");
            }
        }

        [Fact]
        public void BulkInstallCopiesInstallsAndRecordsEachServer()
        {
            string installed = NewServerName();
            // No folder is made for this server, so copying to it fails and it should end as
            // CopyFailed.
            string missing = NewServerName();
            // A random password cannot appear in the log by chance, which gives the DoesNotContain
            // check its meaning.
            string password = "Pw" + Guid.NewGuid().ToString("N");
            string configDir = Path.Combine(Path.GetTempPath(), NewServerName());
            string appFilter = Path.Combine(configDir, GeneralUtility.APPFILTER_CONF);
            // Remembers whether the test created the MSI, so the finally block removes only a file
            // it made.
            bool madeMsi = !File.Exists(GeneralUtility.AgentMSIPath);
            Directory.CreateDirectory("/" + installed + "/ADMIN$");
            Directory.CreateDirectory(configDir);
            try
            {
                File.WriteAllText(appFilter, "filter");
                if (madeMsi)
                {
                    File.WriteAllText(GeneralUtility.AgentMSIPath, "msi");
                }
                WriteHostList(installed, missing);

                RunProgram("/user=U /pwd=" + password + " /domain=D /license.key=K /appfilterpath=" + appFilter);

                // Newtonsoft reads JSON integers as long, hence Convert.ToInt32 before comparing
                // with the enum values.
                var hosts = (Hashtable)JSONFormatter.Instance.ReadObjectFromFile(HostListPath);
                var installedEntry = (Hashtable)hosts[installed];
                var missingEntry = (Hashtable)hosts[missing];
                Assert.Equal((int)InstallStatus.Installed, Convert.ToInt32(installedEntry["status"]));
                Assert.Equal((int)InstallStatus.CopyFailed, Convert.ToInt32(missingEntry["status"]));
                Assert.Equal((int)InstallTaskStatus.Completed, Convert.ToInt32(installedEntry["installtaskstatus"]));
                Assert.Equal((int)InstallTaskStatus.Completed, Convert.ToInt32(missingEntry["installtaskstatus"]));
                Assert.True(File.Exists("/" + installed + "/ADMIN$/" + GeneralUtility.APPFILTER_CONF));

                string log = File.ReadAllText(LogPath);
                // Single requires exactly one msiexec line for this server; the log file is
                // appended to across runs, but the server name is new each time.
                string msiexecLine = log.Split('\n').Single(line => line.Contains(installed + "> msiexec"));
                // The app filter is passed to msiexec by file name only, not by the full temporary
                // path given on the command line.
                Assert.Contains("license.key=K editconfig=false appfilterconfigfile=appfilter.conf", msiexecLine);
                Assert.DoesNotContain(password, log);
            }
            finally
            {
                Directory.Delete("/" + installed, true);
                Directory.Delete(configDir, true);
                if (madeMsi)
                {
                    File.Delete(GeneralUtility.AgentMSIPath);
                }
            }
        }

        /// <summary>
        /// A password containing '=', a missing password and an apmconfpath naming no file must
        /// each stop the run before the host list is rewritten.
        /// </summary>
        [Theory]
        [InlineData("/user=U /pwd=a=b /domain=D")]
        [InlineData("/user=U /domain=D")]
        [InlineData("/user=U /pwd=P /domain=D /apmconfpath=/no/such/apminsight.conf")]
        public void BadArgumentsEndTheRunWithTheHostListUntouched(string arguments)
        {
            WriteHostList(NewServerName());
            string before = File.ReadAllText(HostListPath);

            RunProgram(arguments);

            Assert.Equal(before, File.ReadAllText(HostListPath));
            // The malformed password argument must not be written to the log either.
            Assert.DoesNotContain("/pwd=a=b", File.ReadAllText(LogPath));
        }

        [Fact]
        public void AServerWhoseMsiCopyFailsIsNotInstalled()
        {
            string server = NewServerName();
            // GetTempFileName creates the file, so the app filter exists and only the MSI copy can
            // fail.
            string appFilter = Path.GetTempFileName();
            // The MSI is moved aside for the run and moved back in the finally block, leaving no
            // package to copy.
            string setAside = GeneralUtility.AgentMSIPath + ".test";
            bool hadMsi = File.Exists(GeneralUtility.AgentMSIPath);
            if (hadMsi)
            {
                File.Move(GeneralUtility.AgentMSIPath, setAside);
            }
            Directory.CreateDirectory("/" + server + "/ADMIN$");
            try
            {
                WriteHostList(server);

                RunProgram("/user=U /pwd=P /domain=D /appfilterpath=" + appFilter);

                var entry = (Hashtable)((Hashtable)JSONFormatter.Instance.ReadObjectFromFile(HostListPath))[server];
                // The server has an ADMIN$ folder, so CopyFailed here comes from the missing MSI
                // alone.
                Assert.Equal((int)InstallStatus.CopyFailed, Convert.ToInt32(entry["status"]));
            }
            finally
            {
                Directory.Delete("/" + server, true);
                File.Delete(appFilter);
                if (hadMsi)
                {
                    File.Move(setAside, GeneralUtility.AgentMSIPath);
                }
            }
        }

        [Fact]
        public void FailedInstallsAreRecordedWithTheirMessage()
        {
            var unreachable = new ServerResultModel(NewServerName(), InstallStatus.Copied, string.Empty, InstallTaskStatus.NotStarted);
            GeneralUtility.InstallAgentinRemoteMachine(unreachable, "D", "U", "P", string.Empty);
            Assert.Equal(InstallStatus.InstallFailed, unreachable.Status);
            Assert.NotEmpty(unreachable.ErrorMessage);

            var withoutPackage = new ServerResultModel(NewServerName(), InstallStatus.Copied, string.Empty, InstallTaskStatus.NotStarted);
            Directory.CreateDirectory("/" + withoutPackage.ServerName + "/ADMIN$");
            try
            {
                GeneralUtility.InstallAgentinRemoteMachine(withoutPackage, "D", "U", "P", string.Empty);
            }
            finally
            {
                Directory.Delete("/" + withoutPackage.ServerName, true);
            }
            Assert.Equal(InstallStatus.InstallFailed, withoutPackage.Status);
            Assert.EndsWith("( Error Code : 1619)", withoutPackage.ErrorMessage);
        }
    }
}
