/*
 * Decides whether a trackable command runs in this process or is handed to a user agent. Handle
 * first validates the parameters. When ExecuteAsSystem is false and the runtime is the agent app,
 * it forwards the request through the user server. Otherwise the subclass's HandleLocally runs the
 * command. Any exception is logged with GetErrorLogMessage and then rethrown.
 */
using System;
using ELLEDEX.Monitor.CommandHandlers.Communication;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation;

namespace ELLEDEX.Monitor.CommandHandlers.Automation
{
   public abstract class ExecuteAsUserEnabledCommandHandlerBase<T> : TrackableCommandHandlerBase<T> where T : IExecuteAsUserEnabledCommandParameters, new()
   {
      private readonly Request _request;
      private readonly IUserServer _userServer;
      private readonly IRuntimeSettings _runtimeSettings;

      protected abstract void Log(string msg);

      protected ExecuteAsUserEnabledCommandHandlerBase(Request request, Guid id, IUserServer userServer, IRuntimeSettings runtimeSettings) : base(request, id)
      {
         _request = request;
         _userServer = userServer;
         _runtimeSettings = runtimeSettings;
      }

      /// <summary>
      /// Passes a null user server, so the forwarding branch must not be reached with this
      /// constructor: IsAgentApp must be false or ExecuteAsSystem true.
      /// </summary>
      protected ExecuteAsUserEnabledCommandHandlerBase(Request request, Guid id, IRuntimeSettings runtimeSettings)
         : this(request, id, null, runtimeSettings)
      {
      }

      protected abstract bool HandleLocally(T parameters, out string output);

      protected virtual string GetErrorLogMessage(T parameters, Exception ex)
      {
         return ResourceStringDecoder.GetString(-735859275) + ex.Message;
      }

      protected virtual void Validate(T parameters)
      {
      }

      /// <summary>
      /// The result has three states. null means the command was forwarded and will finish in the
      /// user agent, false means forwarding failed and output holds an error, and any other value
      /// comes from HandleLocally.
      /// </summary>
      protected sealed override bool? Handle(T parameters, out string output)
      {
         try
         {
            Validate(parameters);

            if (parameters.ExecuteAsSystem == false && _runtimeSettings.IsAgentApp)
            {
               output = null;
               string userAgentIdentifier = null;
               // ForwardCommand fills userAgentIdentifier through ref. The identifier is stored on
               // the tracking state only when forwarding succeeds.
               if (!_userServer.ForwardCommand(TrackableCommandState.Id, _request, ref userAgentIdentifier))
               {
                  output = ResourceStringDecoder.GetString(-735859308);
                  return false;
               }

               TrackableCommandState.UserAgentIdentifier = userAgentIdentifier;
               return null;
            }
            return HandleLocally(parameters, out output);
         }
         catch (Exception ex)
         {
            // Logs the exception, then rethrows it with throw; so the caller still sees the
            // original exception and stack trace.
            Log(GetErrorLogMessage(parameters, ex));
            throw;
         }
      }
   }
}
