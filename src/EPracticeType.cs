namespace GarmeTor
{
	/// <summary>
	/// The practice type the licence server reports for the lfPracticeType feature.
	/// </summary>
	public enum EPracticeType
	{
		ptPlastic = 0,
		ptReproductive,
		ptRefractive,
		ptGarmeTor
	}
}
