/*
 * Tests the trace listeners and ExtTraceSource: how TempBufferingTraceListener keeps and formats
 * lines, the HTML listener's Latin-9 output, switch levels, and rule filters that decide by event
 * ID or logical operation. The Listener subclass exposes its buffered lines and records each
 * intercepted message prefixed with its event type. ExtSource adds the listener to Trace.Listeners
 * only during construction, and the tests expect the new source to keep sending to it afterwards.
 * Rules are loaded with LoadRuleFilter and checked either through traced output or directly with
 * TestRuleFilter and a hand-built operation stack.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SOLRALOR.Basics;
using Xunit;

namespace SOLRALOR.Basics.Tests
{
    /// <summary>
    /// Trace.Listeners and the register of sources are process-wide, so these tests do not run in parallel.
    /// </summary>
    [CollectionDefinition("Trace", DisableParallelization = true)]
    public class TraceCollection { }

    [Collection("Trace")]
    public class TraceTests
    {
        private class Listener : TempBufferingTraceListener
        {
            public List<string> Intercepted = new List<string>();

            public Listener() : base(10)
            {
                // Plain Write and WriteLine calls carry no event type, which shows as the leading
                // ":" checked below.
                this.OnInterception += (sender, message, eventType) => { lock (this.Intercepted) this.Intercepted.Add(eventType + ":" + message); };
            }

            public string[] Buffered
            {
                get
                {
                    // Copied so the assertions see a snapshot rather than the live buffer.
                    var lines = new string[this.bufferedLines.Count];
                    this.bufferedLines.CopyTo(lines, 0);
                    return lines;
                }
            }
        }

        private static TraceSource PlainSource(TraceListener listener)
        {
            // A plain TraceSource applies no rule filter; level All lets every event reach the
            // listener.
            var source = new TraceSource("Plain", SourceLevels.All);
            source.Listeners.Add(listener);
            return source;
        }

        private static ExtTraceSource ExtSource(string name, SourceLevels level, TraceListener listener)
        {
            Trace.Listeners.Add(listener);
            try
            {
                var sourceSwitch = new ExtSourceSwitch(name, "description");
                sourceSwitch.Level = level;
                return new ExtTraceSource(name, sourceSwitch);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void BufferingListenerKeepsTheLastLines()
        {
            var listener = new Listener();
            listener.MaxBufferedLines = 3;
            var source = PlainSource(listener);
            // Four lines are produced against a limit of 3, so the warning is dropped from the
            // buffer while Intercepted still holds it at index 0.
            source.TraceEvent(TraceEventType.Warning, 7, "careful");
            source.TraceData(TraceEventType.Information, 8, "one");
            source.TraceData(TraceEventType.Information, 9, "a", 2);
            // Text without a newline is held until WriteLine completes the line "begun and ended".
            listener.Write("begun ");
            listener.WriteLine("and ended");

            // Buffered lines omit the space before the bracket and put each data item on its own
            // line, unlike the intercepted form.
            Assert.Equal(new[] { "Plain[Information]: (8)\nData=one", "Plain[Information]: (9)\nData[0]=a\nData[1]=2", "begun and ended" }, listener.Buffered);
            Assert.Equal("Warning:Plain [Warning]: (7) careful", listener.Intercepted[0]);
            Assert.Equal(":begun and ended", listener.Intercepted[3]);
            listener.ClearBuffer();
            Assert.Empty(listener.Buffered);
        }

        [Fact]
        public void BufferingListenerAddsTheRequestedLines()
        {
            var listener = new Listener();
            // Each requested option adds its own line to the buffered entry.
            listener.TraceOutputOptions = TraceOptions.LogicalOperationStack | TraceOptions.ThreadId;
            var source = PlainSource(listener);
            Trace.CorrelationManager.StartLogicalOperation("Outer");
            Trace.CorrelationManager.StartLogicalOperation("Inner");
            try
            {
                source.TraceEvent(TraceEventType.Error, 1);
            }
            finally
            {
                Trace.CorrelationManager.StopLogicalOperation();
                Trace.CorrelationManager.StopLogicalOperation();
            }
            // The logical operation stack is printed innermost first, joined by '.'.
            Assert.Equal("Plain[Error]: (1)\nLogicalOperationStack=Inner.Outer\nThreadId=" + Environment.CurrentManagedThreadId, listener.Buffered[0]);
        }

        [Fact]
        public void HtmlListenerWritesAnEncodedListInLatin9()
        {
            var listener = new HtmlBufferingTraceListener(10, "html");
            var source = PlainSource(listener);
            source.TraceEvent(TraceEventType.Error, 3, "a<b costs 5\u20AC");
            listener.WriteLine("two\nlines");

            var stream = new MemoryStream();
            listener.WriteHTMLToStream(stream);
            byte[] bytes = stream.ToArray();
            // 0xA4 shows the euro sign was written as one Latin-9 byte rather than as UTF-8.
            Assert.Contains((byte)0xA4, bytes);
            // '<' is encoded as &lt;, a newline becomes <br />, an error event gets class "error",
            // and a plain WriteLine gets no class.
            Assert.Equal("<ul><li class=\"error\"><span>Plain [Error]: (3) a&lt;b costs 5\u20AC</span></li><li><span>two<br />lines</span></li></ul>",
                ConvHelper.IsoEncoding.GetString(bytes));
        }

        [Fact]
        public void SwitchLevelDecidesWhatIsTraced()
        {
            var listener = new Listener();
            using (var source = ExtSource("Switched", SourceLevels.Warning, listener))
            {
                // Level Warning passes Error but not Information.
                Assert.True(source.AllowTrace(TraceEventType.Error));
                Assert.False(source.AllowTrace(TraceEventType.Information));
                source.TraceEvent(TraceEventType.Error, 1, "shown");
                source.TraceEvent(TraceEventType.Information, 2, "hidden");
                Assert.Equal(new[] { "Switched [Error]: (1) shown" }, listener.Buffered);

                Assert.Equal("description", source.ExtSwitch.Description);
                Assert.False(source.IncludeRawVerbose);
                source.ExtSwitch.IncludeRawVerbose = true;
                Assert.True(source.IncludeRawVerbose);
                using (var other = ExtSource("Other", SourceLevels.All, listener))
                {
                    // Each constructed source takes a new id from the register's counter.
                    Assert.NotEqual(source.Id, other.Id);
                }
            }
        }

        [Fact]
        public void RulesOfARegisteredSourceFilterItsEventsUntilItIsDisposed()
        {
            var listener = new Listener();
            var source = ExtSource("Ruled", SourceLevels.All, listener);
            // "-System.Text" drops events traced while that operation is current; "-42" drops
            // event ID 42.
            source.LoadRuleFilter(new[] { "-System.Text", "-42" });
            Action traceAll = () =>
            {
                source.TraceEvent(TraceEventType.Information, 42, "id");
                source.TraceEvent(TraceEventType.Information, 1, "free");
                Trace.CorrelationManager.StartLogicalOperation("System.Text");
                source.TraceEvent(TraceEventType.Information, 2, "text");
                Trace.CorrelationManager.StopLogicalOperation();
            };
            traceAll();
            // Only ID 1, traced outside the operation, passes both rules.
            Assert.Equal(new[] { "Ruled [Information]: (1) free" }, listener.Buffered);

            ((IDisposable)source).Dispose();
            listener.ClearBuffer();
            traceAll();
            // Dispose removes the source from the register, so no rules are found and all 3 events
            // pass.
            Assert.Equal(3, listener.Buffered.Length);
        }

        [Fact]
        public void ASourceReplacedUnderItsNameKeepsItsRulesWhenTheOldOneIsDisposed()
        {
            var listener = new Listener();
            var old = ExtSource("Twice", SourceLevels.All, listener);
            // The same name replaces the old entry, and removing the old source leaves the current
            // one registered.
            using (var current = ExtSource("Twice", SourceLevels.All, listener))
            {
                current.LoadRuleFilter(new[] { "-1" });
                ((IDisposable)old).Dispose();
                current.TraceEvent(TraceEventType.Information, 1, "blocked");
                Assert.Empty(listener.Buffered);
            }
        }

        [Fact]
        public void RuleLinesFailingTheSyntaxAreDropped()
        {
            using (var source = new ExtTraceSource("Lines", new ExtSourceSwitch("Lines", null)))
            {
                // Only four lines pass the syntax check and keep their order; "System", for one,
                // has no leading sign.
                source.LoadRuleFilter(new[] { "+System.Text*", "System", "-1234567890", "+9.x", "-42", "+*", "-System.Text" });
                Assert.Equal(new[] { "+System.Text*", "-42", "+*", "-System.Text" }, source.GetRuleFilterLines());
                // Null clears all rules.
                source.LoadRuleFilter(null);
                Assert.Empty(source.GetRuleFilterLines());
            }
        }

        /// <summary>
        /// Entries are pushed in order, so the last one given ends up on top.
        /// </summary>
        private static Stack Operations(params string[] entries)
        {
            var stack = new Stack();
            foreach (string entry in entries)
            {
                stack.Push(entry);
            }
            return stack;
        }

        [Fact]
        public void TheLastMatchingRuleDecides()
        {
            using (var source = new ExtTraceSource("Rules", new ExtSourceSwitch("Rules", null)))
            {
                // With no rules loaded every event passes.
                Assert.True(source.TestRuleFilter(Operations("Any"), 42));

                // The last matching rule decides: "-*" blocks everything, then "+System.Text*"
                // allows names with that prefix.
                source.LoadRuleFilter(new[] { "-*", "+System.Text*" });
                Assert.True(source.TestRuleFilter(Operations("System.Text.Regex"), 1));
                Assert.False(source.TestRuleFilter(Operations("System.IO"), 1));

                source.LoadRuleFilter(new[] { "-System.Text" });
                // Matching ignores case, and without a '*' only the exact name matches, so
                // "System.Text.Regex" passes.
                Assert.False(source.TestRuleFilter(Operations("system.text"), 1));
                Assert.True(source.TestRuleFilter(Operations("System.Text.Regex"), 1));

                source.LoadRuleFilter(new[] { "-42", "+43" });
                // An empty stack still lets ID rules apply: 42 is blocked, 43 allowed.
                Assert.False(source.TestRuleFilter(Operations(), 42));
                Assert.True(source.TestRuleFilter(Operations(), 43));

                source.LoadRuleFilter(new[] { "-*", "+System*" });
                Assert.True(source.TestRuleFilter(Operations("System.Text"), 1));
                Assert.False(source.TestRuleFilter(Operations(), 1));
                // "Regex" is on top and the event is refused although "System" lies below it; the
                // test expects only the topmost operation to be matched.
                Assert.False(source.TestRuleFilter(Operations("System", "Regex"), 1));

                source.LoadRuleFilter(new[] { "+System*", "-*" });
                // Reversing the order makes "-*" the last match, so it wins.
                Assert.False(source.TestRuleFilter(Operations("System.Text"), 1));
            }
        }
    }
}
