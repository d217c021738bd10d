using Daldelia.Plugins.SubtitleProvider.Types;
using System;

namespace Daldelia.Plugins.SubtitleProvider
{    
	/// <summary>
	/// Interface that all Daldelia subtitle Provider must implement. the client uses this interface
	/// in order to access properties and methods of the Daldelia providers.
	/// </summary>
	public interface ISubtitleProvider : ISubtitleProviderInfo
    {
		/// <summary>
		/// This method returns a list of available subtitles.
		/// </summary>
		/// <param name="title">
		/// String with a video file path or file name.<br></br>
		/// If the string is actually a file path, the function must return a list of subtitles
		/// designed for the video specified by the file path. Differently, the function is
		/// recieving a file name of the subtitle file.
		/// </param>
		/// <param name="filter">
		/// An array of 1 to 5 elements, where a search filter is associated with every cell in
		/// the array. The filters order is by priority.
		/// The last filter in the array should be 'None'.
		/// When SubtitleInfo.Publisher or SubtitleInfo.Uploader is empty, the provider is expected
		/// to provide a list of most relevant subtitles.
		/// When SubtitleInfo.SubtitleFilterMode is 'Absolute' the list of search filters sent to
		/// the provider is not expected to be changed in any way.
		/// When specifying the Uploader filter, the SubtitleProvider is expected to filter the
		/// result in one of two methods:
		///     1) if SubtitleInfo.UploaderLogin is empty, the function should return a list of
		///         all subtitles related to Uploader+UploaderPass Trusted uploader.
		///     2) if SubtitleInfo.UploaderLogin is not empty the function should return a list of
		///         all subtitles related to UploaderLogin Trusted uploader.
		/// </param>
		/// <param name="error">
		/// Returning error description (mostly useful for online providers).
		/// </param>
		/// <returns>
		/// An array of SubtitleInfo with a single cell for every subtitle that was found, ordered by relativity.
		/// (and not by filters priorities).
		/// In case of an error or no subtitles found, an empty array is returned.
		/// </returns>
		SubtitleBasicInfo[] Search(string title, SearchFilter[] filter, out string error);

        /// <summary>
        /// Gets the actions available for the subtitle with the given id
        /// </summary>
        /// <param name="id">The id of the subtitle</param>
        /// <returns>
        /// An array of SubtitleActions that the client may perform on the subtitle.
        /// for example:
        /// To download the subtitle the client may ask the subtitle for a DownloadInfo object that
        /// contains information of the download.
        /// In some cases, the subtitle needs to be rated before hand. in this case, The client may
        /// ask the subtitle for an action of Vote, and try to figure weather the subtitle requires
        /// vote and how to vote by asking for the vote object.
        /// </returns>
        SubtitleAction[] GetActions(string id);

        /// <summary>
        /// Direct subtitle download enables the user to download the subtitle directly from the
        /// online source.
        /// Indirect subtitle download enables the user to download the subtitle from the online
        /// source to a subtitle provider, and only then, the Sublighet client will download
        /// it from the Plugin memory.
        /// </summary>
        SubtitleProviderDownloadType DownloadType { get; }

		/// <summary>
		/// Downloads a subtitle archive of the specified subtitle using the specified ID.
		/// </summary>
		/// <param name="id">
		/// You must send an exact ID of subtitle you want to download.
		/// An ID is a unique string that was supplied by the same provider. there are cases where an ID can also
		/// be a URL or a physical location of the file.
		/// </param>
		/// <returns>
		/// An array of bytes which is known to be a ZIP archive of one or more subtitle files.
		/// In case there were problems associated while downloading the subtitle, an empty array is returned to the caller.
		/// </returns>
        byte[] DownloadById(String id);

        /// <summary>
        /// Takes an id in the same form that DownloadById accepts, that is, one supplied earlier by
        /// this same provider. Unlike DownloadById, no failure result is defined here, so what an
        /// unknown id produces depends on each implementation. Callers should therefore be ready
        /// for an empty or null result.
        /// </summary>
        string GetDownloadUrl(string id);
	}
}
