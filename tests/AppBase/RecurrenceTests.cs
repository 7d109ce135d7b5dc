/*
 * Checks the next run dates RecurrenceGenerator gives for minutely, hourly, daily, weekly, monthly
 * and yearly infos, and the dates it lists up to an end. Next sets the start and Monday as the
 * first day of the week, then asks for the first occurrence strictly after a moment. When that
 * moment lies before the start, the start itself is expected. Dates are parsed with the invariant
 * culture, so the expected values do not depend on the machine's locale.
 */
using System;
using System.Globalization;
using System.Linq;
using ZalleTor.App.Base.Recurrence;
using Xunit;

namespace ZalleTor.Tests.AppBase
{
    /// <summary>Next run dates of timed packages, as PackageTimingInfo asks for them.</summary>
    public class RecurrenceTests
    {
        private static DateTime D(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture);

        private static DateTime Next(BaseRecurrenceInfo info, string start, string from)
        {
            info.StartDate = D(start);
            info.FirstDayOfWeek = DayOfWeek.Monday;
            return new RecurrenceGenerator().GetNextRecurrenceDate(info, D(from));
        }

        /// <summary>
        /// Every 15 minutes from 08:00 runs at 08:15 and 08:30, so 08:20 leads to 08:30. Every 3
        /// hours gives 11:00 and 14:00. Every 2 days gives the 3rd and the 5th at 08:00.
        /// </summary>
        [Theory]
        [InlineData("m", 15, "2024-01-01 08:20", "2024-01-01 08:30")]
        [InlineData("h", 3, "2024-01-01 12:30", "2024-01-01 14:00")]
        [InlineData("d", 2, "2024-01-04 09:00", "2024-01-05 08:00")]
        [InlineData("d", 2, "2023-12-01 00:00", "2024-01-01 08:00")]
        public void Interval_NextDate(string unit, int every, string from, string expected)
        {
            BaseRecurrenceInfo info = unit == "m" ? new MinutelyRecurrenceInfo { OccureEvery = every }
                : unit == "h" ? new HourlyRecurrenceInfo { OccureEvery = every }
                : (BaseRecurrenceInfo)new DailyRecurrenceInfo { OccureEvery = every };
            Assert.Equal(D(expected), Next(info, "2024-01-01 08:00", from));
        }

        // Every second week on Monday and Thursday, from Monday 2024-01-01 10:00.
        [Theory]
        [InlineData("2024-01-01 10:00", "2024-01-04 10:00")]
        [InlineData("2024-01-04 10:00:00.001", "2024-01-15 10:00")]
        [InlineData("2023-12-20 00:00", "2024-01-01 10:00")]
        public void Weekly_NextDate(string from, string expected)
        {
            // A two-week step skips the week of 8 January, so Monday the 15th follows Thursday the
            // 4th. The first case shows that an occurrence exactly at the moment does not count.
            var info = new WeeklyRecurrenceInfo { OccureEvery = 2 };
            info.SelectedDays.Add(DayOfWeek.Monday);
            info.SelectedDays.Add(DayOfWeek.Thursday);
            Assert.Equal(D(expected), Next(info, "2024-01-01 10:00", from));
        }

        /// <summary>
        /// Day 31 becomes 29 February and is back to the 31st in March. Day 15, before a start on
        /// the 20th, waits for February. Every 3 months from 10 January jumps to 10 April. Backward
        /// day 1 is the month's last day.
        /// </summary>
        [Theory]
        [InlineData(31, false, 1, "2024-01-31 08:00", "2024-01-31 08:00:00.001", "2024-02-29 08:00")]
        [InlineData(31, false, 1, "2024-01-31 08:00", "2024-02-29 08:00:01", "2024-03-31 08:00")]
        [InlineData(15, false, 1, "2024-01-20 08:00", "2024-01-20 08:00", "2024-02-15 08:00")]
        [InlineData(10, false, 3, "2024-01-05 08:00", "2024-01-11 00:00", "2024-04-10 08:00")]
        [InlineData(1, true, 1, "2024-01-05 08:00", "2024-02-10 00:00", "2024-02-29 08:00")]
        public void Monthly_SpecificDay_NextDate(int day, bool backward, int every, string start, string from, string expected)
        {
            var info = new MonthlyRecurrenceInfo
            {
                OccurenceType = OccurenceType.OnSpecificDay, OccureOnDay = day, BackwardDays = backward, OccureEvery = every
            };
            Assert.Equal(D(expected), Next(info, start, from));
        }

        /// <summary>
        /// January 2024 starts on a Monday, so its last Friday is the 26th. March's second Tuesday
        /// is the 12th. June's first weekday is Monday the 3rd, because the 1st is a Saturday.
        /// </summary>
        [Theory]
        [InlineData(MonthlyWeekDayType.Tuesday, MonthWeekDayPosition.Second, "2024-02-15 00:00", "2024-03-12 09:00")]
        [InlineData(MonthlyWeekDayType.Friday, MonthWeekDayPosition.Last, "2024-01-01 00:00", "2024-01-26 09:00")]
        [InlineData(MonthlyWeekDayType.Weekday, MonthWeekDayPosition.First, "2024-05-15 00:00", "2024-06-03 09:00")]
        [InlineData(MonthlyWeekDayType.Day, MonthWeekDayPosition.Last, "2024-02-01 00:00", "2024-02-29 09:00")]
        public void Monthly_CustomDay_NextDate(MonthlyWeekDayType type, MonthWeekDayPosition position, string from, string expected)
        {
            var info = new MonthlyRecurrenceInfo { OccurenceType = OccurenceType.OnCustomDay, WeekDayType = type, MonthWeekDay = position };
            Assert.Equal(D(expected), Next(info, "2024-01-01 09:00", from));
        }

        /// <summary>
        /// 29 February gives 28 February in 2025 and 29 February again in the leap year 2028. The
        /// last Monday of May is the 27th in 2024 and the 26th in 2025.
        /// </summary>
        [Theory]
        [InlineData(OccurenceType.OnSpecificDay, "2024-03-01 10:00", "2025-02-28 10:00")]
        [InlineData(OccurenceType.OnSpecificDay, "2027-03-01 10:00", "2028-02-29 10:00")]
        [InlineData(OccurenceType.OnCustomDay, "2024-01-01 00:00", "2024-05-27 10:00")]
        [InlineData(OccurenceType.OnCustomDay, "2024-05-27 10:00:00.001", "2025-05-26 10:00")]
        public void Yearly_NextDate(OccurenceType type, string from, string expected)
        {
            // Specific day: 29 February; custom day: last Monday of May.
            var info = new YearlyRecurrenceInfo
            {
                OccurenceType = type, OccureOnDay = 29,
                OccureOnMonth = type == OccurenceType.OnSpecificDay ? 2 : 5,
                WeekDayType = MonthlyWeekDayType.Monday, MonthWeekDay = MonthWeekDayPosition.Last
            };
            Assert.Equal(D(expected), Next(info, "2024-03-01 10:00", from));
        }

        [Fact]
        public void RecurrenceDates_StopAtEnd()
        {
            var generator = new RecurrenceGenerator();
            var daily = new DailyRecurrenceInfo { StartDate = D("2024-01-01 08:00"), EndType = RecurrenceEndType.NumberOccurrences, NumberOccurences = 3 };
            // The start counts as the first of the three occurrences, and the end date itself is
            // included when an occurrence falls on it.
            Assert.Equal(new[] { D("2024-01-01 08:00"), D("2024-01-02 08:00"), D("2024-01-03 08:00") }, generator.GetRecurrenceDates(daily));

            daily.EndType = RecurrenceEndType.EndDate;
            daily.EndDate = D("2024-01-05 08:00");
            Assert.Equal(D("2024-01-05 08:00"), generator.GetRecurrenceDates(daily).Last());
        }
    }
}
