/*
 * Holds a token response read with Newtonsoft.Json, where the JsonProperty attributes map the JSON
 * names, including the dot-prefixed ".issued" and ".expires" keys, onto these properties.
 */
using Newtonsoft.Json;

namespace ObvoVo.Helper
{
    public class Token
    {
        [JsonProperty("token")]
        public string token { get; set; }

        [JsonProperty("token_type")]
        public string token_type { get; set; }

        [JsonProperty("expires_in")]
        public int expires_in { get; set; }

        [JsonProperty("userName")]
        public string userName { get; set; }

        [JsonProperty(".issued")]
        public string issued { get; set; }

        [JsonProperty(".expires")]
        public string expires { get; set; }
    }
}
