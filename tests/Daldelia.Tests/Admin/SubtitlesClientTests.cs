using System;
using System.Data;
using Daldelia.Plugins.Admin.SC;
using Xunit;
using static Daldelia.Tests.Admin.AdminServer;

namespace Daldelia.Tests.Admin
{
    public class SubtitlesClientTests
    {
        private static DataTable Get(SubtitleFilter filter, int maxResults, params string[] parameters)
        {
            DataSet ds;
            using (SubtitlesClient sc = Client())
                Assert.True(sc.GetSubtitleData(Guid.NewGuid(), filter, parameters, maxResults, out ds));
            Assert.Equal(1, ds.Tables.Count);
            return ds.Tables[0];
        }

        [Fact]
        public void NewSubtitles_AreTheUnreviewedOnesNewestFirstUpToMaxResults()
        {
            Assert.Equal(new[] { Id(11), Id(10), Id(3) }, Ids(Get(SubtitleFilter.NewSubtitles, 25)));
            Assert.Equal(new[] { Id(11), Id(10) }, Ids(Get(SubtitleFilter.NewSubtitles, 2)));
        }

        [Fact]
        public void Search_MeetsEveryCriterion()
        {
            Assert.Equal(new[] { Id(11), Id(10) }, Ids(Get(SubtitleFilter.Search, 25, "Username=BOB", "SubtitleStatus=0;1;32;128;")));
            // The status values are 002's SubtitleStatus: 32 Authorised, 0 and 1 the partly authorised ones.
            Assert.Equal(new[] { Id(2), Id(5), Id(1) }, Ids(Get(SubtitleFilter.Search, 25, "IMDb=tt0000101", "SubtitleStatus=32;")));
            Assert.Equal(new[] { Id(4), Id(3) }, Ids(Get(SubtitleFilter.Search, 25, "IMDb=tt0000101", "SubtitleStatus=0;1;")));
            Assert.Empty(Ids(Get(SubtitleFilter.Search, 25, "IMDb=tt0000101", "SubtitleStatus=")));
            Assert.Equal(new[] { Id(12), Id(11) }, Ids(Get(SubtitleFilter.Search, 25, "IMDb=tt0000104", "SubtitleStatus=0;32;", "Season=1", "Episode=2")));
            // Season and episode are sent as typed: empty ones are no criterion.
            Assert.Equal(new[] { Id(12), Id(11), Id(10) }, Ids(Get(SubtitleFilter.Search, 25, "IMDb=tt0000104", "SubtitleStatus=0;32;", "Season=", "Episode=")));
        }

        [Fact]
        public void EveryOperation_RefusesTheEmptySession_AndUpdatePaymentOnlyPendingOnes()
        {
            DataSet ds;
            DateTime? lastStartDate;
            string error;
            using (SubtitlesClient sc = Client())
            {
                Assert.False(sc.GetSubtitleData(Guid.Empty, SubtitleFilter.NewSubtitles, null, 25, out ds));
                Assert.Null(ds);
                Assert.False(sc.GetPendingPayments(Guid.Empty, PaymentType.PayPalDonation, out ds, out lastStartDate, out error));
                Assert.Equal("Invalid session", error);

                Assert.False(sc.UpdatePayment(Guid.NewGuid(), Guid.NewGuid(), PaymentStatus.Rejected, null, "x", out error));
                Assert.Equal("Payment not found", error);
                Assert.False(sc.UpdatePayment(Guid.NewGuid(), new Guid("9a000000-0000-0000-0000-000000000005"), PaymentStatus.Rejected, null, "x", out error));
                Assert.Equal("Payment is already settled", error);
            }
        }
    }
}
