/*
 * Wraps calls to the Z service managers for patients, scripts, repeats, doctors and batch
 * dispensing, using settings read once from the pharmacy config. A login token is fetched lazily
 * and kept in _token. Most lookups fetch a token first when it is empty; if login fails, they log
 * an error and return null or an empty list instead of calling the service. ClearToken forces the
 * next such call to log in again. ZApiBatchDispensing and GetScriptIds use _token as it stands, so
 * a token must already be present from GetToken or an earlier lookup.
 */
using NLog;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ZScript = ZService.Model.ZScript;

namespace ObvoVo.Controller
{
    public class ZAPIController
    {
        private string _zAPIServiceURL;
        private string _zAPIVendorAccessKey;
        private string _zAPIStoreAccessKey;
        private string _zAPIUserName;
        private string _zAPIBatchId;
        /// <summary>
        /// Stays empty until a login returns a non-empty token, and is emptied again by ClearToken;
        /// shared by every call on this instance.
        /// </summary>
        private string _token;
        private Logger _logger = LogManager.GetLogger("AlnovioSync");

        /// <summary>
        /// Settings are read once here, so later changes to the config object are not seen.
        /// </summary>
        public ZAPIController(OIPharmacyConfigDTO oiPharmacyConfigDTO)
        {
            _zAPIServiceURL = oiPharmacyConfigDTO.ZAPIServiceURL;
            _zAPIVendorAccessKey = oiPharmacyConfigDTO.ZAPIVendorAccessKey;
            _zAPIStoreAccessKey = oiPharmacyConfigDTO.ZAPIStoreAccessKey;
            _zAPIUserName = oiPharmacyConfigDTO.ZAPIUserName;
            _zAPIBatchId = oiPharmacyConfigDTO.ZAPIBatchId;
        }

        public DataRow GetPatientByPatientNumber(int patNum)
        {
            // A failed login leaves _token empty, so the next call tries again rather than keeping
            // the failure.
            if (string.IsNullOrEmpty(_token))
            {
                _token = ZService.Manager.ZAPIManager.GetToken(_zAPIServiceURL,
                    _zAPIUserName,
                    _zAPIVendorAccessKey,
                    _zAPIStoreAccessKey);

                if (string.IsNullOrEmpty(_token))
                {
                    _logger.Error("Can't login to Z API");
                    return null;
                }
            }

            return ZService.Manager.ZPatientManager.GetPatient(_zAPIServiceURL, _token, patNum);
        }

        public DataTable GetPatientsByNHCode(string nhCode, string patName, int max)
        {
            if (string.IsNullOrEmpty(_token))
            {
                _token = ZService.Manager.ZAPIManager.GetToken(_zAPIServiceURL,
                    _zAPIUserName,
                    _zAPIVendorAccessKey,
                    _zAPIStoreAccessKey);

                if (string.IsNullOrEmpty(_token))
                {
                    _logger.Error("Can't login to Z API");
                    return null;
                }
            }

            // The name filter and max are passed through to LoadPatients unchanged, along with the
            // NH code.
            return ZService.Manager.ZPatientManager.LoadPatients(_zAPIServiceURL, _token, nhCode, patName, max);
        }

        public DataTable GetScriptsByPatNum(long patNum, int lastMaxDays)
        {
            // Same as the three-argument form with no Z patient id.
            return GetScriptsByPatNum(patNum, lastMaxDays, null);
        }

        public DataTable GetScriptsByPatNum(long patNum, int lastMaxDays, string zPatientId)
        {
            if (string.IsNullOrEmpty(_token))
            {
                _token = ZService.Manager.ZAPIManager.GetToken(_zAPIServiceURL,
                    _zAPIUserName,
                    _zAPIVendorAccessKey,
                    _zAPIStoreAccessKey);

                if (string.IsNullOrEmpty(_token))
                {
                    _logger.Error("Can't login to Z API");
                    return null;
                }
            }

            return ZService.Manager.ZScriptManager.LoadScripts(_zAPIServiceURL, _token, patNum, lastMaxDays, zPatientId);
        }

        public void GetToken()
        {
            // Nothing is returned, so a failed login shows only in the log and in _token staying
            // empty.
            if (string.IsNullOrEmpty(_token))
            {
                _token = ZService.Manager.ZAPIManager.GetToken(_zAPIServiceURL,
                    _zAPIUserName,
                    _zAPIVendorAccessKey,
                    _zAPIStoreAccessKey);

                if (string.IsNullOrEmpty(_token))
                {
                    _logger.Error("Can't login to Z API");
                }
            }
        }

        public void ClearToken()
        {
            // Setting it to null makes the next lookup fetch a new token.
            if (!string.IsNullOrEmpty(_token))
            {
                _token = null;
            }
        }

        public Common.RepeatManager GetRepeatLeft(long patNum, long scriptNumber)
        {
            if (string.IsNullOrEmpty(_token))
            {
                _token = ZService.Manager.ZAPIManager.GetToken(_zAPIServiceURL,
                    _zAPIUserName,
                    _zAPIVendorAccessKey,
                    _zAPIStoreAccessKey);

                if (string.IsNullOrEmpty(_token))
                {
                    _logger.Error("Can't login to Z API");
                    return null;
                }
            }

            return ZService.Manager.ZRepeatManager.GetRepeatsLeft(_zAPIServiceURL, _token, patNum, scriptNumber);
        }

        /// <summary>
        /// Looks up by the doctorId argument, which is passed unchanged to GetDoctor.
        /// </summary>
        public DataRow GetDoctorByPatientNumber(string doctorId)
        {
            if (string.IsNullOrEmpty(_token))
            {
                _token = ZService.Manager.ZAPIManager.GetToken(_zAPIServiceURL,
                    _zAPIUserName,
                    _zAPIVendorAccessKey,
                    _zAPIStoreAccessKey);

                if (string.IsNullOrEmpty(_token))
                {
                    _logger.Error("Can't login to Z API");
                    return null;
                }
            }

            return ZService.Manager.ZDoctorManager.GetDoctor(_zAPIServiceURL, _token, doctorId);
        }

        public void ZApiBatchDispensing(List<string> scriptIds)
        {
            // There is no token check here: _token is passed as it stands, so a login must have
            // happened beforehand.
            ZService.Manager.ZAPIManager.BatchDispensing(_zAPIServiceURL,
                _token,
                _zAPIBatchId,
                _zAPIUserName,
                scriptIds);
        }

        public IEnumerable<string> GetScriptIds(List<long> scriptNums)
        {
            // Also uses _token without fetching one.
            var script = ZService.Manager.ZScriptManager.GetScriptsByScriptNumbers(_zAPIServiceURL, _token, scriptNums);

            if (script.Count > 0)
            {
                // Sorted by patient surname, then first name, then drug name, so the ids come out
                // in that order. OrderBy is stable, so full ties keep the service's order. For
                // example, Smith/Ann comes before Smith/Bob whatever their drugs.
                script = script.OrderBy(x => x.PatientSurname)
                .ThenBy(x => x.PatientFirstName)
                .ThenBy(x => x.DrugDispensedName)
                .ToList();

                // Select is lazy over the sorted list, so the ids are produced when the caller
                // enumerates them.
                return script.Select(x => x.Id);
            }
            else
            {
                return new List<string>();
            }
        }

        public IEnumerable<ZScript> GetScriptsByScriptNumbers(List<long> scriptNums)
        {
            if (string.IsNullOrEmpty(_token))
            {
                _token = ZService.Manager.ZAPIManager.GetToken(_zAPIServiceURL,
                    _zAPIUserName,
                    _zAPIVendorAccessKey,
                    _zAPIStoreAccessKey);

                if (string.IsNullOrEmpty(_token))
                {
                    _logger.Error("Can't login to Z API");
                    // Here a login failure yields an empty list rather than null, so callers can
                    // enumerate the result without a null check.
                    return new List<ZScript>();
                }
            }

            return ZService.Manager.ZScriptManager.GetScriptsByScriptNumbers(_zAPIServiceURL, _token, scriptNums);
        }
    }
}
