// The listening part every stand-in shares: it accepts connections on 127.0.0.1 ports, serves each on
// a thread of its own, and keeps the lines the stand-in prints (shown when it runs as a program).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace GarmeTor.StandIns
{
    /// <summary>
    /// Accepts connections on 127.0.0.1 ports and hands each one to a handler thread; the lines a
    /// stand-in prints are kept for the tests that start it in-process.
    /// </summary>
    public abstract class TcpStandIn : IDisposable
    {
        readonly TcpListener[] listeners;
        public readonly System.Collections.Generic.List<string> Lines = new System.Collections.Generic.List<string>();

        protected TcpStandIn(params int[] ports)
        {
            listeners = Array.ConvertAll(ports, port => new TcpListener(IPAddress.Loopback, port));
        }

        /// <summary>The port of the first listener, once started.</summary>
        public int Port { get { return ((IPEndPoint)listeners[0].LocalEndpoint).Port; } }

        public void Start()
        {
            foreach (var listener in listeners)
            {
                listener.Start();
                var accepting = new System.Threading.Thread(() => Accept(listener)) { IsBackground = true };
                accepting.Start();
            }
        }

        void Accept(TcpListener listener)
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                var serving = new System.Threading.Thread(() =>
                {
                    using (client)
                    using (var stream = client.GetStream())
                    {
                        try { Serve(port, stream); }
                        catch (Exception e) { Print("connection error: " + e.Message); }
                    }
                }) { IsBackground = true };
                serving.Start();
            }
        }

        /// <summary>
        /// Serves one connection until the peer closes it.
        /// </summary>
        protected abstract void Serve(int port, Stream stream);

        protected void Print(string line)
        {
            lock (Lines)
                Lines.Add(line);
            if (Program.Echo) Console.WriteLine(line);
        }

        public void Dispose()
        {
            foreach (var listener in listeners)
                listener.Stop();
        }
    }
}
