/*
 * Exercises the HTML/XML, SOAP 1.1, JSON, HTTP and parsing helpers with xUnit facts, each checking
 * results and failure modes through the helpers' public calls. The HTTP test drives a real
 * TestHttpServer, which records every posted body and echoes it back with a settable status. The
 * SOAP tests send generated requests to CallMethod against a nested Calculator type, then parse
 * the replies. Normal results and faults both come back as XML text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using Newtonsoft.Json;
using Xunit;

namespace GarmeTor.Tests
{
    public class HtmlUtilsTests
    {
        [Fact]
        public void HtmlGoesToXmlAndBack()
        {
            // The wrapper tags turn the fragment into one document, so the two sibling p elements
            // become two children of the root. The round trip keeps &nbsp; and writes br as an
            // empty element.
            XmlDocument doc = HtmlUtils.HtmlToXml("<nxconvert>", "</nxconvert>", "<p>Hello&nbsp;there<br>world</p><p>two</p>");
            Assert.Equal(2, doc.DocumentElement.ChildNodes.Count);
            Assert.Equal("<p>Hello&nbsp;there<br/>world</p><p>two</p>", HtmlUtils.XmlToHtml(doc, "<nxconvert>", "</nxconvert>"));

            // Unclosed tags are repaired so that "bold" ends up inside a b element.
            XmlDocument repaired = HtmlUtils.HtmlToXml("<nxconvert>", "</nxconvert>", "<p>unclosed <b>bold");
            Assert.Equal("bold", repaired.SelectSingleNode("//b").InnerText);

            // Unlike XmlToHtml, GetAsXml returns the wrapper tags in its result, and the entity is
            // not written back as &nbsp;.
            Assert.Equal("<r><p>a b</p></r>", HtmlUtils.GetAsXml("<r>", "</r>", "<p>a&nbsp;b</p>"));
        }

        [Fact]
        public void DereferencesLinks()
        {
            string html = HtmlUtils.GetDereferencedXml("<p><a href=\"nexguid://old\" nxdetailid=\"5\" nxdataid=\"6\">one</a> <A href=\"x\" nxdetailid=\"7\" nxdataid=\"8\">two</A></p>");
            XmlDocument doc = HtmlUtils.HtmlToXml("<r>", "</r>", html);
            foreach (XmlElement link in doc.SelectNodes("//a|//A"))
            {
                Assert.Equal("-1", link.GetAttribute("nxdetailid"));
                Assert.Equal("-1", link.GetAttribute("nxdataid"));
                Assert.Matches("^nexguid://[0-9a-f-]{36}$", link.GetAttribute("href"));
            }
            // Guards the loop above: without this count, zero matches would pass silently.
            Assert.Equal(2, doc.SelectNodes("//a|//A").Count);
            // An ordinary link carries only an href, and only that is replaced.
            Assert.Matches("^<p><a href=\"nexguid://[0-9a-f-]{36}\">three</a></p>$", HtmlUtils.GetDereferencedXml("<p><a href=\"http://example.test/\">three</a></p>"));
        }

        [Fact]
        public void EncodesAndTransforms()
        {
            // All five XML special characters are escaped.
            Assert.Equal("&lt;a href=&quot;x&quot;&gt;&amp;&apos;", HtmlUtils.Encode("<a href=\"x\">&'"));

            string xsl = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">" +
                "<xsl:template match=\"/\"><ul><xsl:for-each select=\"//item\"><li><xsl:value-of select=\".\"/></li></xsl:for-each></ul></xsl:template></xsl:stylesheet>";
            // The stylesheet reader comes first and the data reader second; the result is bytes,
            // decoded here with Encoding.Default.
            byte[] html = HtmlUtils.TransformXMLToHTML(XmlReader.Create(new StringReader(xsl)), XmlReader.Create(new StringReader("<list><item>a</item><item>b</item></list>")));
            Assert.Equal("<ul><li>a</li><li>b</li></ul>", Encoding.Default.GetString(html));
        }
    }

    public class SoapTests
    {
        /// <summary>
        /// The same namespace is used to build requests and to find the response element.
        /// </summary>
        const string Uri = "http://tempuri.org/";

        /// <summary>
        /// CallMethod looks up methods on this type by the SOAP element name. Refuse and Crash
        /// exist to produce the two fault kinds checked below.
        /// </summary>
        public class Calculator
        {
            public int Add(int a, int b) { return a + b; }
            public string Greet(string name) { return "Hello " + (name ?? "nobody"); }
            public void Refuse() { throw new GarmeTorException("not allowed", true); }
            public void Crash() { throw new InvalidOperationException("broken"); }
        }

        [Fact]
        public void DispatchesARequestAndParsesTheResponse()
        {
            // Names and values are paired by index. The reply element is named method plus
            // "Response", and its first child holds the return value.
            string request = Soap11Helper.GenerateSoapRequestXml(Uri, "Add", new[] { "a", "b" }, new object[] { 2, 3 });
            XmlNode response = Soap11Helper.ParseSoapResponseNode(Soap11Helper.CallMethod(typeof(Calculator), request), Uri, "Add");
            Assert.Equal("AddResponse", response.LocalName);
            Assert.Equal(5, Soap11Helper.FromXml<int>(response.FirstChild));

            // Passes the parameter as a SoapParameter instead of parallel arrays.
            string named = Soap11Helper.GenerateSoapRequestXml(Uri, "Greet", new[] { new SoapParameter { Name = "name", Value = "Sam" } });
            Assert.Equal("Hello Sam", Soap11Helper.FromXml<string>(Soap11Helper.ParseSoapResponseNode(Soap11Helper.CallMethod(typeof(Calculator), named), Uri, "Greet").FirstChild));
            // An omitted parameter reaches Greet as null, so the reply is "Hello nobody".
            string none = Soap11Helper.GenerateSoapRequestXml(Uri, "Greet", new string[0], new object[0]);
            Assert.Equal("Hello nobody", Soap11Helper.FromXml<string>(Soap11Helper.ParseSoapResponseNode(Soap11Helper.CallMethod(typeof(Calculator), none), Uri, "Greet").FirstChild));

            // Parameter elements with a namespace prefix are found by their local name.
            string prefixed = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><m:Add xmlns:m=\"" + Uri + "\"><m:a>2</m:a><m:b>3</m:b></m:Add></soap:Body></soap:Envelope>";
            Assert.Equal(5, Soap11Helper.FromXml<int>(Soap11Helper.ParseSoapResponseNode(Soap11Helper.CallMethod(typeof(Calculator), prefixed), Uri, "Add").FirstChild));

            // A count mismatch throws a plain Exception, whichever array is longer.
            Assert.Throws<Exception>(() => Soap11Helper.GenerateSoapRequestXml(Uri, "Add", new[] { "a" }, new object[] { 1, 2 }));
            Assert.Throws<Exception>(() => Soap11Helper.GenerateSoapRequestXml(Uri, "Add", new[] { "a", "b" }, new object[] { 1 }));
        }

        [Fact]
        public void FaultsForMissingMethodsAndThrownErrors()
        {
            // An unknown method is not thrown to the caller; CallMethod returns a fault, which
            // ParseSoapResponseNode raises as a SoapException with the Client code.
            string missing = Soap11Helper.CallMethod(typeof(Calculator), Soap11Helper.GenerateSoapRequestXml(Uri, "Divide", new string[0], new object[0]));
            var clientFault = Assert.Throws<SoapException>(() => Soap11Helper.ParseSoapResponseNode(missing, Uri, "Divide"));
            Assert.Equal(SoapException.ClientFaultCode, clientFault.Code);
            Assert.Contains("Could not find method: Divide", clientFault.Message);

            Exception observed = null;
            // CallMethodObserved hands each thrown exception to the callback while still returning
            // the fault text. An envelope with no Body shows the observer a
            // NullReferenceException.
            string refused = Soap11Helper.CallMethodObserved(typeof(Calculator), Soap11Helper.GenerateSoapRequestXml(Uri, "Refuse", new string[0], new object[0]), e => observed = e);
            Assert.IsType<GarmeTorException>(observed);
            Soap11Helper.CallMethodObserved(typeof(Calculator), "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"/>", e => observed = e);
            Assert.IsType<NullReferenceException>(observed);
            // A GarmeTorException becomes a Client fault whose Actor is the method name; its
            // message sits in the ErrorMessage attribute of the first detail element.
            var fault = Assert.Throws<SoapException>(() => Soap11Helper.ParseSoapResponseNode(refused, Uri, "Refuse"));
            Assert.Equal(SoapException.ClientFaultCode, fault.Code);
            Assert.Equal("Refuse", fault.Actor);
            Assert.Equal("not allowed", ((XmlElement)fault.Detail.FirstChild).GetAttribute("ErrorMessage"));

            // Any other exception becomes a Server fault whose message includes the exception type
            // and text.
            string crashed = Soap11Helper.CallMethod(typeof(Calculator), Soap11Helper.GenerateSoapRequestXml(Uri, "Crash", new string[0], new object[0]));
            var serverFault = Assert.Throws<SoapException>(() => Soap11Helper.ParseSoapResponseNode(crashed, Uri, "Crash"));
            Assert.Equal(SoapException.ServerFaultCode, serverFault.Code);
            Assert.Contains("System.InvalidOperationException: broken", serverFault.Message);

            // Null detail arguments still produce an empty detail element, and the fault code is
            // written as namespace:name.
            string fault2 = Soap11Helper.GenerateSoapFaultXml(new XmlQualifiedName("Custom", "urn:x"), "text", null, null);
            Assert.Contains("<faultcode>urn:x:Custom</faultcode>", fault2);
            Assert.Contains("<detail />", fault2);
        }

        [Fact]
        public void TakesTheMethodNameFromTheActionUrl()
        {
            // The method name is the last path segment; whitespace-only or null input gives null.
            Assert.Equal("GetPatient", Soap11Helper.GetMethodNameFromSoapUrl("http://tempuri.org/Service/GetPatient"));
            Assert.Null(Soap11Helper.GetMethodNameFromSoapUrl(" / "));
            Assert.Null(Soap11Helper.GetMethodNameFromSoapUrl(null));
        }
    }

    public class JsonAndHttpTests
    {
        class Holder
        {
            /// <summary>
            /// Lets Values accept either a lone number or an array.
            /// </summary>
            [JsonConverter(typeof(JsonUtils.SingleOrArrayConverter<int>))]
            public List<int> Values { get; set; }
        }

        [Fact]
        public void ReadsASingleValueOrAnArray()
        {
            Assert.Equal(new List<int> { 5 }, JsonConvert.DeserializeObject<Holder>("{\"Values\":5}").Values);
            Assert.Equal(new List<int> { 1, 2 }, JsonConvert.DeserializeObject<Holder>("{\"Values\":[1,2]}").Values);
            Assert.False(new JsonUtils.SingleOrArrayConverter<int>().CanConvert(typeof(List<string>)));
        }

        [Fact]
        public void PostsJsonAndChecksTheResponse()
        {
            using (var server = new TestHttpServer())
            using (var client = new HttpClient())
            {
                // .Result waits for the reply, and the server records the body before answering,
                // so Posts[0] is already filled. Property names keep their declared case.
                HttpResponseMessage ok = client.PostAsJsonAsync(server.Url("/api"), new { Name = "Sam", Ids = new[] { 1, 2 } }).Result;
                Assert.Equal("{\"Name\":\"Sam\",\"Ids\":[1,2]}", server.Posts[0]);
                // On success the same response object is returned for chaining.
                Assert.Same(ok, ok.EnsureSuccessOrDie());
                Assert.Equal(server.Posts[0], ok.GetContentOrDieAsync().Result.ReadAsStringAsync().Result);

                // From here the server answers 500 and still echoes each body.
                server.PostStatus = 500;
                HttpResponseMessage failed = client.PostAsJsonAsync(server.Url("/api"), "oops").Result;
                // Through .Result the async variant's error arrives wrapped in AggregateException.
                // The inner exception carries the status code and the response text, here the JSON
                // string "oops" with its quotes.
                var ex = Assert.Throws<AggregateException>(() => failed.GetContentOrDieAsync().Result);
                var inner = Assert.IsType<HttpRequestResponseException>(ex.InnerException);
                Assert.Equal(HttpStatusCode.InternalServerError, inner.StatusCode);
                Assert.Equal("\"oops\"", inner.Content);

                HttpResponseMessage failedAgain = client.PostAsJsonAsync(server.Url("/api"), 1).Result;
                // The synchronous variant throws HttpRequestResponseException directly.
                Assert.Equal("1", Assert.Throws<HttpRequestResponseException>(() => failedAgain.GetContentOrDie()).Content);
            }
        }
    }

    public class ParseUtilsTests
    {
        enum Color { Red = 0, Green = 1 }

        [Fact]
        public void ParsesGuidsAndEnums()
        {
            Guid guid;
            Assert.True(ParseUtils.GuidTryParse("6f9619ff-8b86-d011-b42d-00c04fc964ff", out guid));
            Assert.Equal(new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff"), guid);
            // On failure the out value is Guid.Empty.
            Assert.False(ParseUtils.GuidTryParse("not a guid", out guid));
            Assert.Equal(Guid.Empty, guid);

            Color color;
            Assert.True(ParseUtils.TryParseEnum("Green", out color));
            Assert.Equal(Color.Green, color);
            // Name matching is case-sensitive.
            Assert.False(ParseUtils.TryParseEnum("green", out color));

            // An undefined number throws OverflowException and an unknown name ArgumentException,
            // unless a default is given; a non-enum type argument throws ArgumentException.
            Assert.Equal(Color.Green, ParseUtils.ParseEnum<Color>(1));
            Assert.Equal(Color.Red, ParseUtils.ParseEnum<Color>("Red"));
            Assert.Throws<OverflowException>(() => ParseUtils.ParseEnum<Color>(7));
            Assert.Equal(Color.Green, ParseUtils.ParseEnum(7, Color.Green));
            Assert.Equal(Color.Green, ParseUtils.ParseEnum("Blue", Color.Green));
            Assert.Equal(Color.Red, ParseUtils.ParseEnum("green", Color.Red));
            Assert.Throws<ArgumentException>(() => ParseUtils.ParseEnum<Color>("Blue"));
            Assert.Throws<ArgumentException>(() => ParseUtils.ParseEnum<int>(1));
        }
    }
}
