using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Autofac;

using ELLEDEX.Monitor.CommandHandlers.Automation.Handlers;
using ELLEDEX.Monitor.CommandHandlers.Commands;
using ELLEDEX.Monitor.Types;

namespace ELLEDEX.Monitor.CommandHandlers.Automation
{
   public static class CommandHandler
   {
      // implicit cast the values as Commands and get the Max
      static readonly Command _maxCmd = Enum.GetValues(typeof (Command)).Cast<Command>().Max();

      public static readonly Type[] AllStandardHandlers = 
      {
         typeof (DeleteFile), 
         typeof (DeleteRegistry), 
         typeof (GetVariable), 
         typeof (SetRegistry)
      };

      public static readonly Type[] AllTrackableHandlers = 
      {
         typeof (ExecuteFile),
         typeof (ExecutePowershell),
         typeof (ExecuteShell), 
         typeof (GetUrl), 
         typeof (UnzipFile)
      };

      /// <summary>
      /// Built once at type initialization; each handler instance is created on first use of its
      /// Lazy, not when the dictionary is built.
      /// </summary>
      private static readonly Dictionary<Command, Lazy<ICommandHandler>> _handlers = GetStandardHandlerAndLazyPairs(); 

      private static Dictionary<Command, Lazy<ICommandHandler>> GetHandlers()
      {
         return _handlers;
      }

      /// <summary> For use by injection frameworks, that don't know which handler does what command.
      /// Will fail if no handler registered as key. </summary>
      /// <param name="scope"> ILifetimeScope: injected to the consumer (ICommandService) from the framework (ie: Autofac),
      /// and does not need to be supplied by the caller of this extension method. </param>
      /// <param name="request"> request.Command passed to container as key to resolve appropriate ICommandHandler. </param>
      /// <param name="commandHandler">This will be null if no handler is registered with the command as key.</param>
      public static bool TryGetHandler(this ILifetimeScope scope, Request request, out ICommandHandler commandHandler)
      {
         if (!scope.IsRegisteredWithKey<ICommandHandler>(request.Command))
         {
            commandHandler = null;
            return false;
         }
         commandHandler = scope.ResolveKeyed<ICommandHandler>(request.Command);
         return true;
      }

      /// <summary>
      /// Returns true for any command above the known maximum even with nothing registered; returns
      /// false only for known commands with no keyed TrackableCommandHandlerBase.
      /// </summary>
      public static bool TryGetTrackableCommand(this ILifetimeScope scope, Request request, Guid id, out TrackableCommand trackableCommand)
      {
         if (request.Command > _maxCmd)
         {
            //There is no handler for this command since it has not been shipped yet but OK to log this command since system restarted and can now log new commands
            MissingCommand missingCommand = new MissingCommand(request, id); // based on command always try to log it  
            trackableCommand = missingCommand.TrackableCommandState;
            return true;
         }
         if (!scope.IsRegisteredWithKey<TrackableCommandHandlerBase>(request.Command))
         { // There is no handler and this is out of scope for Logging System Restarts 
            trackableCommand = null;
            return false;
         }
         // The handler's constructor receives this request and id as typed parameters, so it must
         // take exactly one Request and one Guid for these to bind.
         Autofac.Core.Parameter[] parameters = new Autofac.Core.Parameter[]
         {
            new Autofac.TypedParameter(typeof(Request), request),
            new Autofac.TypedParameter(typeof(Guid), id)
         };
         var handler = scope.ResolveKeyed<TrackableCommandHandlerBase>(request.Command, parameters);
         trackableCommand = handler.TrackableCommandState;
         return true;
      }

      /// <summary> Only for Test. OverrideHandler by passing command (key) and then handler (to use for that command) </summary>
      public static void OverrideHandler(Command command, ICommandHandler handler)
      {
         // Replaces or adds the entry, so the given instance is shared by every later lookup of
         // this command in the process.
         GetHandlers()[command] = new Lazy<ICommandHandler>(() => handler);
      }

      /// <summary>This method grabs the handler types from the assembly,
      /// pushes to instances of said TYPES, and then returns it as a nice large dictionary per request:type</summary>
      private static Dictionary<Command, Lazy<ICommandHandler>> GetStandardHandlerAndLazyPairs()
      {
         // Each listed type must carry CommandHandlerAttribute and a public parameterless
         // constructor; a missing attribute throws here, and two types with the same Command throw
         // on the duplicate key, both during type initialization.
         return AllStandardHandlers.ToDictionary(k => k.GetCustomAttribute<CommandHandlerAttribute>().Command, v => new Lazy<ICommandHandler>(() => (ICommandHandler) Activator.CreateInstance(v))); 
      }
   }
}
