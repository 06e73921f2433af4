/*
 * Base for handlers with typed arguments: Handle logs the request, deserializes request.Arguments
 * into T, and passes the result to the abstract Handle.
 */
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Serializers;

namespace ELLEDEX.Monitor.CommandHandlers.Automation
{
   public abstract class CommandHandlerBase<T> : ICommandHandler where T : new() 
   {
      protected abstract void Handle(T parameters, ICommandService commandService);
      /// <summary>
      /// A static field in a generic class exists once per closed type, so all handlers sharing the
      /// same T share this serializer.
      /// </summary>
      protected static CommandsArgumentsSerializer<T> serializer = new CommandsArgumentsSerializer<T>();

      public virtual void Handle(Request request, ICommandService commandService)
      {
         commandService.LogRequest(request, null);
         Handle(serializer.Deserialize(request.Arguments), commandService);
      }
   }
}
