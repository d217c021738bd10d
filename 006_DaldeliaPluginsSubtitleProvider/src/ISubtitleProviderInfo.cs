using System.Drawing;

namespace Daldelia.Plugins.SubtitleProvider
{
	/// <summary>
	/// Interface of all the properties related to a SubtitleProvider.
	/// </summary>
	public interface ISubtitleProviderInfo
	{
		/// <summary>
		/// Image containing the SubtitleProvider logo.
		/// </summary>
		Image Logo {get;}

		/// <summary>
		/// String containing the SubtitleProvider short name.<br></br>
		///  This property must be a valid string and must not have any spaces in it.
		/// </summary>
		string ShortName {get;}

		/// <summary>
		/// String containing information about this SubtitleProvider.<br></br>
		/// This property must be a valid string.
		/// </summary>
		string Info {get;}

        /// <summary>
        /// System.Version compares its components one by one (major, minor, build, revision), so
        /// 1.10 is newer than 1.9.
        /// </summary>
        System.Version Version { get; }

        /// <summary>
        /// The service this provider reads.
        /// </summary>
        Types.SubtitleProvider Provider { get; }
	}
}
