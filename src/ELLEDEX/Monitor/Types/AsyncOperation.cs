namespace ELLEDEX.Monitor.Types
{
    /// <summary>
    /// A question sent to a user agent and its answer, matched by Id.
    /// </summary>
    public class AsyncOperation<T>
    {
        public string Id { get; set; }
        public T Payload { get; set; }
    }
}
