/*
 * Runs one background worker that traces pi as 80-bit bytes, stops it once that event is traced,
 * then writes the buffered trace as HTML to standard output.
 */
using System;
using System.Diagnostics;
using System.Threading;
using SOLRALOR.Basics;

namespace SOLRALOR.Basics.Example
{
    /// <summary>
    /// A worker that traces a value turned into 80-bit bytes, then waits until it is stopped.
    /// </summary>
    class Worker : ThreadedBase
    {
        public ManualResetEventSlim Traced = new ManualResetEventSlim();

        public Worker() : base("Example", 0, "example worker") { }

        protected override void doExecute()
        {
            string hex = ConvHelper.GetHexStringFrom(ConvHelper.DoubleToLongDoubleBytes(Math.PI));
            this.traceSource.TraceEvent(TraceEventType.Information, 10, "Pi as 80-bit bytes: " + hex);
            this.Traced.Set();
            // The thread stays parked until Stop ends it; Main waits on Traced first so the event
            // is written before the stop.
            Thread.Sleep(Timeout.Infinite);
        }

        protected override void timedCallback(object info) { }
    }

    static class Program
    {
        static void Main()
        {
            var listener = new HtmlBufferingTraceListener(100);
            Trace.Listeners.Add(listener);
            using (var worker = new Worker())
            {
                // All levels, so the Information event is not filtered out by the switch.
                worker.SourceSwitch.Level = SourceLevels.All;
                worker.StartEx(null);
                worker.Traced.Wait();
                worker.Stop();
            }
            listener.WriteHTMLToStream(Console.OpenStandardOutput());
            Console.WriteLine();
        }
    }
}
