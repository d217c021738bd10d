namespace Daldelia.Plugins.SubtitleProvider.Types
{
	/// <summary>
	/// An enum representing the media format of the suggested subtitle
	/// </summary>
	/// <remarks>
	/// NOTE: this enum is a complementation for the SubtitleInfo strings(MediaFormat and MediaFormatUnknown)
	/// </remarks>
	public enum MediaFormat
	{
		CD,
		DVD,
		/// <summary>
		/// To make simpleness, avoid using this option.
		/// You can use the MediaFormat string property to convey more info about the media format source.
		/// </summary>
		HD_DVD,		
		BluRay,
		/// <summary>
		/// SubtitleInfo starts with this value, and it is the only value that IsMediaFormatSet
		/// treats as unset.
		/// </summary>
		Unknown		//Don't use this option in SearchFilter. This is only an option for a returned SubtitleInfo
	}
}
