/*
 * Runs the licence client, activation client, connected-socket pool and NxServer client against
 * in-process TCP servers that log one text line per request, checking both what each call returns
 * and what the server logged. PacketServers starts each server once on first use and shares it
 * across tests, so tests note the log's count before acting and read only later lines through
 * LinesAfter. Classes in the registry collection run one after another, since xUnit runs a
 * collection's tests sequentially. Every licence query here is answered with a refusal, so the
 * assertions pin how each call reports that refusal.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GarmeTor.StandIns;
using Xunit;

namespace GarmeTor.Tests
{
    /// <summary>
    /// The licence, activation and NxServer stand-ins, started once in-process on their fixed ports.
    /// </summary>
    public static class PacketServers
    {
        /// <summary>
        /// Lazy's default thread-safe mode runs each factory once even when tests ask from several
        /// threads, so Start is called a single time per server for the whole run.
        /// </summary>
        static readonly Lazy<LicenseServer> license = new Lazy<LicenseServer>(() => { var s = new LicenseServer(); s.Start(); return s; });
        static readonly Lazy<NxServer> nx = new Lazy<NxServer>(() => { var s = new NxServer(); s.Start(); return s; });
        public static LicenseServer License { get { return license.Value; } }
        public static NxServer Nx { get { return nx.Value; } }

        /// <summary>
        /// The lines printed since the given count, once the stand-in has printed at least that many more.
        /// </summary>
        public static string[] LinesAfter(TcpStandIn server, int count, int expected)
        {
            // Polls every 20 ms for at most 100 rounds, about two seconds, until the log holds
            // count + expected lines; if that never happens it still returns whatever came after
            // count, so callers may see fewer lines than expected.
            for (int i = 0; i < 100 && server.Lines.Count < count + expected; i++)
                Thread.Sleep(20);
            lock (server.Lines)
                return server.Lines.Skip(count).ToArray();
        }
    }

    [Collection("registry")]
    public class LicenseClientTests
    {
        [Fact]
        public void EveryQueryAnswersAsItsCodeSaysForARefusal()
        {
            var server = PacketServers.License;
            // Emptying the pool forces this client to open a new connection, which is what makes
            // the server log the register line checked below.
            ConnectedSocketPool.Cleanup();
            int before = server.Lines.Count;
            using (var client = new LicenseClient(""))
            {
                // CheckForLicense and GetLicenseKey throw GarmeTorLicenseException with
                // LicenseNotFound, while GetPPCCountAllowed reports Unknown for the same refusal.
                var refused = Assert.Throws<GarmeTorLicenseException>(() => client.CheckForLicense(LicenseClient.LicensedComponent.NexEMR));
                Assert.Equal(GarmeTorLicenseException.ReasonCode.LicenseNotFound, refused.reasonCode);
                Assert.StartsWith("No license information has been found.", refused.Message);
                Assert.Equal(GarmeTorLicenseException.ReasonCode.LicenseNotFound, Assert.Throws<GarmeTorLicenseException>(() => client.GetLicenseKey()).reasonCode);
                Assert.Equal(GarmeTorLicenseException.ReasonCode.Unknown, Assert.Throws<GarmeTorLicenseException>(() => client.GetPPCCountAllowed()).reasonCode);

                // These queries swallow the refusal and fall back to null, zero or false.
                Assert.Null(client.GetUsedEMRProviderIDs());
                Assert.Equal(0u, client.GetAllowedEMRProviderCount());
                Assert.Null(client.GetUsedSecEMRProviderIDs());
                Assert.False(client.IsSecEMRProviderRestrictionInEffect());
                Assert.Equal(0u, client.GetAllowedAnalyticsUserCount());
                Assert.Null(client.GetAnchorPassword());
                Assert.Null(client.GetNuanceLicenseGuid());

                // The workstation, device and prescriber calls instead throw plain Exceptions
                // whose text names the operation or the failure code; the silent device request
                // returns false and hands out the server's message, and the prescriber request
                // returns false.
                Assert.Contains("No license information has been found.", Assert.Throws<Exception>(() => client.RequestWorkstation("WS-1")).Message);
                string message;
                Assert.False(client.RequestIpadSilent("ipad-1", out message));
                Assert.Equal("No license information has been found. Please enter your license key in Practice on an available workstation.", message);
                Assert.Contains("Licensed iPads:", Assert.Throws<Exception>(() => client.RequestIpad("ipad-1")).Message);
                Assert.False(client.RequestDrFirstPrescriber(7));
                Assert.Contains("while attempting to deactivate a DrFirst Prescriber", Assert.Throws<Exception>(() => client.DeactivateDrFirstPrescriber(7)).Message);
                Assert.Contains("DrFirst Inactive Prescriber list", Assert.Throws<Exception>(() => client.GetInactiveDrFirstPrescribersIDs()).Message);
                Assert.Contains("returned lrFailureLicenseNotFound", Assert.Throws<Exception>(() => client.GetWorkstationsUsed()).Message);
                // With nothing licensed the pool query gives null and the allowed count 0.
                Assert.Null(client.GetConcurrentTSPool());
                Assert.Equal(0u, client.ConcurrentTSLicensesAllowed());

                // Flag queries come back false and the lockout date as DateTime.MaxValue.
                Assert.False(client.IsPlastic);
                Assert.False(client.IsGarmeTorInternal);
                Assert.False(client.IsSubscriptionLocalHosted());
                Assert.Equal(DateTime.MaxValue, client.GetSubscriptionLockoutDate());
                Assert.False(client.GetAzureRemoteApp(false));
                Assert.False(client.GetPracticePlusPM(false));
            }

            // Each log line starts with the port that took the request; the first after the pool
            // was emptied is the registration naming the database server and database.
            string[] lines = PacketServers.LinesAfter(server, before, 1);
            Assert.Equal("11987: register server='127.0.0.1,14330' database='PracData'", lines[0]);
            Assert.Contains("11987: licence request feature=19 increment=False extra='' -> licence not found", lines);
            // The workstation request travels as a licence request with increment=True and the
            // workstation name as its extra text.
            Assert.Contains("11987: licence request feature=0 increment=True extra='WS-1' -> licence not found", lines);
            Assert.Contains("11987: PACKET_TYPE_LICENSE_INACTIVATE_DRFIRSTPRES id=7 -> licence not found", lines);

            // A second client takes the pooled socket and registers no more.
            int afterFirst = server.Lines.Count;
            using (var again = new LicenseClient(""))
                Assert.False(again.IsRefractive);
            // LinesAfter may return nothing here; the assertion only needs that no register line
            // appeared during the wait.
            Assert.DoesNotContain(PacketServers.LinesAfter(server, afterFirst, 1), l => l.Contains("register"));
        }

        [Fact]
        public void DatabasePasswordsAreRefusedWithTheServersText()
        {
            var server = PacketServers.License;
            // The exception carries the server's refusal text word for word, and the server logs
            // the request with its version and the database server name.
            var ex = Assert.Throws<Exception>(() => LicenseClient.GetDatabasePasswordForSqlServer("SQL01", "127.0.0.1", 11987));
            Assert.Equal("The licence server refuses the database credentials for 'SQL01'.", ex.Message);
            Assert.Contains("database credentials request version=2 sql server='SQL01' -> refused", server.Lines.Last());
            LicenseClient.ForgetDatabasePasswordForSqlServer("SQL01");

            // DockInfo's Get variant throws with the refusal text naming the server it asked
            // about, while each Try variant returns an empty string instead of throwing.
            Assert.Equal("The licence server refuses the database credentials for 'localhost,14330'.",
                Assert.Throws<Exception>(() => DockInfo.GetDatabasePasswordForSubkey("")).Message);
            Assert.Equal("", DockInfo.TryGetDatabasePasswordForSubkey(""));
            Assert.Equal("", DockInfo.TryGetDatabasePasswordForDatabase("PracData_office2"));
            Assert.Equal("", DockInfo.TryGetDatabasePasswordForSqlServer("SQL02", "127.0.0.1", 11987));

            Assert.True(LicenseClient.IsTestingLicenseKey(113));
            Assert.False(LicenseClient.IsTestingLicenseKey(114));
        }

        [Fact]
        public void SecretPasswordCheckIsRefused()
        {
            var server = PacketServers.License;
            // 32 bytes counting up from 1; the expected log line renders them as lower-case
            // two-digit hex without separators, so the server received the hash unaltered.
            byte[] hash = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            using (var client = new LicenseActivationClient(""))
                Assert.False(client.CheckSupportSecretPassword(4321, 1, hash, 32));
            // Starting from Count - 1 makes LinesAfter return at least the newest line, which must
            // be this check; this client's lines carry a different port prefix from the licence
            // client's.
            Assert.Equal("11988: secret password check licence key=4321 hash version=1 hash=" + string.Concat(hash.Select(b => b.ToString("x2"))) + " -> false",
                PacketServers.LinesAfter(server, server.Lines.Count - 1, 1).Last());
        }
    }

    public class ConnectedSocketPoolTests
    {
        [Fact]
        public void PutsGetsBackAndEvicts()
        {
            // Port 0 lets the system choose a free port, read back from LocalEndpoint, so the test
            // needs no fixed port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var endpoint = (IPEndPoint)listener.LocalEndpoint;
            try
            {
                // Connects a fresh client socket and accepts its server end, so the test holds
                // both sides of each pooled connection.
                Socket Connect(out Socket serverSide)
                {
                    var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    socket.Connect(endpoint);
                    serverSide = listener.AcceptSocket();
                    return socket;
                }

                Socket peer;
                Socket first = Connect(out peer);
                ConnectedSocketPool.PutSocket(first, "registration A");
                // A socket is found only under the registration it was put with, and GetSocket
                // removes it, so a second get returns null.
                Assert.Null(ConnectedSocketPool.GetSocket(endpoint, SocketType.Stream, ProtocolType.Tcp, "registration B"));
                Assert.Same(first, ConnectedSocketPool.GetSocket(endpoint, SocketType.Stream, ProtocolType.Tcp, "registration A"));
                Assert.Null(ConnectedSocketPool.GetSocket(endpoint, SocketType.Stream, ProtocolType.Tcp, "registration A"));

                ConnectedSocketPool.PutSocket(first, "registration A");
                // Closing the server end and waiting lets the close arrive; GetSocket then returns
                // null instead of the dead socket.
                peer.Close();
                Thread.Sleep(100);
                Assert.Null(ConnectedSocketPool.GetSocket(endpoint, SocketType.Stream, ProtocolType.Tcp, "registration A"));

                Socket lingering = Connect(out peer);
                ConnectedSocketPool.PutSocket(lingering, "registration C");
                // A byte waiting unread on a pooled socket likewise makes GetSocket return null
                // for it.
                peer.Send(new byte[] { 1 });
                Thread.Sleep(100);
                Assert.Null(ConnectedSocketPool.GetSocket(endpoint, SocketType.Stream, ProtocolType.Tcp, "registration C"));

                Socket kept = Connect(out peer);
                ConnectedSocketPool.PutSocket(kept, "registration D");
                // Cleanup empties the pool, so even a healthy socket is gone afterwards.
                ConnectedSocketPool.Cleanup();
                Assert.Null(ConnectedSocketPool.GetSocket(endpoint, SocketType.Stream, ProtocolType.Tcp, "registration D"));
                // Putting a null socket is an argument error.
                Assert.Throws<ArgumentException>(() => ConnectedSocketPool.PutSocket(null, "x"));
            }
            finally
            {
                listener.Stop();
            }
        }
    }

    [Collection("registry")]
    public class NxServerClientTests
    {
        [Fact]
        public void SendsEveryNotificationThroughTheInterface()
        {
            var server = PacketServers.Nx;
            int before = server.Lines.Count;
            var start = new DateTime(2026, 3, 4, 9, 30, 0);
            // 24 bytes of unmanaged memory are passed as the configuration block, of which the
            // server logs only the size; the block is freed after the client has been disposed.
            IntPtr configRt = System.Runtime.InteropServices.Marshal.AllocHGlobal(24);
            // The client is created through the factory and used only through INxServerClient, so
            // the test covers the interface's members.
            using (INxServerClient client = new NxServerClientFactory().CreateNxServerClient(""))
            {
                // A refresh without an id is sent with -1.
                client.RefreshTable(NxServerClient.RefreshTableType.LocationsT);
                client.RefreshTable(NxServerClient.RefreshTableType.PatCombo, 42);
                // Appointment refresh fields travel in a fixed order, and the resource id array
                // goes as one space-separated string, so {3, 7} is logged as '3 7'.
                client.RefreshAppointmentTable(5, 42, start, start.AddMinutes(30), 1, 2, 3, new[] { 3, 7 });
                client.RefreshRoomAppointmentTable(8, 2, 5, 1);
                client.RefreshMailSentTable(42, 9, NxServerClient.MailSent_PhotoStatus.IsNonPhoto);
                client.RefreshAppointmentRequestTable(11, NxServerClient.AppointmentRequest_Action.Delete);
                client.RefreshTodoTable(12, 42, 1, NxServerClient.Todo_Status.Added);
                // Resource lists are padded or cut to five entries: three ids become 1,2,3,0,0
                // with cut short False, six ids keep the first five with cut short True.
                client.SendPatientIsInNotification("Pat is in", 5, new uint[] { 1, 2, 3 });
                client.SendPatientIsInNotification("Many", 6, new uint[] { 1, 2, 3, 4, 5, 6 });
                client.ExportPatientToHL7(42, 3, true, 1, "admin", 2, "Main Office");
                client.SendConfigRtUpdate(configRt, 24);
                client.DisposeIgnoreExceptions();
            }
            System.Runtime.InteropServices.Marshal.FreeHGlobal(configRt);

            string[] lines = PacketServers.LinesAfter(server, before, 12);
            // The client's address depends on the host, so it is taken from the first refresh line
            // and spliced into the expected lines.
            string ip = lines[1].Substring(lines[1].IndexOf("ip="));
            // Only the first 12 lines after the starting count are compared: the connect line plus
            // one line for each of the eleven calls that log.
            Assert.Equal(new[]
            {
                "database PracData",
                "refresh table=LocationsT id=-1 " + ip,
                "refresh table=PatCombo id=42 " + ip,
                "refresh table=AppointmentsT id=5 " + ip + " 1:int=5 2:date=2026-03-04 09:30:00 3:date=2026-03-04 10:00:00 4:int=1 5:int=2 6:int=42 7:int=3 8:string='3 7'",
                "refresh table=RoomAppointmentsT id=8 " + ip + " 1:int=8 2:int=2 3:int=5 4:int=1",
                "refresh table=MailSent id=9 " + ip + " 1:int=42 2:int=9 3:int=2",
                "refresh table=AppointmentRequestT id=11 " + ip + " 1:int=11 2:int=2",
                "refresh table=TodoList id=12 " + ip + " 1:int=12 2:int=42 3:int=1 4:int=3",
                "alert type=1 appointment=5 resources=1,2,3,0,0 cut short=False " + ip + " message='Pat is in'",
                "alert type=1 appointment=6 resources=1,2,3,4,5 cut short=True " + ip + " message='Many'",
                "hl7 export request guid='' group=3 message type=0 send table checker=False location=2 'Main Office' user=1 'admin' login token='' record=42 record2=-1 extra code=0 send primary image=True",
                "configrt update size=24",
            }, lines.Take(12));
        }
    }
}
