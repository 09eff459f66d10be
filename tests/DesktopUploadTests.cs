using Common;
using DBreeze;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Targets;
using ObvoVo;
using ObvoVo.Controller;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DispenseWindowsService.Tests
{
    /// <summary>
    /// "desktop" "load"/"refresh": the local pharmacy database (src/localdb.json) uploaded to external/api/*/add.
    /// </summary>
    public class DesktopUploadTests
    {
        /// <summary>
        /// Each uploaded record's own id is G-n, and each reference to another record is G_n, n
        /// being the local id; for example, patient 4 goes up as G-4 and its foil names it as G_4.
        /// </summary>
        private const string G = "6f1c1b7e-3c2a-4f7e-9a51-0d2f5b8a9c11";
        /// <summary>
        /// Every count array asserted below follows this order.
        /// </summary>
        private static readonly string[] Tables = { "pharmacy", "facility", "patient", "doctor", "foil", "prescription", "medchangehistory" };

        public DesktopUploadTests()
        {
            StandIns.Reset();
        }

        /// <summary>
        /// payload alternates names and values, so its count must be even; with an odd count,
        /// pairing the last name reads past the end and throws.
        /// </summary>
        private static void Run(DBreezeEngine engine, string cmd, string table, params string[] payload)
        {
            var message = new SQSReponse
            {
                Target = "desktop",
                Cmd = cmd,
                Table = table,
                Payload = payload.Select((v, i) => new { v, i }).Where(x => x.i % 2 == 0).Select(x => new KeyValuePair<string, string>(x.v, payload[x.i + 1])).ToList()
            };
            new AlnoVioSyncController(StandIns.WebApi(), engine, StandIns.PharmacyConfig(DispensingSystem.ZDispense), message, null).HandleAlnoVioSync();
        }

        private static Dictionary<string, JToken[]> Uploaded()
        {
            return Tables.ToDictionary(t => t, t => StandIns.Posted("external/api/" + t + "/add"));
        }

        private static string[] Ids(JToken[] bodies, string key = "id")
        {
            return bodies.Select(b => (string)b[key]).ToArray();
        }

        /// <summary>Runs action while the shared local database holds edit's changes, as the desktop program writes them.</summary>
        private static void WithStore(Action<JObject> edit, Action action)
        {
            // This is the copy beside the test binaries that the sync reads, so action sees the
            // edit, and finally restores the seed text for later tests.
            var store = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localdb.json");
            var original = File.ReadAllText(store);
            try
            {
                var db = JObject.Parse(original);
                edit(db);
                File.WriteAllText(store, db.ToString());
                action();
            }
            finally
            {
                File.WriteAllText(store, original);
            }
        }

        [Fact]
        public void Load_UploadsThePharmacyWithAllItsRecords_AndSkipsThemTheSecondTime()
        {
            var engine = StandIns.NewEngine();
            // Another pharmacy's doctor in the same database is not this pharmacy's.
            WithStore(db =>
            {
                ((JArray)db["pharmacies"]).Add(JObject.FromObject(new { id = 2, pharmacyGuid = Guid.NewGuid(), name = "Other Pharmacy" }));
                ((JArray)db["doctors"]).Add(JObject.FromObject(new { id = 4, pharmacyId = 2, firstName = "Other", lastName = "Doctor" }));
            }, () => Run(engine, "load", null));

            var up = Uploaded();
            // Counts follow Tables: one pharmacy and three doctors, because the added pharmacy 2
            // and its doctor 4 are left out.
            Assert.Equal(new[] { 1, 2, 6, 3, 5, 7, 3 }, Tables.Select(t => up[t].Length));
            Assert.Equal(new[] { G + "-1" }, Ids(up["pharmacy"]));
            Assert.Equal(new[] { G + "-1", G + "-2" }, Ids(up["facility"]));
            Assert.Equal(Enumerable.Range(1, 6).Select(i => G + "-" + i), Ids(up["patient"]));
            Assert.Equal(Enumerable.Range(1, 3).Select(i => G + "-" + i), Ids(up["doctor"]));
            var margaret = up["patient"][0];
            // A patient's photo goes up as the same base64 text in both Photo and PhotoBase64.
            Assert.Equal((string)margaret["Photo"], (string)margaret["PhotoBase64"]);
            Assert.StartsWith("iVBOR", (string)margaret["PhotoBase64"]);
            Assert.Equal(new[] { G + "_1", G + "_1", G + "_2" }, new[] { "facility_id", "doctor1_id", "doctor2_id" }.Select(k => (string)margaret[k]));
            var walter = up["patient"][5];
            Assert.Equal(JTokenType.Null, walter["PhotoBase64"].Type);
            // Walter, the sixth patient, has no photo and no doctors: PhotoBase64 is a JSON null,
            // while the missing doctor references are empty strings.
            Assert.Equal(new[] { G + "_2", "", "" }, new[] { "facility_id", "doctor1_id", "doctor2_id" }.Select(k => (string)walter[k]));
            Assert.Equal(new[] { 1, 1, 2, 4, 5 }.Select(i => G + "_" + i), Ids(up["foil"], "patient_id"));
            // The patient nested in each foil has no patient_id; the reference sits on the foil
            // itself.
            Assert.All(up["foil"], foil => Assert.Null(foil["Patient"]["patient_id"]));
            Assert.Equal(new[] { 1, 1, 2, 3, 4, 4, 5 }.Select(i => G + "_" + i), Ids(up["prescription"], "foil_id"));
            Assert.Equal(new[] { 1, 2, 4 }.Select(i => G + "_" + i), Ids(up["medchangehistory"], "patient_id"));
            Assert.Equal(new[] { 1, 2 }, StandIns.Posted("api/notifications").Select(n => (int)n["NotificationType"]));

            StandIns.Reset();
            Run(engine, "load", null);
            Assert.All(Uploaded().Values, bodies => Assert.Empty(bodies));
        }

        [Fact]
        public void ATableUploadsOnlyThatTable_AndRefreshOfAPatientReuploadsItAndItsFoils()
        {
            Run(StandIns.NewEngine(), "load", "foil");
            var up = Uploaded();
            // A table name limits the load to that table: only the five foils go up, still
            // pointing at their patients.
            Assert.Equal(new[] { 0, 0, 0, 0, 5, 0, 0 }, Tables.Select(t => up[t].Length));
            Assert.Equal(Enumerable.Range(1, 5).Select(i => G + "-" + i), Ids(up["foil"]));
            Assert.Equal(new[] { 1, 1, 2, 4, 5 }.Select(i => G + "_" + i), Ids(up["foil"], "patient_id"));

            StandIns.Reset();
            var engine = StandIns.NewEngine();
            // A refresh of patient 4 on a new engine sends that patient, its one foil and the
            // foil's two prescriptions, and nothing for other patients.
            Run(engine, "refresh", "patient", "PNUMBER", "4");
            up = Uploaded();
            Assert.Equal(new[] { 0, 0, 1, 0, 1, 2, 0 }, Tables.Select(t => up[t].Length));
            Assert.Equal(new[] { G + "-4" }, Ids(up["patient"]));
            Assert.Equal(G + "_3", (string)up["patient"][0]["doctor2_id"]);
            Assert.Equal(new[] { G + "-4" }, Ids(up["foil"]));
            Assert.Equal(new[] { G + "-5", G + "-6" }, Ids(up["prescription"]));

            // The desktop program changes the patient in the shared local database: the next refresh sends it, once.
            WithStore(db => db["patients"].Single(p => (int)p["id"] == 4)["room"] = "C07", () =>
            {
                // Only the request log is cleared and the engine keeps its record of the first
                // refresh, so only what changed is sent: the patient, and the foil that carries
                // it, but not the unchanged prescriptions.
                StandIns.ClearRequests();
                Run(engine, "refresh", "patient", "PNUMBER", "4");
                up = Uploaded();
                Assert.Equal(new[] { 0, 0, 1, 0, 1, 0, 0 }, Tables.Select(t => up[t].Length)); // the foil carries its patient
                Assert.Equal(new[] { "C07", "C07" }, new[] { up["patient"][0], up["foil"][0]["Patient"] }.Select(p => (string)p["Room"]));
                StandIns.ClearRequests();
                // Nothing has changed since the last refresh, so this one posts nothing.
                Run(engine, "refresh", "patient", "PNUMBER", "4");
                Assert.All(Uploaded().Values, bodies => Assert.Empty(bodies));
            });
        }

        [Fact]
        public void AnUnknownPharmacy_IsLoggedAsNotFound_AndNothingIsUploaded()
        {
            // Messages from the AlnovioSync logger are caught in memory; finally removes the
            // target so that later tests don't keep it.
            var memory = new MemoryTarget("desktop-upload") { Layout = "${message}" };
            LogManager.Configuration.AddRuleForAllLevels(memory, "AlnovioSync");
            LogManager.ReconfigExistingLoggers();
            try
            {
                Run(StandIns.NewEngine(), "load", null, "PHARMACYGUID", Guid.NewGuid().ToString());
            }
            finally
            {
                LogManager.Configuration.RemoveTarget(memory.Name);
                LogManager.ReconfigExistingLoggers();
            }

            Assert.Contains(memory.Logs, l => l.StartsWith("Pharmacy not found"));
            Assert.All(Uploaded().Values, bodies => Assert.Empty(bodies));
            // The two notifications are still posted even though the pharmacy is unknown.
            Assert.Equal(2, StandIns.Posted("api/notifications").Length);
        }
    }
}
