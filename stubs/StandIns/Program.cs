// Starts one of the stand-ins for the servers these machines lack: mono standins.exe <name> [options].
using System;
using System.Threading;

namespace GarmeTor.StandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "";
            IDisposable server;
            switch (name)
            {
                case "licenseserver":
                    var license = new LicenseServer();
                    license.Start();
                    server = license;
                    Console.WriteLine("licence server stand-in on 127.0.0.1:{0} and {1}, refusing every request", LicenseServer.LicensePort, LicenseServer.ActivationPort);
                    break;
                case "nxserver":
                    var nx = new NxServer();
                    nx.Start();
                    server = nx;
                    Console.WriteLine("NxServer stand-in on 127.0.0.1:{0}", NxServer.Port);
                    break;
                default:
                    Console.Error.WriteLine("usage: mono standins.exe licenseserver|nxserver");
                    return 2;
            }
            using (server)
                Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
