using Newtonsoft.Json;

namespace ELLEDEX.Monitor.Types.Serializers
{
    /// <summary>
    /// Reads a command's JSON arguments; empty arguments give a new T.
    /// </summary>
    public class CommandsArgumentsSerializer<T> where T : new()
    {
        public T Deserialize(string arguments)
        {
            return string.IsNullOrWhiteSpace(arguments) ? new T() : JsonConvert.DeserializeObject<T>(arguments);
        }
    }
}
