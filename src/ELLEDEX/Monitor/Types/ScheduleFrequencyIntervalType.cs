using System;

namespace ELLEDEX.Monitor.Types
{
    /// <summary>
    /// The schedule frequencies, numbered 1 to 5 as schedules store them.
    /// </summary>
    public sealed class ScheduleFrequencyIntervalType
    {
        public static readonly ScheduleFrequencyIntervalType DAILY = new ScheduleFrequencyIntervalType(1);
        public static readonly ScheduleFrequencyIntervalType WEEKLY = new ScheduleFrequencyIntervalType(2);
        public static readonly ScheduleFrequencyIntervalType MONTHLY = new ScheduleFrequencyIntervalType(3);
        public static readonly ScheduleFrequencyIntervalType MONTHLY_DAY_OF_WEEK = new ScheduleFrequencyIntervalType(4);
        public static readonly ScheduleFrequencyIntervalType HOURLY = new ScheduleFrequencyIntervalType(5);

        /// <summary>
        /// Declared after the five instances because static initializers run in text order; moved
        /// above them, it would hold nulls. Any new instance must be added here, or Parse never
        /// finds it.
        /// </summary>
        private static readonly ScheduleFrequencyIntervalType[] All = { DAILY, WEEKLY, MONTHLY, MONTHLY_DAY_OF_WEEK, HOURLY };

        private ScheduleFrequencyIntervalType(int value)
        {
            Value = value;
        }

        public int Value { get; }

        /// <summary>
        /// An unknown number gives null, which matches no frequency.
        /// </summary>
        public static ScheduleFrequencyIntervalType Parse(int value)
        {
            // Parse(3) gives MONTHLY, and Parse(0) gives null.
            return Array.Find(All, s => s.Value == value);
        }
    }
}
