/*
 * Base for handlers that take no arguments: the public Handle logs the request with a null second
 * argument, then runs the parameterless abstract Handle.
 */
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor.CommandHandlers.Automation
{
   public abstract class CommandHandlerBase : ICommandHandler
   {
      protected abstract void Handle(ICommandService commandService); // deserialize not needed

      public virtual void Handle(Request request, ICommandService commandService)
      {
         commandService.LogRequest(request, null);
         Handle(commandService);
      }
   }
}
