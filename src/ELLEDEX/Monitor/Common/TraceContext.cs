/*
 * Holds the identifiers for one span of a trace: a trace ID, a span ID, an optional parent span ID
 * and a trace state, all stored in lower case. A new root gets 16 random bytes for the trace ID
 * and 8 for the span ID. A context continued from incoming values, or made by CreateChild, keeps
 * the trace ID and state and gets a fresh span ID. TraceParent and ToHeaders render the values as
 * two string entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace ELLEDEX.Monitor.Common
{
    public class TraceContext
    {
        /// <summary>
        /// One generator, shared by every instance through the static GetRandomBytes.
        /// </summary>
        private static readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();

        private readonly string _traceId;
        private readonly string _spanId;
        private readonly string _parentSpanId;
        private readonly string _traceState;

        /// <summary>
        /// Root context: new trace and span IDs and no parent span; a null state throws.
        /// </summary>
        public TraceContext(string traceState)
        {
            if (traceState == null)
                throw new ArgumentNullException(ResourceStringDecoder.GetString(-735867757));

            _traceId = GetRandomBytes(16);
            _spanId = GetRandomBytes(8);
            _traceState = traceState.ToLower();
        }

        /// <summary>
        /// Continues an existing trace. parentSpanId may be null, but traceId and traceState may
        /// not.
        /// </summary>
        public TraceContext(string traceId, string parentSpanId, string traceState)
        {
            if (traceId == null)
                throw new ArgumentNullException(ResourceStringDecoder.GetString(-735867666));

            if (traceState == null)
                throw new ArgumentNullException(ResourceStringDecoder.GetString(-735867675));

            _traceId = traceId.ToLower();
            _spanId = GetRandomBytes(8);
            _parentSpanId = parentSpanId?.ToLower();
            _traceState = traceState.ToLower();
        }

        public string TraceId => _traceId;
        public string SpanId => _spanId;
        public string ParentSpanId => _parentSpanId;
        public string TraceState => _traceState;

        /// <summary>
        /// Joins the trace ID and span ID between resource string pieces; the parent span ID is not
        /// included.
        /// </summary>
        public string TraceParent =>
            ResourceStringDecoder.GetString(-735867664) + TraceId + ResourceStringDecoder.GetString(-735867698) + SpanId + ResourceStringDecoder.GetString(-735867706);

        /// <summary>
        /// The current span becomes the child's parent, and the child gets its own span ID.
        /// </summary>
        public TraceContext CreateChild() =>
            new TraceContext(TraceId, SpanId, TraceState);

        public IDictionary<string, string> ToHeaders() =>
            new Dictionary<string, string>
            {
                [ResourceStringDecoder.GetString(-735867684)] = TraceParent,
                [ResourceStringDecoder.GetString(-735870174)] = TraceState
            };

        private static string GetRandomBytes(int length)
        {
            var data = new byte[length];
            _random.GetBytes(data);
            // Each byte is formatted with the same format string, and the pieces are concatenated
            // in order.
            return string.Concat(data.Select(b => b.ToString(ResourceStringDecoder.GetString(-735868745))));
        }
    }
}
