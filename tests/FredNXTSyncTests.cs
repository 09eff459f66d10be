/*
 * Runs FredNXTSyncController against StandIns and a per-test copy of the local JSON store, then
 * reads the store back as JSON to check what was written. The constructor points dbconfig.xml at
 * the copy and Dispose restores it, reinitialising the database each time, so every test starts
 * from the same store contents. Sync tests go through TryRunAutoSync or StartSync. The tracking
 * tests feed single dispenses to UpdateScriptTracking through Track, use Imported to record
 * earlier imports and Active to promote a row, then check the status and quantities the tracking
 * row ends with.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using dispenseFredNXTService.Models;
using Newtonsoft.Json.Linq;
using ObvoVo;
using ObvoVo.Controller;
using ObvoVo.Models;
using ObvoVo.SQSMessage;
using PractiPakPlus.Data.DomainModels;
using PractiPakPlus.DatabaseModels;
using PractiPakPlus.DatabaseModels.Services;
using Xunit;

namespace DispenseWindowsService.Tests
{
    public class FredNXTSyncTests : IDisposable
    {
        private static readonly string DbConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dbconfig.xml");
        /// <summary>
        /// Read when the test instance is built, before the constructor rewrites the file, so
        /// Dispose can put the original text back.
        /// </summary>
        private readonly string config = File.ReadAllText(DbConfig);
        /// <summary>
        /// A new temp name for each test, so copies never collide.
        /// </summary>
        private readonly string store = Path.Combine(Path.GetTempPath(), "frednxt-" + Guid.NewGuid() + ".json");

        // Each test works on a copy of the local store, which dbconfig.xml names while the test runs.
        public FredNXTSyncTests()
        {
            StandIns.Reset();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localdb.json"), store);
            // Only the localdb.json name in the config is swapped for the copy's path, and
            // InitDatabase must succeed before the test starts.
            File.WriteAllText(DbConfig, config.Replace("localdb.json", store));
            Assert.True(DBConfigService.InitDatabase(false));
        }

        public void Dispose()
        {
            // Restores and reinitialises first, and only then deletes the copy the database was
            // pointed at.
            File.WriteAllText(DbConfig, config);
            DBConfigService.InitDatabase(false);
            File.Delete(store);
        }

        // As ObvoVo.OnStart builds it from the settings, with FredNXTEnableUpload true.
        private static FredNXTSyncController Controller()
        {
            // Every call builds a new controller. The refused concurrent run in the sync test
            // shows that the in-progress guard holds across separate instances.
            return new FredNXTSyncController(new FredNXTConfig
            {
                URL = DataSettingsManager.FredNXTURL,
                AccessKey = DataSettingsManager.FredNXTAccessKey,
                FredAccessKey = DataSettingsManager.FredNXTFredAccessKey,
                SubscriptionKey = DataSettingsManager.FredNXTSubscriptionKey,
                EnableUpload = true
            });
        }

        private JObject Store()
        {
            // Parses the file afresh on each call, so each result is a snapshot that later syncs
            // leave unchanged.
            return JObject.Parse(File.ReadAllText(store));
        }

        private static long[] Col(JObject db, string table, string field)
        {
            return db[table].Select(x => (long)x[field]).OrderBy(x => x).ToArray();
        }

        private static JToken Row(JObject db, string table, long scriptNumber)
        {
            // Single also fails the test when a script number appears in more than one row.
            return db[table].Single(x => (long)x["scriptNumber"] == scriptNumber);
        }

        [Fact]
        public async Task SyncFillsLocalDatabaseAndSecondRunUpdates()
        {
            StandIns.KeepAge("frednxt/scripts", "DispenseDate");
            Assert.True(await Controller().TryRunAutoSync(null));
            JObject db = Store();
            Assert.Equal(new long[] { 1 }, Col(db, "frednxtFacilities", "id")); // FAC3 is not a local facility
            Assert.Equal(new long[] { 11, 12, 13 }, Col(db, "frednxtDoctors", "id"));
            Assert.Equal(new long[] { 101, 102, 103 }, Col(db, "frednxtPatients", "id"));
            // 5006 is over a year old, 5008 belongs to FAC3; 5002's later dispense replaced its first row
            Assert.Equal(new long[] { 5001, 5002, 5003, 5004, 5005, 5007 }, Col(db, "frednxtScripts", "scriptNumber"));
            // cancelled 5004 was never imported, so it is not tracked
            Assert.Equal(new long[] { 5001, 5002, 5003, 5005, 5007 }, Col(db, "scriptTrackings", "scriptNumber"));
            Assert.Equal(120, (double)Row(db, "scriptTrackings", 5002)["quantity"]);
            Assert.Equal("Deferred", (string)Row(db, "scriptTrackings", 5003)["dispenseStatus"]);
            Assert.Equal("Owing", (string)Row(db, "scriptTrackings", 5005)["dispenseStatus"]);
            Assert.Equal(new long[] { 0, 3, 4, 4, 5 }, Col(db, "frednxtRptsLeft", "repeatsLeft"));
            // Skips the first four drug rows and checks the codes after them, in stored order.
            Assert.Equal(new[] { "METF500", "AMOX500", "PARA500", "PERI5", "PANT40" }, db["drugs"].Skip(4).Select(x => (string)x["code"]));

            JArray scripts = JArray.Parse(new WebClient().DownloadString(StandIns.Url + "/frednxt/scripts"));
            // Changes only the first served script, 5001, to quantity 60.
            scripts[0]["Quantity"] = 60;
            StandIns.Seed("frednxt/scripts", scripts);
            // Not awaited, so the next call is made while this run is still going.
            var second = Controller().TryRunAutoSync(null);
            Assert.False(await Controller().TryRunAutoSync(null)); // refused while a run is going on
            Assert.True(await second);
            JObject again = Store();
            foreach (var table in new[] { "frednxtDoctors", "frednxtPatients", "frednxtScripts", "scriptTrackings", "frednxtRptsLeft", "drugs" })
            {
                // Unchanged row counts show that the second run updated rows in place rather than
                // adding them.
                Assert.Equal(db[table].Count(), again[table].Count());
            }
            Assert.Equal(60, (double)Row(again, "frednxtScripts", 5001)["quantity"]);
            Assert.Equal(60, (double)Row(again, "scriptTrackings", 5001)["quantity"]);
        }

        // Hands one dispense of a script of FredNXT patient 101 (local patient 1) to the tracking rules.
        private ScriptTracking Track(long number, string status, double quantity)
        {
            // Both script objects get the same number, patient, quantity and fixed dispense date,
            // so calls differ only in status and quantity.
            var fred = new FredNXTDispenseScript { ScriptNumber = number, PatientId = 101, DrugCode = "ATOR20", ScriptStatus = status, Quantity = quantity, DispenseDate = new DateTime(2026, 12, 1) };
            using (var db = new PppModel(store))
            {
                Controller().UpdateScriptTracking(db, new FREDNXT_SCRIPT { ScriptNumber = number, PatientId = 101, DispenseDate = fred.DispenseDate, Quantity = quantity }, fred);
            }
            // Null when the rules left no tracking row for local patient 1 and this number;
            // SingleOrDefault also fails on two rows.
            return ScriptTracking.FindByPatientScript(1, number).SingleOrDefault();
        }

        private void Active(long number, double quantity)
        {
            ScriptTracking s = Track(number, "Active", quantity);
            // Moves the row past New to Active, so later calls run the rules for an already active
            // script; a null result from Track would throw here.
            s.Status = ScriptTrackingStatus.Active;
            s.SmartSave();
        }

        private static void Imported(string number, int month)
        {
            // Only the month varies. Month 12 matches the month of Track's dispense date, and an
            // earlier month marks a script imported before this dispense.
            new VPB_History { PatientId = 1, ScriptNumber = number, DispenseDate = new DateTime(2026, month, 1) }.SmartSave();
        }

        [Fact]
        public async Task AManualSyncOfDoctorsAloneStoresTheDoctors()
        {
            // Only doctors are selected, so no patient is stored.
            await Controller().StartSync(null, null, new SyncOptions { IsSyncDoctor = true }, null);
            JObject db = Store();
            Assert.Equal(new long[] { 11, 12, 13 }, Col(db, "frednxtDoctors", "id"));
            Assert.Empty(db["frednxtPatients"]);
        }

        [Fact]
        public void SkippedAndCancelledScripts()
        {
            Assert.Null(Track(6001, "Cancelled", 30)); // cancelled and never imported
            Imported("6002", 12);
            Assert.Null(Track(6002, "Active", 30)); // this dispense is already imported
            // Neither skipped dispense left a repeats-left row.
            Assert.Empty(FredNXT_RPTS_Left.FindAll());

            Imported("6003", 11);
            Track(6003, "Active", 30);
            ScriptTracking s = Track(6003, "Cancelled", 20); // new, imported before
            // Imported in an earlier month, the cancelled script keeps quantity 30 and records 20
            // as NewQuantity.
            Assert.Equal(new object[] { ScriptTrackingStatus.Cancelled, 30d, 20d }, new object[] { s.Status, s.Quantity, s.NewQuantity });
            Track(6004, "Active", 30);
            s = Track(6004, "Cancelled", 25); // new, never imported
            // Without any import, cancelling a new script ceases it, takes the cancelled quantity
            // 25 and leaves NewQuantity 0.
            Assert.Equal(new object[] { ScriptTrackingStatus.Ceased, 25d, 0d }, new object[] { s.Status, s.Quantity, s.NewQuantity });
            Active(6005, 30);
            s = Track(6005, "Cancelled", 10);
            // An Active script that is cancelled keeps quantity 30 and records 10 as NewQuantity.
            Assert.Equal(new object[] { ScriptTrackingStatus.Cancelled, 30d, 10d }, new object[] { s.Status, s.Quantity, s.NewQuantity });
        }

        [Fact]
        public void DeferredAndQuantityChange()
        {
            Track(6010, "Active", 30);
            ScriptTracking s = Track(6010, "Deferred", 20); // a new script takes the quantity
            Assert.Equal(new object[] { ScriptTrackingStatus.New, 20d, 0d, "Deferred" }, new object[] { s.Status, s.Quantity, s.NewQuantity, s.DispenseStatus });
            Active(6011, 30);
            s = Track(6011, "Active", 60);
            // Once Active, a different quantity goes to NewQuantity while Quantity keeps the 30 it
            // had.
            Assert.Equal(new object[] { ScriptTrackingStatus.QuantityChanged, 30d, 60d }, new object[] { s.Status, s.Quantity, s.NewQuantity });
            s = Track(6011, "Deferred", 90); // deferral keeps the status
            Assert.Equal(new object[] { ScriptTrackingStatus.QuantityChanged, 30d, 90d }, new object[] { s.Status, s.Quantity, s.NewQuantity });
            // Saving Cancelled by hand sets up the last check.
            s.Status = ScriptTrackingStatus.Cancelled;
            s.SmartSave();
            Assert.Equal(90, Track(6011, "Active", 45).NewQuantity); // no quantity change once cancelled
        }
    }
}
