namespace Daldelia.Plugins.SubtitleProvider.Types
{
	/// <summary>
	/// FPS definition.
	/// </summary>
	/// <remarks>
	/// FPS stands for frames per second.
	/// This is a measurement of how fast a video is played back.
	/// Related to as episode source media format.
	/// </remarks>
	public enum FPS
	{
		FPS_23_976,			//NTSC TV and most movies
		FPS_25,				//PAL or SECAM
		FPS_29_97,
		NotAvailable,
		/// <summary>
		/// Only NotSet makes IsFPSSet false. NotAvailable still counts as set.
		/// </summary>
		NotSet
	}
}
