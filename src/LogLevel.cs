namespace GarmeTor
{
	/// <summary>
	/// A message is logged when its level is at or below the configured level, so the most
	/// important level comes first.
	/// </summary>
	public enum LogLevel
	{
		Error = 0,
		Warning,
		Info,
		Debug
	}
}
