using System;
using ELLEDEX.Monitor.CommandHandlers.Commands;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Serializers;

namespace ELLEDEX.Monitor.CommandHandlers.Automation
{
   /// <summary>
   /// A command whose outcome is recorded on its TrackableCommandState when it is run.
   /// </summary>
   public abstract class TrackableCommandHandlerBase
   {
      protected TrackableCommandHandlerBase(Request request, Guid id)
      {
         TrackableCommandState = new TrackableCommand(id, request, Run);
      }

      public TrackableCommand TrackableCommandState { get; }

      /// <summary>
      /// Null means the command was handed to a user agent, which reports the outcome later.
      /// </summary>
      protected abstract bool? Handle(out string output);

      private void Run()
      {
         try
         {
            TrackableCommandState.Outcome = Handle(out string output);
            TrackableCommandState.Output = output;
         }
         catch (Exception ex)
         {
            TrackableCommandState.Outcome = false;
            TrackableCommandState.Output = ex.Message;
         }
      }
   }

   public abstract class TrackableCommandHandlerBase<T> : TrackableCommandHandlerBase where T : new()
   {
      protected static CommandsArgumentsSerializer<T> serializer = new CommandsArgumentsSerializer<T>();

      protected TrackableCommandHandlerBase(Request request, Guid id) : base(request, id)
      {
      }

      protected abstract bool? Handle(T parameters, out string output);

      protected sealed override bool? Handle(out string output)
      {
         return Handle(serializer.Deserialize(TrackableCommandState.Request.Arguments), out output);
      }
   }
}
