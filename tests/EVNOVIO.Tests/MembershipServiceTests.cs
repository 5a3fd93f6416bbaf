using System;
using EVNOVIO.Services;
using Xunit;

namespace EVNOVIO.Tests
{
    // ReplyNotificationService reads its switches from LocalSettings and shows WinRT toasts, so
    // none of its rules can run here; these cover the membership client's own rules.
    public class MembershipServiceTests
    {
        [Fact]
        public void MembershipIsReadFromTheSameObjectAsSuccess()
        {
            var result = MembershipService.ParseMembershipResponse(200,
                "{\"success\":true,\"membership\":\"pro\",\"membershipEnd\":\"2030-01-02T03:04:05Z\",\"points\":5,\"purchasedPoints\":7,\"totalPoints\":12,\"canCheckin\":true}");

            Assert.True(result.Success);
            Assert.Equal("Pro", result.Membership.DisplayMembership);
            Assert.Equal(new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero), result.Membership.MembershipEnd);
            Assert.Equal(12, result.Membership.TotalPoints);
            Assert.True(result.Membership.CanCheckin);
        }

        [Theory]
        [InlineData(200, "{\"success\":false,\"message\":\"m\",\"error\":\"e\"}", "e")]
        [InlineData(500, "{\"success\":true,\"message\":\"m\"}", "m")]
        [InlineData(502, "<html>bad gateway</html>", "无法同步会员状态（HTTP 502）。")]
        public void MembershipFailureTakesTheServersErrorThenMessageThenStatus(int status, string body, string expected)
        {
            var result = MembershipService.ParseMembershipResponse(status, body);

            Assert.False(result.Success);
            Assert.Null(result.Membership);
            Assert.Equal(expected, result.Message);
        }

        [Theory]
        [InlineData(200, "{\"success\":true,\"message\":\"ok\"}", true, "ok")]
        [InlineData(200, "{\"success\":false,\"error\":\"今日已签到\"}", false, "今日已签到")]
        [InlineData(401, "", false, "签到失败（HTTP 401）。")]
        public void CheckinAndRedeemNeedTheServersSuccess(int status, string body, bool success, string message)
        {
            var result = MembershipService.ParseActionResponse(status, body, "签到失败");

            Assert.Equal(success, result.Success);
            Assert.Equal(message, result.Message);
        }

        [Fact]
        public void PointsCostIsKnownOnlyForTheRedeemableTiers()
        {
            Assert.Equal(MembershipService.GetPointsCost("Pro"), MembershipService.GetPointsCost("pro"));
            Assert.True(MembershipService.GetPointsCost("MAX") > MembershipService.GetPointsCost("Pro"));
            Assert.Throws<ArgumentOutOfRangeException>(() => MembershipService.GetPointsCost("free"));
        }
    }
}
