namespace GarmeTor
{
	/// <summary>
	/// A named parameter of a SOAP request.
	/// </summary>
	public class SoapParameter
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}
}
