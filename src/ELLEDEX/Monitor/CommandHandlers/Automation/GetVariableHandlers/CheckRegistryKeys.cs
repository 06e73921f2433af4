/*
 * Produces a Boolean workflow variable that is true when any registry entry in the list exists.
 * Each entry is first split into a key path and a value name, and the value is read from that key.
 * If the value is missing, the whole entry is then tried as a key path, unless it ends with a
 * particular suffix. The first hit returns true. A null list throws, while an empty list returns
 * false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.Types.Automation;
using GetVariableParameters = ELLEDEX.Monitor.Types.Automation.GetVariableParameters;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
   public class CheckRegistryKeys : GetVariableHandlerBase<GetVariableParameters.RegistryKeysParameters>
   {
      private IRegistryReader _registryReader;

      public CheckRegistryKeys(IRegistryReader registryReader)
      {
         _registryReader = registryReader;
      }

      protected override async Task<WorkflowVariable> HandleAsync(GetVariableParameters.RegistryKeysParameters parameters, CancellationToken cancellationToken)
      {
         if (parameters == null)
         {
            throw new ArgumentNullException(ResourceStringDecoder.GetString(-735859503));
         }
         // Only a null list is rejected here. An empty list skips the loop and yields false,
         // unlike the app-name handlers, which reject empty lists.
         if (parameters.RegistryKeys == null)
         {
            throw new ArgumentException(ResourceStringDecoder.GetString(-735861986), ResourceStringDecoder.GetString(-735859503));
         }

         foreach (var key in parameters.RegistryKeys)
         {
            string path, value;
            // The split gives the key to open and the value name to read from it.
            _registryReader.SplitRegistryPathToKeyAndValue(key, out path, out value);
            using (var regKey = _registryReader.GetKey(path, parameters.Is32Bit))
            {
               // A missing key gives null here, so the value check simply fails and no exception
               // is raised.
               var regObject = regKey?.GetValue(value);
               if (regObject != null)
               {
                  return new WorkflowVariable { Value = true, Type = WorkflowVariableType.Boolean };
               }
               // Entries with this ending are checked only as values. Other entries fall through
               // to the key test below.
               if (key.EndsWith(ResourceStringDecoder.GetString(-735861901)))  // as per the specification
               {
                  continue;
               }
            }

            // The whole entry is opened as a key. An entry that names an existing key therefore
            // yields true even though it has no such value.
            using (var regKey = _registryReader.GetKey(key, parameters.Is32Bit))
            {
               if (regKey != null)
               {
                  return new WorkflowVariable { Value = true, Type = WorkflowVariableType.Boolean };
               }
            }
         }
         return new WorkflowVariable { Value = false, Type = WorkflowVariableType.Boolean };
      }
   }
}
