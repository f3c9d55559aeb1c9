/*
 * Carries an error message and a client-or-server fault flag, and turns them into a SoapException
 * whose detail element holds one namespaced child named after the exception's runtime type.
 * CreateSoapException builds the detail root and gets that child from GenerateErrorElement.
 * GenerateErrorElement calls the virtual SetErrorElementInformation so subclasses can add
 * attributes, and it writes AllowSendToGarmetor="false" only when that field has been cleared.
 */
using System;
using System.Web.Services.Protocols;
using System.Xml;

namespace GarmeTor
{
	/// <summary>
	/// Base class for garmeTor exceptions that should also be SoapExceptions
	/// </summary>
	public class GarmeTorException : System.Exception
	{
		public string errorMessage;
		/// <summary>
		/// False unless a constructor taking isClientFault is given true; it selects
		/// ClientFaultCode over ServerFaultCode.
		/// </summary>
		public bool errorIsClientFault;
        // Option to toggle sending data back to GarmeTor.
        public bool allowSendToGarmetor = true;

		public GarmeTorException(string message)
			: base(message)
		{
			errorMessage = message;
			errorIsClientFault = false;
		}
		public GarmeTorException(string message, Exception inner)
			: base(message, inner)
		{
			errorMessage = message;
			errorIsClientFault = false;
		}
		public GarmeTorException(string message, bool isClientFault)
			: base(message)
		{
			errorMessage = message;
			errorIsClientFault = isClientFault;
		}
		public GarmeTorException(string message, bool isClientFault, Exception inner)
			: base(message, inner)
		{
			errorMessage = message;
			errorIsClientFault = isClientFault;
		}

		/// <summary>
		/// functionName becomes the SoapException's actor. The message given to the client is
		/// errorMessage, not the base Message.
		/// </summary>
		public SoapException CreateSoapException(string functionName)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("detail");

			// GetType() gives the runtime subclass, so a derived exception's own name and
			// namespace label the element.
			XmlElement errorElement = this.GenerateErrorElement(doc, GetType());
			root.AppendChild(errorElement);

			return new SoapException(this.errorMessage,
										this.errorIsClientFault ? SoapException.ClientFaultCode : SoapException.ServerFaultCode,
										functionName,
										root);
		}

		public XmlElement GenerateErrorElement(XmlDocument doc, Type sourceExceptionType)
		{
			XmlElement e = doc.CreateElement("nxn", sourceExceptionType.Name, "https://errors.vendor.example/" + sourceExceptionType.Namespace);
			this.SetErrorElementInformation(e);
            if (!allowSendToGarmetor) { // this indicates that we shouldn't send this data to garmetor
                e.SetAttribute("AllowSendToGarmetor", "false");
            }

			return e;
		}

		/// <summary>
		/// The base writes only ErrorMessage; an override that does not call it leaves that
		/// attribute out.
		/// </summary>
		public virtual void SetErrorElementInformation(XmlElement errorElement)
		{
			errorElement.SetAttribute("ErrorMessage", this.errorMessage);
		}
	}
}
