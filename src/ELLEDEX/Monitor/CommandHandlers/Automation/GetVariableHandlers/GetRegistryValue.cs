/*
 * Reads one registry value and returns it as a string workflow variable. The registry reader
 * splits the combined path from the parameters into a key path and a value name, and the key is
 * opened with the Is32Bit flag passed through. FormatOutput then turns the raw value into text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.Types.Automation;
using ELLEDEX.Monitor.Types.Automation.GetVariableParameters;

namespace ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers
{
    /// <inheritdoc />
    public class GetRegistryValue : GetVariableHandlerBase<RegistryValueParameters>
    {
        private IRegistryReader myRegistryReader;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetRegistryValue"/> class.
        /// </summary>
        public GetRegistryValue(IRegistryReader registryReader)
        {
            myRegistryReader = registryReader;
        }

        /// <inheritdoc />
        protected override Task<WorkflowVariable> HandleAsync(RegistryValueParameters parameters,
            CancellationToken cancellationToken)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            string fullRegistryKeyPath = parameters.RegistryValue;
            if (string.IsNullOrEmpty(fullRegistryKeyPath))
            {
                throw new ArgumentException("Parameter cannot be null", nameof(parameters));
            }

            myRegistryReader.SplitRegistryPathToKeyAndValue(
                fullRegistryKeyPath,
                out string registryBaseKey,
                out string registryValueName);

            // using var disposes the opened key when the method returns. When GetKey returns null,
            // the null-conditional below leaves value null instead of throwing.
            using var registryKey = myRegistryReader.GetKey(registryBaseKey, parameters.Is32Bit);
            object value = registryKey?.GetValue(registryValueName);
            return Task.FromResult(
                new WorkflowVariable
                {
                    Value = FormatOutput(value),
                    Type = WorkflowVariableType.String
                });
        }

        /// <summary>
        /// A null value, from a missing key or value name, stays null rather than becoming an empty
        /// string. Byte arrays become Base64, so {1, 2, 3} gives "AQID". Other values use ToString,
        /// so an integer 42 gives "42".
        /// </summary>
        private static string FormatOutput(object value)
        {
            switch (value)
            {
                case null:
                    return null;

                case byte[] binaryValue:
                    return Convert.ToBase64String(binaryValue);

                // Multi-string entries are joined one a line, as SetRegistry splits them. For
                // example, {"a","b"} becomes "a\nb".
                case string[] multilinestringValue:
                    return string.Join("\n", multilinestringValue);

                default:
                    return value.ToString();
            }
        }
    }
}
