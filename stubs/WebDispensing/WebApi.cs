// Stand-in helper shared by the web-API dispensing libraries below (see README, "Stand-ins").
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace WebDispensing
{
    /// <summary>JSON over HTTP to a dispensing system's web API, and the DataTable work its callers share.</summary>
    internal static class WebApi
    {
        private static readonly HttpClient client = new HttpClient();

        public static string Basic(string user, string password)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }

        /// <summary>query holds name/value pairs; a pair whose value is null is left out, a name may repeat.</summary>
        public static string Send(HttpMethod method, string baseUrl, string path, string auth, object body, params string[] query)
        {
            var pairs = new List<string>();
            for (var i = 0; i + 1 < query.Length; i += 2)
            {
                if (query[i + 1] != null)
                    pairs.Add(Uri.EscapeDataString(query[i]) + "=" + Uri.EscapeDataString(query[i + 1]));
            }
            var url = baseUrl.TrimEnd('/') + "/" + path + (pairs.Count > 0 ? "?" + string.Join("&", pairs) : "");
            using (var request = new HttpRequestMessage(method, url))
            {
                if (!string.IsNullOrEmpty(auth))
                    request.Headers.TryAddWithoutValidation("Authorization", auth);
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using (var response = client.SendAsync(request).Result)
                {
                    response.EnsureSuccessStatusCode();
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
        }

        public static T Get<T>(string baseUrl, string path, string auth, params string[] query)
        {
            return JsonConvert.DeserializeObject<T>(Send(HttpMethod.Get, baseUrl, path, auth, null, query));
        }

        public static string Post(string baseUrl, string path, string auth, object body)
        {
            return Send(HttpMethod.Post, baseUrl, path, auth, body);
        }

        public static DataTable Table(string baseUrl, string path, string auth, params string[] query)
        {
            return Get<DataTable>(baseUrl, path, auth, query) ?? new DataTable();
        }

        public static string[] Many<T>(string name, IEnumerable<T> values)
        {
            return values.SelectMany(v => new[] { name, Convert.ToString(v) }).ToArray();
        }

        public static string Opt(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        public static string Text(DataRow row, string column)
        {
            return row != null && row.Table.Columns.Contains(column) ? Convert.ToString(row[column]) : string.Empty;
        }

        public static object Value(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) ? row[column] : DBNull.Value;
        }

        public static DataRow First(DataTable table)
        {
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        public static void Ensure(DataTable table, string column, Type type)
        {
            if (!table.Columns.Contains(column))
                table.Columns.Add(column, type);
        }

        public static DataTable Keep(DataTable table, Func<DataRow, bool> keep, int max)
        {
            var result = table.Clone();
            foreach (var row in table.Rows.Cast<DataRow>().Where(keep).Take(max > 0 ? max : int.MaxValue))
                result.ImportRow(row);
            return result;
        }

        /// <summary>Patients whose first or last name contains patName (empty: all), at most max (0 or less: all).</summary>
        public static DataTable Patients(DataTable table, string patName, int max)
        {
            Ensure(table, "psex", typeof(string));
            Ensure(table, "alreadyImported", typeof(int));
            Ensure(table, "PALLERGY", typeof(string));
            var name = (patName ?? string.Empty).Trim();
            return Keep(table, r => name.Length == 0
                || Text(r, "pfirstname").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0
                || Text(r, "psurname").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0, max);
        }

        /// <summary>Scripts dispensed in the last lastMaxDays days (0 or less: all), at most max.</summary>
        public static DataTable Scripts(DataTable table, int lastMaxDays, int max)
        {
            var since = DateTime.Today.AddDays(-lastMaxDays);
            return Keep(table, r => lastMaxDays <= 0 || Text(r, "sdispdate") == string.Empty || Convert.ToDateTime(r["sdispdate"]) >= since, max);
        }

        public static string Filter(Dictionary<string, string> filters, string key)
        {
            string value;
            return filters != null && filters.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        }

        /// <summary>The on-demand bundle: every script of the given patients, narrowed by the scriptNumber and lastMaxDays filters.</summary>
        public static Dictionary<string, object> OnDemand(string system, Dictionary<string, string> filters, DataTable patients, Func<DataRow, int, DataTable> loadScripts)
        {
            int days;
            int.TryParse(Filter(filters, "lastMaxDays"), out days);
            var scriptNumber = Filter(filters, "scriptNumber");
            var scripts = new List<Dictionary<string, object>>();
            foreach (DataRow patient in patients.Rows)
            {
                foreach (DataRow row in loadScripts(patient, days).Rows)
                {
                    if (scriptNumber == null || Text(row, "srxno") == scriptNumber)
                        scripts.Add(row.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c] == DBNull.Value ? null : row[c]));
                }
            }
            return new Dictionary<string, object>
            {
                { "success", true }, { "dispensingSystem", system }, { "filters", filters }, { "count", scripts.Count }, { "scripts", scripts }
            };
        }
    }
}
