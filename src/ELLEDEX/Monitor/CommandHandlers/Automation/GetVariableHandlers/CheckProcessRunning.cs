/*
 * Produces a Boolean workflow variable that is true when any of the named applications has a
 * running process. Each name is looked up through the process service as given, and again with its
 * extension removed if the first lookup finds nothing. The loop stops at the first name that
 * matches. Null parameters, or a null or empty name list, throw before any lookup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.Types.Automation;
using GetVariableParameters = ELLEDEX.Monitor.Types.Automation.GetVariableParameters;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
   public class CheckProcessRunning : GetVariableHandlerBase<GetVariableParameters.AppNamesParameter>
   {
      private readonly IProcessService _processService;

      public CheckProcessRunning(IProcessService processService)
      {
         this._processService = processService;
      }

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

         var processesFound = false;
         foreach (var appName in parameters.AppNames)
         {
            var processes = _processService.GetProcessesByName(appName);
            // Overwritten for each name, so the value after the loop reflects only the last name
            // checked, or the first match.
            processesFound = processes.Length > 0;

            if (!processesFound)
            {
               //Assume that the process name used exe extension, but the C# Process class doesn't support extensions, so removing it
               var processName = Path.ChangeExtension(appName, null); 
               // Path.ChangeExtension with null drops everything from the last dot: "notepad.exe"
               // becomes "notepad", but "app.v2" also becomes "app".
               processes = _processService.GetProcessesByName(processName);
               processesFound = processes.Length > 0;
            }

            if (processesFound)
            {
               // Stops at the first name with a running process. Names after it are not queried.
               break;
            }
         }

         return new WorkflowVariable { Value = processesFound, Type = WorkflowVariableType.Boolean };
      }

   }
}
