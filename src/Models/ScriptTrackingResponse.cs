/*
 * Pairs a script tracking id with its script number.
 */
namespace ObvoVo.Models
{
    public class ScriptTrackingResponse
    {
        public string ScriptTrackingId { get; set; }
        public long ScriptNumber { get; set; }
    }
}
