/*
 * Reports exceptions in two ways. The instance path posts a form-encoded error, built from
 * CommonErrorInfo, to a fixed endpoint and reads an Incident element's IncidentID from the XML
 * reply. The static path builds an HTML report of the exception chain and the current HTTP
 * request, queues it as a row in an email table, and falls back to sending it directly over SMTP
 * when queueing fails or no queue connection string is given. The HandleException overloads fill
 * the settings from ApplicationUtils.TryGetAppSetting defaults and swallow every exception, so
 * reporting never throws to the caller.
 */
using System;
using System.Text;
using System.Net;
using System.Xml;
using System.IO;
using System.Web;
using System.Diagnostics;
using System.Data.SqlClient;

namespace GarmeTor
{
	public class ErrorHandler
	{
		#region General
		
		protected const string garmetorErrorAddress = "http://senderror.example/SendError/send.asp";
		
		/// <summary>
		/// Loaded lazily by EnsureCommonErrorInfo and then reused for every error this instance
		/// sends.
		/// </summary>
		private CommonErrorInfo commonErrorInfo = null;
		private string subkey = "";
		
		public ErrorHandler(string _subkey)
		{
			// The subkey is only used when CommonErrorInfo is first created, so changing it later
			// would have no effect.
			subkey = _subkey;
		}

		protected void EnsureCommonErrorInfo()
		{
			// Load runs at most once per instance; later calls reuse the already loaded info.
			if (commonErrorInfo == null)
			{
				commonErrorInfo = new CommonErrorInfo(subkey);
				commonErrorInfo.Load();
			}
		}

		#endregion

		#region Send Error To GarmeTor Methods

		/// <summary>
		/// Sends the error to GarmeTor using <see cref="Error.ToQueryString"/>.
		/// </summary>
		public bool SendErrorToGarmeTor(Exception exception, string errorSource)
		{
			// Must run before building the Error, which reads the shared info.
			EnsureCommonErrorInfo();
			
			Error error = new Error(commonErrorInfo, exception, errorSource);

			string strQuery = error.ToQueryString();
			// The ContentLength set below must match this UTF-8 byte count, not the character
			// count of the query string.
			byte[] bytes = (new System.Text.UTF8Encoding()).GetBytes(strQuery);

			HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(garmetorErrorAddress));
			httpRequest.Method = "POST";
			httpRequest.Accept = "text/xml";
			httpRequest.UserAgent = "GarmeTor Practice";
			httpRequest.Headers.Add("Accept-Language", "en-us");
			httpRequest.ContentType ="application/x-www-form-urlencoded";
			httpRequest.ContentLength = bytes.Length;

			using (Stream stream = httpRequest.GetRequestStream())
			{
				stream.Write(bytes, 0, bytes.Length);

				using (HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse())
				{
					using (Stream responseStream = httpResponse.GetResponseStream())
					{
						using (StreamReader streamReader = new StreamReader(responseStream))
						{
							string resultStr = streamReader.ReadToEnd();

							using (StringReader stringReader = new StringReader(resultStr))
							{
								using (XmlTextReader xmlTextReader = new XmlTextReader(stringReader))
								{
									// DTD processing is prohibited and the resolver is cleared, so
									// the reader never fetches external entities named in the
									// reply.
									xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
									xmlTextReader.XmlResolver = null;
									while (xmlTextReader.Read())
									{
										if (xmlTextReader.NodeType == XmlNodeType.Element &&
											xmlTextReader.LocalName == "Incident")
										{
											// Only the first Incident element decides the result.
											// int.Parse throws if IncidentID is missing or not
											// numeric, and that exception reaches the caller.
											int incidentID = int.Parse(xmlTextReader.GetAttribute("IncidentID"));

											if (incidentID > 0)
											{
												return true;
											}
											else
												return false;
										}
									}
								}
							}
						}
					}
				}
			}
			// Reached when the reply contains no Incident element.
			return false;
		}


		#endregion

		/// <summary>
		/// Returns ToString of the first non-null argument, or null if all are null; for example,
		/// CoalesceToString(null, "") gives "".
		/// </summary>
		private static string CoalesceToString(params object[] objects)
		{
			foreach (object o in objects)
				if (o != null)
					return o.ToString();
			return null;
		}

		private static string GenerateHtmlErrorLine(string strLabel, string strText)
		{
			string strTrimedText = (strText == null ? "" : strText.Trim());
			// Multi-line text, or text over 150 characters, starts on its own line under the bold
			// label.
			string strPrefix = (strTrimedText.Contains("\r\n") || strTrimedText.Length > 150 ? "<br />" : "");

			// Encoding happens before CRLFs become <br /> tags, so the inserted tags stay as
			// markup while user text is escaped.
			return "<b>" + HttpUtility.HtmlEncode(strLabel) + ": </b>"
				+ strPrefix + HttpUtility.HtmlEncode(strTrimedText).Replace("\r\n", "<br />") + "<br /><br />\r\n";
		}

		#region Exception Introspection

		/// <summary>
		/// Each exception becomes a red-bordered div, and inner exceptions nest inside their
		/// parent's div. Starting at depth 0, recursion stops once depth reaches 15, so at most 16
		/// levels are written.
		/// </summary>
		public static void AppendExceptionDiv(StringBuilder sbHtmlOut, Exception e, int depth)
		{
			sbHtmlOut.Append("<div style=\"border: solid 1mm red; padding: 0.25em\">\r\n");
			sbHtmlOut.Append(GenerateHtmlErrorLine("Source", CoalesceToString(e.Source)));
			sbHtmlOut.Append(GenerateHtmlErrorLine("Target Site", CoalesceToString(e.TargetSite)));
			// Gives a line such as "System.InvalidOperationException: message"; the empty-string
			// fallbacks keep a null part from turning into null.
			sbHtmlOut.Append(GenerateHtmlErrorLine("Details", CoalesceToString(e.GetType().FullName, "") + ": " + CoalesceToString(e.Message, "")));
			sbHtmlOut.Append(GenerateHtmlErrorLine("Stack Trace", CoalesceToString(e.StackTrace)));
			if (e.InnerException != null && depth < 15)
			{
				sbHtmlOut.AppendFormat("<b>Inner Exception Depth {0}: </b><br />\r\n", depth);
				AppendExceptionDiv(sbHtmlOut, e.InnerException, depth + 1);
			}
			sbHtmlOut.Append("</div>\r\n");
		}

		#endregion

		#region Http Request Introspection

		private static string GetMachineName()
		{
			try
			{
				return System.Environment.MachineName;
			}
			catch (Exception)
			{
				// Environment.MachineName can throw, so a placeholder keeps report building going.
				return "{unknown machine name}";
			}
		}

		private static string GetBrowserCapabilitiesString(HttpBrowserCapabilities hbcBrowser)
		{
			StringBuilder sbBrowser = new StringBuilder();

			sbBrowser.Append("Type: " + hbcBrowser.Type + ", ");
			sbBrowser.Append(hbcBrowser.Browser + " on " + hbcBrowser.Platform);
			sbBrowser.Append(" (Version: " + hbcBrowser.Version + "; ");
			sbBrowser.Append("Major: " + hbcBrowser.MajorVersion + "; ");
			sbBrowser.Append("Minor: " + hbcBrowser.MinorVersion + ") ");

			if (hbcBrowser.Beta)
				sbBrowser.Append("Is Beta; ");
			if (hbcBrowser.Crawler)
				sbBrowser.Append("Is Crawler; ");

			sbBrowser.Append(" Supports: ");
			if (hbcBrowser.EcmaScriptVersion.Major >= 1)
				sbBrowser.Append("JavaScript, ");
			if (hbcBrowser.SupportsXmlHttp)
				sbBrowser.Append("Xml Http, ");
			if (hbcBrowser.SupportsCss)
				sbBrowser.Append("CSS, ");
			if (hbcBrowser.Frames)
				sbBrowser.Append("Frames, ");
			if (hbcBrowser.Cookies)
				sbBrowser.Append("Cookies, ");
			if (hbcBrowser.JavaApplets)
				sbBrowser.Append("Java Applets, ");
			if (hbcBrowser.ActiveXControls)
				sbBrowser.Append("ActiveX Controls, ");

			// Drops the trailing ", " after the last supported feature. When nothing is supported,
			// it instead cuts ": " from " Supports: ".
			sbBrowser.Remove(sbBrowser.Length - 2, 2);

			return sbBrowser.ToString();
		}

		private static string CalculateFullUrl(System.Collections.Specialized.NameValueCollection ServerVariables)
		{
			StringBuilder sbUrl = new StringBuilder();

			sbUrl.Append(string.Equals(ServerVariables["HTTPS"], "ON", StringComparison.OrdinalIgnoreCase) ? "https://" : "http://");
			sbUrl.Append(ServerVariables["HTTP_HOST"]);
			string strPathInfo = ServerVariables["PATH_INFO"];
			if (strPathInfo != null) sbUrl.Append(strPathInfo);

			string strQueryString = ServerVariables["QUERY_STRING"];
			if (strQueryString != null) strQueryString = strQueryString.Trim();
			// A query that is blank after trimming adds no "?".
			if (!string.IsNullOrEmpty(strQueryString))
			{
				sbUrl.Append("?");
				sbUrl.Append(strQueryString);
			}

			return sbUrl.ToString();
		}

		#endregion

		/// <summary>
		/// Produces an HTML body of description, request details and exception chain. The subject
		/// is the prefix, an optional machine branch, an optional "(user - client IP)" part, then a
		/// yyyy-MM-dd HH:mm:ss timestamp. request and e may each be null, in which case their
		/// sections are left out.
		/// </summary>
		public static void GenerateErrorEmailString(out string subject, out string body, string subjectPrefix, string userIdentifier, Exception e, HttpRequest request,
			string descriptionFormat, params object[] parameters)
		{
			StringBuilder sbBody = new StringBuilder();

			if (descriptionFormat != null)
				sbBody.Append(GenerateHtmlErrorLine("Description", string.Format(descriptionFormat, parameters)));

			// A null userIdentifier gives an empty builder, so the parentheses appear only when an
			// identifier or client IP exists.
			StringBuilder sbUserIdentifier = new StringBuilder(userIdentifier);
			StringBuilder sbBranch = new StringBuilder();
			if (request != null)
			{
				sbBody.Append(GenerateHtmlErrorLine("Url", CalculateFullUrl(request.ServerVariables)));
				sbBody.Append(GenerateHtmlErrorLine("Mapped Path", request.ServerVariables["PATH_TRANSLATED"]));
				sbBody.Append(GenerateHtmlErrorLine("Server",
					GetMachineName() + " " + request.ServerVariables["LOCAL_ADDR"] + " (" + request.ServerVariables["SERVER_NAME"]
					+ ") on " + (request.ServerVariables["SERVER_PORT_SECURE"] == "1" ? " secure port " : "port ") + request.ServerVariables["SERVER_PORT"]));

				string clientIP = request.ServerVariables["REMOTE_ADDR"];

				if (sbUserIdentifier.Length > 0) sbUserIdentifier.Append(" - ");
				sbUserIdentifier.Append(clientIP);

				sbBody.Append(GenerateHtmlErrorLine("Client", clientIP + " (" + request.ServerVariables["REMOTE_HOST"]
					+ ") on port " + request.ServerVariables["REMOTE_PORT"]));

				sbBody.Append(GenerateHtmlErrorLine("Web User Agent", request.UserAgent));
				sbBody.Append(GenerateHtmlErrorLine("Browser Info", GetBrowserCapabilitiesString(request.Browser)));

				if (string.Equals(request.ServerVariables["LOCAL_ADDR"], "127.0.0.1"))
				{
					sbBranch.Append(" - ");
					sbBranch.Append(GetMachineName());
				}
			}

			sbBody.Append("<b>Exception: </b><br />\r\n");
			if (e != null)
			{
				AppendExceptionDiv(sbBody, e, 0);
			}

			// Appending the StringBuilders here uses their current text.
			subject = subjectPrefix + sbBranch + (sbUserIdentifier.Length > 0 ? " (" + sbUserIdentifier + ") " : " ") + DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss");
			body = "<html><body>" + sbBody.ToString() + "</body></html>";
		}
		/// <summary>
		/// Gets the request from HttpContext.Current when one exists, builds the report, then tries
		/// to insert it into EAEmailT with zero send tries. A successful insert ends the method
		/// without any SMTP traffic.
		/// </summary>
		public static void EmailErrorToGarmeTor(string from, string to, string applicationName, string userIdentifier,
			string smtpAddress, int smtpPort, bool smtpUseSsl, System.Net.NetworkCredential smtpCreds, string tryQueueEmailConnectionString, Exception errorToReport,
			string sourceDescriptionFormat, params object[] sourceDescriptionParams)
		{
			HttpRequest request;
			if (HttpContext.Current == null)
				request = null;
			else
				request = HttpContext.Current.Request;

			string subject, body;
			GenerateErrorEmailString(out subject, out body, applicationName + " Exception Report", userIdentifier, errorToReport, request, sourceDescriptionFormat,
				sourceDescriptionParams);

			string tryQueueEmailError;
			if (!string.IsNullOrEmpty(tryQueueEmailConnectionString))
			{
				try
				{
					using (GarmeTor.Data.Connection nDbCon = new GarmeTor.Data.Connection(tryQueueEmailConnectionString))
					{
						nDbCon.Open();
						nDbCon.ExecuteSql(
							"INSERT INTO EAEmailT(EmailTo, JobID, EmailSendTries, Subject, Body) \r\n" +
							"VALUES (@to, NULL, 0, @subject, @body) \r\n",
							new SqlParameter("@to", to), new SqlParameter("@subject", subject), new SqlParameter("@body", body));
						// Only reached after ExecuteSql succeeds; any exception leaves its text as
						// the failure reason instead.
						tryQueueEmailError = null;
					}
				}
				catch (Exception ex) { tryQueueEmailError = ex.ToString(); }
			}
			else
				tryQueueEmailError = "Missing email queue database connection string";

			if (tryQueueEmailError != null)
			{
				// The body built above always ends with these tags, so the failure reason is
				// placed inside the body before them.
				if (body.EndsWith("</body></html>"))
					body = body.Substring(0, body.Length - "</body></html>".Length) +
						GenerateHtmlErrorLine("Reason for Email Queue Failure", tryQueueEmailError) + "</body></html>";
				SmtpEmail.SendEmail(smtpAddress, smtpPort, smtpUseSsl, smtpCreds, from, to, subject, body);
			}
		}
		/// <summary>
		/// SSL and credentials depend on the user setting: an empty user means no SSL and null
		/// credentials. A non-numeric port setting makes int.Parse throw, which the empty catch
		/// swallows, so nothing is sent.
		/// </summary>
		public static void HandleException(Exception errorToReport, string applicationName, string userIdentifier, string defaultRecipients, string tryQueueEmailConnectionString, 
			string sourceDescriptionFormat, params object[] sourceDescriptionParams)
		{
			try
			{
				string user = ApplicationUtils.TryGetAppSetting("SendExceptionReportEmailUser", "reports@mail.example");
				string pw = ApplicationUtils.TryGetAppSetting("SendExceptionReportEmailPW", "<smtp-password>");
				EmailErrorToGarmeTor(
					ApplicationUtils.TryGetAppSetting("SendExceptionReportEmailFrom", "\"" + applicationName + "\" <reports@mail.example>"),
					ApplicationUtils.TryGetAppSetting("SendExceptionReportTo", defaultRecipients),
					applicationName,
					userIdentifier,
					ApplicationUtils.TryGetAppSetting("SendExceptionReportEmailSmtp", "smtp.gmail.com"),
					int.Parse(ApplicationUtils.TryGetAppSetting("SendExceptionReportEmailSmtpPort", "587")),
					!string.IsNullOrEmpty(user),
					string.IsNullOrEmpty(user) ? null : new System.Net.NetworkCredential(user, pw),
					tryQueueEmailConnectionString,
					errorToReport,
					sourceDescriptionFormat, sourceDescriptionParams);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Fills the application name and queue connection string from settings and uses a fixed
		/// recipient default. With the empty connection-string default, queueing is skipped and the
		/// report goes straight to SMTP.
		/// </summary>
		public static void HandleException(Exception errorToReport, string userIdentifier, string sourceDescriptionFormat, params object[] sourceDescriptionParams)
		{
			try
			{
				HandleException(
					errorToReport,
					ApplicationUtils.TryGetAppSetting("SendExceptionReportApplicationName", "Unknown Application"),
					userIdentifier,
					"developers@company.example",
					ApplicationUtils.TryGetAppSetting("SendExceptionReportQueueConnectionString", 
						""),
					sourceDescriptionFormat,
					sourceDescriptionParams);
			}
			catch (Exception) { }
		}

	}
}
