using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvoVo.Service
{
    /// <summary>
    /// Turns a patient's allergy text, a list of allergy codes, into the allergy names of the dispensing system.
    /// </summary>
    public class AllergiesDataService
    {
        private Dictionary<string, string> allergyDictionary;

        public AllergiesDataService(Dictionary<string, string> allergyDictionary, string patientAllergyText)
        {
            this.allergyDictionary = allergyDictionary ?? new Dictionary<string, string>();
            Allergies = string.Join(", ", (patientAllergyText ?? string.Empty)
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .Select(x => this.allergyDictionary.TryGetValue(x, out var name) ? name : x));
        }

        public string Allergies { get; private set; }

        public void Dispose()
        {
            allergyDictionary = null;
        }
    }
}
