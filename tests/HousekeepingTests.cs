/*
 * Starts the whole program in a ProgramRun, drives it with queue messages through StandIns, and
 * checks the recorded requests to see how housekeeping commands change its configuration, DBreeze
 * cache and scheduled tasks. Process sends one command and waits for the program to log fetching
 * it, so the next step starts only after that fetch. Stored writes a scheduled task into the
 * program's DBreeze folder before start-up, for the tests that check such a task repeats, runs
 * again after a failure and stops once its table is cleared.
 */
using DBreeze;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DispenseWindowsService.Tests
{
    /// <summary>
    /// The queue commands that keep the running program's own state: configuration, DBreeze cache, scheduled tasks.
    /// </summary>
    public class HousekeepingTests
    {
        private static void Process(ProgramRun run, string command, string queue = "dispense-commands")
        {
            StandIns.Send(command, queue);
            // Waits for both messages; the fetched one quotes the exact command text.
            run.WaitFor("Waiting for new msg in SQS", "message fetched " + command);
        }

        /// <summary>Stores task in the program's DBreeze folder before it starts, as a scheduled task.</summary>
        private static Action<string> Stored(global::ObvoVo.SQSReponse task)
        {
            return folder =>
            {
                using (var engine = new DBreezeEngine(Path.Combine(folder, "data")))
                using (var tx = engine.GetTransaction())
                {
                    // The row key is the task's ScheduleTaskId and the value is its JSON; the
                    // DBreeze transaction keeps the insert only once Commit runs.
                    tx.Insert("schedule_task", task.ScheduleTaskId, JsonConvert.SerializeObject(task));
                    tx.Commit();
                }
            };
        }

        [Fact]
        public void SyncStoreReadsTheNextCommandFromTheQueueTheCloudNowNames()
        {
            StandIns.Reset();
            try
            {
                using (var run = new ProgramRun())
                {
                    run.WaitFor("Waiting for new msg in SQS");
                    // Queued on a second queue the program does not read yet.
                    StandIns.Send("{\"Target\":\"unknown\",\"Cmd\":\"command\"}", "dispense-commands-2");
                    var config = JObject.FromObject(StandIns.PharmacyConfig(Common.DispensingSystem.ZDispense));
                    config["AWSSQSQueueName"] = "dispense-commands-2";
                    // The configuration served from now on names the second queue.
                    StandIns.Seed("sqs/api/pharconfigsqs", config);
                    int configReads = StandIns.Requests("sqs/api/pharconfigsqs").Count;
                    StandIns.Send("{\"Target\":\"sync\",\"Cmd\":\"store\"}");
                    // Fetching the unknown message shows that the program now reads the queue the
                    // new configuration named.
                    run.WaitFor("Waiting for new msg in SQS", "message fetched {\"Target\":\"unknown\"");
                    run.Stop();
                    // The sync store command read the configuration exactly once.
                    Assert.Equal(configReads + 1, StandIns.Requests("sqs/api/pharconfigsqs").Count);
                }
                // After the run is disposed, the last recorded request goes to sync-status.
                Assert.Equal("/api/pharmacies/sync-status", (string)StandIns.Requests("").Last()["path"]);
            }
            finally
            {
                // Resets in finally so the changed queue name cannot reach later tests.
                StandIns.Reset();
            }
        }

        [Fact]
        public void DbreezeClearOfPatientsMakesTheNextLoadUploadThemAgainButNotTheScripts()
        {
            StandIns.Reset();
            using (var run = new ProgramRun())
            {
                run.WaitFor("Waiting for new msg in SQS");
                Process(run, "{\"Target\":\"dispense\",\"Cmd\":\"load\"}");
                var patients = StandIns.Requests("api/dispense/patients/add").Select(r => (string)r["body"]).ToArray();
                int scripts = StandIns.Requests("api/dispense/scripts/add").Count;
                Process(run, "{\"Target\":\"dbreeze\",\"Cmd\":\"clear\",\"Table\":\"patient\"}");
                Process(run, "{\"Target\":\"dispense\",\"Cmd\":\"load\",\"Payload\":[]}");
                run.Stop();
                Assert.NotEmpty(patients);
                Assert.True(scripts > 0);
                // Clearing the patient table makes the same patient bodies go up again in the same
                // order, while the script upload count stays the same.
                Assert.Equal(patients.Concat(patients), StandIns.Requests("api/dispense/patients/add").Select(r => (string)r["body"]));
                Assert.Equal(scripts, StandIns.Requests("api/dispense/scripts/add").Count);
            }
        }

        [Fact]
        public void AStoredScheduledTaskRunsRepeatedlyUntilItsRowIsRemoved()
        {
            StandIns.Reset();
            var task = new global::ObvoVo.SQSReponse { Target = "sync", Cmd = "store", ScheduleTaskId = "task-1", Interval = 1000 };
            using (var run = new ProgramRun(Stored(task)))
            {
                run.WaitFor("Waiting for new msg in SQS");
                Thread.Sleep(3000);
                // With an interval of 1000, three seconds must give at least four configuration
                // reads.
                Assert.True(StandIns.Requests("sqs/api/pharconfigsqs").Count >= 4);
                Process(run, "{\"Target\":\"dbreeze\",\"Cmd\":\"clear\",\"Table\":\"schedule_task\"}");
                // Gives a run already under way time to finish before counting.
                Thread.Sleep(1500);
                int runs = StandIns.Requests("sqs/api/pharconfigsqs").Count;
                Thread.Sleep(3000);
                // No further reads after the table is cleared means the task stopped.
                Assert.Equal(runs, StandIns.Requests("sqs/api/pharconfigsqs").Count);
                run.Stop();
            }
        }

        [Fact]
        public void AStoredScheduledTaskThatFailsIsLoggedAndRunsAgain()
        {
            StandIns.Reset();
            // With a null configuration, the task's first runs throw.
            StandIns.Seed("sqs/api/pharconfigsqs", null);
            var task = new global::ObvoVo.SQSReponse { Target = "dispense", Cmd = "load", ScheduleTaskId = "task-2", Interval = 1000 };
            using (var run = new ProgramRun(Stored(task)))
            {
                // Without a pharmacy configuration the run throws.
                run.WaitFor("ZAPIController..ctor");
                // Resetting the data lets a later run of the same task succeed and upload
                // patients.
                StandIns.Reset();
                run.WaitFor("Update patients list of facility", "Pharmacy config fetched succeed!");
                Assert.NotEmpty(StandIns.Requests("api/dispense/patients/add"));
                Process(run, "{\"Target\":\"dbreeze\",\"Cmd\":\"clear\",\"Table\":\"schedule_task\"}");
                run.Stop();
            }
        }
    }
}
