/*
 * Produces a Boolean workflow variable that is true when any named Windows service currently
 * reports Running. A null parameters object, or a null or empty name list, throws before any
 * service is queried.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.Types.Automation;
using GetVariableParameters = ELLEDEX.Monitor.Types.Automation.GetVariableParameters;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
   public class CheckServiceRunning : GetVariableHandlerBase<GetVariableParameters.AppNamesParameter>
   {
      protected override async Task<WorkflowVariable> HandleAsync(GetVariableParameters.AppNamesParameter parameters, CancellationToken cancellationToken)
      {
         if (parameters == null)
         {
            throw new ArgumentNullException(ResourceStringDecoder.GetString(-735859503));
         }
         if (parameters.AppNames == null || parameters.AppNames.Length == 0)
         {
            throw new ArgumentException(ResourceStringDecoder.GetString(-735861978), ResourceStringDecoder.GetString(-735859503));
         }

         // Any stops at the first running service, so names after it are not queried.
         var anyServiceRunning = parameters.AppNames.Any(s => Status(s) == ServiceControllerStatus.Running);
         return new WorkflowVariable { Value = anyServiceRunning, Type = WorkflowVariableType.Boolean };
      }

      /// <summary>
      /// Returns the service's current status, or null when reading it throws
      /// InvalidOperationException, as it does for a service name that is not installed. A null
      /// never equals Running.
      /// </summary>
      private static ServiceControllerStatus? Status(string s)
      {
         try
         {
            // The controller is disposed right after its status is read.
            using (var service = new ServiceController(s))
            {
               return service.Status;
            }
         }
         catch (InvalidOperationException)
         {
            return null;
         }
      }
   }
}
