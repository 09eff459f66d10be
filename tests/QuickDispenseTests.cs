/*
 * Tests the "qscript" "execute" command for each dispensing system, mostly by calling
 * QScriptController.ProcessQScript directly through Run. Posted reads back what the server
 * recorded on a path, giving one string per posted body. The constructor resets the server before
 * every test, so each test starts from the seed with no recorded requests. One test runs the whole
 * program through the queue and checks the log zip in the bucket. The last test exercises
 * RepeatManager in memory.
 */
using Common;
using Newtonsoft.Json.Linq;
using ObvoVo;
using ObvoVo.Controller;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace DispenseWindowsService.Tests
{
    /// <summary>The "qscript" "execute" command, run as ObvoVo runs it, against the seed in cloud-quickdispense.json.</summary>
    public class QuickDispenseTests
    {
        /// <summary>
        /// The prescription-ids test deletes this folder first, so the single file found there
        /// afterwards is the report written by that run.
        /// </summary>
        private static readonly string Reports = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reports");

        public QuickDispenseTests()
        {
            StandIns.Reset();
        }

        private static void Run(DispensingSystem system, string key, string value)
        {
            var config = StandIns.PharmacyConfig(system);
            var sqs = new SQSReponse { Target = "qscript", Cmd = "execute", Payload = new[] { new KeyValuePair<string, string>(key, value) } };
            new QScriptController(config, StandIns.WebApi(), sqs).ProcessQScript();
        }

        /// <summary>
        /// Joins the tokens that jsonPath selects in each body with commas; for
        /// "$['ErxScriptId','ScriptNumber']" a body with ERX-9001 and 5001 gives "ERX-9001,5001".
        /// </summary>
        private static string[] Posted(string path, string jsonPath)
        {
            return StandIns.Posted(path).Select(b => string.Join(",", b.SelectTokens(jsonPath))).ToArray();
        }

        [Fact]
        public void NewMinfosScriptCodesQueuesEachValidCodeAndTheLogZipReachesTheBucket()
        {
            // The running program loads this seeded config, so it takes the NewMinfos path; the
            // finally block resets it so later tests see the original seed.
            StandIns.Seed("sqs/api/pharconfigsqs", StandIns.PharmacyConfig(DispensingSystem.NewMinfos));
            try
            {
                using (var run = new ProgramRun())
                {
                    run.WaitFor("Waiting for new msg in SQS");
                    // "x" is not a number, so it is logged as skipped and only 101 and 102 are
                    // posted to the queue.
                    var command = "{\"Target\":\"qscript\",\"Cmd\":\"execute\",\"Payload\":[{\"Key\":\"SCRIPTCODES\",\"Value\":\"101,x,102\"}]}";
                    StandIns.Send(command);
                    // The wait searches only after this exact command was fetched, and ends when
                    // the qscript log upload is logged.
                    run.WaitFor("QScript logs uploaded to S3", "message fetched " + command);
                    run.Stop();
                }
                Assert.Equal(new[] { "101", "102" }, Posted("newminfos/queue", "ScriptCode"));
            }
            finally
            {
                StandIns.Reset();
            }
            using (var archive = new ZipArchive(new MemoryStream(StandIns.LatestUpload("logs/qscript/qscript_dispense-commands_"))))
            {
                // Single requires the uploaded zip to hold exactly one entry.
                var log = new StreamReader(archive.Entries.Single().Open()).ReadToEnd();
                Assert.Contains("Skipping invalid script code value: x", log);
                Assert.Contains("Queue Repeat (inline): 102", log);
            }
        }

        [Fact]
        public void NewMinfosPrescriptionIdsQueuesTheOldestValidRepeatAndReportsDrugsWithNoneLeft()
        {
            if (Directory.Exists(Reports))
                Directory.Delete(Reports, true);
            // Shifts each DateScripted forward by the days elapsed since the seed was written, so
            // each repeat's age relative to today stays as seeded.
            StandIns.KeepAge("newminfos/repeats", "DateScripted");
            // Drops the requests made so far, so only the run's repeat queries are compared below.
            StandIns.ClearRequests();
            Run(DispensingSystem.NewMinfos, "PRESCRIPTIONIDS", "N1,N2,N3,N4,N5");
            // Five prescription ids lead to two repeat queries, one per patient, in this order.
            Assert.Equal(new[] { "PatientNumber=201", "PatientNumber=202" }, StandIns.Requests("newminfos/repeats").Select(r => (string)r["query"]));
            // ATOR20 of 201; AMLO5 for 202's NORV5 (same generic); PANT40. METF500 has none left, PARA500 has expired.
            Assert.Equal(new[] { "88001", "88004", "88005" }, Posted("newminfos/queue", "ScriptCode"));
            // Skip(1) drops the header line; the remaining rows are the drugs that could not be
            // queued.
            var rows = File.ReadAllLines(Directory.GetFiles(Reports).Single()).Skip(1);
            Assert.Equal(new[] { "\"Margaret\",\"Hughes\",\"METF500\",\"Metformin 500mg tablets\",\"40\",\"0\",\"Script\"",
                "\"Margaret\",\"Hughes\",\"PARA500\",\"Paracetamol 500mg tablets\",\"60\",\"0\",\"Script\"" }, rows);
        }

        [Fact]
        public void FredNxtPostsEachScriptToTheQueue()
        {
            Run(DispensingSystem.FredNxt, "PRESCRIPTIONIDS", "X1,X2,X3");
            // Each posted script yields one "ErxScriptId,ScriptNumber" string.
            Assert.Equal(new[] { "ERX-9001,5001", "ERX-9002,5002", "ERX-9007,5006" }, Posted("frednxt/queue", "$['ErxScriptId','ScriptNumber']"));
        }

        [Fact]
        public void FredDispensePlusSendsOneBasketPerPatient()
        {
            Run(DispensingSystem.FredDispensePlus, "PRESCRIPTIONIDS", "P1,P2,P3");
            // The recursive "$.." gathers the patient fields and every ScriptNumber inside a
            // basket, so each basket gives one string: patient 301 has two scripts and patient 302
            // has one.
            Assert.Equal(new[] { "301,Jones,7001,7002", "302,Smith,7003" }, Posted("frednxtplus/baskets", "$..['PatientNumber','PatientLastName','ScriptNumber']"));
        }

        [Fact]
        public void ZBatchDispensesTheScriptIdsOfTheScriptNumbersByPatientAndDrugName()
        {
            Run(DispensingSystem.Z, "PRESCRIPTIONIDS", "Z1,Z2,Z3,Z4,Z5");
            // All five ids go out in a single batch post.
            Assert.Equal(new[] { "batch-1" }, Posted("z/batchdispense", "batchId"));
            // The script ids arrive ordered by patient and drug name, not in the order the ids
            // were given.
            Assert.Equal(new[] { "ZS-5004,ZS-5005,ZS-5001,ZS-5002,ZS-5003" }, Posted("z/batchdispense", "scriptIds[*]"));
        }

        [Fact]
        public void RepeatManagerPicksUnskippedUnexpiredRepeatsOldestFirst()
        {
            // The four repeats are listed in a scrambled order below, so the results depend on
            // their dates and flags rather than on list position.
            var old = new Repeat { DrugCode = "A", DrugName = "Alpha", ScriptNumber = 1, ScriptCode = 11, DateScripted = DateTime.Today.AddMonths(-13), RepeatsLeft = 2 };
            var used = new Repeat { DrugCode = "A", DrugName = "Alpha", ScriptNumber = 2, ScriptCode = 0, DateScripted = DateTime.Today.AddMonths(-6), RepeatsLeft = 1, IsMedChart = true };
            var empty = new Repeat { DrugCode = "A", DrugName = "Alpha", ScriptNumber = 3, ScriptCode = 13, DateScripted = DateTime.Today.AddMonths(-3), RepeatsLeft = 0 };
            var other = new Repeat { DrugCode = "B", DrugName = "Beta", ScriptNumber = 4, ScriptCode = 14, DateScripted = DateTime.Today.AddMonths(-9), RepeatsLeft = 5, Skip = true };
            var manager = new RepeatManager { Repeats = new List<Repeat> { empty, other, used, old } };

            // With 0, old is picked; with 12, old (13 months back) drops out and used (6 months
            // back) comes next. RepeatsLeft sums the picked rows: 2+1=3 with 0, and 1 with 12;
            // empty contributes 0, and other is skipped.
            Assert.Same(old, manager.OldestRepeat(0));
            Assert.Equal(3, manager.RepeatsLeft(0));
            Assert.Same(used, manager.OldestRepeat(12));
            Assert.Equal(1, manager.RepeatsLeft(12));
            Assert.False(manager.OldestRepeatNewMinfos(12).IsValid);
            Assert.Equal("", manager.OldestRepeatNewMinfos(12).DrugCode);
            Assert.Same(used, manager.OldestRepeatWithoutCheckRepeat(12));
            Assert.Same(empty, manager.LastRepeat());
            Assert.Equal("Alpha", manager.cuiDrugName(12));
            Assert.False(manager.HasExpired(12));
            // With 2, every unskipped repeat is older than two months, so HasExpired is true and
            // cuiDrugName gives "".
            Assert.True(manager.HasExpired(2));
            Assert.Equal("", manager.cuiDrugName(2));
            Assert.True(manager.IsMedChartByDrugCode("A"));
            Assert.False(manager.IsMedChartByDrugCode("B"));
            Assert.NotEqual(manager.InitScriptMedication(true), manager.InitScriptMedication(false));
        }
    }
}
