using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SQS;
using Common;
using DBreeze;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObvoVo;
using ObvoVo.Helper;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DispenseWindowsService.Tests
{
    /// <summary>
    /// The stand-in web server that test.sh starts: its seed, and the requests it received.
    /// </summary>
    public static class StandIns
    {
        public const string Url = "http://127.0.0.1:5057";
        private static readonly HttpClient client = new HttpClient();

        public static void Reset()
        {
            client.PostAsync(Url + "/_reset", null).Result.EnsureSuccessStatusCode();
        }

        /// <summary>Forgets the requests received, keeping the seed as it is now.</summary>
        public static void ClearRequests()
        {
            client.DeleteAsync(Url + "/_requests").Result.EnsureSuccessStatusCode();
        }

        public static JArray Get(string key)
        {
            return JArray.Parse(client.GetStringAsync(Url + "/" + key).Result);
        }

        /// <summary>The seed's dates are set for 2026-12-18: moves the fields of key's items by the days since, and returns the items as seeded.</summary>
        public static JArray KeepAge(string key, params string[] fields)
        {
            var items = Get(key);
            var moved = (JArray)items.DeepClone();
            foreach (var field in fields)
            {
                foreach (var item in moved.Where(i => i[field] != null))
                {
                    item[field] = ((DateTime)item[field]).Add(DateTime.Today - new DateTime(2026, 12, 18));
                }
            }
            Seed(key, moved);
            return items;
        }

        public static void Seed(string key, object value)
        {
            var content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
            client.PutAsync(Url + "/_seed/" + key, content).Result.EnsureSuccessStatusCode();
        }

        public static JArray Requests(string path)
        {
            return JArray.Parse(client.GetStringAsync(Url + "/_requests?path=" + path).Result);
        }

        /// <summary>
        /// The bodies posted to path, each element of a posted array on its own.
        /// </summary>
        public static JToken[] Posted(string path)
        {
            return Requests(path).Where(r => (string)r["method"] == "POST" && ((string)r["path"]).TrimStart('/') == path)
                .Select(r => JToken.Parse((string)r["body"]))
                .SelectMany(b => b is JArray array ? array.Children().ToArray() : new[] { b }).ToArray();
        }

        public static WebApiConfig WebApi()
        {
            var settings = ConfigurationManager.AppSettings;
            return new WebApiConfig { URL = settings["ApiURL"], UserName = settings["UserName"], Password = settings["PassWord"], Client_Id = settings["Client_Id"], Client_Secret = settings["Client_Secret"] };
        }

        public static OIPharmacyConfigDTO PharmacyConfig(DispensingSystem system)
        {
            var config = JsonConvert.DeserializeObject<OIPharmacyConfigDTO>(AlnoVioCloudHelper.GetConfigFromCloud(WebApi(), Url + "/sqs/api/pharconfigsqs"));
            config.DispensingSystem = system;
            return config;
        }

        /// <summary>
        /// Sends a command to a queue in moto (created when missing), as the cloud does.
        /// </summary>
        public static void Send(string json, string queue = "dispense-commands")
        {
            using (var sqs = new AmazonSQSClient(new AmazonSQSConfig { ServiceURL = "http://127.0.0.1:5000" }))
            {
                sqs.SendMessage(sqs.CreateQueue(queue).QueueUrl, json);
            }
        }

        /// <summary>
        /// The bytes of the newest object of the settings' bucket whose key starts with prefix, put there in the last 30 seconds.
        /// </summary>
        public static byte[] LatestUpload(string prefix)
        {
            using (var s3 = new AmazonS3Client(new AmazonS3Config { ServiceURL = "http://127.0.0.1:5000", ForcePathStyle = true }))
            {
                var bucket = ConfigurationManager.AppSettings["AWSBucketName"];
                var latest = s3.ListObjectsV2(new ListObjectsV2Request { BucketName = bucket, Prefix = prefix }).S3Objects
                    .Where(o => o.LastModified > DateTime.Now.AddSeconds(-30)).OrderBy(o => o.LastModified).Last();
                using (var response = s3.GetObject(bucket, latest.Key))
                using (var memory = new MemoryStream())
                {
                    response.ResponseStream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        public static DBreezeEngine NewEngine()
        {
            return new DBreezeEngine(Path.Combine(Path.GetTempPath(), "dbreeze-" + Guid.NewGuid()));
        }
    }
}
