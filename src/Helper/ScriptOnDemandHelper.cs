/*
 * Builds the filter set for an on-demand script export and reads it back. ParseFilters turns the
 * request payload into a case-insensitive dictionary of trimmed, non-blank pairs, and Get looks up
 * one filter in it. Fail builds the failure answer, which echoes those filters with a zero count
 * and no scripts.
 */
using System;
using System.Collections.Generic;

namespace ObvoVo.Helper
{
    /// <summary>
    /// Filters of an on-demand script export, and the bundle it answers when it cannot run.
    /// </summary>
    public static class ScriptOnDemandHelper
    {
        public static Dictionary<string, string> ParseFilters(IEnumerable<KeyValuePair<string, string>> payload)
        {
            // Keys ignore case, so "Ward" and "ward" are one filter.
            var filters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A null payload gives an empty dictionary.
            foreach (var item in payload ?? new KeyValuePair<string, string>[0])
            {
                // Pairs with a blank key or value are dropped. A later duplicate overwrites the
                // value but keeps the first key's casing: (" Ward ", " 3 ") then ("ward", "4")
                // gives one entry Ward = "4".
                if (!string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                {
                    filters[item.Key.Trim()] = item.Value.Trim();
                }
            }
            return filters;
        }

        public static string Get(Dictionary<string, string> filters, string key)
        {
            string value;
            // A null dictionary or a missing key gives null, so callers treat an absent filter and
            // an unparsed request alike.
            return filters != null && filters.TryGetValue(key, out value) ? value : null;
        }

        public static Dictionary<string, object> Fail(Dictionary<string, string> filters, string message)
        {
            // The filters are placed as given, so a null filter set stays null in the answer.
            return new Dictionary<string, object>
            {
                { "success", false },
                { "message", message },
                { "filters", filters },
                { "count", 0 },
                { "scripts", new List<Dictionary<string, object>>() }
            };
        }
    }
}
