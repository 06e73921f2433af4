/*
 * Creates TraceContext instances, either as a fresh root or continuing from an incoming parent
 * string and state. Subclasses supply the state for a source through GetTraceState.
 */
using System;

namespace ELLEDEX.Monitor.Common
{
    public abstract class TraceContextFactory : ITraceContextFactory
    {
        public TraceContext CreateNew(string source = null) =>
            new TraceContext(GetTraceState(source));

        public TraceContext ParseOrCreateNew(string traceParent, string traceState, string source = null)
        {
            if (traceParent == null)
                return CreateNew(source);

            // Splits on '-' and needs at least four parts. Parts 1 and 2 become the trace ID and
            // parent span ID as given, so a-b-c-d gives trace b and parent c.
            var parentComponents = traceParent.Split('-');
            if (parentComponents.Length < 4)
                return CreateNew(source);

            string traceId = parentComponents[1];
            string parentSpanId = parentComponents[2];

            // An incoming state wins; only a missing one is derived from source.
            traceState = traceState ?? GetTraceState(source);

            return new TraceContext(traceId, parentSpanId, traceState);
        }

        protected abstract string GetTraceState(string source);
    }
}
