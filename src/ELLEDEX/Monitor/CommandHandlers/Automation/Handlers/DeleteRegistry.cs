using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Handlers
{
    [CommandHandler(Command.DeleteRegistry)]
    public class DeleteRegistry : CommandHandlerBase<DeleteRegistryParameters>
    {
        private readonly IRegistryService _registryService;

        public DeleteRegistry(IRegistryService registryService)
        {
            _registryService = registryService;
        }

        protected override void Handle(DeleteRegistryParameters parameters, ICommandService commandService)
        {
            // Is32Bit picks the 32-bit registry view. A path that names no value removes the whole
            // key; see RegistryService.Delete.
            _registryService.Delete(parameters.RegistryPath, parameters.Is32Bit);
        }
    }
}
