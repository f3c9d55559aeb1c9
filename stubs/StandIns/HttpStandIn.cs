// The HTTP/1.1 part that the error-report and telemetry stand-ins build on: it reads each request
// (line, headers, Content-Length body) and writes the answer its stand-in gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GarmeTor.StandIns
{
    public class HttpRequestData
    {
        public string Method, Target;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body;
    }

    public abstract class HttpStandIn : TcpStandIn
    {
        protected HttpStandIn(int port) : base(port) { }

        protected override void Serve(int port, Stream stream)
        {
            HttpRequestData request;
            while ((request = Read(stream)) != null)
            {
                string contentType;
                int status;
                byte[] body = Encoding.UTF8.GetBytes(Answer(request, out status, out contentType));
                // Every non-200 status gets the reason phrase Error, whatever its standard phrase
                // is.
                byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\n\r\n",
                    status, status == 200 ? "OK" : "Error", contentType, body.Length));
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }

        static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
                if (b != '\r') line.Append((char)b);
            return b < 0 && line.Length == 0 ? null : line.ToString();
        }

        static HttpRequestData Read(Stream stream)
        {
            string first = ReadLine(stream);
            if (string.IsNullOrEmpty(first)) return null;
            string[] parts = first.Split(' ');
            var request = new HttpRequestData { Method = parts[0], Target = parts.Length > 1 ? parts[1] : "" };
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                // A repeated header keeps only its last value.
                if (colon > 0) request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string expect;
            if (request.Headers.TryGetValue("Expect", out expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(proceed, 0, proceed.Length);
            }
            string length;
            // Only Content-Length bodies are read, so a chunked request body, which HTTP/1.1
            // allows, is taken as empty.
            int count = request.Headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0;
            request.Body = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(request.Body, read, count - read);
                if (n <= 0) throw new EndOfStreamException("The connection closed inside a request body");
                read += n;
            }
            return request;
        }

        /// <summary>
        /// The answer's body for a request; status and content type are set by the stand-in.
        /// </summary>
        protected abstract string Answer(HttpRequestData request, out int status, out string contentType);
    }
}
