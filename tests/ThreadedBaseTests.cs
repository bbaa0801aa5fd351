/*
 * Drives ThreadedBase through a test Worker whose Body delegate sets what each run does and which
 * exposes protected members to the tests. Create attaches a Lines listener to Trace.Listeners only
 * while the worker is built, and the tests expect the worker's later trace messages to reach that
 * listener anyway. The facts cover stopping by interrupt, restarting after exceptions, ending with
 * a given exception, the obsolete Start callback, refused starts, and the common data folder path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SOLRALOR.Basics;
using Xunit;

namespace SOLRALOR.Basics.Tests
{
    /// <summary>
    /// Shares the "Trace" collection so it never runs alongside TraceTests, which also change
    /// Trace.Listeners.
    /// </summary>
    [Collection("Trace")]
    public class ThreadedBaseTests
    {
        private class Worker : ThreadedBase
        {
            /// <summary>
            /// By default a run blocks forever, so the thread ends only through Stop or an
            /// exception.
            /// </summary>
            public Action<Worker> Body = worker => Thread.Sleep(Timeout.Infinite);
            public ManualResetEventSlim TimerFired = new ManualResetEventSlim();
            /// <summary>
            /// Incremented on the worker thread and polled from the test thread with SpinWait.
            /// </summary>
            public int Runs;

            /// <summary>
            /// Skips the initializing base constructor, leaving a worker that StartEx refuses.
            /// </summary>
            public Worker() { }

            public Worker(string niceName, int delayOnStart, int autoRestartDelay)
                : base(niceName, delayOnStart, autoRestartDelay, "worker")
            {
                // With base 100 the traced IDs are 101 to 106, as the expected messages show.
                this.traceEventBaseID = 100;
                this.SourceSwitch.Level = SourceLevels.All;
            }

            public void InitAgain()
            {
                // A second init after the constructor's; expected to throw ApplicationException.
                this.doInit("again", 0, "worker");
            }

            public void Fail(Exception exception)
            {
                // Ends the worker with this exception, which then arrives as ExceptionCaught with
                // OnInterruption false.
                this.interruptWithException(this, new ThreadExceptionEventArgs(exception));
            }

            public Thread Thread
            {
                get { return this.thread; }
            }

            public void StartTimer()
            {
                this.createTimer();
                // Due time 0 and period Infinite fire the callback once, at once.
                this.timer.Change(0, Timeout.Infinite);
            }

            protected override void doExecute()
            {
                this.Runs++;
                this.Body(this);
            }

            protected override void timedCallback(object info)
            {
                this.TimerFired.Set();
            }
        }

        private class Lines : TempBufferingTraceListener
        {
            public List<string> Messages = new List<string>();

            public Lines() : base(0)
            {
                // Locked because messages arrive from the worker thread as well as the test
                // thread.
                this.OnInterception += (sender, message, eventType) => { lock (this.Messages) this.Messages.Add(message); };
            }
        }

        private static Worker Create(Lines lines, string niceName, int delayOnStart, int autoRestartDelay)
        {
            Trace.Listeners.Add(lines);
            try
            {
                return new Worker(niceName, delayOnStart, autoRestartDelay);
            }
            finally
            {
                Trace.Listeners.Remove(lines);
            }
        }

        [Fact]
        public void WorkerStartsTracesAndStopsByInterrupt()
        {
            var lines = new Lines();
            var ended = new List<ThreadTerminateExArgs>();
            bool stopSeenByCallback = false;
            // 50 ms start delay and restart delay -1; with -1 the end args report Restarting
            // false.
            using (var worker = Create(lines, "Main", 50, -1))
            {
                worker.Body = w =>
                {
                    w.StartTimer();
                    w.TimerFired.Wait();
                    Thread.Sleep(Timeout.Infinite);
                };
                Assert.Equal("Worker: Main", worker.TraceSourceName);
                // The callback reads StopWasCalled while it is still true; after Stop returns it
                // reads false.
                worker.StartEx((sender, e) => { stopSeenByCallback = worker.StopWasCalled; ended.Add(e); });
                // Waiting for the timer proves the thread got past its start delay before Stop is
                // called.
                Assert.True(worker.TimerFired.Wait(5000));
                Assert.True(worker.Executing);
                worker.Stop();

                Assert.False(worker.Executing);
                Assert.False(worker.StopWasCalled);
                Assert.True(stopSeenByCallback);
                var args = Assert.Single(ended);
                Assert.True(args.OnInterruption);
                Assert.False(args.OnException);
                Assert.False(args.Restarting);
                // Note the expected order: ID 105 is traced before 104.
                Assert.Equal(new[]
                {
                    "Worker: Main [Start]: (101) Starting",
                    "Worker: Main [Information]: (102) Thread starting with a delay of 50 milliseconds",
                    "Worker: Main [Stop]: (103) Stopping",
                    "Worker: Main [Information]: (105) Thread was interrupted",
                    "Worker: Main [Stop]: (104) Thread interrupted",
                }, lines.Messages);
            }
        }

        [Fact]
        public void WorkerRestartsAfterAnExceptionUntilTheCallbackSaysNo()
        {
            var lines = new Lines();
            var ended = new List<ThreadTerminateExArgs>();
            var done = new ManualResetEventSlim();
            // Restart delay 0, so each exception leads straight to another run until the callback
            // refuses.
            using (var worker = Create(lines, "Failing", 0, 0))
            {
                worker.Body = w => { throw new InvalidOperationException("run " + w.Runs); };
                worker.StartEx((sender, e) =>
                {
                    ended.Add(e);
                    // Clearing Restarting at the second end prevents a third run, leaving Runs at
                    // 2.
                    if (ended.Count == 2)
                    {
                        e.Restarting = false;
                        done.Set();
                    }
                });
                Assert.True(done.Wait(5000));
                // Executing clears only after the callback returns, so it is awaited separately.
                Assert.True(SpinWait.SpinUntil(() => !worker.Executing, 5000));

                Assert.Equal(2, worker.Runs);
                Assert.True(ended[0].Restarting);
                Assert.Equal("run 1", ended[0].ExceptionCaught.Message);
                Assert.Equal("run 2", ended[1].ExceptionCaught.Message);
                Assert.Contains("Worker: Failing [Information]: (102) Thread re-starting", lines.Messages);
                Assert.Contains(lines.Messages, m => m.StartsWith("Worker: Failing [Critical]: (106) Thread raised an unhandled exception and terminates.\nrun 1"));
                Assert.Contains("Worker: Failing [Stop]: (104) Thread exception caught", lines.Messages);
            }
        }

        [Fact]
        public void InterruptWithExceptionEndsTheWorkerWithThatException()
        {
            var ended = new ManualResetEventSlim();
            ThreadTerminateExArgs args = null;
            // Disposed explicitly at the end rather than by using, after a second run.
            var worker = Create(new Lines(), "Interrupted", 0, -1);
            worker.StartEx((sender, e) => { args = e; ended.Set(); });
            Assert.True(SpinWait.SpinUntil(() => worker.Runs == 1, 5000));
            var exception = new IOException("gone");
            // The first thread is kept so it can be joined before StartEx runs again.
            var first = worker.Thread;
            worker.Fail(exception);

            Assert.True(ended.Wait(5000));
            Assert.False(args.OnInterruption);
            Assert.Same(exception, args.ExceptionCaught);

            // A later run stopped plainly is an interruption, not the old exception again.
            first.Join();
            ended.Reset();
            worker.StartEx((sender, e) => { args = e; ended.Set(); });
            Assert.True(SpinWait.SpinUntil(() => worker.Runs == 2, 5000));
            worker.Stop();
            Assert.True(ended.Wait(5000));
            Assert.True(args.OnInterruption);
            // The first run's exception is not carried into the second run's end args.
            Assert.Null(args.ExceptionCaught);
            ((IDisposable)worker).Dispose();
        }

        [Fact]
        public void ObsoleteStartReportsANormalEnd()
        {
            var ended = new ManualResetEventSlim();
            bool interrupted = true, failed = true;
            var worker = Create(new Lines(), "Old", 0, -1);
            // The body returns at once, so the thread ends normally and both old-style flags
            // report false.
            worker.Body = w => { };
#pragma warning disable CS0618
            worker.Start((sender, onInterruption, onException) => { interrupted = onInterruption; failed = onException; ended.Set(); });
#pragma warning restore CS0618
            Assert.True(ended.Wait(5000));
            Assert.False(interrupted);
            Assert.False(failed);
            ((IDisposable)worker).Dispose();
        }

        [Fact]
        public void StartIsRefusedBeforeInitTwiceAndAfterDispose()
        {
            // Never initialized, so starting is refused.
            Assert.Throws<ApplicationException>(() => new Worker().StartEx(null));

            var worker = Create(new Lines(), "Refusing", 0, -1);
            // The constructor already initialized this worker, so a second init is refused.
            Assert.Throws<ApplicationException>(() => worker.InitAgain());
            worker.StartEx(null);
            Assert.Throws<ApplicationException>(() => worker.StartEx(null));
            worker.Stop();

            ((IDisposable)worker).Dispose();
            // Dispose clears TraceSourceName, and any later StartEx throws
            // ObjectDisposedException.
            Assert.Null(worker.TraceSourceName);
            Assert.Throws<ObjectDisposedException>(() => worker.StartEx(null));
        }

        [Fact]
        public void DataLivesInACommonFolderNamedAfterTheProgram()
        {
            string name = UtilFuncs.GetMainModuleFileNameWithoutExtension();
            Assert.Equal(Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName), name);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), name),
                UtilFuncs.GetCommonAppsDataPath(false));
        }
    }
}
