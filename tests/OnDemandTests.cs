/*
 * Tests the "uploaddataondemand" command and the "uploadlog" command. Export builds a command with
 * a single key/value payload and runs DispenseController.UploadDataOnDemand directly. It then
 * reads the newest zip under the on-demand log prefix and returns its parsed data.json. The theory
 * exports one facility and then one script number for each dispensing system, and another test
 * checks the failure bundle for Aquarius. The last test starts the built program and sends
 * "uploadlog" through the queue to check that zipped logs reach the bucket.
 */
using Common;
using Newtonsoft.Json.Linq;
using ObvoVo;
using ObvoVo.Controller;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace DispenseWindowsService.Tests
{
    public class OnDemandTests
    {
        /// <summary>
        /// LatestUpload only considers objects from the last 30 seconds and takes the newest, so
        /// the upload must land within that window; Last() throws if none does.
        /// </summary>
        private static JObject Export(DispensingSystem system, string key, string value)
        {
            var command = new SQSReponse { Target = "dispense", Cmd = "uploaddataondemand", Payload = new[] { new KeyValuePair<string, string>(key, value) } };
            // Each call gets a new DBreeze engine in its own temp folder, so no state carries over
            // between exports.
            new DispenseController(StandIns.WebApi(), StandIns.NewEngine(), StandIns.PharmacyConfig(system), command).UploadDataOnDemand();
            using (var zip = new ZipArchive(new MemoryStream(StandIns.LatestUpload("logs/alnoVioDispenseOnDemand_"))))
            using (var reader = new StreamReader(zip.GetEntry("data.json").Open()))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        [Theory]
        [InlineData(DispensingSystem.ZDispense, new long[] { 101, 102, 103 }, 5002)]
        [InlineData(DispensingSystem.NewMinfos, new long[] { 201, 202, 203 }, 6002)]
        public void ExportsTheScriptsOfAFacilityOrOfOneScriptNumberToTheBucket(DispensingSystem system, long[] facilityPatients, long scriptNumber)
        {
            var byFacility = Export(system, "facilityCode", "FAC1");
            var scripts = byFacility["scripts"].ToArray();
            Assert.True((bool)byFacility["success"]);
            Assert.NotEmpty(scripts);
            // Every exported script must belong to one of the facility's patients listed in the
            // InlineData.
            Assert.All(scripts, s => Assert.Contains((long)s["spatno"], facilityPatients));

            var byScript = Export(system, "scriptNumber", scriptNumber.ToString());
            // Distinct collapses repeated rows of the same script, so the result must be exactly
            // the one requested number, e.g. 5002 for ZDispense.
            Assert.Equal(new[] { scriptNumber }, byScript["scripts"].Select(s => (long)s["srxno"]).Distinct());
        }

        [Fact]
        public void ASystemWithoutExportUploadsTheFailure()
        {
            var bundle = Export(DispensingSystem.Aquarius, "facilityCode", "FAC1");
            Assert.False((bool)bundle["success"]);
            Assert.Contains("not supported for dispensing system Aquarius", (string)bundle["message"]);
        }

        [Fact]
        public void UploadlogPutsTheZippedLogsInTheBucket()
        {
            using (var run = new ProgramRun())
            {
                run.WaitFor("Waiting for new msg in SQS");
                StandIns.Send("{\"Target\":\"programinfo\",\"Cmd\":\"uploadlog\"}");
                // Only output after the line that fetched the programinfo message is searched, so
                // the startup "Waiting" line cannot satisfy this wait; it passes once polling
                // resumes.
                run.WaitFor("Waiting for new msg in SQS", "message fetched {\"Target\":\"programinfo\"");
                run.Stop();
            }
            using (var zip = new ZipArchive(new MemoryStream(StandIns.LatestUpload("logs/alnoVioSync_"))))
            {
                Assert.Contains(zip.Entries, e => e.Name.StartsWith("alnoviosync-"));
            }
        }
    }
}
