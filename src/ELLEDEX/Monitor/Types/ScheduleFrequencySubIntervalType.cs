using System;

namespace ELLEDEX.Monitor.Types
{
    /// <summary>
    /// Week days for weekly schedules, or the day rule for monthly ones.
    /// </summary>
    [Flags]
    public enum ScheduleFrequencySubIntervalType
    {
        unknown = 0,
        sunday = 0x1,
        monday = 0x2,
        tuesday = 0x4,
        wednesday = 0x8,
        thursday = 0x10,
        friday = 0x20,
        saturday = 0x40,
        every_day = sunday | monday | tuesday | wednesday | thursday | friday | saturday,
        every_weekday = monday | tuesday | wednesday | thursday | friday,
        last_day = 0x80,
        second_to_last_day = 0x100
    }
}
