using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ELLEDEX.Monitor.CommandHandlers;
using ELLEDEX.Monitor.CommandHandlers.Commands;

namespace ELLEDEX.Monitor
{
    /// <summary>
    /// Keeps the trackable commands by id; a user agent's report finishes a command handed to it.
    /// </summary>
    public class CommandTracker : ITrackableCommandHandler
    {
        private readonly ConcurrentDictionary<Guid, TrackableCommand> _commands = new ConcurrentDictionary<Guid, TrackableCommand>();

        /// <summary>
        /// Raised when a user agent has reported a command's outcome.
        /// </summary>
        public event Action<TrackableCommand> CommandReported;

        public void Add(TrackableCommand command)
        {
            _commands[command.Id] = command;
        }

        /// <summary>
        /// The commands handed to a user agent that has not reported them yet.
        /// </summary>
        public IEnumerable<TrackableCommand> Forwarded => _commands.Values.Where(s => s.Outcome == null && s.UserAgentIdentifier != null);

        public void UpdateCommandStatus(Guid id, bool outcome, string output)
        {
            if (!_commands.TryGetValue(id, out var command))
                return;

            command.Outcome = outcome;
            command.Output = output;
            CommandReported?.Invoke(command);
        }
    }
}
