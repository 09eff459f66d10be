// Stand-in for the maker's PractiPakPlus local database access: one JSON file named by dbconfig.xml (see README, "Stand-ins").
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Castle.ActiveRecord;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using PractiPakPlus.Data.DomainModels;

namespace PractiPakPlus.DatabaseModels
{
    internal class StoreData
    {
        public List<Pharmacy> Pharmacies = new List<Pharmacy>();
        public List<Facility> Facilities = new List<Facility>();
        public List<Patient> Patients = new List<Patient>();
        public List<Doctor> Doctors = new List<Doctor>();
        public List<Foil> Foils = new List<Foil>();
        public List<Prescription> Prescriptions = new List<Prescription>();
        public List<MedChangeHistory> MedChangeHistories = new List<MedChangeHistory>();
        public List<Drug> Drugs = new List<Drug>();
        public List<ScriptTracking> ScriptTrackings = new List<ScriptTracking>();
        public List<VPB_History> VpbHistories = new List<VPB_History>();
        public List<FredNXT_RPTS_Left> FrednxtRptsLeft = new List<FredNXT_RPTS_Left>();
        public EntitySet<FREDNXT_FACILITY> FrednxtFacilities = new EntitySet<FREDNXT_FACILITY>();
        public EntitySet<FREDNXT_PATIENT> FrednxtPatients = new EntitySet<FREDNXT_PATIENT>();
        public EntitySet<FREDNXT_DOCTOR> FrednxtDoctors = new EntitySet<FREDNXT_DOCTOR>();
        public EntitySet<FREDNXT_SCRIPT> FrednxtScripts = new EntitySet<FREDNXT_SCRIPT>();
    }

    // Store names are camelCase; computed (get-only) properties and upload-only fields stay out of the file.
    internal class StoreContractResolver : DefaultContractResolver
    {
        public StoreContractResolver()
        {
            NamingStrategy = new CamelCaseNamingStrategy();
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            property.Ignored |= !property.Writable || member.Name == "id" || member.Name == "PhotoBase64";
            return property;
        }
    }

    internal static class LocalStore
    {
        private static readonly object Sync = new object();
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new StoreContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() }
        };
        private static StoreData data;
        private static string path;
        private static DateTime written;
        private static Dictionary<Type, IList> tables;

        internal static string ConfiguredPath()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            XDocument config = XDocument.Load(Path.Combine(dir, "dbconfig.xml"));
            return Path.Combine(dir, config.Root.Element("connectionString").Value.Trim());
        }

        internal static void Open(string file, bool reload)
        {
            file = Path.GetFullPath(file);
            lock (Sync)
            {
                if (!reload && data != null && file == path)
                {
                    return;
                }
                DateTime stamp = File.GetLastWriteTimeUtc(file);
                StoreData loaded = JsonConvert.DeserializeObject<StoreData>(File.ReadAllText(file), Settings);
                tables = typeof(StoreData).GetFields().ToDictionary(f => f.FieldType.GetGenericArguments()[0], f => (IList)f.GetValue(loaded));
                data = loaded;
                path = file;
                written = stamp;
            }
        }

        // Re-reads the file when another program (the desktop) has changed it since it was read or written here.
        internal static List<T> Table<T>()
        {
            lock (Sync)
            {
                if (data == null || File.GetLastWriteTimeUtc(path) != written)
                {
                    Open(path ?? ConfiguredPath(), true);
                }
                return (List<T>)tables[typeof(T)];
            }
        }

        internal static T[] Find<T>(Func<T, bool> match)
        {
            lock (Sync)
            {
                return Table<T>().Where(match).ToArray();
            }
        }

        internal static void Save<T>(T row) where T : ActiveRecordBase<T>
        {
            lock (Sync)
            {
                List<T> rows = Table<T>();
                if (row.Id == 0)
                {
                    row.Id = rows.Count == 0 ? 1 : rows.Max(r => r.Id) + 1;
                }
                int index = rows.FindIndex(r => r.Id == row.Id);
                if (index < 0)
                {
                    rows.Add(row);
                }
                else
                {
                    rows[index] = row;
                }
                Write();
            }
        }

        internal static void Write()
        {
            lock (Sync)
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(data, Settings));
                written = File.GetLastWriteTimeUtc(path);
            }
        }
    }
}

namespace PractiPakPlus.DatabaseModels.Services
{
    public static class DBConfigService
    {
        // Reads dbconfig.xml beside the program and (re)loads the store it names; false if either is missing or broken.
        public static bool InitDatabase(bool showError)
        {
            try
            {
                LocalStore.Open(LocalStore.ConfiguredPath(), true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
