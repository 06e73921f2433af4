using System;
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor.CommandHandlers.Commands
{
   /// <summary>
   /// A command newer than this agent: it is recorded as failed and never run.
   /// </summary>
   public class MissingCommand
   {
      public MissingCommand(Request request, Guid id)
      {
         TrackableCommandState = new TrackableCommand(id, request, null)
         {
            Outcome = false,
            Output = $"Command {(int)request.Command} is not supported by this agent"
         };
      }

      public TrackableCommand TrackableCommandState { get; }
   }
}
