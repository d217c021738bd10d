/*
 * Lists which subtitle statuses each status may move to, and turns raw bytes into statuses.
 */
using System;
using System.Collections.Generic;
using Daldelia.Common.Types;

namespace Daldelia.Common.Utility {
	public abstract class SubtitleStatusValidator {
		public static SubtitleStatus[] GetNext(byte status) {
			try {
				// A byte with no named status, such as 5, still casts and yields an empty array.
				return GetNext((SubtitleStatus)status);
			} catch {
				return null;
			}
		}

		/// <summary>
		/// Every status may stay or become Deleted; only PartiallyAuthorised may also become
		/// Authorised.
		/// </summary>
		public static SubtitleStatus[] GetNext(SubtitleStatus status) {
			List<SubtitleStatus> ret = new List<SubtitleStatus>();

			// Zero is PartiallyAuthorised.
			if ((byte)status == 0) {
				ret.Add(SubtitleStatus.PartiallyAuthorised);
				ret.Add(SubtitleStatus.Authorised);
				ret.Add(SubtitleStatus.Deleted);
			} else if (status == SubtitleStatus.PartiallyAuthorisedWarning) {
				ret.Add(SubtitleStatus.PartiallyAuthorisedWarning);
				ret.Add(SubtitleStatus.Deleted);
			} else if (status == SubtitleStatus.Authorised) {
				ret.Add(SubtitleStatus.Authorised);
				ret.Add(SubtitleStatus.Deleted);
			} else if (status == SubtitleStatus.Deleted) {
				ret.Add(SubtitleStatus.Deleted);
			}

			// Unnamed statuses reach no branch and return an empty array.
			return ret.ToArray();
		}
	}
	public class SubtitleStatusUtil {
		public static SubtitleStatus[] GetSubtitleStatuses() {
			// Values come back in ascending numeric order.
			return Enum.GetValues(typeof(SubtitleStatus)) as SubtitleStatus[];
		}

		public static SubtitleStatus GetSubtitleStatus(byte status) {
			// No range check, so undefined bytes become unnamed statuses.
			return (SubtitleStatus)status;
		}
	}
}
