/*
 * Turns unsuccessful HTTP responses into exceptions that carry the status code and the body text.
 * The async and blocking variants work the same way. A success response passes through unchanged.
 * Otherwise the body is read as a string, the content is disposed, and an
 * HttpRequestResponseException is thrown. The GetContent methods run these checks and return the
 * content only for a successful response.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace GarmeTor
{
    public static class HttpResponseMessageExtensions
    {
        public static async Task<HttpResponseMessage> EnsureSuccessOrDieAsync(this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return response;

            // The throw sits inside the try so that the finally disposes the content after the
            // body has been read, whether the read succeeds or throws.
            try
            {
                string content = await response.Content.ReadAsStringAsync();
                throw new HttpRequestResponseException(response.StatusCode, content);
            }
            finally
            {
                // Ensure that the input is properly disposed of.
                if (response.Content != null)
                    response.Content.Dispose();
            }
        }

        public static async Task<HttpContent> GetContentOrDieAsync(this HttpResponseMessage response)
        {
            return (await response.EnsureSuccessOrDieAsync()).Content;
        }

        public static HttpResponseMessage EnsureSuccessOrDie(this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return response;

            try
            {
                // Blocking on Result means a failure during the read comes out wrapped in an
                // AggregateException instead of the HTTP exception.
                string content = response.Content.ReadAsStringAsync().Result;
                throw new HttpRequestResponseException(response.StatusCode, content);
            }
            finally
            {
                // Ensure that the input is properly disposed of.
                if (response.Content != null)
                    response.Content.Dispose();
            }
        }

        public static HttpContent GetContentOrDie(this HttpResponseMessage response)
        {
            return response.EnsureSuccessOrDie().Content;
        }
    }

    public class HttpRequestResponseException : HttpRequestException
    {
        public HttpStatusCode StatusCode { get; private set; }
        public string Content { get; private set; }

        /// <summary>
        /// The message holds both the status name and the full body, for example "HTTP request
        /// failed with status NotFound (body text)".
        /// </summary>
        public HttpRequestResponseException(HttpStatusCode statusCode, string content)
            : base(string.Format("HTTP request failed with status {0} ({1})", statusCode, content))
        {
            StatusCode = statusCode;
            Content = content;
        }
    }
}
