/*
 * Exercises the logging and monitoring helpers against real files, sockets and processes. It
 * covers ExceptionHelper's warning rules, which are read from and written back to
 * DicWarningExceptions.xml in the base directory, and TextLogHelper's daily file names and path
 * resolution. It also covers MonitorHelper's TCP greeting and ProcessHelper's check for a process
 * of the same name. Each test gets its own temporary folder, made in the constructor and deleted
 * with its contents in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SelmeVio.Support.CommonAPI;
using Xunit;

namespace SelmeVio.Support.CommonAPI.Tests
{
    public class LogAndMonitorTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder name.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string m_Today = DateTime.Now.ToString("yyyyMMdd");
        private readonly string m_Rules = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DicWarningExceptions.xml");

        public LogAndMonitorTests()
        {
            Directory.CreateDirectory(this.m_Folder);
        }

        public void Dispose()
        {
            Directory.Delete(this.m_Folder, true);
        }

        /// <summary>
        /// Overwrites the rules file with one open rule for the given class, with the counter and
        /// both intervals at 0, so each test starts from a known count.
        /// </summary>
        private void WriteRule(string exceptionClass, int warningNumber, int catchPolicy)
        {
            File.WriteAllText(this.m_Rules, "<DicWarningExceptions><WarningException><Name>Rule</Name><Class>"
                + exceptionClass + "</Class><IsOpen>1</IsOpen><OccursCounter>0</OccursCounter><WarningNumber>" + warningNumber
                + "</WarningNumber><CatchPolicy>" + catchPolicy + "</CatchPolicy><ExceptionInterval>0</ExceptionInterval>"
                + "<WarningInterval>0</WarningInterval><WarningMessage>Too many</WarningMessage></WarningException></DicWarningExceptions>");
        }

        [Fact]
        public void EveryNthMatchingExceptionLogsTheWarning()
        {
            WriteRule("InvalidOperationException", 2, 0);
            List<string> logs = new List<string>();
            using (ExceptionHelper helper = new ExceptionHelper(logs.Add))
            {
                // An exception of a class that no rule names is not logged at all.
                helper.CatchWarningExceptions(new ArgumentException("not named"));
                Assert.Empty(logs);
                helper.CatchWarningExceptions(new InvalidOperationException("first"));
                Assert.Single(logs);
                Assert.Contains("<OccursCounter>1</OccursCounter>", File.ReadAllText(this.m_Rules));
                // The second match brings the counter up to the WarningNumber of 2, so two more
                // entries appear and the last one starts with the rule's WarningMessage.
                helper.CatchWarningExceptions(new InvalidOperationException("second"));
                Assert.Equal(3, logs.Count);
                Assert.StartsWith("Too many", logs[2]);
                Assert.Contains("<OccursCounter>2</OccursCounter>", File.ReadAllText(this.m_Rules));
            }
        }

        [Fact]
        public void CatchPolicyOneRethrowsAndDefaultLogGoesToBaseDirectory()
        {
            // The class is given in the '+' form the CLR uses for nested types.
            WriteRule("ExceptionHelper+WarningException", 1, 1);
            using (ExceptionHelper helper = new ExceptionHelper())
            {
                ExceptionHelper.WarningException warning = new ExceptionHelper.WarningException();
                // CatchPolicy 1 rethrows the very instance passed in, after logging it, as the log
                // file read below shows.
                Assert.Same(warning, Assert.Throws<ExceptionHelper.WarningException>(() => helper.CatchWarningExceptions(warning)));
            }
            // With no delegate the entry goes to log/<yyyyMMdd>.txt under the base directory.
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", this.m_Today + ".txt"));
            Assert.Contains("ExceptionHelper+WarningException", log);
            WriteRule("InvalidOperationException", 1, 3);
            using (ExceptionHelper helper = new ExceptionHelper())
            {
                // CatchPolicy 3 throws a SeriousException instead of the caught exception.
                Assert.Throws<ExceptionHelper.SeriousException>(() => helper.CatchWarningExceptions(new InvalidOperationException()));
            }
        }

        [Fact]
        public void TextLogsGoToDailyFilesInTheLogFolder()
        {
            TextLogHelper.SetPhysicalLogFolder(this.m_Folder);
            TextLogHelper.ExecuteLog("plain", false);
            TextLogHelper.ExecutePrefixLog("pre", "prefixed", false);
            TextLogHelper.ExecuteSuffixLog("suf", "suffixed", false);
            TextLogHelper.ExecuteErrorLog("failed", false);
            TextLogHelper.ExecuteSqlLog("SELECT 1", false);
            TextLogHelper.ExecuteSimpleLog("a", "b", "simple", false);
            // A file name is built as prefix + date + suffix. Prefixed and suffixed logs add one
            // part, error and sql logs use fixed suffixes, and ExecuteSimpleLog takes both a
            // prefix and a suffix.
            Assert.Contains("plain", File.ReadAllText(Path.Combine(this.m_Folder, this.m_Today + ".txt")));
            Assert.Contains("Log Entry : ", File.ReadAllText(Path.Combine(this.m_Folder, "pre" + this.m_Today + ".txt")));
            Assert.Contains("suffixed", File.ReadAllText(Path.Combine(this.m_Folder, this.m_Today + "suf.txt")));
            Assert.Contains("failed", File.ReadAllText(Path.Combine(this.m_Folder, this.m_Today + "error.txt")));
            Assert.Contains("SELECT 1", File.ReadAllText(Path.Combine(this.m_Folder, this.m_Today + "sql.txt")));
            // ExecuteSimpleLog writes only the message and a newline, without the Log Entry header
            // that the prefixed log has.
            Assert.Equal("simple" + Environment.NewLine, File.ReadAllText(Path.Combine(this.m_Folder, "a" + this.m_Today + "b.txt")));
        }

        [Fact]
        public void ConvertToFullPathAndAssemblyInfos()
        {
            // MONO_IOMAP turns the backslash that an empty path gets into a slash.
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // An empty path means the log folder in the base directory. A relative path is placed
            // under the base directory, an absolute one is kept, and each result ends with a
            // slash.
            Assert.Equal(Path.Combine(baseDirectory, "log") + "/", TextLogHelper.ConvertToFullPath(""));
            Assert.Equal(Path.Combine(baseDirectory, "logs/day") + "/", TextLogHelper.ConvertToFullPath("logs/day"));
            Assert.Equal("/var/log/app/", TextLogHelper.ConvertToFullPath("/var/log/app"));
            Assert.Contains("SelmeVio.Support.CommonAPI.dll\t", TextLogHelper.ExamineAssemblyInfos(false));
        }

        [Fact]
        public void ProgramStartedInItsBaseDirectoryIsNoWebApplication()
        {
            TestDomain.Run(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, CheckWebApplication);
        }

        private static void CheckWebApplication()
        {
            string workingDirectory = Environment.CurrentDirectory;
            // The current directory is process-wide, not per domain, so it is put back afterwards
            // for the tests that follow.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Assert.False(TextLogHelper.IsWebApplication());
            Environment.CurrentDirectory = workingDirectory;
        }

        /// <summary>
        /// Binding port 0 makes the system pick an unused port, which is read and then released for
        /// the caller to bind.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void MonitorAnswersEachClient()
        {
            int port = FreePort();
            MonitorHelper monitor = new MonitorHelper(port);
            Thread listener = new Thread(monitor.DoListener);
            listener.IsBackground = true;
            listener.Start();
            // Waits up to 5 seconds for the listener to report that it has started before
            // connecting.
            SpinWait.SpinUntil(() => monitor.IsStart, 5000);
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                // ReadToEnd returns only after the monitor closes the connection, so this also
                // checks that it hangs up after the greeting.
                Assert.EndsWith(" Program Connection !", new StreamReader(client.GetStream()).ReadToEnd());
            }
            Assert.True(monitor.IsStart);

            // Port 0 turns the monitor off: DoListener returns at once on this thread and IsStart
            // stays false.
            MonitorHelper disabled = new MonitorHelper(0);
            disabled.DoListener();
            Assert.False(disabled.IsStart);
        }

        [Fact]
        public void IsHaveRunSeesAnotherProcessOfTheSameName()
        {
            string copy = Path.Combine(this.m_Folder, Process.GetCurrentProcess().ProcessName);
            // A copy of sleep, named after this process, runs as a second process with the same
            // name.
            File.Copy("/bin/sleep", copy);
            Process.Start("chmod", "+x " + copy).WaitForExit();
            Process other = Process.Start(copy, "30");
            Thread.Sleep(300);
            Assert.True(ProcessHelper.IsHaveRun());
            other.Kill();
            // Waiting for the exit makes sure the process is gone before the final check.
            other.WaitForExit();
            Assert.False(ProcessHelper.IsHaveRun());
        }
    }
}
