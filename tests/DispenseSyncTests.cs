/*
 * Drives the dispense controller against StandIns data and checks what reached the dispense
 * endpoints and what was logged. Each test resets StandIns, seeds source data, calls Run or builds
 * a DispenseController directly, and reads the posted bodies back through Sent and Uploaded. The
 * DBreeze engine passed in is the cache between runs: a test that reuses one engine sees what the
 * first run recorded, and a fresh engine starts empty. One in-memory NLog target shared by the
 * class collects bare messages, and Run clears it before each run so message asserts see only that
 * run.
 */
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
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace DispenseWindowsService.Tests
{
    public class DispenseSyncTests
    {
        /// <summary>
        /// The bare ${message} layout lets asserts compare whole log messages exactly.
        /// </summary>
        private static readonly MemoryTarget log = new MemoryTarget { Layout = "${message}" };

        static DispenseSyncTests()
        {
            // Adds the memory target to the configuration already loaded and assigns it back,
            // because NLog applies the new rule when LogManager.Configuration is assigned.
            var config = LogManager.Configuration;
            config.AddRuleForAllLevels(log);
            LogManager.Configuration = config;
        }

        private static void Run(DispensingSystem system, DBreezeEngine engine, string cmd, params string[] payload)
        {
            var config = StandIns.PharmacyConfig(system);
            // Only DispensingSystem.Minfos has its server URL rewritten, from "newminfos" to
            // "minfos", matching the "minfos" prefix the load theory uses for that case.
            config.MinfosServerURL = system == DispensingSystem.Minfos ? config.MinfosServerURL.Replace("newminfos", "minfos") : config.MinfosServerURL;
            // Pairs the flat payload as key, value, key, value: ("PNUMBER", "402", "DISPENSECODE",
            // "FAC1") gives PNUMBER=402 and DISPENSECODE=FAC1. The integer halving drops an odd
            // last element, and a repeated key stays as a separate pair.
            var pairs = Enumerable.Range(0, payload.Length / 2).Select(i => new KeyValuePair<string, string>(payload[2 * i], payload[2 * i + 1])).ToList();
            log.Logs.Clear();
            // Only the refresh command is given the "patient" table; load runs with none.
            new DispenseController(StandIns.WebApi(), engine, config, new SQSReponse { Target = "dispense", Cmd = cmd, Table = cmd == "refresh" ? "patient" : null, Payload = pairs }).HandleDispense(true);
        }

        private static JToken Script(long patient, long number, int daysAgo)
        {
            // Odd script numbers come out Active and even ones inactive, so 1 is active and 2 is
            // not. The dispense date is daysAgo days before today, which lets a test place a
            // script inside or outside a lookback window.
            return JToken.FromObject(new { spatno = patient, srxno = number, sdrugcode = "ATOR20", sdispdate = DateTime.Today.AddDays(-daysAgo), PatientId = "ZP-" + patient, Active = number % 2 == 1 });
        }

        private static JToken[] Sent(string path)
        {
            return StandIns.Posted("api/dispense/" + path);
        }

        private static string[] Uploaded(string path, string field)
        {
            // Sorted, so comparisons ignore the order in which the controller posted the items.
            return Sent(path).Select(x => (string)x[field]).OrderBy(x => x).ToArray();
        }

        [Theory]
        [InlineData(DispensingSystem.ZDispense, "z")]
        [InlineData(DispensingSystem.NewMinfos, "newminfos")]
        [InlineData(DispensingSystem.Minfos, "minfos")]
        [InlineData(DispensingSystem.Aquarius, "aquarius")]
        [InlineData(DispensingSystem.FredNXT, "frednxt")]
        [InlineData(DispensingSystem.FredNXTPlus, "frednxtplus")]
        public void LoadUploadsEveryPatientOfTheFacilitiesWithDoctorsAndScripts(DispensingSystem system, string prefix)
        {
            StandIns.Reset();
            // Seeds the three facility codes, all starting with "FAC", which each uploaded
            // patient's DispenseCode is checked against below.
            StandIns.Seed("api/dispense/facilities", new { Data = new[] { "FAC1", "FAC2", "FAC3" }.Select(c => new { Name = "Home " + c, DispenseCode = c }), Total = 3 });
            var patients = StandIns.Get(prefix + "/patients");
            var scripts = StandIns.KeepAge(prefix + "/scripts", "sdispdate", "DispenseDate");

            Run(system, StandIns.NewEngine(), "load");

            // Builds one "number/surname/doctor" key per source patient, taking each field from
            // whichever of two field sets the system's data uses. The doctor comes from
            // PreferredPrescriberId or, when that is absent, from the text inside DC[...] in
            // pnotes, so notes holding "DC[AB1]" give doctor AB1.
            var want = patients.Select(p => (p["pnumber"] ?? p["Id"]) + "/" + (p["psurname"] ?? p["LastName"]) + "/" + ((string)p["PreferredPrescriberId"] ?? Regex.Match((string)p["pnotes"], @"DC\[(.*)\]").Groups[1].Value)).OrderBy(x => x).ToList();
            var sent = Sent("patients/add");
            Assert.Equal(want, sent.Select(p => p["PatNumber"] + "/" + p["LastName"] + "/" + p["Doctor"]["ExternalCode"]).OrderBy(x => x));
            Assert.All(sent, p => Assert.True(((DateTime)p["Dob"]).Year > 1900 && ((string)p["DispenseCode"]).StartsWith("FAC")));
            // Each distinct doctor code is uploaded once, however many patients share it.
            Assert.Equal(want.Select(w => w.Split('/')[2]).Distinct().OrderBy(x => x), Uploaded("doctors/add", "ExternalCode"));
            Assert.Equal(want.Select(w => w.Split('/')[0]), Sent("facility/update-patients").SelectMany(f => f["patNumbers"]).Select(x => (string)x).OrderBy(x => x));
            // Expected scripts are those whose dispense date, under either field name, falls on or
            // after a fixed cut-off, keyed patient/script number.
            var expected = scripts.Where(s => (DateTime)(s["sdispdate"] ?? s["DispenseDate"]) >= new DateTime(2026, 11, 18)).Select(s => (string)(s["spatno"] ?? s["PatientId"]) + "/" + (s["srxno"] ?? s["ScriptNumber"]));
            var uploaded = Sent("scripts/add");
            Assert.Equal(expected.OrderBy(x => x), uploaded.Select(s => s["SPatNo"] + "/" + s["SRxno"]).OrderBy(x => x));
            Assert.All(uploaded, s => Assert.True((string)s["SDrug"]["DrugName"] != "" && (string)s["SDrug"]["Schedule"] != "" && (int)s["SDrug"]["PackSize"] > 0));
        }

        [Fact]
        public void SecondLoadSkipsWhatTheCacheSaysWasUploaded()
        {
            StandIns.Reset();
            // One engine is shared by both loads, so the second load sees the first load's cache.
            var engine = StandIns.NewEngine();
            StandIns.Seed("z/scripts", new[] { Script(101, 1, 5) });
            Run(DispensingSystem.ZDispense, engine, "load");
            // Five patients are uploaded although only one script is seeded, so patients come from
            // the system's patient data rather than from its scripts.
            Assert.Equal(5, Sent("patients/add").Length);
            StandIns.ClearRequests();
            StandIns.Seed("z/scripts", new[] { Script(101, 1, 5), Script(102, 2, 5) });

            Run(DispensingSystem.ZDispense, engine, "load");

            // With the same engine, no patient or doctor goes up again and only the new script 2
            // is uploaded. Script 1 is skipped and logged, while the facility update is still
            // posted twice.
            Assert.Empty(Sent("patients/add"));
            Assert.Empty(Sent("doctors/add"));
            Assert.Equal(new[] { "2" }, Uploaded("scripts/add", "SRxno"));
            Assert.Equal(2, Sent("facility/update-patients").Length);
            Assert.Contains("Skipping uploading Script: 1 as it had already been uploaded before", log.Logs);
        }

        [Fact]
        public void ABatchOfScriptsTheCloudRefusedIsSentAgainByTheNextLoad()
        {
            StandIns.Reset();
            StandIns.Seed("z/scripts", Enumerable.Range(1, 150).Select(n => Script(101, n, 5)));
            var engine = StandIns.NewEngine();
            var webApi = StandIns.WebApi();
            // The second POST to scripts/add gets a 500, and every other request is forwarded to
            // StandIns.
            using (var cloud = new RefusingCloud("/api/dispense/scripts/add", 2))
            {
                // Points the client at the listener for this first load only; Run later builds its
                // own client.
                webApi.URL = RefusingCloud.Url;
                new DispenseController(webApi, engine, StandIns.PharmacyConfig(DispensingSystem.ZDispense), new SQSReponse { Target = "dispense", Cmd = "load" }).HandleDispense(true);
            }
            // The refused post never reaches StandIns, so 100 of the 150 scripts are recorded, and
            // one refused post accounts for the missing 50.
            Assert.Equal(100, Sent("scripts/add").Length);
            StandIns.ClearRequests();

            Run(DispensingSystem.ZDispense, engine, "load");

            // The reused engine leaves exactly 50 scripts to send again, numbered 101 to 150 in
            // this order.
            Assert.Equal(Enumerable.Range(101, 50).Select(n => n.ToString()), Sent("scripts/add").Select(x => (string)x["SRxno"]));
        }

        /// <summary>
        /// A cloud that answers 500 to the given POST of a path, and hands every other request on to the stand-in server.
        /// </summary>
        private sealed class RefusingCloud : IDisposable
        {
            public const string Url = "http://127.0.0.1:5058";
            private readonly HttpListener listener = new HttpListener();

            public RefusingCloud(string path, int refused)
            {
                listener.Prefixes.Add(Url + "/");
                listener.Start();
                // Counts only POSTs to path, because the && chain evaluates ++posts only after the
                // method and path match. With refused 2, the first such post is forwarded, the
                // second gets 500, and the third and later posts are forwarded again.
                int posts = 0;
                Task.Run(async () =>
                {
                    using (var client = new HttpClient())
                    {
                        while (listener.IsListening)
                        {
                            var context = await listener.GetContextAsync();
                            var request = context.Request;
                            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == path && ++posts == refused)
                            {
                                context.Response.StatusCode = 500;
                                context.Response.Close();
                                continue;
                            }
                            // Forwards the raw URL, so path and query stay as received. Only the
                            // Authorization header, the body and its content type are copied.
                            var forward = new HttpRequestMessage(new HttpMethod(request.HttpMethod), StandIns.Url + request.RawUrl);
                            forward.Headers.TryAddWithoutValidation("Authorization", request.Headers["Authorization"]);
                            if (request.HasEntityBody)
                            {
                                forward.Content = new StringContent(new StreamReader(request.InputStream).ReadToEnd());
                                forward.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
                            }
                            var response = await client.SendAsync(forward);
                            var body = await response.Content.ReadAsByteArrayAsync();
                            context.Response.StatusCode = (int)response.StatusCode;
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    }
                });
            }

            public void Dispose()
            {
                // Closing the listener ends IsListening, so the forwarding loop takes no further
                // requests.
                listener.Close();
            }
        }

        [Fact]
        public void RefreshReloadsOnlyTheGivenPatientsAndLogsUnknownOnes()
        {
            StandIns.Reset();
            StandIns.Seed("aquarius/scripts", new[] { Script(401, 1, 5), Script(402, 2, 5), Script(402, 3, 6) });
            // Names patient 402 but gives no DISPENSECODE, so nothing is uploaded and the log asks
            // for one.
            Run(DispensingSystem.Aquarius, StandIns.NewEngine(), "refresh", "PNUMBER", "402");
            Assert.Empty(Sent("patients/add"));
            Assert.Contains(log.Logs, l => l.StartsWith("Please enter DISPENSECODE for Patient have PNUMBER is [402]"));

            // A fresh engine again, so nothing cached by the first refresh affects this one;
            // patient 999 does not exist in the system's data.
            Run(DispensingSystem.Aquarius, StandIns.NewEngine(), "refresh", "PNUMBER", "402", "PNUMBER", "999", "DISPENSECODE", "FAC1");

            var patient = Sent("patients/add").Single();
            Assert.Equal("402/Bennett/FAC1", patient["PatNumber"] + "/" + patient["LastName"] + "/" + patient["DispenseCode"]);
            // Refresh posts its doctor to doctor/add, a different path from the doctors/add that
            // load uses.
            Assert.Equal("AD2", (string)Sent("doctor/add").Single()["ExternalCode"]);
            // Both of patient 402's scripts are uploaded, including 2, which Script marks
            // inactive, and none of patient 401's.
            Assert.Equal(new[] { "2", "3" }, Uploaded("scripts/add", "SRxno"));
            Assert.Empty(Sent("facility/update-patients"));
            Assert.Contains("Patient have PNUMBER is [999] not found in [Aquarius]", log.Logs);
        }

        [Theory]
        [InlineData(null, 30, "1")]
        [InlineData("200", 200, "1,2")]
        [InlineData("5000", 365, "1,2")]
        public void LookbackIsTheConfiguredDaysOrLastMaxDaysCappedAt365(string lastMaxDays, int days, string numbers)
        {
            StandIns.Reset();
            // Scripts are dispensed 10, 100 and 400 days ago. No lastMaxDays gives 30 days and
            // only script 1; 200 keeps 1 and 2; 5000 is capped at 365, which still leaves out the
            // 400-day script.
            StandIns.Seed("z/scripts", new[] { Script(101, 1, 10), Script(101, 2, 100), Script(101, 3, 400) });

            Run(DispensingSystem.ZDispense, StandIns.NewEngine(), "load", lastMaxDays == null ? new string[0] : new[] { "lastMaxDays", lastMaxDays });

            Assert.Contains("Dispense script lookback: " + days + " day(s)", log.Logs);
            Assert.Equal(numbers, string.Join(",", Uploaded("scripts/add", "SRxno")));
        }

        [Fact]
        public async System.Threading.Tasks.Task VerifyDeferredScriptsDeletesThoseTheDispensingSystemNoLongerHoldsActive()
        {
            StandIns.Reset();
            // By Script's odd/even rule the system holds 1 and 3 as active and 2 as inactive,
            // while the deferred list holds 1 to 4.
            StandIns.Seed("z/scripts", new[] { Script(101, 1, 5), Script(101, 2, 5), Script(102, 3, 5) });
            StandIns.Seed("api/dispense/scripts/deferred", new { Data = new[] { 1, 2, 3, 4 }.Select(n => new { ScriptTrackingId = "T" + n, ScriptNumber = n }), Total = 4 });

            await new DispenseController(StandIns.WebApi(), StandIns.NewEngine(), StandIns.PharmacyConfig(DispensingSystem.ZDispense), new SQSReponse { Target = "dispense", Cmd = "refresh" }).VerifyDeferredScripts();

            // One delete post names 2, held but inactive, and 4, not held at all; active scripts 1
            // and 3 stay.
            Assert.Equal(new long[] { 2, 4 }, Sent("scripts/delete").Single()["script_numbers"].Values<long>());
        }
    }
}
