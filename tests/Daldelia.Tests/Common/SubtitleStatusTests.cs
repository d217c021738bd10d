/*
 * Checks SubtitleStatusValidator.GetNext, which gives the statuses a subtitle may take next from a
 * given one, counting the status itself, and checks that SubtitleStatusUtil lists every status in
 * value order.
 */
using Daldelia.Common.Types;
using Daldelia.Common.Utility;
using Xunit;

namespace Daldelia.Tests.Common
{
    public class SubtitleStatusTests
    {
        [Fact]
        public void GetNext_GivesEachStatusItsNextSet()
        {
            // The unreviewed state cannot move straight to the warning one.
            Assert.Equal(new[] { SubtitleStatus.PartiallyAuthorised, SubtitleStatus.Authorised, SubtitleStatus.Deleted },
                SubtitleStatusValidator.GetNext(SubtitleStatus.PartiallyAuthorised));
            Assert.Equal(new[] { SubtitleStatus.PartiallyAuthorisedWarning, SubtitleStatus.Deleted },
                SubtitleStatusValidator.GetNext(SubtitleStatus.PartiallyAuthorisedWarning));
            Assert.Equal(new[] { SubtitleStatus.Authorised, SubtitleStatus.Deleted },
                SubtitleStatusValidator.GetNext(SubtitleStatus.Authorised));
            // Deleted is final.
            Assert.Equal(new[] { SubtitleStatus.Deleted }, SubtitleStatusValidator.GetNext(SubtitleStatus.Deleted));
        }

        [Fact]
        public void GetNext_ByteOutsideTheEnumGivesEmptyArray()
        {
            // The byte overload gives an empty array for a value that matches no status, rather
            // than throwing.
            Assert.Empty(SubtitleStatusValidator.GetNext((byte)5));
            // A byte equal to a status's value gives that status's set, here the one for
            // Authorised.
            Assert.Equal(new[] { SubtitleStatus.Authorised, SubtitleStatus.Deleted }, SubtitleStatusValidator.GetNext((byte)32));
        }

        [Fact]
        public void GetSubtitleStatuses_AreOrderedByValue()
        {
            // Listed in ascending value order, which is also the order of the review steps.
            Assert.Equal(new[] { SubtitleStatus.PartiallyAuthorised, SubtitleStatus.PartiallyAuthorisedWarning,
                SubtitleStatus.Authorised, SubtitleStatus.Deleted }, SubtitleStatusUtil.GetSubtitleStatuses());
        }
    }
}
