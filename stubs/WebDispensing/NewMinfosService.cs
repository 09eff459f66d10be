// Stand-in for the maker's NewMinfosService library (see README, "Stand-ins").
using Common;
using Dispensing.Helper;
using System;
using System.Collections.Generic;
using System.Data;
using WebDispensing;

namespace NewMinfosService.ClassHelpers
{
    /// <summary>Callers import this namespace; a namespace with no type would not exist in the assembly.</summary>
    internal static class NewMinfosClassHelpersNamespace
    {
    }
}

namespace NewMinfosService.Models
{
    /// <summary>Callers import this namespace; a namespace with no type would not exist in the assembly.</summary>
    internal static class NewMinfosModelsNamespace
    {
    }
}

namespace NewMinfosService.Manager
{
    /// <summary>The web API under url, with user and password as Basic authentication.</summary>
    public static class NewMinfosPatientManager
    {
        public static DataTable LoadAllPatients(string url, string user, string password, string nhCode, string patName)
        {
            return WebApi.Patients(WebApi.Table(url, "patients", WebApi.Basic(user, password), "FacilityCode", WebApi.Opt(nhCode)), patName, 0);
        }

        public static DataRow GetPatient(string url, string user, string password, int patNum)
        {
            return WebApi.First(WebApi.Patients(WebApi.Table(url, "patients", WebApi.Basic(user, password), "pnumber", patNum.ToString()), null, 0));
        }
    }

    public static class NewMinfosScriptManager
    {
        /// <summary>The patient's scripts; the drug columns are added by MinfosHelper.PopulateDrug.</summary>
        public static DataTable LoadScripts(string url, string user, string password, long patNum, int lastMaxDays)
        {
            return WebApi.Scripts(WebApi.Table(url, "scripts", WebApi.Basic(user, password), "spatno", patNum.ToString()), lastMaxDays, 0);
        }

        public static RepeatManager GetRepeatsLeft(string url, string user, string password, long patNum)
        {
            return new RepeatManager { Repeats = WebApi.Get<List<Repeat>>(url, "repeats", WebApi.Basic(user, password), "PatientNumber", patNum.ToString()) };
        }

        /// <summary>Puts a script, by its script code, on the dispensing system's dispense queue.</summary>
        public static void QueueRepeat(string url, string user, string password, int scriptCode)
        {
            WebApi.Post(url, "queue", WebApi.Basic(user, password), new { ScriptCode = scriptCode });
        }
    }

    public static class NewMinfosDoctorManager
    {
        public static DataRow GetDoctor(string url, string user, string password, string drCode)
        {
            return WebApi.First(WebApi.Table(url, "doctors", WebApi.Basic(user, password), "DRCODE", drCode ?? string.Empty));
        }
    }

    public static class NewMinfosOnDemandScriptService
    {
        /// <summary>patientId, having no meaning of its own here, stands for the patient number when patientCode is missing.</summary>
        public static Dictionary<string, object> QueryScriptsOnDemand(string url, string user, string password, Dictionary<string, string> filters)
        {
            var patients = WebApi.Table(url, "patients", WebApi.Basic(user, password), "FacilityCode", WebApi.Filter(filters, "facilityCode"),
                "pnumber", WebApi.Filter(filters, "patientCode") ?? WebApi.Filter(filters, "patientId"));
            return WebApi.OnDemand("NewMinfos", filters, patients, (p, days) =>
            {
                var scripts = NewMinfosScriptManager.LoadScripts(url, user, password, Convert.ToInt64(p["pnumber"]), days);
                MinfosHelper.PopulateDrug(url, user, password, scripts);
                return scripts;
            });
        }
    }
}
