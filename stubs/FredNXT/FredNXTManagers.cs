// Stand-in for the maker's dispenseFredNXTService library (see README, "Stand-ins"): the FredNXT / FredNXTPlus web API.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using dispenseFredNXTService.Models;
using Newtonsoft.Json;

namespace dispenseFredNXTService
{
    // HTTP to {url}/{path}: the access key goes in Authorization ("ApiKey" scheme for a Fred API key, else "Bearer"),
    // the subscription key in Ocp-Apim-Subscription-Key.
    internal static class FredNXTClient
    {
        private static readonly HttpClient Http = new HttpClient();

        public static async Task<string> Send(HttpMethod method, string url, string path, string accessKey, string subscriptionKey, bool isFredApiKey, string json)
        {
            var request = new HttpRequestMessage(method, url.TrimEnd('/') + "/" + path);
            request.Headers.TryAddWithoutValidation("Authorization", (isFredApiKey ? "ApiKey " : "Bearer ") + accessKey);
            request.Headers.TryAddWithoutValidation("Ocp-Apim-Subscription-Key", subscriptionKey);
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            using (var response = await Http.SendAsync(request).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return body;
            }
        }

        public static async Task<List<T>> GetList<T>(string url, string path, string accessKey, string subscriptionKey, bool isFredApiKey)
        {
            string body = await Send(HttpMethod.Get, url, path, accessKey, subscriptionKey, isFredApiKey, null).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<List<T>>(body) ?? new List<T>();
        }

        public static DataTable Table(string[] columns, IEnumerable<object[]> rows)
        {
            var table = new DataTable();
            foreach (string column in columns)
            {
                table.Columns.Add(column, typeof(object));
            }
            foreach (object[] row in rows)
            {
                table.Rows.Add(row.Select(x => x ?? DBNull.Value).ToArray());
            }
            return table;
        }

        public static DataRow FirstRow(DataTable table)
        {
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }
    }

    public static class FredNXTFacilityManager
    {
        public static async Task<List<FredNXTFacility>> GetAllFacilities(string url, string accessKey, string subscriptionKey, DateTime? lastCheck, bool isFredApiKey)
        {
            var list = await FredNXTClient.GetList<FredNXTFacility>(url, "facilities", accessKey, subscriptionKey, isFredApiKey).ConfigureAwait(false);
            return list.Where(x => lastCheck == null || x.ModifiedDateTime >= lastCheck).ToList();
        }
    }

    public static class FredNXTPatientManager
    {
        private static readonly string[] Columns =
        {
            "pnumber", "alreadyImported", "pfirstname", "psurname", "psex", "paddress", "psuburb", "pstate", "proomno", "ptitle",
            "pnotes", "PALLERGY", "pphoneno", "pmedicare", "ppostcode", "pbirthdate", "PCONCTYPE", "PCONCNO", "PSAFENTNO", "PWARDNO",
            "PTYPE", "PREPATNO", "PURNUMBER", "PNURSECODE", "email", "MedicareExpiryDate", "AboriginalTorresStraitIslander", "IsCTGRegistered"
        };

        public static async Task<List<FredNXTPatient>> GetAllPatientsByFacility(string url, string accessKey, string subscriptionKey, long facilityId, DateTime? lastCheck, bool isFredApiKey)
        {
            var list = await FredNXTClient.GetList<FredNXTPatient>(url, "patients?FacililityId=" + facilityId, accessKey, subscriptionKey, isFredApiKey).ConfigureAwait(false);
            return list.Where(x => lastCheck == null || x.ModifiedDateTime >= lastCheck).ToList();
        }

        // The patients of the facilities whose FastCode is the dispense code.
        public static DataTable GetAllPatientsBynhCode(string url, string accessKey, string subscriptionKey, string nhCode, bool isPlus)
        {
            var facilities = FredNXTClient.GetList<FredNXTFacility>(url, "facilities?FastCode=" + Uri.EscapeDataString(nhCode), accessKey, subscriptionKey, isPlus).GetAwaiter().GetResult();
            var patients = facilities.SelectMany(f => GetAllPatientsByFacility(url, accessKey, subscriptionKey, f.Id, null, isPlus).GetAwaiter().GetResult());
            return ToTable(patients, facilities);
        }

        public static DataRow GetPatientBypatNum(string url, string accessKey, string subscriptionKey, int patNum, bool isPlus)
        {
            var patients = FredNXTClient.GetList<FredNXTPatient>(url, "patients?Id=" + patNum, accessKey, subscriptionKey, isPlus).GetAwaiter().GetResult();
            var facilities = FredNXTClient.GetList<FredNXTFacility>(url, "facilities", accessKey, subscriptionKey, isPlus).GetAwaiter().GetResult();
            return FredNXTClient.FirstRow(ToTable(patients, facilities));
        }

        // pnotes carries the preferred prescriber as "DC[id]", which the importer reads as the doctor code.
        private static DataTable ToTable(IEnumerable<FredNXTPatient> patients, List<FredNXTFacility> facilities)
        {
            return FredNXTClient.Table(Columns, patients.Select(p => new object[]
            {
                p.Id, 0, p.FirstName, p.LastName, p.Gender, p.StreetAddress, p.Suburb, p.State, p.RoomNumber, p.Title,
                p.PreferredPrescriberId > 0 ? "DC[" + p.PreferredPrescriberId + "] " + p.Note : p.Note, null, p.Phone, p.MedicareNumber, p.Postcode,
                p.DateOfBirth, p.Category, p.ConcessionNumber, p.SafetyNetNumber, p.WardNumber, p.RepatType, p.RepatNumber, p.URNumber,
                facilities.Where(f => f.Id == p.FacililityId).Select(f => f.FastCode).FirstOrDefault(), p.Email, p.MedicareExpiryDate,
                p.IsAboriginal || p.IsTorresStraitIslander, p.IsCTG
            }));
        }
    }

    public static class FredNXTDoctorManager
    {
        private static readonly string[] Columns =
        {
            "DRCODE", "DRSNAME", "DRFNAME", "DRMOBILE", "DRFAXNO", "DRPHONENO", "DRPRESCNO", "DRSTATE", "DRADDRESS", "DRSUBURB", "DRPOSTCODE"
        };

        public static async Task<FredNXTPrescriber> GetDoctor(string url, string accessKey, string subscriptionKey, long doctorId, bool isFredApiKey)
        {
            var list = await FredNXTClient.GetList<FredNXTPrescriber>(url, "prescribers?Id=" + doctorId, accessKey, subscriptionKey, isFredApiKey).ConfigureAwait(false);
            return list.FirstOrDefault();
        }

        public static async Task<List<FredNXTPrescriber>> GetAllDoctors(string url, string accessKey, string subscriptionKey, DateTime? lastCheck, bool isFredApiKey)
        {
            var list = await FredNXTClient.GetList<FredNXTPrescriber>(url, "prescribers", accessKey, subscriptionKey, isFredApiKey).ConfigureAwait(false);
            return list.Where(x => lastCheck == null || x.ModifiedDateTime >= lastCheck).ToList();
        }

        // The doctor code is the prescriber's Id (as the patient's pnotes gives it) or its FastCode.
        public static DataRow GetDoctorBydrCode(string url, string accessKey, string subscriptionKey, string drCode, bool isPlus)
        {
            var doctors = GetAllDoctors(url, accessKey, subscriptionKey, null, isPlus).GetAwaiter().GetResult()
                .Where(d => d.Id.ToString() == drCode || d.FastCode == drCode).Take(1);
            return FredNXTClient.FirstRow(FredNXTClient.Table(Columns, doctors.Select(d => new object[]
            {
                d.Id.ToString(), d.LastName, d.FirstName, d.Mobile, d.Fax, d.Phone, d.PrescriberNumber, d.State, d.StreetAddress, null, d.Postcode
            })));
        }
    }

    public static class FredNXTScriptManager
    {
        private static readonly string[] Columns =
        {
            "sstatus", "sqty", "sdrugcode", "sgencode", "sdrugdesc", "saltdesc", "ssigs", "srxno", "sdispdate", "spatno", "sorigrxno",
            "smaxdisp", "sdispno", "srxdate", "sdeferred", "SCHEDULE", "PACKSIZE", "BARCODE", "STRENGTH"
        };

        public static async Task<List<FredNXTDispenseScript>> GetScriptsByPatient(string url, string accessKey, string subscriptionKey, long patientId, DateTime from, DateTime to, bool isFredApiKey)
        {
            var list = await FredNXTClient.GetList<FredNXTDispenseScript>(url, "scripts?PatientId=" + patientId, accessKey, subscriptionKey, isFredApiKey).ConfigureAwait(false);
            return list.Where(x => x.DispenseDate >= from && x.DispenseDate <= to).ToList();
        }

        public static async Task<List<FredNXTDispenseScript>> GetScriptsByDate(string url, string accessKey, string subscriptionKey, DateTime from, DateTime to, bool isFredApiKey)
        {
            // By day: the scripts dispensed from the day of from to the day of to.
            var list = await FredNXTClient.GetList<FredNXTDispenseScript>(url, "scripts", accessKey, subscriptionKey, isFredApiKey).ConfigureAwait(false);
            return list.Where(x => x.DispenseDate >= from.Date && x.DispenseDate < to.Date.AddDays(1)).ToList();
        }

        public static DataTable GetScriptsBypatNum(string url, string accessKey, string subscriptionKey, long patNum, DateTime from, DateTime to, bool isPlus)
        {
            var scripts = GetScriptsByPatient(url, accessKey, subscriptionKey, patNum, from, to, isPlus).GetAwaiter().GetResult();
            return FredNXTClient.Table(Columns, scripts.Select(s => new object[]
            {
                s.ScriptStatus, s.Quantity, s.DrugCode, null, s.Description, s.AlternateDescription, s.DirectionsFull, s.ScriptNumber, s.DispenseDate,
                s.PatientId, s.OriginalScriptNumber, s.Repeats, s.RepeatNumber, s.PrescribedDate, s.IsDeferred, s.DrugSchedule, s.PackSize, s.Barcode, null
            }));
        }

        public static DataTable GetScriptsBypatNumPlus(string url, string accessKey, string subscriptionKey, long patNum, DateTime from, DateTime to)
        {
            return GetScriptsBypatNum(url, accessKey, subscriptionKey, patNum, from, to, true);
        }
    }

    public static class FredNXTQQueueManager
    {
        // Queues one script (a JSON FredNXT queue item) to the FredNXT Q; returns the response body.
        public static string PostSCIDToNXTQ(string url, string accessKey, string subscriptionKey, string jsonPayload)
        {
            return FredNXTClient.Send(HttpMethod.Post, url, "queue", accessKey, subscriptionKey, false, jsonPayload).GetAwaiter().GetResult();
        }
    }
}
