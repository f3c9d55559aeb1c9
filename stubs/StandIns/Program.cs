// Starts one of the stand-ins for the servers these machines lack: mono standins.exe <name> [options].
using System;
using System.Threading;

namespace GarmeTor.StandIns
{
    public static class Program
    {
        /// <summary>Set when a stand-in runs as this program, so it prints what it takes.</summary>
        public static bool Echo;

        public static int Main(string[] args)
        {
            Echo = true;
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
                case "sqlserver":
                    var sql = new SqlServer.SqlServer(int.Parse(Option(args, "--port", "14330")), Option(args, "--data", "sqldata"), Option(args, "--sa-password", "sa-password"));
                    sql.Start();
                    server = sql;
                    Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, databases in {1}", sql.Port, Option(args, "--data", "sqldata"));
                    break;
                case "errorsite":
                    var site = new ErrorSite(int.Parse(Option(args, "--port", ErrorSite.DefaultPort.ToString())));
                    site.Start();
                    server = site;
                    Console.WriteLine("error-report site stand-in on 127.0.0.1:{0}; reach it with http_proxy=http://127.0.0.1:{0}", site.Port);
                    break;
                case "telemetry":
                    var telemetry = new Telemetry(int.Parse(Option(args, "--port", Telemetry.DefaultPort.ToString())));
                    telemetry.Start();
                    server = telemetry;
                    Console.WriteLine("telemetry ingestion stand-in on http://127.0.0.1:{0}/v2/track", telemetry.Port);
                    break;
                default:
                    Console.Error.WriteLine("usage: mono standins.exe licenseserver | nxserver | errorsite [--port P] | telemetry [--port P]" +
                        " | sqlserver [--port P] [--data DIR] [--sa-password X]");
                    return 2;
            }
            using (server)
                Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static string Option(string[] args, string name, string defaultValue)
        {
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : defaultValue;
        }
    }
}
