/*
 * Walks through the library once against the configured practice: it connects as sa with the first
 * argument as password, loads schema.sql if PersonT is missing, creates a patient and matches it
 * back, notifies NxServer, and then checks the NexEMR licence. Licence failures are printed and
 * passed to ErrorHandler, while database failures are not caught.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using GarmeTor;
using GarmeTor.Data;
using GarmeTor.DCS;

namespace GarmeTor.Example
{
    /// <summary>
    /// What a program using GarmeTor.dll does: reads its settings, opens the practice database, adds a
    /// patient and finds it again, tells NxServer, and asks the licence server for a module.
    /// Usage: mono Example.exe SA-PASSWORD
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The empty subkey is passed to every DockInfo, NxServer and licence call below, so
            // they all read the same settings.
            string subkey = "";
            Console.WriteLine("Database {0} on SQL Server {1}, NxServer {2}", DockInfo.GetDatabase(subkey), DockInfo.GetSqlServerNameOrIP(subkey), DockInfo.GetNxServerIP(subkey));

            try
            {
                // Its result is discarded and only a failure is reported, so the run goes on with
                // the connection string built below.
                Connection.MakeConnectionString(subkey);
            }
            catch (Exception e)
            {
                Console.WriteLine("The sa password from the licence server: {0}", e.Message);
            }
            // With no argument the password is empty.
            var builder = new SqlConnectionStringBuilder { DataSource = DockInfo.GetSqlServerNameOrIP(subkey), InitialCatalog = DockInfo.GetDatabase(subkey), UserID = "sa", Password = args.Length > 0 ? args[0] : "" };

            using (var connection = new Connection(builder))
            {
                connection.Open();
                // OBJECT_ID yields NULL when no user table named PersonT exists, so 0 means a
                // fresh database.
                if (connection.GetScalar("SELECT CASE WHEN OBJECT_ID('PersonT', 'U') IS NULL THEN 0 ELSE 1 END", 0) == 0)
                {
                    connection.ExecuteSql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
                    Console.WriteLine("Loaded the schema from sql/schema.sql");
                }
                Console.WriteLine("Database version {0}", connection.GetDatabaseVersion());

                var source = new Patient { First = "Ann", Middle = "B", Last = "Lee", BirthDate = new DateTime(1980, 5, 6) };
                NxPatient created = PatientMatcher.CreateGarmetorPatient(connection, source);
                Console.WriteLine("Created patient {0} with ID {1}, number {2}", source, created.ID, created.UserDefinedID);
                NxPatient matched = new PatientMatcher((CustomField)1).Match(connection, source);
                // Match may return null, which is printed as (none).
                Console.WriteLine("Matched back to ID {0}", matched == null ? "(none)" : matched.ID.ToString());

                // The client is disposed right after its one RefreshTable call.
                using (INxServerClient nxServer = new NxServerClientFactory().CreateNxServerClient(subkey))
                    nxServer.RefreshTable(NxServerClient.RefreshTableType.PatCombo, created.ID);
                Console.WriteLine("Told NxServer that patient {0} changed", created.ID);
            }

            try
            {
                using (var license = new LicenseClient(subkey))
                    Console.WriteLine("Licensed for NexEMR: {0}", license.CheckForLicense(LicenseClient.LicensedComponent.NexEMR));
            }
            catch (Exception e)
            {
                Console.WriteLine("Licence for NexEMR refused: {0}", e.Message);
                ErrorHandler.HandleException(e, "example", "Checking the NexEMR licence");
            }
            // Reached only when the database steps did not throw, so a failed licence check or
            // connection-string call still gives 0.
            return 0;
        }
    }
}
