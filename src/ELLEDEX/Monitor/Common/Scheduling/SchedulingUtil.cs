/*
 * Computes the next UTC run time of a ScheduleObject after a given instant, and builds readable
 * summary text for it. Both dates are first turned into local times in the schedule's zone, or in
 * UTC when no zone is set, with seconds dropped. The branch for the frequency interval then steps
 * from the start date in multiples of Frequency until it passes the lower bound. The chosen local
 * time is then mapped back to UTC. Weekly and monthly rules read FrequencySubinterval as
 * ScheduleFrequencySubIntervalType flags, and the summary path reuses the same zone loading and
 * conversion helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ELLEDEX.Monitor.Types;
using NodaTime;

namespace ELLEDEX.Monitor.Common.Scheduling
{
    public class SchedulingUtil
    {
        /// <summary>
        /// Returns the next occurrence later than min; when the start is already later, the daily,
        /// hourly and day-of-week branches return it unchanged. Frequency must be positive, since
        /// it is used as a divisor and as the step size in the monthly loops.
        /// </summary>
        public static DateTime ComputeNextExecution(ScheduleObject schedule, DateTime min)
        {
            if (schedule == null)
                throw new ArgumentNullException(ResourceStringDecoder.GetString(-735866923));

            // A blank zone gives null, which makes every later step work in UTC.
            DateTimeZone tz = LoadTimeZone(schedule.Timezone);
            // Stepping and comparing local wall-clock values makes day and month arithmetic follow
            // the zone's calendar rather than UTC offsets.
            LocalDateTime startDate = ConvertDateTimeToZonedDateTime(schedule.StartDate, tz).LocalDateTime;
            LocalDateTime lowerBoundDate = ConvertDateTimeToZonedDateTime(min, tz).LocalDateTime;

            // Only equality with the known types is tested below, so a value matching no branch
            // reaches the ArgumentException.
            ScheduleFrequencyIntervalType fInterval = ScheduleFrequencyIntervalType.Parse(schedule.FrequencyInterval);

            // Branches that leave result untouched return the start date itself.
            LocalDateTime result = startDate;

            if (ScheduleFrequencyIntervalType.DAILY == fInterval)
            {
                // When the start is still ahead, it is the answer.
                if (startDate <= lowerBoundDate)
                {
                    // Counts whole days only, so a partial day is truncated: start Jan 1 09:00 and
                    // min Jan 10 08:00 give 8.
                    long days = Period.Between(startDate, lowerBoundDate, PeriodUnits.Days).Days;
                    // Rounds down to a multiple of Frequency and adds one more step, so the result
                    // lands past min. With 8 days and Frequency 3, (8/3+1)*3 = 9, giving Jan 10
                    // 09:00.
                    long diff = ((days/schedule.Frequency) + 1)*schedule.Frequency;
                    result = startDate.Plus(Period.FromDays((int)diff));
                }
            }
            else if (ScheduleFrequencyIntervalType.WEEKLY == fInterval)
            {
                // Moves from the start to its first selected weekday. Reaching a Monday when
                // Frequency exceeds 1 skips the extra weeks, so only every Frequency-th week is
                // active.
                while (!IsWeekdayChecked(result.DayOfWeek, schedule.FrequencySubinterval))
                {
                    result = result.PlusDays(1);

                    if ((result.DayOfWeek == IsoDayOfWeek.Monday) && (schedule.Frequency > 1))
                        result = result.PlusWeeks(schedule.Frequency - 1);
                }

                // Whole weeks from that first run to min; the value is negative when the run is
                // already later.
                long weeks = Period.Between(result, lowerBoundDate, PeriodUnits.Weeks).Weeks;

                // A gap of more than Frequency weeks is skipped in whole multiples of Frequency,
                // which keeps the active-week rhythm: 7 weeks with Frequency 2 jumps 6. Shorter
                // gaps are left to the day-by-day loop.
                if (weeks > schedule.Frequency)
                {
                    result = result.Plus(Period.FromWeeks((int)(weeks/schedule.Frequency)*schedule.Frequency));
                }

                // Walks day by day to the first selected weekday strictly after min, using the
                // same Monday skip. For example, with Monday and Friday selected and Frequency 2,
                // a walk from a Friday goes to Saturday, Sunday, then Monday plus one week.
                while (!IsWeekdayChecked(result.DayOfWeek, schedule.FrequencySubinterval) || (result <= lowerBoundDate))
                {
                    result = result.PlusDays(1);

                    if ((result.DayOfWeek == IsoDayOfWeek.Monday) && (schedule.Frequency > 1))
                        result = result.PlusWeeks(schedule.Frequency - 1);
                }
            }
            else if (ScheduleFrequencyIntervalType.MONTHLY == fInterval)
            {
                // Read straight from the raw integer. Only last_day and second_to_last_day change
                // the day picked; any other value reuses the start's day of month.
                var subInterval = (ScheduleFrequencySubIntervalType) schedule.FrequencySubinterval;

                // Move to the beginning of the current month for our comparisons since
                // we only schedule based on months/days (not hours/minutes/etc).
                result = startDate - Period.FromDays(startDate.Day - 1);

                // Modify subInterval comparison to avoid issues at the end of month (second_to_last_day)
                if (subInterval == ScheduleFrequencySubIntervalType.second_to_last_day)
                {
                    // When the start is on the month's last day, that month's second-to-last day
                    // is already behind it, so counting begins the next month.
                    if (startDate.Day > startDate.Calendar.GetDaysInMonth(startDate.Year, startDate.Month) - 1)
                        result = result.PlusMonths(1);
                }

                // Whole months between the first days of the two months, so the day within each
                // month does not affect the count.
                var monthsDiff =
                    Period.Between(
                        result,
                        lowerBoundDate - Period.FromDays(lowerBoundDate.Day - 1), PeriodUnits.Months).Months;
                
                if (monthsDiff > 0)
                {
                    // Rounds the gap down to a multiple of Frequency to keep the month rhythm: a
                    // gap of 7 with Frequency 3 advances 6 months.
                    result = result.Plus(Period.FromMonths(monthsDiff/schedule.Frequency*schedule.Frequency));
                }

                // Each pass tries one scheduled month, with result on that month's first day at
                // the start's time of day.
                while (true)
                {
                    // The default is the start's day of month, for example 31.
                    int dayOfTheMonth = startDate.Day;

                    if ((subInterval == ScheduleFrequencySubIntervalType.last_day) ||
                        (subInterval == ScheduleFrequencySubIntervalType.second_to_last_day))
                    {
                        // Get the calendar so we can determine the last and second to last day of the month
                        CalendarSystem cal = result.Calendar;
                        // Recomputed for each month, so February gives 28 or 29 and the
                        // second-to-last variant gives one less.
                        dayOfTheMonth = cal.GetDaysInMonth(result.Year, result.Month);

                        if (subInterval == ScheduleFrequencySubIntervalType.second_to_last_day)
                            --dayOfTheMonth;
                    }

                    // Handle the 31 day case (skip feb/sept/apr/jun/nov)
                    while (result.Calendar.GetDaysInMonth(result.Year, result.Month) < dayOfTheMonth)
                    {
                        // Steps by Frequency months to keep the rhythm. For the end-of-month
                        // variants this never runs, because the day comes from the same month.
                        // Example: start Jan 31, Frequency 1, and a pass on April 1 moves on to
                        // May 1.
                        result += Period.FromMonths(schedule.Frequency);
                    }

                    // Adds days to the month's first day, so the start's time of day is kept.
                    var temp = result + Period.FromDays(dayOfTheMonth - 1);

                    // The test is strictly after, so an occurrence equal to min is skipped.
                    if (temp > lowerBoundDate)
                    {
                        result = temp;
                        break;
                    }

                    result += Period.FromMonths(schedule.Frequency);
                }
            }
            else if (ScheduleFrequencyIntervalType.MONTHLY_DAY_OF_WEEK == fInterval)
            {
                // When the start itself is ahead, it is returned unchanged.
                if (startDate <= lowerBoundDate)
                {
                    var weekCount = 0;

                    // Months from the start date to min, used to jump close to min's month.
                    var monthDiff =
                        Period.Between(
                            result.Date,
                            lowerBoundDate.Date
                            , PeriodUnits.Months).Months;

                    // The start's position is kept as whole weeks from the month's first day.
                    // Wednesday the 17th gives 16 days, so 2 weeks, meaning the third Wednesday of
                    // each month.
                    if (startDate.Day > 1)
                    {
                        result = startDate.PlusDays(-(startDate.Day - 1));
                        weekCount = (int) Period.Between(result, startDate, PeriodUnits.Weeks).Weeks;
                    }

                    // Never negative here, because the start is not after min; the gap is rounded
                    // down to a multiple of Frequency.
                    if (monthDiff >= 0)
                    {
                        result = result.Plus(Period.FromMonths(monthDiff/schedule.Frequency*schedule.Frequency));
                    }

                    LocalDateTime tempDate;

                    while (true)
                    {
                        tempDate = result;

                        // First day on or after the month's first day that shares the start's
                        // weekday.
                        while (tempDate.DayOfWeek != startDate.DayOfWeek)
                        {
                            tempDate = tempDate.PlusDays(1);
                        }

                        if (weekCount > 0)
                        {
                            tempDate = tempDate.PlusWeeks(weekCount);
                        }

                        // An occurrence that spills into the next month, such as a fifth
                        // Wednesday, is skipped by moving ahead Frequency months.
                        if (tempDate.Month != result.Month)
                        {
                            result = result.PlusMonths(schedule.Frequency);
                        }
                        else if (tempDate <= lowerBoundDate)
                        {
                            // Occurrences at or before min are skipped the same way.
                            result = result.PlusMonths(schedule.Frequency);
                        }
                        else
                        {
                            break;
                        }
                    }
                    // The loop exits only with tempDate inside its own month and after min.
                    result = tempDate;
                }
            }

            else if (ScheduleFrequencyIntervalType.HOURLY == fInterval)
            {
                if (startDate <= lowerBoundDate)
                {
                    // Whole hours, truncated, with the same round-down-then-step rule as the daily
                    // branch: 10 hours with Frequency 4 gives 12 hours after the start.
                    var hours = Period.Between(startDate, lowerBoundDate, PeriodUnits.Hours).Hours;
                    var diff = ((hours/schedule.Frequency) + 1)*schedule.Frequency;
                    result = startDate.Plus(Period.FromHours(diff));
                }
            }
            else
                throw new ArgumentException(ResourceStringDecoder.GetString(-735867360));

            // With no zone, the local value is read as UTC, mirroring the conversion of the
            // inputs.
            if (tz == null)
                return result.InUtc().ToDateTimeUtc();

            // Lenient mapping turns a local time that falls in a DST gap or overlap into an
            // instant instead of throwing.
            return result.InZoneLeniently(tz).ToDateTimeUtc();
        }

        /// <summary>
        /// Builds descriptive text from resource strings, and a null schedule returns a fixed
        /// string. FrequencyInterval values 1 to 5 pick the frequency phrase; any other value
        /// leaves that part empty.
        /// </summary>
        public static string GetScheduleSummary(ScheduleObject schedule, string customTimezone = null)
        {
            if (schedule == null)
                return ResourceStringDecoder.GetString(-735867370);

            var summary = new StringBuilder();
            var scheduleSubInterval = (ScheduleFrequencySubIntervalType) schedule.FrequencySubinterval;
            string tzId = schedule.Timezone;

            // A custom zone name, or a missing schedule zone, switches the date display to a fixed
            // zone ID from resources. The custom name appears only in the label text.
            if (string.IsNullOrWhiteSpace(tzId) || !string.IsNullOrWhiteSpace(customTimezone))
                tzId = ResourceStringDecoder.GetString(-735867268);
                
            // Start date expressed in that zone, with seconds dropped.
            var zonedStartDate = ConvertDateTimeToZonedDateTime(schedule.StartDate, LoadTimeZone(tzId));

            switch (schedule.FrequencyInterval)
            {
                case 1:
                    summary.Append(schedule.Frequency == 1
                        ? ResourceStringDecoder.GetString(-735867297)
                        : string.Format(CultureInfo.CurrentCulture, ResourceStringDecoder.GetString(-735867318), schedule.Frequency));
                    break;
                // Describes weekday selection: every_day, every_weekday, or a list of individually
                // flagged days.
                case 2:
                    var singleOccurrence = schedule.Frequency == 1;
                    summary.Append(singleOccurrence
                        ? ResourceStringDecoder.GetString(-735867215)
                        : string.Format(CultureInfo.CurrentCulture, ResourceStringDecoder.GetString(-735867221), schedule.Frequency));

                    // Equality, not a bit test, so every_day and every_weekday match only when
                    // exactly that value is stored.
                    if (scheduleSubInterval == ScheduleFrequencySubIntervalType.every_day)
                        summary.Append(singleOccurrence ? ResourceStringDecoder.GetString(-735867235) : ResourceStringDecoder.GetString(-735867262));
                    else
                    {
                        if (scheduleSubInterval == ScheduleFrequencySubIntervalType.every_weekday)
                        {
                            summary.Append(ResourceStringDecoder.GetString(-735867157));
                            if (!singleOccurrence)
                                summary.Append('s');
                            summary.Append(ResourceStringDecoder.GetString(-735867163));
                        }
                        else
                        {
                            // Days are tested as bit flags in Sunday-to-Saturday order, which is
                            // also the order they are listed.
                            var selectedDays = new List<string>();
                            
                            if ((scheduleSubInterval & ScheduleFrequencySubIntervalType.sunday) == ScheduleFrequencySubIntervalType.sunday)
                            {
                                selectedDays.Add(ResourceStringDecoder.GetString(-735867197));
                            }

                            if ((scheduleSubInterval & ScheduleFrequencySubIntervalType.monday) == ScheduleFrequencySubIntervalType.monday)
                            {
                                selectedDays.Add(ResourceStringDecoder.GetString(-735867172));
                            }

                            if ((scheduleSubInterval & ScheduleFrequencySubIntervalType.tuesday) == ScheduleFrequencySubIntervalType.tuesday)
                            {
                                selectedDays.Add(ResourceStringDecoder.GetString(-735867602));
                            }

                            if ((scheduleSubInterval & ScheduleFrequencySubIntervalType.wednesday) == ScheduleFrequencySubIntervalType.wednesday)
                            {
                                selectedDays.Add(ResourceStringDecoder.GetString(-735867586));
                            }

                            if ((scheduleSubInterval & ScheduleFrequencySubIntervalType.thursday) == ScheduleFrequencySubIntervalType.thursday)
                            {
                                selectedDays.Add(ResourceStringDecoder.GetString(-735867639));
                            }

                            if ((scheduleSubInterval & ScheduleFrequencySubIntervalType.friday) == ScheduleFrequencySubIntervalType.friday)
                            {
                                selectedDays.Add(ResourceStringDecoder.GetString(-735867622));
                            }

                            if ((scheduleSubInterval & ScheduleFrequencySubIntervalType.saturday) == ScheduleFrequencySubIntervalType.saturday)
                            {
                                selectedDays.Add(ResourceStringDecoder.GetString(-735867627));
                            }

                            for (var i = 0; i < selectedDays.Count; i++)
                            {
                                summary.Append(selectedDays[i]);

                                // Puts one separator between earlier names and a different one
                                // before the last name. With three days, i=0 gets the first kind,
                                // i=1 (i+2 == 3) gets the second, and nothing follows the last.
                                if (i + 1 != selectedDays.Count)
                                    summary.Append(i + 2 == selectedDays.Count ? ResourceStringDecoder.GetString(-735867521) : ResourceStringDecoder.GetString(-735867546));
                            }
                        }
                    }

                    break;
                case 3:
                    var singleMonth = schedule.Frequency == 1;
                    summary.Append(singleMonth ? ResourceStringDecoder.GetString(-735867566) : string.Format(CultureInfo.CurrentCulture, ResourceStringDecoder.GetString(-735867573), schedule.Frequency));
                    summary.Append(ResourceStringDecoder.GetString(-735867476));

                    // Bit tests: if both end-of-month flags are set, last_day wins, and with
                    // neither the start's day of month is shown.
                    if ((scheduleSubInterval & ScheduleFrequencySubIntervalType.last_day) == ScheduleFrequencySubIntervalType.last_day)
                        summary.Append(ResourceStringDecoder.GetString(-735867461));
                    else if ((scheduleSubInterval & ScheduleFrequencySubIntervalType.second_to_last_day) == ScheduleFrequencySubIntervalType.second_to_last_day)
                        summary.Append(ResourceStringDecoder.GetString(-735867493));
                    else
                        summary.Append(string.Format(CultureInfo.CurrentCulture, ResourceStringDecoder.GetString(-735867407), zonedStartDate.Day));

                    break;
                case 4:
                    summary.Append(schedule.Frequency == 1
                        ? ResourceStringDecoder.GetString(-735867566)
                        : string.Format(CultureInfo.CurrentCulture, ResourceStringDecoder.GetString(-735867573), schedule.Frequency));
                    // Appends the start date's ordinal week and weekday, produced by
                    // GetWeekOfMonthString.
                    summary.Append(ResourceStringDecoder.GetString(-735867453) + GetWeekOfMonthString(zonedStartDate));

                    break;
                case 5:
                    summary.Append(schedule.Frequency == 1
                        ? ResourceStringDecoder.GetString(-735867868)
                        : string.Format(CultureInfo.CurrentCulture, ResourceStringDecoder.GetString(-735867438), schedule.Frequency));
                    break;
            }

            // The label uses the custom name as given, or else the zone ID with underscores shown
            // as spaces.
            var tzStr = ResourceStringDecoder.GetString(-735867855) + (string.IsNullOrWhiteSpace(customTimezone) ? tzId.Replace('_', ' ') : customTimezone) + ResourceStringDecoder.GetString(-735867895);

            // The zoned start date is passed as two separate format arguments.
            return string.Format(CultureInfo.CurrentCulture, ResourceStringDecoder.GetString(-735867874), summary, zonedStartDate, zonedStartDate, tzStr);
        }

        /// <summary>
        /// A blank ID gives null, which callers treat as UTC; an unknown ID makes the Tzdb indexer
        /// throw.
        /// </summary>
        private static DateTimeZone LoadTimeZone(string tzId)
        {
            if (string.IsNullOrWhiteSpace(tzId))
                return null;

            return DateTimeZoneProviders.Tzdb[tzId];
        }

        private static ZonedDateTime ConvertDateTimeToZonedDateTime(DateTime dt, DateTimeZone tz)
        {
            // An unspecified kind is taken as UTC rather than local time.
            if (dt.Kind == DateTimeKind.Unspecified)
                dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);

            // Local values are converted here, because Instant.FromDateTimeUtc needs a UTC kind.
            DateTime t = dt.ToUniversalTime();
            // Removes seconds and milliseconds so comparisons work at minute level; ticks below a
            // millisecond remain.
            t = t.AddMilliseconds(-dt.Millisecond);
            t = t.AddSeconds(-dt.Second);

            var instantDateTime = Instant.FromDateTimeUtc(t);

            if (tz == null)
                return instantDateTime.InUtc();

            return instantDateTime.InZone(tz);
        }

        /// <summary>
        /// True when the day's flag is set in weekdayFlags. Unknown flags, or a day with no
        /// matching flag, let every day pass, which keeps the weekly loops from searching forever
        /// when nothing is selected.
        /// </summary>
        private static bool IsWeekdayChecked(IsoDayOfWeek dayOfWeek, int weekdayFlags)
        {
            var intervalType = (ScheduleFrequencySubIntervalType)weekdayFlags;

            if (intervalType == ScheduleFrequencySubIntervalType.unknown)
                return true;

            var dayOfWeekFlags = ScheduleFrequencySubIntervalType.unknown;

            switch (dayOfWeek)
            {
                case IsoDayOfWeek.Monday:
                    dayOfWeekFlags = ScheduleFrequencySubIntervalType.monday;
                    break;
                case IsoDayOfWeek.Tuesday:
                    dayOfWeekFlags = ScheduleFrequencySubIntervalType.tuesday;
                    break;
                case IsoDayOfWeek.Wednesday:
                    dayOfWeekFlags = ScheduleFrequencySubIntervalType.wednesday;
                    break;
                case IsoDayOfWeek.Thursday:
                    dayOfWeekFlags = ScheduleFrequencySubIntervalType.thursday;
                    break;
                case IsoDayOfWeek.Friday:
                    dayOfWeekFlags = ScheduleFrequencySubIntervalType.friday;
                    break;
                case IsoDayOfWeek.Saturday:
                    dayOfWeekFlags = ScheduleFrequencySubIntervalType.saturday;
                    break;
                case IsoDayOfWeek.Sunday:
                    dayOfWeekFlags = ScheduleFrequencySubIntervalType.sunday;
                    break;
            }

            // unknown is on because there could be no bits on
            if (dayOfWeekFlags == ScheduleFrequencySubIntervalType.unknown)
                return true;

            // Only this day's bit is checked; any other bits in the flags are ignored.
            return (intervalType & dayOfWeekFlags) == dayOfWeekFlags;
        }

        private static string GetWeekOfMonthString(ZonedDateTime date)
        {
            // Computes (Day-1)/7 as the index into the ordinal strings: day 7 gives 1-1 = 0, day 8
            // gives 1, and day 31 gives 4, which stays within the five entries.
            int weekOfMonth = (date.Day / 7);
            if (date.Day % 7 == 0)
                weekOfMonth--;

            var offsetStrings = new[] {ResourceStringDecoder.GetString(-735867833), ResourceStringDecoder.GetString(-735867821), ResourceStringDecoder.GetString(-735867732), ResourceStringDecoder.GetString(-735867720), ResourceStringDecoder.GetString(-735867723)};
            // Formats the ordinal string together with the date's weekday.
            return string.Format(CultureInfo.CurrentCulture, ResourceStringDecoder.GetString(-735867775), offsetStrings[weekOfMonth], date.DayOfWeek);
        }
    }
}
