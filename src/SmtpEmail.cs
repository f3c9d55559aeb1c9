using System.Net;
using System.Net.Mail;

namespace GarmeTor
{
	public static class SmtpEmail
	{
		/// <summary>
		/// Sends an HTML mail. The recipients may be a comma-separated list; credentials may be null.
		/// </summary>
		public static void SendEmail(string server, int port, bool useSsl, NetworkCredential credentials, string from, string to, string subject, string body)
		{
			using (MailMessage message = new MailMessage(from, to, subject, body))
			using (SmtpClient client = new SmtpClient(server, port))
			{
				message.IsBodyHtml = true;
				client.EnableSsl = useSsl;
				if (credentials != null)
					client.Credentials = credentials;
				client.Send(message);
			}
		}
	}
}
