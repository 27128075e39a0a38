/*
 * Checks the account rules on HouseUserInfo, the running server clock in HouseGlobal, date parsing
 * in HouseDateTime and the score text from UserScoreHelper. The rights tests set SrvDateTime to
 * now first, because the end dates are checked against that clock.
 */
using System;
using System.Threading;
using HouseClient;
using HouseCommon;
using Xunit;

namespace House.Tests
{
    public class HouseUserInfoTests
    {
        [Fact]
        public void RightsFollowTheTypeAndDates()
        {
            // IsVip compares the end date with the server time, so the clock is set to now before
            // the dates are built around it.
            HouseGlobal.SrvDateTime = DateTime.Now;
            HouseUserInfo vip = new HouseUserInfo { UserType = HouseUserType.Vip, ServiceEndDate = DateTime.Now.AddDays(1) };
            Assert.True(vip.IsVip);
            Assert.False(new HouseUserInfo { UserType = HouseUserType.Vip, ServiceEndDate = DateTime.Now.AddDays(-1) }.IsVip);

            // Type 3 with an end date still ahead counts; type 2 does not, and neither does type 1
            // once its date has passed.
            Assert.True(new HouseUserInfo { VipType = 3, VipTime = DateTime.Now.AddDays(1) }.IsMoreSiteAccount);
            Assert.False(new HouseUserInfo { VipType = 2, VipTime = DateTime.Now.AddDays(1) }.IsMoreSiteAccount);
            Assert.False(new HouseUserInfo { VipType = 1, VipTime = DateTime.Now.AddDays(-1) }.IsMoreSiteAccount);
        }

        [Fact]
        public void ServerTimeAdvancesFromTheLastSet()
        {
            DateTime set = new DateTime(2020, 1, 1, 10, 0, 0);
            HouseGlobal.SrvDateTime = set;
            Thread.Sleep(200);
            DateTime now = HouseGlobal.SrvDateTime;
            // SrvDateTime keeps running from the last value set: after a 200 ms sleep it is at
            // least 150 ms later and well under a minute later.
            Assert.True(now >= set.AddMilliseconds(150) && now < set.AddMinutes(1));
        }

        [Fact]
        public void ParsesDatesWithinTheRange()
        {
            // A null string gives MinValue rather than an exception.
            Assert.Equal(HouseDateTime.MinValue, HouseDateTime.Parse((string)null));
            Assert.Equal(HouseDateTime.MinValue, HouseDateTime.Parse("not a date"));
            // A year that parses but falls below the accepted range also gives MinValue.
            Assert.Equal(HouseDateTime.MinValue, HouseDateTime.Parse("1800-01-01"));
            Assert.Equal(new DateTime(2020, 5, 6), HouseDateTime.Parse("2020-05-06"));
        }

        [Fact]
        public void ScoreBuysMonthsWithABonus()
        {
            // 74 points ends with the message to keep trying.
            Assert.EndsWith("还需要继续努力", UserScoreHelper.GetScoreInfo(74));
            // 760 points is enough for a 12-month VIP exchange.
            Assert.Contains("可兑换12个月VIP服务", UserScoreHelper.GetScoreInfo(760));
        }
    }
}
