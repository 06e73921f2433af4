using System;
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor.CommandHandlers.Commands
{
   /// <summary>
   /// The state of one command from the server: Outcome and Output once it has run, and the user
   /// agent that took it when it was handed on.
   /// </summary>
   public class TrackableCommand
   {
      private readonly Action _run;

      public TrackableCommand(Guid id, Request request, Action run)
      {
         Id = id;
         Request = request;
         _run = run;
      }

      public Guid Id { get; }
      public Request Request { get; }
      public string UserAgentIdentifier { get; set; }
      public bool? Outcome { get; set; }
      public string Output { get; set; }

      public void Run()
      {
         _run?.Invoke();
      }
   }
}
