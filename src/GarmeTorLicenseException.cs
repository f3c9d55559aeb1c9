/*
 * Exception type for licensing failures. A LicenseClient response is mapped to a ReasonCode, and
 * each code to a user-facing message given to the base exception. SetErrorElementInformation
 * writes that message and the code's name as XML attributes.
 */
namespace GarmeTor
{
	class GarmeTorLicenseException : GarmeTorException
	{

		public enum ReasonCode
		{
			/// <summary>
			/// Used for any response not listed in GetReasonCodeFromLicenseResponse.
			/// </summary>
			Unknown = 0,
			DataNotFound = 1,
			LicenseNotFound = 2,
			DataInvalid = 3,
			LicenseInvalid = 4,
			LicenseUsageExpired = 5,
			LicenseExpired = 6,
			BadPacket = 7,
			NotRegistered = 8
		}

		public ReasonCode reasonCode;

		public GarmeTorLicenseException(ReasonCode reason)
			: base(GetErrorMessageFromReasonCode(reason))
		{
			reasonCode = reason;
			// Copies the final message into the inherited errorMessage, which
			// SetErrorElementInformation writes out.
			errorMessage = Message;
		}

		/// <summary>
		/// The response is mapped twice, once for the base message and once for the stored code;
		/// both calls give the same result.
		/// </summary>
		public GarmeTorLicenseException(LicenseClient.ELicenseResponse response)
			: base(GetErrorMessageFromReasonCode(GetReasonCodeFromLicenseResponse(response)))
		{
			reasonCode = GetReasonCodeFromLicenseResponse(response);
			errorMessage = Message;
		}

		protected static string GetErrorMessageFromReasonCode(ReasonCode reasonCode)
		{
			switch (reasonCode)
			{
				case ReasonCode.DataNotFound:
					return "The license server has reported failure to connect to your database. Please check the connection settings on your server.";
				case ReasonCode.LicenseNotFound:
					return "No license information has been found. Please enter your license key in Practice on an available workstation.";
				case ReasonCode.DataInvalid:
					return "Your license information has been corrupted and cannot be read. Please re-enter your license key in Practice on an available workstation.";
				case ReasonCode.LicenseInvalid:
					return "This device has been deactivated. You can no longer log in from this device.";
				case ReasonCode.LicenseUsageExpired:
					return "All of the available licenses have been allocated to other computers on the network. A new license could not be obtained for this device.";
				case ReasonCode.LicenseExpired:
					return "The license that you requested has expired.";
				case ReasonCode.BadPacket:
					return "An improperly formatted packet was sent to the license server.";
				case ReasonCode.NotRegistered:
					return "The license server has not received a registration packet yet.";
			}
			// Fallback message for Unknown and for any value without a case above.
			return "An unexpected error has occurred while attempting to access the license information. Please contact GarmeTor for assistance if this problem persists.";
		}

		protected static ReasonCode GetReasonCodeFromLicenseResponse(LicenseClient.ELicenseResponse response)
		{
			switch (response)
			{
				case LicenseClient.ELicenseResponse.lrFailureDataNotFound:
					return ReasonCode.DataNotFound;
				case LicenseClient.ELicenseResponse.lrFailureLicenseNotFound:
					return ReasonCode.LicenseNotFound;
				case LicenseClient.ELicenseResponse.lrFailureDataInvalid:
					return ReasonCode.DataInvalid;
				case LicenseClient.ELicenseResponse.lrFailureLicenseInvalid:
					return ReasonCode.LicenseInvalid;
				case LicenseClient.ELicenseResponse.lrFailureLicenseUsageExpired:
					return ReasonCode.LicenseUsageExpired;
				case LicenseClient.ELicenseResponse.lrFailureLicenseExpired:
					return ReasonCode.LicenseExpired;
				case LicenseClient.ELicenseResponse.lrFailureBadPacket:
					return ReasonCode.BadPacket;
				case LicenseClient.ELicenseResponse.lrFailureNotRegistered:
					return ReasonCode.NotRegistered;
			}
			// Any response not listed above, including success responses, maps to Unknown.
			return ReasonCode.Unknown;
		}

		public override void SetErrorElementInformation(System.Xml.XmlElement errorElement) 
		{
			errorElement.SetAttribute("ErrorMessage", errorMessage);
			// Enum ToString writes the name, for example "LicenseExpired" rather than 6.
			errorElement.SetAttribute("ErrorCode", reasonCode.ToString());
		}
	}
}
