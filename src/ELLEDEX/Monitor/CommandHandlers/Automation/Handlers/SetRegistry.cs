using System;
using System.Globalization;
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation;
using Microsoft.Win32;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.Handlers
{
    [CommandHandler(Command.SetRegistry)]
    public class SetRegistry : CommandHandlerBase<SetRegistryParameters>
    {
        private readonly IRegistryService _registryService;

        public SetRegistry(IRegistryService registryService)
        {
            _registryService = registryService;
        }

        protected override void Handle(SetRegistryParameters parameters, ICommandService commandService)
        {
            _registryService.SetValue(parameters.RegistryPath, ToRegistryValue(parameters.Value, parameters.ValueKind), parameters.ValueKind, parameters.Is32Bit);
        }

        /// <summary>
        /// Turns the value's text into what the registry stores for its kind.
        /// </summary>
        private static object ToRegistryValue(string value, RegistryValueKind valueKind)
        {
            // Numbers are parsed with the invariant culture: "7" as DWord gives 7, and text
            // outside the int or long range throws OverflowException. Binary is Base64 ("AQID"
            // gives 1, 2, 3). MultiString splits on '\n'. Other kinds store the text unchanged.
            switch (valueKind)
            {
                case RegistryValueKind.DWord:
                    return int.Parse(value, CultureInfo.InvariantCulture);
                case RegistryValueKind.QWord:
                    return long.Parse(value, CultureInfo.InvariantCulture);
                case RegistryValueKind.Binary:
                    return Convert.FromBase64String(value);
                case RegistryValueKind.MultiString:
                    return value.Split('\n');
                default:
                    return value;
            }
        }
    }
}
