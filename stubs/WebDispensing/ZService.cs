// Stand-in for the maker's ZService library (see README, "Stand-ins").
using Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using WebDispensing;
using ZService.Model;

namespace ZService.Model
{
    public class ZScript
    {
        public string Id { get; set; }
        public string ScriptNo { get; set; }
        public bool Active { get; set; }
        public string PatientSurname { get; set; }
        public string PatientFirstName { get; set; }
        public string DrugDispensedName { get; set; }
    }
}

namespace ZService.Manager
{
    /// <summary>Z web API under url: POST token, then the token as a Bearer header on every call.</summary>
    public static class ZAPIManager
    {
        public static string GetToken(string url, string userName, string vendorAccessKey, string storeAccessKey)
        {
            try
            {
                var reply = Newtonsoft.Json.Linq.JObject.Parse(WebApi.Post(url, "token", null, new { userName, vendorAccessKey, storeAccessKey }));
                return (string)reply["token"];
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void BatchDispensing(string url, string token, string batchId, string userName, List<string> scriptIds)
        {
            WebApi.Post(url, "batchdispense", Bearer(token), new { batchId, userName, scriptIds });
        }

        internal static string Bearer(string token)
        {
            return "Bearer " + token;
        }
    }

    public static class ZPatientManager
    {
        public static DataRow GetPatient(string url, string token, int patNum)
        {
            return WebApi.First(Patients(WebApi.Table(url, "patients", ZAPIManager.Bearer(token), "pnumber", patNum.ToString()), null, 0));
        }

        public static DataTable LoadPatients(string url, string token, string nhCode, string patName, int max)
        {
            return Patients(WebApi.Table(url, "patients", ZAPIManager.Bearer(token), "FacilityCode", WebApi.Opt(nhCode)), patName, max);
        }

        internal static DataTable Patients(DataTable table, string patName, int max)
        {
            WebApi.Ensure(table, "PatientId", typeof(string));
            return WebApi.Patients(table, patName, max);
        }
    }

    public static class ZScriptManager
    {
        /// <summary>The patient's scripts, by the Z patient id when given, else by patient number.</summary>
        public static DataTable LoadScripts(string url, string token, long patNum, int lastMaxDays, string zPatientId)
        {
            var byId = !string.IsNullOrEmpty(zPatientId);
            var table = WebApi.Table(url, "scripts", ZAPIManager.Bearer(token), byId ? "PatientId" : "spatno", byId ? zPatientId : patNum.ToString());
            WebApi.Ensure(table, "ScriptID", typeof(string));
            WebApi.Ensure(table, "IsRepeatFilled", typeof(bool));
            WebApi.Ensure(table, "IsReg24", typeof(bool));
            return WebApi.Scripts(table, lastMaxDays, 0);
        }

        public static List<ZScript> GetScriptsByScriptNumbers(string url, string token, List<long> scriptNumbers)
        {
            var result = new List<ZScript>();
            if (scriptNumbers == null || scriptNumbers.Count == 0)
                return result;
            var auth = ZAPIManager.Bearer(token);
            var scripts = WebApi.Table(url, "scripts", auth, WebApi.Many("srxno", scriptNumbers.Distinct()));
            var patNums = scripts.Rows.Cast<DataRow>().Select(r => WebApi.Text(r, "spatno")).Distinct().ToList();
            var patients = patNums.Count == 0 ? new DataTable() : WebApi.Table(url, "patients", auth, WebApi.Many("pnumber", patNums));
            foreach (DataRow row in scripts.Rows)
            {
                var patient = patients.Rows.Cast<DataRow>().FirstOrDefault(p => WebApi.Text(p, "pnumber") == WebApi.Text(row, "spatno"));
                result.Add(new ZScript
                {
                    Id = WebApi.Text(row, "ScriptID"),
                    ScriptNo = WebApi.Text(row, "srxno"),
                    Active = !string.Equals(WebApi.Text(row, "Active"), "false", StringComparison.OrdinalIgnoreCase),
                    DrugDispensedName = WebApi.Text(row, "sdrugdesc"),
                    PatientFirstName = WebApi.Text(patient, "pfirstname"),
                    PatientSurname = WebApi.Text(patient, "psurname")
                });
            }
            return result;
        }
    }

    public static class ZRepeatManager
    {
        /// <summary>The patient's repeats; with a script number (above 0), only that script and the repeats of it.</summary>
        public static RepeatManager GetRepeatsLeft(string url, string token, long patNum, long scriptNumber)
        {
            var repeats = WebApi.Get<List<Repeat>>(url, "repeats", ZAPIManager.Bearer(token), "PatientNumber", patNum.ToString());
            return new RepeatManager { Repeats = repeats.Where(r => scriptNumber <= 0 || r.ScriptNumber == scriptNumber || r.OriginalScriptNumber == scriptNumber).ToList() };
        }
    }

    public static class ZDoctorManager
    {
        public static DataRow GetDoctor(string url, string token, string doctorId)
        {
            return WebApi.First(WebApi.Table(url, "doctors", ZAPIManager.Bearer(token), "DRCODE", doctorId ?? string.Empty));
        }
    }

    public static class ZOnDemandScriptService
    {
        public static Dictionary<string, object> QueryScriptsOnDemand(string url, string userName, string vendorAccessKey, string storeAccessKey, Dictionary<string, string> filters)
        {
            var token = ZAPIManager.GetToken(url, userName, vendorAccessKey, storeAccessKey);
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("Can't login to Z API at " + url);
            var patients = WebApi.Table(url, "patients", ZAPIManager.Bearer(token), "FacilityCode", WebApi.Filter(filters, "facilityCode"),
                "pnumber", WebApi.Filter(filters, "patientCode"), "PatientId", WebApi.Filter(filters, "patientId"));
            return WebApi.OnDemand("Z", filters, patients,
                (p, days) => ZScriptManager.LoadScripts(url, token, Convert.ToInt64(p["pnumber"]), days, WebApi.Text(p, "PatientId")));
        }
    }
}
