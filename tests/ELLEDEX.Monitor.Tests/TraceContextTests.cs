/*
 * Checks TraceContextFactory through a subclass whose trace state is "Source=" plus the source
 * name. It covers new contexts, contexts parsed from a traceparent and tracestate, children of a
 * parsed context, and malformed input.
 */
using System;
using ELLEDEX.Monitor.Common;
using Xunit;

namespace ELLEDEX.Monitor.Tests
{
    public class TraceContextTests
    {
        private sealed class SourceTraceContextFactory : TraceContextFactory
        {
            protected override string GetTraceState(string source) => "Source=" + source;
        }

        private readonly ITraceContextFactory factory = new SourceTraceContextFactory();

        [Fact]
        public void NewContext_TakesTheSourceAsItsState()
        {
            var context = factory.CreateNew("Agent");

            // The expected text is lower case although the state was built as Source=Agent, so the
            // factory lowercases what GetTraceState returns.
            Assert.Equal("source=agent", context.TraceState);
            Assert.Null(context.ParentSpanId);
            // The header named by this resource string carries the TraceParent value.
            Assert.Equal(context.TraceParent, context.ToHeaders()[ResourceStringDecoder.GetString(-735867684)]);
            Assert.Throws<ArgumentNullException>(() => new TraceContext(null));
        }

        [Fact]
        public void ParsedAndChildContexts_KeepTheTraceIdAndTakeTheParentSpan()
        {
            // Parsing lowercases the upper-case trace and parent ids and keeps the tracestate it
            // is given.
            var parsed = factory.ParseOrCreateNew("00-4BF92F3577B34DA6A3CE929D0E0E4736-00F067AA0BA902B7-01", "vendor=1", "Agent");

            Assert.Equal("4bf92f3577b34da6a3ce929d0e0e4736", parsed.TraceId);
            Assert.Equal("00f067aa0ba902b7", parsed.ParentSpanId);
            Assert.Equal("vendor=1", parsed.TraceState);

            var child = parsed.CreateChild();
            Assert.Equal(parsed.TraceId, child.TraceId);
            // A child keeps the trace id and takes its parent's span id as its parent span.
            Assert.Equal(parsed.SpanId, child.ParentSpanId);
            // When no tracestate is given, the state comes from the source instead.
            Assert.Equal("source=agent", factory.ParseOrCreateNew("00-abc-def-01", null, "Agent").TraceState);
        }

        [Fact]
        public void MalformedTraceParent_GivesANewContext()
        {
            // A traceparent with too few parts, or none at all, gives a fresh context with no
            // parent, and the given tracestate is replaced by the source-derived one.
            Assert.Null(factory.ParseOrCreateNew("00-abc", "vendor=1", "Agent").ParentSpanId);
            Assert.Null(factory.ParseOrCreateNew(null, "vendor=1", "Agent").ParentSpanId);
            Assert.Equal("source=agent", factory.ParseOrCreateNew("00-abc", "vendor=1", "Agent").TraceState);
        }
    }
}
