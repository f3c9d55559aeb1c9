/*
 * Adds a JSON POST helper to HttpClient: the value is serialized with Json.NET into a UTF-8 body
 * typed application/json and sent with PostAsync.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace GarmeTor
{
    public static class HttpClientExtensions
    {
        public static async Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient client, string requestUri, T value)
        {
            StringContent content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
            return await client.PostAsync(requestUri, content);
        }
    }
}
