// Stand-in for the maker's FredDispensePlusService library (see README, "Stand-ins"): baskets posted to the FredDispensePlus web API.
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using dispenseFredDispensePlusService.Models;
using dispenseFredNXTService;
using Newtonsoft.Json;

namespace dispenseFredDispensePlusService.Models
{
    public class ScriptNumberToQueue
    {
        public int ScriptNumber { get; set; }
        public string DrugDescription { get; set; }
        public string PackedStatus { get; set; }
    }
}

namespace FredDispensePlusService
{
    public static class ScriptManager
    {
        // The basket request (JSON) for one patient's scripts.
        public static string CreateBasket(List<ScriptNumberToQueue> scripts, List<string> outputFiles, string patientLastName, string patientFirstName, long patientNumber)
        {
            return JsonConvert.SerializeObject(new
            {
                PatientNumber = patientNumber,
                PatientFirstName = patientFirstName,
                PatientLastName = patientLastName,
                Scripts = scripts,
                OutputFiles = outputFiles
            });
        }

        // POSTs the basket to {url}/baskets with the API key; returns the response body.
        public static Task<string> SendBasketCreateRequest(string url, string key, string subscriptionKey, string request)
        {
            return FredNXTClient.Send(HttpMethod.Post, url, "baskets", key, subscriptionKey, true, request);
        }
    }
}
