using System;

namespace ELLEDEX.Monitor.Types
{
    /// <summary>
    /// What a user agent reports for a command handed to it; a null Outcome is not final.
    /// </summary>
    public class TrackableCommandOutcome
    {
        public Guid Id { get; set; }
        public bool? Outcome { get; set; }
        public string Output { get; set; }
    }
}
