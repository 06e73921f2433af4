namespace ELLEDEX.Monitor.Common
{
    public interface ITraceContextFactory
    {
        TraceContext CreateNew(string source = null);

        TraceContext ParseOrCreateNew(string traceParent, string traceState, string source = null);
    }
}
