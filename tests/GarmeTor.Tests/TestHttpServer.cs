/*
 * Runs a minimal HTTP server on the loopback address so tests can make real requests. The
 * constructor starts the listener and a background thread that accepts one connection at a time,
 * reads a single request and closes the connection. Tests set Files and PostStatus before sending,
 * and read Posts afterwards. Dispose stops the listener, which makes the blocked accept throw and
 * ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GarmeTor.Tests
{
    /// <summary>
    /// A small HTTP/1.1 server on 127.0.0.1 for the tests: it serves the files it is given with
    /// Last-Modified and Content-Length, answers 404 for others, and records posted bodies.
    /// </summary>
    public sealed class TestHttpServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port; Url reads the actual port back from LocalEndpoint.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Thread thread;
        public readonly Dictionary<string, Tuple<byte[], DateTime>> Files = new Dictionary<string, Tuple<byte[], DateTime>>();
        public readonly List<string> Posts = new List<string>();
        /// <summary>
        /// Read on the server thread for each POST, so a change applies from the next request on.
        /// </summary>
        public int PostStatus = 200;

        public TestHttpServer()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + path;
        }

        void Serve()
        {
            // Any exception, including the one Stop causes in AcceptTcpClient, ends the loop and
            // the thread quietly.
            try
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                        Answer(stream);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads byte by byte up to LF, dropping CR and casting each byte to char, so only ASCII
        /// maps correctly; at end of stream it returns whatever was read, possibly "".
        /// </summary>
        static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
                if (b != '\r') line.Append((char)b);
            return line.ToString();
        }

        void Answer(Stream stream)
        {
            string[] request = ReadLine(stream).Split(' ');
            int length = 0;
            string line;
            // The blank line ends the headers; "Content-Length:" is 15 characters, so
            // Substring(15) leaves the number.
            while ((line = ReadLine(stream)) != "")
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line.Substring(15).Trim());
            var body = new byte[length];
            // Read may return fewer bytes than asked, so the loop continues until the whole body
            // has arrived.
            for (int read = 0; read < length;)
                read += stream.Read(body, read, length - read);

            int status = 404;
            byte[] content = Encoding.UTF8.GetBytes("missing " + request[1]);
            string extra = "";
            Tuple<byte[], DateTime> file;
            if (request[0] == "POST")
            {
                // Locked because the test reads Posts from another thread.
                lock (Posts) Posts.Add(Encoding.UTF8.GetString(body));
                status = PostStatus;
                // Any POST, whatever its path, echoes its own body with the configured status.
                content = body;
            }
            else if (Files.TryGetValue(request[1], out file))
            {
                status = 200;
                content = file.Item1;
                // Converted to UTC before the "r" (RFC 1123) format, which always writes GMT.
                extra = "Last-Modified: " + file.Item2.ToUniversalTime().ToString("r") + "\r\n";
            }
            string head = "HTTP/1.1 " + status + " X\r\n" + extra + "Content-Length: " + content.Length + "\r\nConnection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            stream.Write(headBytes, 0, headBytes.Length);
            // A HEAD reply keeps Content-Length but sends no body.
            if (request[0] != "HEAD")
                stream.Write(content, 0, content.Length);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
