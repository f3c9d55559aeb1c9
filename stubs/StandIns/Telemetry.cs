// Stand-in for the Application Insights ingestion service, which cannot be had here. The caller points
// its telemetry channel's endpoint at this address; it takes the channel's posts (JSON lines, maybe
// gzip-compressed) and prints each item's type, name and properties.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GarmeTor.StandIns
{
    public class Telemetry : HttpStandIn
    {
        public const int DefaultPort = 18081;

        public Telemetry(int port = DefaultPort) : base(port) { }

        protected override string Answer(HttpRequestData request, out int status, out string contentType)
        {
            contentType = "application/json";
            status = 200;
            byte[] body = request.Body;
            string encoding;
            if (request.Headers.TryGetValue("Content-Encoding", out encoding) && encoding.Equals("gzip", StringComparison.OrdinalIgnoreCase))
                using (var gzip = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
                using (var plain = new MemoryStream())
                {
                    gzip.CopyTo(plain);
                    body = plain.ToArray();
                }
            var lines = Encoding.UTF8.GetString(body).Split('\n').Where(l => l.Trim().Length > 0).ToList();
            foreach (string line in lines)
            {
                JObject item = JObject.Parse(line);
                var data = item["data"] as JObject;
                string type = data != null ? (string)data["baseType"] : (string)item["name"];
                JToken baseData = data != null ? data["baseData"] : null;
                string name = baseData == null ? "" : (string)baseData["name"] ?? (string)baseData.SelectToken("exceptions[0].typeName") ?? "";
                string message = baseData == null ? "" : (string)baseData.SelectToken("exceptions[0].message") ?? "";
                var properties = baseData != null && baseData["properties"] is JObject
                    ? string.Join(", ", ((JObject)baseData["properties"]).Properties().Select(p => p.Name + "=" + p.Value))
                    : "";
                Print(string.Format("telemetry {0} name='{1}'{2} properties: {3} operation={4}", type, name,
                    message.Length > 0 ? " message='" + message + "'" : "", properties, (string)item.SelectToken("tags['ai.operation.id']") ?? ""));
            }
            // Every post is answered 200 with all of its lines counted as accepted, whereas the
            // Application Insights ingestion endpoint validates items and can reject some of them,
            // listing them under errors.
            return "{\"itemsReceived\":" + lines.Count + ",\"itemsAccepted\":" + lines.Count + ",\"errors\":[]}";
        }
    }
}
