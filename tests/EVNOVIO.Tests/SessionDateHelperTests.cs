using System;
using EVNOVIO.Helpers;
using Xunit;

namespace EVNOVIO.Tests
{
    public class SessionDateHelperTests
    {
        [Fact]
        public void GroupsByCalendarDayAndShowsTheYearOnlyForOtherYears()
        {
            // "now" is just past midnight, so something one minute before midnight the day before
            // falls in the previous calendar day. Grouping is by calendar day, not the last 24
            // hours.
            var now = new DateTime(2026, 3, 10, 0, 5, 0);

            Assert.Equal("今天", SessionDateHelper.GetGroupLabel(new DateTime(2026, 3, 10, 23, 59, 0), now));
            Assert.Equal("3月9日", SessionDateHelper.GetGroupLabel(new DateTime(2026, 3, 9, 23, 59, 0), now));
            Assert.Equal("2025年12月31日", SessionDateHelper.GetGroupLabel(new DateTime(2025, 12, 31), now));
            // MinValue, the unparseable fallback, lands in the 更早 group.
            Assert.Equal("更早", SessionDateHelper.GetGroupLabel(DateTime.MinValue, now));
            Assert.Equal("23:59", SessionDateHelper.GetTimeLabel(new DateTime(2026, 3, 10, 23, 59, 0), now));
            // A time label is given only for today's entries.
            Assert.Equal(string.Empty, SessionDateHelper.GetTimeLabel(new DateTime(2026, 3, 9, 23, 59, 0), now));
        }

        [Fact]
        public void LocalDateFallsBackToCreatedAndThenToMinValue()
        {
            // An unparseable first value falls back to the second. When neither parses, the result
            // is MinValue.
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), SessionDateHelper.GetLocalDate("not a date", "2026-01-02T03:04:05"));
            Assert.Equal(DateTime.MinValue, SessionDateHelper.GetLocalDate(null, ""));
        }
    }
}
