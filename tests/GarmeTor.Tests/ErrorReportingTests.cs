/*
 * Covers the error-reporting paths. The tests post an exception report to ErrorSite and read back
 * the incident, build the HTML report for a web request, mail a report over SMTP when the queue is
 * missing or unreachable, and send operations and exceptions as Application Insights telemetry to
 * a local Telemetry listener. Each receiver records what it gets as lines or text, and the tests
 * search that output. The SMTP test first swaps ConfigurationManager's configuration system so
 * that app settings come from the test assembly's config file, and nothing sets it back.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using GarmeTor.StandIns;
using Microsoft.ApplicationInsights.Extensibility;
using Xunit;

namespace GarmeTor.Tests
{
    [Collection("registry")]
    public class ErrorReportingTests
    {
        /// <summary>
        /// Started once, on first use, and shared by every test. Its Lines keep growing across
        /// tests, so each test counts them before sending.
        /// </summary>
        static readonly Lazy<ErrorSite> site = new Lazy<ErrorSite>(() => { var s = new ErrorSite(); s.Start(); return s; });

        /// <summary>
        /// The exception is really thrown, so it carries a stack trace, and the report takes Thrown
        /// as its error source.
        /// </summary>
        static Exception Thrown()
        {
            try { throw new InvalidOperationException("Saving failed & stopped"); }
            catch (Exception e) { return e; }
        }

        [Fact]
        public void SendsTheReportThroughTheProxyAndReadsTheIncident()
        {
            Assert.NotNull(PacketServers.License);
            ErrorSite errorSite = site.Value;
            // Only lines after this count belong to this test's report.
            int before = errorSite.Lines.Count;
            var handler = new ErrorHandler("");
            Assert.True(handler.SendErrorToGarmeTor(Thrown(), "Front Desk"));

            string[] lines = errorSite.Lines.Skip(before).ToArray();

            // The first line holds the report number and the address it was posted to. The
            // ErrorText check keeps the ampersand inside the message, and no line begins with its
            // tail.
            Assert.Matches(@"^error report \d+ from http://senderror.example/SendError/send.asp:$", lines[0]);
            Assert.Contains("  ContactName: Front Desk", lines);
            Assert.Contains("  ErrorSource: Thrown", lines);
            Assert.Contains("  ErrorClass: InvalidOperationException", lines);
            Assert.Contains(lines, l => l.StartsWith("  ErrorText: System.InvalidOperationException: Saving failed & stopped"));
            Assert.DoesNotContain(lines, l => l.StartsWith("   stopped"));
            Assert.Contains("  ComputerName: " + Environment.MachineName, lines);
            Assert.Contains("  LocalPath: /tmp/garmetor/install", lines);
            // The licence server refuses, so there is no licence key and no office from the database.
            Assert.DoesNotContain(lines, l => l.StartsWith("  LicenseKey:") || l.StartsWith("  OfficeName:"));

            // When the site answers without an incident, SendErrorToGarmeTor returns false. The
            // finally block restores the flag for later users of the shared site.
            errorSite.AnswerWithIncident = false;
            try { Assert.False(handler.SendErrorToGarmeTor(Thrown(), "Front Desk")); }
            finally { errorSite.AnswerWithIncident = true; }
        }

        /// <summary>
        /// Answers the user-agent and host headers itself, so the report can show a full URL and a
        /// browser string.
        /// </summary>
        class TestWorkerRequest : SimpleWorkerRequest
        {
            public TestWorkerRequest(string page, string query, TextWriter output) : base("/app", Path.GetTempPath(), page, query, output) { }
            public override string GetKnownRequestHeader(int index)
            {
                if (index == HeaderUserAgent) return "Mozilla/5.0 (X11; Linux x86_64) Firefox/120.0";
                if (index == HeaderHost) return "clinic.example";
                return base.GetKnownRequestHeader(index);
            }
        }

        [Fact]
        public void AddsTheWebRequestToTheHtmlReport()
        {
            var request = new HttpContext(new TestWorkerRequest("schedule.aspx", "day=3", new StringWriter())).Request;
            // Clearing Current means no context left by another test is seen, so the request
            // argument is the only source.
            HttpContext.Current = null;
            string subject, body;
            ErrorHandler.GenerateErrorEmailString(out subject, out body, "Portal Exception Report", "bob", Thrown(), request, null);

            // The subject carries the title, machine name, user and client address, and the body
            // puts each request item after a bold label.
            Assert.StartsWith("Portal Exception Report - " + Environment.MachineName + " (bob - 127.0.0.1) ", subject);
            Assert.Contains("<b>Url: </b>http://clinic.example", body);
            Assert.Contains("?day=3<br /><br />", body);
            Assert.Contains("<b>Mapped Path: </b>", body);
            Assert.Contains("<b>Server: </b>" + Environment.MachineName + " 127.0.0.1 (", body);
            Assert.Contains("<b>Client: </b>127.0.0.1 (", body);
            Assert.Contains("<b>Web User Agent: </b>Mozilla/5.0 (X11; Linux x86_64) Firefox/120.0", body);
            Assert.Contains("<b>Browser Info: </b>Type: ", body);
        }

        /// <summary>Debian's aiosmtpd on 127.0.0.1:8025, printing each mail it takes.</summary>
        sealed class SmtpServer : IDisposable
        {
            readonly Process process;
            readonly StringBuilder received = new StringBuilder();

            public SmtpServer()
            {
                // Runs Python's SMTP debugging server in the foreground with unbuffered output, so
                // each mail is printed as it arrives, and collects every line it prints.
                process = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:8025 -c aiosmtpd.handlers.Debugging")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                process.OutputDataReceived += (s, e) => { lock (received) received.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                // Polls the port up to 100 times, 100 ms apart, and returns as soon as a TCP
                // connection succeeds or after about ten seconds.
                for (int i = 0; i < 100; i++)
                {
                    try { using (new TcpClient("127.0.0.1", 8025)) return; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
            }

            /// <summary>
            /// Polls the collected output up to 100 times, 50 ms apart (about five seconds). It
            /// returns everything either when the text appears or when the time runs out, so a
            /// missing mail fails the caller's assertions rather than here.
            /// </summary>
            public string WaitFor(string text)
            {
                for (int i = 0; i < 100; i++)
                {
                    // The output event handler appends to received on another thread, hence the
                    // lock around every read.
                    lock (received)
                        if (received.ToString().Contains(text)) return received.ToString();
                    Thread.Sleep(50);
                }
                lock (received) return received.ToString();
            }

            public void Dispose()
            {
                // The process is killed and awaited, so it does not outlive the test.
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// The host's part: the tests run in the test runner's application domain, whose
        /// ConfigurationManager reads the runner's config (and System.Web swaps in its own), so it is
        /// given a client configuration over the test assembly's config file.
        /// </summary>
        static void UseTheTestAssemblyConfig()
        {
            // The configuration is opened from the test assembly's path, put into a new
            // ClientConfigurationSystem's private cfg field, and installed as
            // ConfigurationManager's private static configSystem. Later reads through
            // ConfigurationManager see the test config.
            Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(ErrorReportingTests).Assembly.Location);
            Type clientSystem = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
            object system = Activator.CreateInstance(clientSystem, true);
            clientSystem.GetField("cfg", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(system, config);
            typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, system);
        }

        [Fact]
        public void MailsTheErrorBySmtpWhenItCannotQueueIt()
        {
            UseTheTestAssemblyConfig();
            // TryGetAppSetting returns the configured value when the key exists and the given
            // default when it does not.
            Assert.Equal("8025", ApplicationUtils.TryGetAppSetting("SendExceptionReportEmailSmtpPort", "587"));
            Assert.Equal("fallback", ApplicationUtils.TryGetAppSetting("NoSuchSetting", "fallback"));
            using (var smtp = new SmtpServer())
            {
                // No queue connection string is configured, so HandleException mails the report
                // directly and says why in the mail.
                ErrorHandler.HandleException(Thrown(), "bob", "While saving {0}", "appointment 12");
                string mail = smtp.WaitFor("appointment 12");
                Assert.Contains("From: tests@example.test", mail);
                Assert.Contains("To: developers@example.test", mail);
                Assert.Contains("Subject: GarmeTor Tests Exception Report (bob) ", mail);
                Assert.Contains("While saving appointment 12", mail);
                Assert.Contains("Missing email queue database connection string", mail);

                // The queue string points where no SQL Server answers, so queueing fails and the
                // mail goes out by SMTP with the reason for the failure in it.
                ErrorHandler.EmailErrorToGarmeTor("app@example.test", "ops@example.test", "Scheduler", "ann", "127.0.0.1", 8025, false, null,
                    "Server=127.0.0.1,1;Database=PracData;User ID=sa;Password=x;Connect Timeout=2", Thrown(), "Queue down");
                mail = smtp.WaitFor("Queue down");
                Assert.Contains("To: ops@example.test", mail);
                Assert.Contains("Reason for Email Queue Failure", mail);
            }
            // With no server listening the mail fails, and HandleException swallows that.
            ErrorHandler.HandleException(Thrown(), "bob", "Nobody listens");
            // Called directly, EmailErrorToGarmeTor lets the SMTP failure through to the caller.
            Assert.ThrowsAny<Exception>(() => ErrorHandler.EmailErrorToGarmeTor("a@example.test", "b@example.test", "X", "", "127.0.0.1", 1, false, null, null, Thrown(), "No server"));
        }

        [Fact]
        public void SendsOperationsAndExceptionsAsTelemetry()
        {
            using (var ingestion = new Telemetry(0))
            {
                ingestion.Start();
                // The listener's Port is read after Start, and the active telemetry channel is
                // pointed at its track path.
                TelemetryConfiguration.Active.TelemetryChannel.EndpointAddress = "http://127.0.0.1:" + ingestion.Port + "/v2/track";
                using (var logger = new CloudApplicationInsightsLogger("00000000-0000-0000-0000-000000000001"))
                {
                    // Until CloudEnviromentRequest is set, StartTelemetryOperation returns null
                    // and exceptions are not sent, so nothing has arrived even after the flush.
                    Assert.Null(logger.StartTelemetryOperation("Off", "office2", "token-0"));
                    logger.LogException(Thrown(), "office2", "token-0");
                    TelemetryConfiguration.Active.TelemetryChannel.Flush();
                    Assert.Empty(ingestion.Lines);

                    logger.CloudEnviromentRequest = true;
                    var operation = logger.StartTelemetryOperation("GetSchedule", "office2", "token-1");
                    logger.StopOperation(operation);
                    logger.LogException(Thrown(), "office2", "token-1");
                    // An exception logged with an operation ID is recorded in OperationExceptions
                    // under that ID.
                    logger.LogExceptionWithOperationID(new ArgumentException("bad day"), "office2", "token-1", "op-7");
                    logger.LogExceptionWithOperationID(new ArgumentException("again"), "office2", "token-1", "op-7");
                    Assert.True(logger.OperationExceptions["op-7"]);
                }
                // Waits up to about five seconds for the four expected items to arrive.
                for (int i = 0; i < 100 && ingestion.Lines.Count < 4; i++)
                    Thread.Sleep(50);
                string[] lines = ingestion.Lines.ToArray();
    
                Assert.Contains(lines, l => l.StartsWith("telemetry RequestData name='GetSchedule' properties: ") && l.Contains("Subkey=office2") && l.Contains("loginToken=token-1"));
                Assert.Contains(lines, l => l.StartsWith("telemetry ExceptionData name='System.InvalidOperationException' message='Saving failed & stopped' properties: ")
                    && l.Contains("Subkey=office2") && l.Contains("loginToken=token-1"));
                Assert.Contains(lines, l => l.StartsWith("telemetry ExceptionData name='System.ArgumentException' message='bad day' properties: ")
                    && l.Contains("Subkey=office2") && l.Contains("loginToken=token-1") && l.Contains("OperationID=op-7"));
                Assert.Contains(lines, l => l.Contains("message='again'") && l.Contains("OperationID=op-7"));
                // Exactly four items arrive: one request and three exceptions. Nothing logged
                // before CloudEnviromentRequest was set shows up.
                Assert.Equal(4, lines.Length);
            }
        }
    }
}
