using System;

namespace ELLEDEX.Monitor.CommandHandlers
{
   /// <summary>
   /// Keeps the trackable commands; a user agent's report of a handed-on command ends up here.
   /// </summary>
   public interface ITrackableCommandHandler
   {
      void UpdateCommandStatus(Guid id, bool outcome, string output);
   }
}
