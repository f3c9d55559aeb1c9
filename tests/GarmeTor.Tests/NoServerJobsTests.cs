/*
 * Exercises the helpers that need no server: AES encryption of strings and bytes, HTML error
 * reports built from exception chains, SOAP faults built from the library's exceptions, and log
 * files that keep a size limit. ExceptionHandler is static, so its test sets the log file and
 * level first and deletes the file before and after use. That way, earlier runs add nothing to the
 * line counts. Results are checked against exact formats, such as the timestamped subject and the
 * 512 bytes a truncated log keeps.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Services.Protocols;
using System.Xml;
using Xunit;

namespace GarmeTor.Tests
{
    public class NxAESProviderTests
    {
        [Fact]
        public void EncryptsAndDecryptsWithBothKeySizes()
        {
            // Both preset key sizes must round-trip; "sa password" is 11 ASCII bytes and comes out
            // as 16 bytes, one AES block.
            foreach (var aes in new[] { NxAESProvider.StandardAES128Provider(), NxAESProvider.StandardAES256Provider() })
            {
                byte[] cipher = aes.EncryptString("sa password");
                Assert.NotEqual(Encoding.ASCII.GetBytes("sa password"), cipher);
                Assert.Equal(16, cipher.Length);
                Assert.Equal("sa password", aes.DecryptString(cipher));
                // Non-ASCII letters must survive the round trip, so the string encoding cannot be
                // plain ASCII.
                Assert.Equal("Zoë Müller", aes.DecryptString(aes.EncryptString("Zoë Müller")));
            }
            // The byte API is checked with 40 bytes (0 to 39), more than two blocks, using two
            // separate provider instances so that one instance's output must decrypt on another.
            byte[] bytes = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
            Assert.Equal(bytes, NxAESProvider.StandardAES256Provider().Decrypt(NxAESProvider.StandardAES256Provider().Encrypt(bytes)));
            Assert.NotEqual(NxAESProvider.StandardAES128Provider().EncryptString("x").Length, 0);
        }

        [Fact]
        public void DecryptDbStringTakesNulEndedValuesAndDbNull()
        {
            var aes = NxAESProvider.StandardAES128Provider();
            // A database value is expected to end in a NUL: "secret\0" decrypts to "secret" with
            // the NUL removed.
            Assert.Equal("secret", aes.DecryptDbString(aes.EncryptString("secret\0")));
            // DBNull gives an empty string instead of throwing.
            Assert.Equal("", aes.DecryptDbString(DBNull.Value));
            // Without the closing NUL the value counts as improperly stored and a plain Exception
            // is thrown.
            Assert.Contains("improperly", Assert.Throws<Exception>(() => aes.DecryptDbString(aes.EncryptString("secret"))).Message);
            // Any other object type is refused, and the message names its runtime type, here
            // System.Int32.
            Assert.Contains("System.Int32", Assert.Throws<Exception>(() => aes.DecryptDbString(5)).Message);
        }
    }

    public class ErrorReportTests
    {
        [Fact]
        public void GeneratesTheHtmlReportWithoutARequest()
        {
            // The messages hold HTML-special characters, so the report must escape "<b>" as
            // &lt;b&gt; and "&" as &amp;.
            var error = new InvalidOperationException("outer <b>", new ArgumentException("inner & more"));
            string subject, body;
            // The description is the format string filled with the trailing argument, giving
            // "Failed for patient 7", and the null argument before it leaves out any request data.
            ErrorHandler.GenerateErrorEmailString(out subject, out body, "App Exception Report", "bob", error, null, "Failed for {0}", "patient 7");

            // The subject is the title, then the user name in parentheses, then a timestamp in
            // yyyy-MM-dd HH:mm:ss form.
            Assert.Matches(@"^App Exception Report \(bob\) \d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$", subject);
            Assert.StartsWith("<html><body><b>Description: </b>Failed for patient 7<br /><br />\r\n<b>Exception: </b>", body);
            Assert.Contains("System.InvalidOperationException: outer &lt;b&gt;", body);
            // The first inner exception is labelled depth 0, so depth counts inner exceptions
            // only.
            Assert.Contains("<b>Inner Exception Depth 0: </b>", body);
            Assert.Contains("System.ArgumentException: inner &amp; more", body);
            // Two closing div tags before the body end match the inner exception's div nested
            // inside the outer one.
            Assert.EndsWith("</div>\r\n</div>\r\n</body></html>", body);

            // An empty user name drops the parentheses from the subject; with no exception and no
            // description the body keeps only the Exception label.
            ErrorHandler.GenerateErrorEmailString(out subject, out body, "App", "", null, null, null);
            Assert.Matches(@"^App \d{4}-", subject);
            Assert.Equal("<html><body><b>Exception: </b><br />\r\n</body></html>", body);
        }

        [Fact]
        public void ExceptionDivsStopAtSixteenLevels()
        {
            // Builds 21 nested exceptions, with level 0 outermost and level 20 innermost.
            Exception chain = new Exception("level 20");
            for (int i = 19; i >= 0; i--)
                chain = new Exception("level " + i, chain);
            var sb = new StringBuilder();
            // One div is written per level from depth 0, stopping after 16: levels 0 to 15 appear,
            // level 16 and deeper do not.
            ErrorHandler.AppendExceptionDiv(sb, chain, 0);
            string html = sb.ToString();
            Assert.Equal(16, Regex.Matches(html, "<div ").Count);
            Assert.Contains("level 15", html);
            Assert.DoesNotContain("level 16", html);
        }
    }

    public class GarmeTorExceptionTests
    {
        [Fact]
        public void CreatesSoapFaultsWithTheErrorElement()
        {
            // A default exception becomes a Server fault whose Actor is the given method name and
            // whose Detail holds one GarmeTorException element carrying the message as
            // ErrorMessage.
            SoapException server = new GarmeTorException("server broke").CreateSoapException("GetThing");
            Assert.Equal(SoapException.ServerFaultCode, server.Code);
            Assert.Equal("GetThing", server.Actor);
            var element = (XmlElement)server.Detail.FirstChild;
            Assert.Equal("GarmeTorException", element.LocalName);
            Assert.Equal("https://errors.vendor.example/GarmeTor", element.NamespaceURI);
            Assert.Equal("server broke", element.GetAttribute("ErrorMessage"));
            // A default exception writes no AllowSendToGarmetor attribute.
            Assert.False(element.HasAttribute("AllowSendToGarmetor"));

            // Passing true makes a Client fault, and setting allowSendToGarmetor to false makes
            // the attribute appear as "false".
            var client = new GarmeTorException("bad input", true) { allowSendToGarmetor = false };
            SoapException fault = client.CreateSoapException("Put");
            Assert.Equal(SoapException.ClientFaultCode, fault.Code);
            Assert.Equal("false", ((XmlElement)fault.Detail.FirstChild).GetAttribute("AllowSendToGarmetor"));
        }

        [Fact]
        public void LicenseExceptionCarriesTheReasonForAResponse()
        {
            // The license response maps to a ReasonCode, and the message opens with a readable
            // explanation of it.
            var ex = new GarmeTorLicenseException(LicenseClient.ELicenseResponse.lrFailureLicenseNotFound);
            Assert.Equal(GarmeTorLicenseException.ReasonCode.LicenseNotFound, ex.reasonCode);
            Assert.StartsWith("No license information has been found.", ex.Message);
            // The error element names the reason code in ErrorCode beside the same message.
            var element = ex.GenerateErrorElement(new XmlDocument(), ex.GetType());
            Assert.Equal("LicenseNotFound", element.GetAttribute("ErrorCode"));
            Assert.Equal(ex.Message, element.GetAttribute("ErrorMessage"));

            // A success response has no failure reason, so it maps to Unknown.
            Assert.Equal(GarmeTorLicenseException.ReasonCode.Unknown, new GarmeTorLicenseException(LicenseClient.ELicenseResponse.lrSuccess).reasonCode);
        }
    }

    public class LoggingTests
    {
        [Fact]
        public void ExceptionHandlerLogsByLevelAndTruncates()
        {
            // The log is named from the given type's assembly plus the suffix and sits next to
            // that assembly, giving GarmeTor.Tests_leveltest.log.
            ExceptionHandler.InitLogFile(typeof(LoggingTests), 1, "leveltest");
            string path = Path.Combine(Path.GetDirectoryName(typeof(LoggingTests).Assembly.Location), "GarmeTor.Tests_leveltest.log");
            File.Delete(path);
            // Only Info and more severe entries are written, so the Debug call below is dropped
            // and two lines remain.
            ExceptionHandler.LogLevel = LogLevel.Info;

            ExceptionHandler.Log(LogLevel.Error, "error {0}", 1);
            ExceptionHandler.Log(LogLevel.Info, "info {0}", 2);
            ExceptionHandler.Log(LogLevel.Debug, "debug {0}", 3);
            string[] lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            // Each line opens with a bracketed date and time with fractional seconds, then the
            // formatted message.
            Assert.Matches(@"^\[\d{4}-\d{2}-\d{2} [\d:.]+\] error 1$", lines[0]);
            Assert.EndsWith("] info 2", lines[1]);

            for (int i = 0; i < 1000; i++)
                ExceptionHandler.LogAndTruncate(LogLevel.Info, "line {0}", i);
            Assert.Equal(512, new FileInfo(path).Length);
            Assert.EndsWith("line 999", File.ReadAllLines(path).Last());
            File.Delete(path);
        }

        [Fact]
        public void LogFileWritesAndKeepsItsSizeLimit()
        {
            string path = Path.GetTempFileName();
            try
            {
                var log = new LogFile(path, true);
                log.Write("a");
                log.Log("b {0}", 1);
                log.LogLine("c");
                string text = File.ReadAllText(path);
                // Write adds bare text with no newline; Log adds a bracketed timestamp with
                // process and thread ids in hex, and LogLine adds a timestamp alone.
                Assert.Matches(@"^a\[[^\]]+ \(pid=0x[0-9a-f]{4,},tid=0x[0-9a-f]{4,}\)\] b 1\[[^\]]+\] c", text);

                File.WriteAllText(path, new string('x', 3000) + "tail");
                // A limit of 2 leaves the 3004-byte file alone, while a limit of 1 cuts it to 512
                // bytes that still end in "tail".
                log.TruncateIfLargerThan(2);
                Assert.Equal(3004, new FileInfo(path).Length);
                log.TruncateIfLargerThan(1);
                Assert.Equal(512, new FileInfo(path).Length);
                Assert.EndsWith("tail", File.ReadAllText(path));

                File.WriteAllText(path, new string('y', 3000));
                // A LogFile built with a limit trims before writing: the 3000 bytes drop to 512,
                // then "after" and a newline are appended whole.
                var limited = new LogFile(path, 1);
                limited.WriteLine("after");
                Assert.Equal(new string('y', 512) + "after" + Environment.NewLine, File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
