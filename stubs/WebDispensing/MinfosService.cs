// Stand-in for the maker's MinfosService and Dispensing libraries (see README, "Stand-ins").
using Common;
using MinfosService.DataAccessApi;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using WebDispensing;

namespace MinfosService.DataAccessApi
{
    /// <summary>Client of the legacy data access service: its address and user name / password, used as Basic authentication.</summary>
    public class LegacyDataAccessServiceClient
    {
        public LegacyDataAccessServiceClient()
        {
            Endpoint = new ServiceEndpointAddress();
            ClientCredentials = new ClientCredentials();
        }

        public ServiceEndpointAddress Endpoint { get; private set; }
        public ClientCredentials ClientCredentials { get; private set; }

        /// <summary>Each call is a single HTTP request, so there is no channel to close.</summary>
        public void Close()
        {
        }

        internal DataTable Table(string path, string businessCode, params string[] query)
        {
            var auth = WebApi.Basic(ClientCredentials.UserName.UserName, ClientCredentials.UserName.Password);
            return WebApi.Table(Endpoint.Address.Uri.ToString(), path, auth, query.Concat(new[] { "BusinessCode", businessCode }).ToArray());
        }

        public class ServiceEndpointAddress
        {
            public EndpointAddress Address { get; set; }
        }
    }
}

namespace MinfosService.Model
{
    /// <summary>Callers import this namespace; a namespace with no type would not exist in the assembly.</summary>
    internal static class MinfosModelNamespace
    {
    }
}

namespace MinfosService.Manager
{
    public static class MinfosPatientManager
    {
        public static DataTable LoadPatients(LegacyDataAccessServiceClient client, string businessCode, string nhCode, string patName, int max)
        {
            return WebApi.Patients(client.Table("patients", businessCode, "FacilityCode", WebApi.Opt(nhCode)), patName, max);
        }

        /// <summary>The last argument is not used.</summary>
        public static DataRow GetPatient(LegacyDataAccessServiceClient client, string businessCode, int patNum, bool unused)
        {
            return WebApi.First(WebApi.Patients(client.Table("patients", businessCode, "pnumber", patNum.ToString()), null, 0));
        }
    }

    public static class MinfosScriptManager
    {
        /// <summary>The patient's scripts; the drug columns are added by MinfosHelper.PopulateDrug.</summary>
        public static DataTable LoadScripts(LegacyDataAccessServiceClient client, string businessCode, long patNum, int lastMaxDays, int max)
        {
            return WebApi.Scripts(client.Table("scripts", businessCode, "spatno", patNum.ToString()), lastMaxDays, max);
        }
    }

    public static class MinfosDoctorManager
    {
        public static DataRow GetDoctorNew(LegacyDataAccessServiceClient client, string drCode)
        {
            return WebApi.First(client.Table("doctors", null, "DRCODE", drCode ?? string.Empty));
        }
    }
}

namespace Dispensing.Models
{
    /// <summary>Callers import this namespace; a namespace with no type would not exist in the assembly.</summary>
    internal static class DispensingModelsNamespace
    {
    }
}

namespace Dispensing.Helper
{
    /// <summary>Fills the drug of scripts (SDRUGDESC, sgencode, SCHEDULE, PACKSIZE, BARCODE, STRENGTH) and repeats (DrugName, GenericCode, Barcode) from GET drugs?DrugCode=..</summary>
    public static class MinfosHelper
    {
        public static void PopulateDrug(LegacyDataAccessServiceClient client, string businessCode, DataTable scripts)
        {
            Populate(scripts, null, codes => client.Table("drugs", businessCode, codes));
        }

        public static void PopulateDrug(string url, string user, string password, DataTable scripts, List<Repeat> repeats = null)
        {
            Populate(scripts, repeats, codes => WebApi.Table(url, "drugs", WebApi.Basic(user, password), codes));
        }

        private static void Populate(DataTable scripts, List<Repeat> repeats, Func<string[], DataTable> loadDrugs)
        {
            var codes = (scripts == null ? new List<string>() : scripts.Rows.Cast<DataRow>().Select(r => WebApi.Text(r, "sdrugcode")))
                .Concat(repeats == null ? new List<string>() : repeats.Select(r => r.DrugCode))
                .Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
            if (codes.Count == 0)
                return;
            var drugs = loadDrugs(WebApi.Many("DrugCode", codes)).Rows.Cast<DataRow>()
                .GroupBy(d => WebApi.Text(d, "DrugCode"), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            DataRow drug;
            if (scripts != null)
            {
                foreach (var column in new[] { "SDRUGDESC", "sgencode", "SCHEDULE", "BARCODE", "STRENGTH" })
                    WebApi.Ensure(scripts, column, typeof(string));
                WebApi.Ensure(scripts, "PACKSIZE", typeof(int));
                foreach (DataRow row in scripts.Rows)
                {
                    if (!drugs.TryGetValue(WebApi.Text(row, "sdrugcode"), out drug))
                        continue;
                    if (WebApi.Text(row, "SDRUGDESC") == string.Empty)
                        row["SDRUGDESC"] = WebApi.Value(drug, "DrugName");
                    if (WebApi.Text(row, "sgencode") == string.Empty)
                        row["sgencode"] = WebApi.Value(drug, "GenericCode");
                    row["SCHEDULE"] = WebApi.Value(drug, "Schedule");
                    row["PACKSIZE"] = WebApi.Value(drug, "PackSize");
                    row["BARCODE"] = WebApi.Value(drug, "Barcode");
                    row["STRENGTH"] = WebApi.Value(drug, "Strength");
                }
            }
            foreach (var repeat in repeats ?? new List<Repeat>())
            {
                if (repeat == null || repeat.DrugCode == null || !drugs.TryGetValue(repeat.DrugCode, out drug))
                    continue;
                repeat.DrugName = string.IsNullOrEmpty(repeat.DrugName) ? WebApi.Text(drug, "DrugName") : repeat.DrugName;
                repeat.GenericCode = string.IsNullOrEmpty(repeat.GenericCode) ? WebApi.Text(drug, "GenericCode") : repeat.GenericCode;
                repeat.Barcode = string.IsNullOrEmpty(repeat.Barcode) ? WebApi.Text(drug, "Barcode") : repeat.Barcode;
            }
        }
    }
}
