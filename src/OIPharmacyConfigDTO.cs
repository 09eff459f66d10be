/*
 * Carries one pharmacy's configuration: which dispensing system it uses, connection details for
 * each supported system (server URLs, SQL hosts, data folders, keys), queue names and sync
 * options. Apart from the auto-properties, its only logic is DispensingWorkOleDBConnectionString,
 * which assembles an OLE DB connection string from the DW* fields.
 */
using System.Collections.Generic;
using Common;

namespace ObvoVo
{
    public class OIPharmacyConfigDTO
    {
        public DispensingSystem DispensingSystem { get; set; }
        public bool FredPakStatusActive { get; set; }
        public string MinfosServerURL { get; set; }
        public string MinfosUserName { get; set; }
        public string MinfosPassword { get; set; }
        public string MinfosBusinessCode { get; set; }
        public string LotsSQLHost { get; set; }
        public string LotsSQLDatabase { get; set; }
        public string LotsSQLUserName { get; set; }
        public string LotsSQLPassword { get; set; }
        public string FredDataBaseFolder { get; set; }
        public string PathForDORPTS { get; set; }
        public string FredPakPath { get; set; }
        public string AWSSQSQueueName { get; set; }
        public string PharmacyGuid { get; set; }
        /// <summary>
        /// Has no default, so it stays null unless it is set.
        /// </summary>
        public IEnumerable<string> SyncCollection { get; set; }
        public int MaxDaysToCheckScript { get; set; }
        public string DispenseConnectionStringOleDB { get; set; }
        public string DispenseConnectionStringSQL { get; set; }
        public string AquariusWebServiceURL { get; set; }
        public string AquariusWebServicePort { get; set; }
        
        public string FredNXTAPIURL { get; set; }
        public string FredNXTAccessKey { get; set; }
        public string FredNXTSubscriptionKey { get; set; }
        
        public string FredNXTAPIPlusURL { get; set; }
        public string FredNXTAPIPlusKey { get; set; }
        public string FredNXTSubscriptionPlusKey { get; set; }
        public string AlpacaFileExportFolder { get; set; }
        public string ZAPIServiceURL { get; set; }
        public string ZAPIVendorAccessKey { get; set; }
        public string ZAPIStoreAccessKey { get; set; }
        public string ZAPIUserName { get; set; }
        public string ZAPIBatchId { get; set; }
        public string DWHost { get; set; }
        public string DWDatabase { get; set; }
        /// <summary>
        /// When true, the connection string below uses Windows authentication, and DWUserName and
        /// DWPassword are ignored.
        /// </summary>
        public bool DWTrustedConnection { get; set; }
        public string DWUserName { get; set; }
        public string DWPassword { get; set; }
        public string DWQScriptExportFolder { get; set; }
        public string SQSAlpacaQueueName { get; set; }

        /// <summary>
        /// Rebuilt on every read from the current DW* values, using the sqloledb provider. Example:
        /// DWHost "srv", DWDatabase "pharm", trusted false, user "u" and password "p" give
        /// Provider=sqloledb;Data Source=srv;Initial Catalog=pharm;User Id=u;Password=p. Values are
        /// inserted verbatim, so a null field becomes an empty segment such as Data Source=;.
        /// </summary>
        public string DispensingWorkOleDBConnectionString
        {
            get
            {
                if (DWTrustedConnection)
                {
                    return $"Provider=sqloledb;Data Source={DWHost};Initial Catalog={DWDatabase};Integrated Security=SSPI";
                }
                return $"Provider=sqloledb;Data Source={DWHost};Initial Catalog={DWDatabase};User Id={DWUserName};Password={DWPassword}";
            }
        }
    }
}
