/*
 * ProgramRun copies the built program into a fresh temp folder and starts it under mono with stdin
 * and stdout redirected. It collects output lines under a lock so tests can wait for log text
 * while the program runs. Stop presses Enter and Dispose kills a process that is still running.
 * ServiceTests uses it to check startup, login, config loading, sync-status reports and polling,
 * including a run with a wrong password. One test also fetches from a fresh queue directly through
 * Messenger.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ObvoVo.Helper;
using Xunit;

namespace DispenseWindowsService.Tests
{
    /// <summary>
    /// Runs the built program (src/bin) under mono from a copy of its folder, as start.sh does.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// A Guid makes every run's folder unique, so files such as servicename.txt never collide
        /// between runs.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "dispense-run-" + Guid.NewGuid());

        /// <param name="prepare">Called with the program's folder before it starts.</param>
        public ProgramRun(Action<string> prepare = null)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test's base directory to the repository root; if no ancestor holds
            // the project file, dir becomes null and the loop throws.
            while (!File.Exists(Path.Combine(dir.FullName, "src", "DispenseWindowsService.csproj")))
            {
                dir = dir.Parent;
            }
            var bin = Path.Combine(dir.FullName, "src", "bin", "Debug", "net48");
            // Only top-level files of the bin folder are copied, not its subfolders.
            foreach (var file in Directory.GetFiles(bin))
            {
                Directory.CreateDirectory(Folder);
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            // prepare runs after the copy but before start, so it can alter the copied files.
            prepare?.Invoke(Folder);
            var start = new ProcessStartInfo("mono", "DispenseWindowsService.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            process = Process.Start(start);
            // This handler runs on another thread, so the lock keeps appends and reads of Output
            // from overlapping; end of stream arrives as null Data and is appended as an empty
            // line.
            process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        /// <summary>Waits up to a minute for text in the output, after the first appearance of after when given.</summary>
        public void WaitFor(string text, string after = "")
        {
            // With the default after of "", IndexOf returns 0 and the whole output is searched; if
            // after has not appeared yet, tail is "" and the wait continues.
            Func<string> tail = () => { var all = Output; var at = all.IndexOf(after); return at < 0 ? "" : all.Substring(at); };
            // 600 checks, 100 ms apart, give about one minute.
            for (int i = 0; i < 600 && !tail().Contains(text); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(tail().Contains(text), "Not found: " + text + "\n" + Output);
        }

        /// <summary>Presses Enter, which stops the program.</summary>
        public void Stop()
        {
            // Writes one empty line, then allows 30 seconds for the process to exit.
            process.StandardInput.WriteLine();
            Assert.True(process.WaitForExit(30000));
        }

        public void Dispose()
        {
            // The process is still running here only when a test ended without Stop, e.g. after a
            // failed WaitFor.
            if (!process.HasExited)
            {
                process.Kill();
            }
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void StartLogsInLoadsTheConfigurationReportsSyncedAndPollsUntilStopped()
        {
            StandIns.Reset();
            using (var run = new ProgramRun())
            {
                run.WaitFor("Waiting for new msg in SQS");
                // While running, the program keeps an empty servicename.txt in its folder; the
                // file is gone after it stops.
                Assert.Equal("", File.ReadAllText(Path.Combine(run.Folder, "servicename.txt")));
                run.Stop();
                Assert.False(File.Exists(Path.Combine(run.Folder, "servicename.txt")));
            }
            var token = StandIns.Requests("token").Single();
            Assert.Contains("username=pharmacy%40example.test", (string)token["body"]);
            Assert.Single(StandIns.Requests("sqs/api/pharconfigsqs"));
            var status = StandIns.Requests("api/pharmacies/sync-status").Select(r => (string)r["query"]).ToArray();
            // Sync status is reported twice, True at start and then False at stop.
            Assert.Equal(new[] { "IsSynced=True&Version=1.0.0", "IsSynced=False&Version=1.0.0" }, status);
        }

        [Fact]
        public void AFetchThatKeepsTheMessageStillReturnsIt()
        {
            // A unique queue name ensures that the only message in the queue is the one sent here.
            var queue = "peek-" + Guid.NewGuid().ToString("N");
            StandIns.Send("{\"Target\":\"dbreeze\",\"Cmd\":\"clear\"}", queue);
            // Builds a Messenger from the program's own settings, with the key fields decrypted,
            // but aimed at the new queue.
            var messenger = new global::ObvoVo.Messenger(new global::ObvoVo.SQSConfig
            {
                URL = global::ObvoVo.DataSettingsManager.AWSHostLink,
                AccessKeyID = EncryptHelper.DecryptString(global::ObvoVo.DataSettingsManager.AWSAccessKey),
                SecretAccessKey = EncryptHelper.DecryptString(global::ObvoVo.DataSettingsManager.AWSSecretKey),
                AWSSQSOwnerAccountId = EncryptHelper.DecryptString(global::ObvoVo.DataSettingsManager.AWSSQSOwnerAccountId),
                AWSSQSQueue = queue
            });

            Assert.Equal("{\"Target\":\"dbreeze\",\"Cmd\":\"clear\"}", messenger.FetchMessageFromSQS().Result);
        }

        [Fact]
        public void WrongPasswordFailsTenLoginsAndStartsNothing()
        {
            StandIns.Reset();
            // Replaces the users with one whose password differs, so every login attempt fails.
            StandIns.Seed("_users", new[] { new { username = "pharmacy@example.test", password = "changed", client_id = "dispense-service", client_secret = "client-secret-1" } });
            try
            {
                using (var run = new ProgramRun())
                {
                    run.WaitFor("Failed to login, and reach max retry");
                    // After the retries give up, waits 6 more seconds to confirm that polling
                    // never starts.
                    Thread.Sleep(6000);
                    Assert.DoesNotContain("Waiting for new msg in SQS", run.Output);
                }
                // Exactly ten token attempts are made, and neither the config request nor any
                // sync-status report follows.
                Assert.Equal(10, StandIns.Requests("token").Count);
                Assert.Empty(StandIns.Requests("sqs/api/pharconfigsqs"));
                Assert.Empty(StandIns.Requests("api/pharmacies/sync-status"));
            }
            finally
            {
                StandIns.Reset();
            }
        }
    }
}
