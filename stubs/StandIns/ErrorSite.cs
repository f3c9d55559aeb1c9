// Stand-in for the product's error-report web address (ErrorHandler.SendErrorToGarmeTor posts to
// http://senderror.example/SendError/send.asp), which cannot be had here. A run reaches it through
// the http_proxy setting, so it takes requests in the proxy form. It prints each posted report's
// fields and answers with a new incident number, counted up from 1.
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace GarmeTor.StandIns
{
    public class ErrorSite : HttpStandIn
    {
        public const int DefaultPort = 18080;
        int incidents;

        /// <summary>Tests may turn this off to see how the client takes a reply with no incident.</summary>
        public bool AnswerWithIncident = true;

        public ErrorSite(int port = DefaultPort) : base(port) { }

        protected override string Answer(HttpRequestData request, out int status, out string contentType)
        {
            contentType = "text/xml";
            status = 200;
            if (request.Method != "POST" || !request.Target.EndsWith("/SendError/send.asp", StringComparison.OrdinalIgnoreCase))
            {
                status = 404;
                Print("error site: " + request.Method + " " + request.Target + " -> 404");
                return "<Error>Not found</Error>";
            }
            string form = Encoding.UTF8.GetString(request.Body);
            int incident = Interlocked.Increment(ref incidents);
            Print(string.Format("error report {0} from {1}:", incident, request.Target));
            foreach (string field in form.Split('&').Where(f => f.Length > 0))
            {
                int equals = field.IndexOf('=');
                string name = Uri.UnescapeDataString(equals < 0 ? field : field.Substring(0, equals));
                string value = equals < 0 ? "" : Uri.UnescapeDataString(field.Substring(equals + 1).Replace('+', ' '));
                Print(string.Format("  {0}: {1}", name, value.Length > 200 ? value.Substring(0, 200) + "..." : value));
            }
            return AnswerWithIncident ? "<?xml version=\"1.0\"?><Result><Incident IncidentID=\"" + incident + "\"/></Result>" : "<?xml version=\"1.0\"?><Result/>";
        }
    }
}
