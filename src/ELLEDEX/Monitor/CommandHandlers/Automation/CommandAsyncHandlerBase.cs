using System.Threading.Tasks;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Serializers;

namespace ELLEDEX.Monitor.CommandHandlers.Automation
{
   public abstract class CommandAsyncHandlerBase<T> : ICommandHandler where T : new()
   {
      protected static CommandsArgumentsSerializer<T> serializer = new CommandsArgumentsSerializer<T>();

      protected abstract Task HandleAsync(T parameters, ICommandService commandService);

      /// <summary>
      /// Logs the request, then runs the handler to its end on the caller's thread.
      /// </summary>
      public virtual void Handle(Request request, ICommandService commandService)
      {
         commandService.LogRequest(request, null);
         HandleAsync(serializer.Deserialize(request.Arguments), commandService).GetAwaiter().GetResult();
      }
   }
}
