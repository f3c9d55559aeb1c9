using System.Configuration;

namespace GarmeTor
{
	public static class ApplicationUtils
	{
		/// <summary>
		/// The calling program's appSettings value for the key, or the default when it has none.
		/// </summary>
		public static string TryGetAppSetting(string key, string defaultValue)
		{
			string value = ConfigurationManager.AppSettings[key];
			return value ?? defaultValue;
		}
	}
}
