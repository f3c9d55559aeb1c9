// Stand-in for Windows' netsh.exe, which these machines lack: only "http add sslcert", "http show
// sslcert" and "http delete sslcert" with ipport=..., keeping the bindings in a file (NETSH_SSLCERT_FILE,
// or sslcert-bindings.txt beside this program), printing and exiting as netsh does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarmeTor.StandIns
{
    public static class Netsh
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 || !args[0].Equals("http", StringComparison.OrdinalIgnoreCase) || !args[2].Equals("sslcert", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("The following command was not found: {0}.", string.Join(" ", args));
                return 1;
            }
            // Options other than ipport, certhash and appid, such as certstorename, are parsed but
            // ignored, while real netsh applies them.
            var options = args.Skip(3).Select(a => a.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].ToLowerInvariant(), p => p[1], StringComparer.OrdinalIgnoreCase);
            // Real netsh show sslcert lists every binding when ipport is omitted, but here ipport
            // is required for every verb.
            string ipPort;
            if (!options.TryGetValue("ipport", out ipPort))
            {
                Console.WriteLine("One or more essential parameters were not entered.\nVerify the required parameters, and reenter them.");
                return 1;
            }
            // Bindings persist in a text file rather than in HTTP.sys as netsh's do.
            string file = Environment.GetEnvironmentVariable("NETSH_SSLCERT_FILE")
                ?? Path.Combine(Path.GetDirectoryName(typeof(Netsh).Assembly.Location), "sslcert-bindings.txt");
            var bindings = File.Exists(file)
                ? File.ReadAllLines(file).Select(l => l.Split(' ')).Where(p => p.Length == 3).ToDictionary(p => p[0], p => p, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string[] binding;

            switch (args[1].ToLowerInvariant())
            {
                case "add":
                    string hash, appId;
                    if (!options.TryGetValue("certhash", out hash) || !options.TryGetValue("appid", out appId))
                    {
                        Console.WriteLine("One or more essential parameters were not entered.\nVerify the required parameters, and reenter them.");
                        return 1;
                    }
                    Guid guid;
                    if (hash.Length == 0 || hash.Length % 2 != 0 || !hash.All(Uri.IsHexDigit) || !Guid.TryParse(appId, out guid))
                    {
                        Console.WriteLine("The parameter is incorrect.");
                        return 87;
                    }
                    if (bindings.ContainsKey(ipPort))
                    {
                        Console.WriteLine("SSL Certificate add failed, Error: 183\nCannot create a file when that file already exists.");
                        return 1;
                    }
                    bindings[ipPort] = new[] { ipPort, hash.ToLowerInvariant(), guid.ToString("B") };
                    Save(file, bindings);
                    Console.WriteLine("SSL Certificate successfully added");
                    return 0;

                case "show":
                    Console.WriteLine("\nSSL Certificate bindings:\n-------------------------\n");
                    if (!bindings.TryGetValue(ipPort, out binding))
                    {
                        Console.WriteLine("The system cannot find the file specified.");
                        return 1;
                    }
                    // Real netsh prints further fields for each binding, such as its client
                    // certificate revocation settings, and only these four appear here.
                    Console.WriteLine("    IP:port                      : {0}", binding[0]);
                    Console.WriteLine("    Certificate Hash             : {0}", binding[1]);
                    Console.WriteLine("    Application ID               : {0}", binding[2]);
                    Console.WriteLine("    Certificate Store Name       : (null)\n");
                    return 0;

                case "delete":
                    if (!bindings.Remove(ipPort))
                    {
                        Console.WriteLine("SSL Certificate deletion failed, Error: 2\nThe system cannot find the file specified.");
                        return 1;
                    }
                    Save(file, bindings);
                    Console.WriteLine("SSL Certificate successfully deleted");
                    return 0;
            }
            Console.WriteLine("The following command was not found: {0}.", string.Join(" ", args));
            return 1;
        }

        static void Save(string file, Dictionary<string, string[]> bindings)
        {
            File.WriteAllLines(file, bindings.Values.Select(b => string.Join(" ", b)));
        }
    }
}
