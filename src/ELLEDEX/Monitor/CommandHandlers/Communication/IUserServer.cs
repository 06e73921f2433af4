using System;
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor.CommandHandlers.Communication
{
    public interface IUserServer
    {
        /// <summary>
        /// Hands the command to a user agent; false when none took it. The agent's name comes back
        /// through userAgentIdentifier.
        /// </summary>
        bool ForwardCommand(Guid id, Request request, ref string userAgentIdentifier);
    }
}
