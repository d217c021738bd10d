namespace Daldelia.Plugins.SubtitleProvider.Types
{
	/// <summary>
	/// An enum representing the movie type of the suggested subtitle
	/// </summary>
	/// <remarks>
	/// NOTE: this enum is a complementation for the SubtitleInfo strings(MovieType and MovieTypeUnknown)
	/// </remarks>
	public enum MovieType
	{
		Movie,
		Cartoon,
		Serial,
		Documentary,
		Other,
		/// <summary>
		/// This is SubtitleInfo's starting value, and the only one for which IsMovieTypeSet is
		/// false.
		/// </summary>
		Unknown	//Don't use this option in SearchFilter. This is only an option for a returned SubtitleInfo
	}
}
