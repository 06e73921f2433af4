/*
 * Plain data holder for a schedule, read by SchedulingUtil for next-run times and summaries.
 */
using System;

namespace ELLEDEX.Monitor.Common.Scheduling
{
    public class ScheduleObject
    {
        public DateTime StartDate;
        public string Timezone;
        public int Frequency;
        public int FrequencyInterval;
        public int FrequencySubinterval;
    }
}
