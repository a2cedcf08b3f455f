/*
 * Runs the built installer under mono-service in the foreground and checks that start and stop
 * each write a line to the log file beside the test binaries. The test stops the host by reading
 * the process id that mono-service writes into its -l lock file and passing it to kill, which
 * sends the default terminate signal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ZENVEVAN.QuickLaunch.StubInstaller.Tests
{
    public class ServiceHostTests
    {
        private static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string LogFile = Path.Combine(BinFolder, "QuickLaunch.StubInstaller.log");

        [Fact]
        public void MonoServiceStartsAndStopsTheServiceWithLogLines()
        {
            // Only text appended after the log's current length is searched, so lines from earlier
            // runs cannot satisfy the asserts.
            long logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            string lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");
            var host = Process.Start(new ProcessStartInfo("mono-service",
                string.Format("--no-daemon -l:{0} QuickLaunch.StubInstaller.exe", lockFile))
            {
                WorkingDirectory = BinFolder,
                UseShellExecute = false,
            });
            try
            {
                // Waiting for the Started line first means the lock file is read only once the
                // service is running.
                Assert.True(WaitForLog(logStart, "QuickLaunch Installer Service Started."), "no Started line");

                Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                Assert.True(host.WaitForExit(30000), "mono-service did not exit");
                Assert.True(WaitForLog(logStart, "QuickLaunch Installer Service Stopped."), "no Stopped line");
            }
            finally
            {
                // If an assert fails before the stop, the host would otherwise keep running after
                // the test.
                if (!host.HasExited)
                {
                    host.Kill();
                }
            }
        }

        /// <summary>
        /// Polls up to 300 times with a 100 ms sleep, about 30 seconds, and returns true as soon as
        /// the text after start contains the line.
        /// </summary>
        private static bool WaitForLog(long start, string line)
        {
            for (int i = 0; i < 300; i++)
            {
                if (File.Exists(LogFile))
                {
                    // FileShare.ReadWrite lets the log be read while another process still has it
                    // open for writing.
                    using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        stream.Seek(start, SeekOrigin.Begin);
                        if (new StreamReader(stream).ReadToEnd().Contains(line))
                        {
                            return true;
                        }
                    }
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
