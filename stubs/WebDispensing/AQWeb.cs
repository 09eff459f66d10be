// Stand-in for the maker's AQWeb library (see README, "Stand-ins").
using System;
using System.Data;
using WebDispensing;

namespace AQWeb.Manager
{
    public static class AQWebManager
    {
        internal static string BaseUrl;

        /// <summary>Keeps the web service address: url itself when it starts with http, else http://url:port.</summary>
        public static void Connect(string url, string port)
        {
            BaseUrl = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : string.Format("http://{0}:{1}", url, port);
        }
    }

    public static class AQWebPatientManager
    {
        public static DataTable LoadPatientsBynhId(string nhCode, string patName, int max)
        {
            return WebApi.Patients(WebApi.Table(AQWebManager.BaseUrl, "patients", null, "FacilityCode", WebApi.Opt(nhCode)), patName, max);
        }

        public static DataRow GetPatientBynhId(int patNum, string nhCode)
        {
            return WebApi.First(WebApi.Patients(WebApi.Table(AQWebManager.BaseUrl, "patients", null, "pnumber", patNum.ToString(), "FacilityCode", WebApi.Opt(nhCode)), null, 0));
        }
    }

    public static class AQWebScriptManager
    {
        public static DataTable LoadScripts(long patNum, int lastMaxDays)
        {
            return WebApi.Scripts(WebApi.Table(AQWebManager.BaseUrl, "scripts", null, "spatno", patNum.ToString()), lastMaxDays, 0);
        }
    }

    public static class AQWebDoctorManager
    {
        public static DataRow GetDoctor(string drCode)
        {
            return WebApi.First(WebApi.Table(AQWebManager.BaseUrl, "doctors", null, "DRCODE", drCode ?? string.Empty));
        }
    }
}
