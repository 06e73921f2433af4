namespace ELLEDEX.Monitor.Types
{
    /// <summary>
    /// One command from the server; Arguments is the JSON text of the command's parameters.
    /// </summary>
    public class Request
    {
        public Command Command { get; set; }
        public string Arguments { get; set; }
    }
}
