/*
 * Checks that SchedulingUtil.ComputeNextExecution turns a schedule and a current time into the
 * next run after that time, for each frequency type, and that GetScheduleSummary gives each form
 * its own text. In a schedule, Frequency is the step (every n days, weeks, months or hours).
 * FrequencyInterval picks the type: here 1 is daily, 2 weekly, 3 monthly by day, 4 monthly by
 * weekday and 5 hourly. FrequencySubinterval holds weekday flags or a last-day choice.
 */
using System;
using ELLEDEX.Monitor.Common.Scheduling;
using ELLEDEX.Monitor.Types;
using Xunit;

namespace ELLEDEX.Monitor.Tests
{
    public class SchedulingTests
    {
        /// <summary>
        /// Every time in these tests falls in one fixed year, in UTC, on whole minutes.
        /// </summary>
        private static DateTime Utc(int month, int day, int hour, int minute = 0) => new DateTime(2026, month, day, hour, minute, 0, DateTimeKind.Utc);

        /// <summary>
        /// The sub-interval defaults to unknown and the timezone to null; with no timezone the
        /// expected runs line up with UTC.
        /// </summary>
        private static ScheduleObject Schedule(DateTime start, int frequency, int interval, ScheduleFrequencySubIntervalType subInterval = ScheduleFrequencySubIntervalType.unknown, string timezone = null) =>
            new ScheduleObject { StartDate = start, Frequency = frequency, FrequencyInterval = interval, FrequencySubinterval = (int)subInterval, Timezone = timezone };

        [Fact]
        public void Daily_RunsOnTheNextDayOfItsStep()
        {
            // Every second day from the 1st at 10:00 gives runs on the 1st, 3rd and 5th; the 3rd
            // is before now (the 4th at 12:00), so the answer is the 5th.
            Assert.Equal(Utc(1, 5, 10), SchedulingUtil.ComputeNextExecution(Schedule(Utc(1, 1, 10), 2, 1), Utc(1, 4, 12)));
            // A start still in the future is itself the next run.
            Assert.Equal(Utc(3, 1, 10), SchedulingUtil.ComputeNextExecution(Schedule(Utc(3, 1, 10), 2, 1), Utc(1, 4, 12)));
        }

        [Fact]
        public void Weekly_RunsOnTheNextCheckedDay()
        {
            // 2026-01-05 is a Monday.
            var schedule = Schedule(Utc(1, 5, 9), 1, 2, ScheduleFrequencySubIntervalType.monday | ScheduleFrequencySubIntervalType.wednesday);
            // With Monday and Wednesday checked and now at Monday 10:00, that day's 9:00 run is
            // past, so the next is Wednesday 9:00; from Wednesday 10:00 it wraps to the following
            // Monday.
            Assert.Equal(Utc(1, 7, 9), SchedulingUtil.ComputeNextExecution(schedule, Utc(1, 5, 10)));
            Assert.Equal(Utc(1, 12, 9), SchedulingUtil.ComputeNextExecution(schedule, Utc(1, 7, 10)));
        }

        [Fact]
        public void Monthly_RunsOnTheDayOrOnTheLastDays()
        {
            // last_day ignores the start's day of month and takes the month's final day: February
            // has 28 days in this year, so the 28th; second_to_last_day gives the 27th.
            Assert.Equal(Utc(2, 28, 8), SchedulingUtil.ComputeNextExecution(Schedule(Utc(1, 10, 8), 1, 3, ScheduleFrequencySubIntervalType.last_day), Utc(2, 1, 0)));
            Assert.Equal(Utc(2, 27, 8), SchedulingUtil.ComputeNextExecution(Schedule(Utc(1, 10, 8), 1, 3, ScheduleFrequencySubIntervalType.second_to_last_day), Utc(2, 1, 0)));
            // The 31st skips the months without one.
            Assert.Equal(Utc(3, 31, 8), SchedulingUtil.ComputeNextExecution(Schedule(Utc(1, 31, 8), 1, 3), Utc(2, 1, 0)));
        }

        /// <summary>
        /// The start is past in month 1, so the run moves to the same ordinal weekday of month 2
        /// rather than the same day number.
        /// </summary>
        [Fact]
        public void MonthlyDayOfWeek_RunsOnTheSameWeekdayOfTheMonth()
        {
            // The second Tuesday: 2026-01-13, then 2026-02-10.
            Assert.Equal(Utc(2, 10, 9), SchedulingUtil.ComputeNextExecution(Schedule(Utc(1, 13, 9), 1, 4), Utc(1, 20, 0)));
        }

        [Fact]
        public void Hourly_RunsOnTheNextHourOfItsStep()
        {
            // Every three hours from midnight gives 0:00, 3:00, 6:00 and 9:00; at 7:30 the next
            // run is 9:00.
            Assert.Equal(Utc(1, 1, 9), SchedulingUtil.ComputeNextExecution(Schedule(Utc(1, 1, 0), 3, 5), Utc(1, 1, 7, 30)));
        }

        /// <summary>
        /// The daily run on the 1st of month 7 at 14:00 UTC is already past at 16:00, so the next
        /// is the 2nd; expecting 14:00 rather than the start's 15:00 shows the New York wall time
        /// is kept.
        /// </summary>
        [Fact]
        public void TimeZone_KeepsTheLocalTimeAcrossDaylightSaving()
        {
            // 10:00 in New York: 15:00 UTC in winter, 14:00 UTC in summer.
            Assert.Equal(Utc(7, 2, 14), SchedulingUtil.ComputeNextExecution(Schedule(Utc(1, 1, 15), 1, 1, timezone: "America/New_York"), Utc(7, 1, 16)));
        }

        [Fact]
        public void ComputeNextExecution_RefusesANullOrUnknownSchedule()
        {
            // A null schedule gives ArgumentNullException; an interval type outside the known
            // ones, here 9, gives ArgumentException.
            Assert.Throws<ArgumentNullException>(() => SchedulingUtil.ComputeNextExecution(null, Utc(1, 1, 0)));
            Assert.Throws<ArgumentException>(() => SchedulingUtil.ComputeNextExecution(Schedule(Utc(1, 1, 0), 1, 9), Utc(1, 2, 0)));
        }

        [Fact]
        public void GetScheduleSummary_DescribesEachFrequency()
        {
            // The summary of null is the baseline; every real schedule must produce a non-empty
            // text that differs from it.
            var nullSummary = SchedulingUtil.GetScheduleSummary(null);
            // One entry for each frequency type and sub-interval form, with steps above one
            // included, all in a named timezone.
            var schedules = new[]
            {
                Schedule(Utc(1, 1, 10), 1, 1, timezone: "Europe/Paris"),
                Schedule(Utc(1, 1, 10), 2, 1, timezone: "Europe/Paris"),
                Schedule(Utc(1, 5, 9), 1, 2, ScheduleFrequencySubIntervalType.every_day, "Europe/Paris"),
                Schedule(Utc(1, 5, 9), 2, 2, ScheduleFrequencySubIntervalType.every_weekday, "Europe/Paris"),
                Schedule(Utc(1, 5, 9), 2, 2, ScheduleFrequencySubIntervalType.monday | ScheduleFrequencySubIntervalType.friday | ScheduleFrequencySubIntervalType.sunday, "Europe/Paris"),
                Schedule(Utc(1, 10, 8), 1, 3, ScheduleFrequencySubIntervalType.last_day, "Europe/Paris"),
                Schedule(Utc(1, 10, 8), 3, 3, ScheduleFrequencySubIntervalType.second_to_last_day, "Europe/Paris"),
                Schedule(Utc(1, 10, 8), 1, 3, timezone: "Europe/Paris"),
                Schedule(Utc(1, 13, 9), 1, 4, timezone: "Europe/Paris"),
                Schedule(Utc(1, 31, 9), 2, 4, timezone: "Europe/Paris"),
                Schedule(Utc(1, 1, 0), 1, 5, timezone: "Europe/Paris"),
                Schedule(Utc(1, 1, 0), 6, 5, timezone: "Europe/Paris"),
            };

            foreach (var schedule in schedules)
            {
                var summary = SchedulingUtil.GetScheduleSummary(schedule);
                Assert.False(string.IsNullOrEmpty(summary));
                Assert.NotEqual(nullSummary, summary);
            }
        }
    }
}
