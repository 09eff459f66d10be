using NLog;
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
        private string _token;
        private Logger _logger = LogManager.GetLogger("AlnovioSync");

        public ZAPIController(OIPharmacyConfigDTO oiPharmacyConfigDTO)
        {
            _zAPIServiceURL = oiPharmacyConfigDTO.ZAPIServiceURL;
            _zAPIVendorAccessKey = oiPharmacyConfigDTO.ZAPIVendorAccessKey;
            _zAPIStoreAccessKey = oiPharmacyConfigDTO.ZAPIStoreAccessKey;
            _zAPIUserName = oiPharmacyConfigDTO.ZAPIUserName;
            _zAPIBatchId = oiPharmacyConfigDTO.ZAPIBatchId;
        }

        public System.Data.DataRow GetPatientByPatientNumber(int patNum)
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

            return ZService.Manager.ZPatientManager.GetPatient(_zAPIServiceURL, _token, patNum);
        }

        public System.Data.DataTable GetPatientsByNHCode(string nhCode, string patName, int max)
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

            return ZService.Manager.ZPatientManager.LoadPatients(_zAPIServiceURL, _token, nhCode, patName, max);
        }

        public System.Data.DataTable GetScriptsByPatNum(long patNum, int lastMaxDays)
        {
            return GetScriptsByPatNum(patNum, lastMaxDays, null);
        }

        public System.Data.DataTable GetScriptsByPatNum(long patNum, int lastMaxDays, string zPatientId)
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

        public System.Data.DataRow GetDoctorByPatientNumber(string doctorId)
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

        public void ZApiBatchDispensing(System.Collections.Generic.List<string> scriptIds)
        {
            ZService.Manager.ZAPIManager.BatchDispensing(_zAPIServiceURL,
                _token,
                _zAPIBatchId,
                _zAPIUserName,
                scriptIds);
        }

        public System.Collections.Generic.IEnumerable<string> GetScriptIds(System.Collections.Generic.List<long> scriptNums)
        {
            var script = ZService.Manager.ZScriptManager.GetScriptsByScriptNumbers(_zAPIServiceURL, _token, scriptNums);

            if (script.Count > 0)
            {
                script = script.OrderBy(x => x.PatientSurname)
                .ThenBy(x => x.PatientFirstName)
                .ThenBy(x => x.DrugDispensedName)
                .ToList();

                return script.Select(x => x.Id);
            }
            else
            {
                return new System.Collections.Generic.List<string>();
            }
        }

        public System.Collections.Generic.IEnumerable<ZScript> GetScriptsByScriptNumbers(System.Collections.Generic.List<long> scriptNums)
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
                    return new System.Collections.Generic.List<ZScript>();
                }
            }

            return ZService.Manager.ZScriptManager.GetScriptsByScriptNumbers(_zAPIServiceURL, _token, scriptNums);
        }
    }
}
