namespace SOLRALOR.Basics {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// This abstract class wraps a System.Threading.Thread objects to provides extra features:
    /// - automatically sends trace events about starting, executing and ending
    /// - exception raised in terminating thread are logged by derived trace source into file
    /// - allows to specify delay on thread start
    /// </summary>
    /// <remarks>
    /// It's up to derived class to contain a sort of cycle that starts thread's execution
    /// </remarks>
    public abstract class ThreadedBaseAbstractLogging : IDisposable {
        /// <summary>
        /// Prototype of method to be called to notify termination of thread's execution
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="onInterruption">True if thread has been terminated by calling Thread.Interrupt</param>
        /// <param name="onException">True if thread has been terminated by an exception. Exception can be taken by log file</param>
        public delegate void ThreadTerminatesDeleg(ThreadedBaseAbstractLogging sender, bool onInterruption, bool onException);

        /// <summary>
        /// Prototype of method to be called to notify termination of thread's execution
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event Arguments</param>
        public delegate void ThreadTerminatesDelegEx(ThreadedBaseAbstractLogging sender, ThreadTerminateExArgs e);

        private int delayOnStart;
        private int autoRestartDelay;
        private bool needInit = true;  // if true, doInit was not called!!!
        private int executing;
        private Exception interruptedByThisException;
        private int stopWasCalled;

        protected bool isDisposed;
        protected string niceName;
        protected ThreadTerminatesDeleg onThreadTerminates;
        protected ThreadTerminatesDelegEx onThreadTerminatesEx;
        protected Timer timer;
        protected Thread thread;

        protected abstract void doExecute();
        protected abstract void timedCallback(object info);
        protected abstract void InternalTraceEvent(TraceEventType eventType, int id, string message);

        /// <summary>
        /// Default constructor: do nothing
        /// </summary>
        public ThreadedBaseAbstractLogging() { }

        /// <summary>
        /// An autoRestartDelay of -1 means the thread is never restarted after a failure.
        /// </summary>
        public ThreadedBaseAbstractLogging(string niceName, int delayOnStart) : this(niceName, delayOnStart, -1) { }
        public ThreadedBaseAbstractLogging(string niceName, int delayOnStart, int autoRestartDelay) {
            doInit(niceName, delayOnStart, autoRestartDelay);
        }

        ~ThreadedBaseAbstractLogging() {
            doDispose(false);
        }

        /// <summary>
        /// Synchronously call on this Thread the overridable execution method
        /// </summary>
        /// <remarks>
        /// This methods includes all checks and actions required to execute thread safe.
        /// Exceptions have no effect because are logged and managed internally by this method
        /// </remarks>
        private void guardedExecute() {
            const bool doRestart = true;
            /* NOTE
             * Outer try acts so and only to have a final acting thing
             */

            bool restarting = false;
            try {
                do {
                    Exception exCathed = null;
                    bool interrupted = false;
                    string msgStart;
                    try {
                        try {
                            if (restarting) {
                                if (autoRestartDelay > 0) {
                                    msgStart = "Thread re-starting with a delay of " + autoRestartDelay + " milliseconds";
                                } else {
                                    msgStart = "Thread re-starting";
                                }
                            } else {
                                if (delayOnStart > 0) {
                                    msgStart = "Thread starting with a delay of " + delayOnStart + " milliseconds";
                                } else {
                                    msgStart = "Thread starting";
                                }
                            }
                            InternalTraceEvent(TraceEventType.Information, 2, msgStart);
                            try {
                                executing = 0;
                                // Executing reads true from here until the timer has been disposed
                                // after doExecute, including during the start or restart delay.
                                Interlocked.Increment(ref executing);
                                try {
                                    // The sleeps are inside the handler for
                                    // ThreadInterruptedException, so a Stop during the start or
                                    // restart delay ends the run as interrupted without calling
                                    // doExecute.
                                    if (!restarting) {
                                        if (delayOnStart > 0) {
                                            Thread.Sleep(delayOnStart);
                                        }
                                    } else if (restarting == doRestart) {
                                        if (autoRestartDelay > 0) {
                                            Thread.Sleep(autoRestartDelay);
                                        }
                                    }
                                    try {
                                        doExecute();
                                    } finally {
                                        // Be sure no timer is spured around after thread execution terminates
                                        if (timer != null) {
                                            try {
                                                using (AutoResetEvent waitHandle = new AutoResetEvent(false)) {
                                                    // Dispose with a wait handle signals only after
                                                    // every queued callback has finished, so no
                                                    // timedCallback can run once doExecute has returned.
                                                    // When it returns false the handle is never
                                                    // signaled, so waiting then would block forever.
                                                    if (timer.Dispose(waitHandle)) {
                                                        waitHandle.WaitOne();
                                                    }
                                                }
                                            } finally {
                                                // Cleared even if disposal throws, so createTimer
                                                // builds a fresh timer on a restart.
                                                timer = null;
                                            }
                                        }
                                    }
                                } finally {
                                    Interlocked.Decrement(ref executing);
                                }
                            } catch (ThreadInterruptedException intrEx) {
                                if (interruptedByThisException != null) {
                                    // Taken and cleared, so a later plain Stop is not reported with it again.
                                    throw new CatchedAsyncException(intrEx.Message, Interlocked.Exchange(ref interruptedByThisException, null));
                                } else throw;
                            } catch (Exception ex) {
                                // A ThreadInterruptedException wrapped by a reflective call is
                                // unwrapped so it is still handled as an interruption.
                                if (ex is TargetInvocationException && ex.InnerException is ThreadInterruptedException) {
                                    throw ex.InnerException;
                                } else throw;
                            }
                        } catch (ThreadInterruptedException) {
                            interrupted = true;
                            try {
                                InternalTraceEvent(TraceEventType.Information, 5, "Thread was interrupted");
                            } catch { }
                        } catch (Exception exCath) {
                            // Unwraps one level, so the exception logged and passed to the
                            // callbacks is the one stored by interruptWithException or thrown
                            // inside the reflective call.
                            if (exCath is CatchedAsyncException || exCath is TargetInvocationException) {
                                if (exCath.InnerException != null) exCath = exCath.InnerException;
                            }
                            exCathed = exCath;
                            // Trace failures are swallowed so they cannot replace the exception
                            // being reported.
                            try {
                                InternalTraceEvent(TraceEventType.Critical, 6,
                                    string.Format("Thread raised an unhandled exception and terminates.\n{0}\n{1}", exCath.Message, exCath.StackTrace));
                            } catch { }
                        }
                    } finally {
                        // The end trace sits in its own try so the restart decision and the
                        // callbacks still run if tracing throws.
                        try {
                            string msgEnd;
                            if (interrupted) msgEnd = "Thread interrupted";
                            else if (exCathed != null) msgEnd = "Thread exception caught";
                            else msgEnd = "Thread ended";
                            InternalTraceEvent(TraceEventType.Stop, 4, msgEnd);
                        } finally {
                            // Only a failure can restart; an interruption or a normal end never
                            // does. An autoRestartDelay of -1 disables restarting, 0 restarts at
                            // once, and 500 restarts after sleeping 500 ms. A Stop in progress
                            // also blocks the restart, and the extended callback has the last word
                            // through args.Restarting.
                            restarting = (exCathed != null) && (autoRestartDelay >= 0) && stopWasCalled == 0;
                            // Both callbacks run on the worker thread, after the end trace and
                            // before any restart.
                            if (onThreadTerminates != null) onThreadTerminates(this, interrupted, exCathed != null);
                            if (onThreadTerminatesEx != null) {
                                ThreadTerminateExArgs args = new ThreadTerminateExArgs(interrupted, exCathed, restarting);
                                onThreadTerminatesEx(this, args);
                                restarting = args.Restarting;
                            }
                        }
                    }
                } while (restarting);
            } finally {
                // Clearing the reference lets Start create a new thread afterwards. Stop and
                // interruptWithException read a local copy, so they do nothing once the loop has
                // ended. This runs even when a termination callback throws.
                thread = null;
            }
        }

        /// <summary>
        /// Create timer only if not created yet and initialize properly its callback
        /// </summary>
        protected void createTimer() {
            if (timer == null) {
                // A timer built this way never fires until Change is called, and timedCallback
                // then runs on a thread pool thread, not on the worker.
                timer = new Timer(new TimerCallback(timedCallback));
            }
        }

        /// <summary>
        /// Initialize this object
        /// </summary>
        /// <param name="niceName">A nice name to reffer to this class</param>
        /// <param name="delayOnStart">A possible delay to be taken before execution really starts (if zero or negative don't wait any)</param>
        /// <param name="autoRestartDelay">Delay before restarting after an exception (if negative don't restart)</param>
        protected void doInit(string niceName, int delayOnStart, int autoRestartDelay) {
            // A second call would replace the name, the delays and, in ThreadedBase, the trace
            // source of an object that may already be running.
            if (!needInit) {
                throw new ApplicationException("Cannot execute " + System.Reflection.MethodBase.GetCurrentMethod().Name + " more than once");
            }
            this.niceName = niceName;
            this.delayOnStart = delayOnStart;
            this.autoRestartDelay = autoRestartDelay;
            needInit = false;
        }

        /// <summary>
        /// Intercept the ThreadExceptionEventArgs event and the relative exception is passed to the real traced treas as an implicit Interrupt() result
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <remarks>Due to limitation of the target method yp can not raise an exception directly into your target thread, but you can interrupt it with 
        /// this simple mechanism; thanks to the exception object memorized: it will not get lost</remarks>
        protected void interruptWithException(object sender, ThreadExceptionEventArgs e) {
            // The signature matches ThreadExceptionEventHandler, so this method can be subscribed
            // directly to an event of that type.
            interruptedByThisException = e.Exception;
            Thread.MemoryBarrier(); // to guarantee that interruptedByThisException assignment happens BEFORE thread.Interrupt call 
            Thread theThread = thread;
            // Nothing is interrupted when the worker has not started or has already ended; the
            // exception is still stored.
            if (theThread != null && theThread.IsAlive) {
                theThread.Interrupt();
            }
        }

        /// <summary>
        /// Dispose all resources taken by this class
        /// </summary>
        /// <param name="disposing">True if call is coming from delete</param>
        /// <remarks>
        /// Redefine this to protect with if (!isDisposed) {...}
        /// </remarks>
        protected virtual void doDispose(bool disposing) {
            if (!isDisposed) {
                // Set first so repeated calls, including the one from the second finalizer, do
                // nothing.
                isDisposed = true;
                // The timer is only touched on explicit disposal; during finalization it may
                // already have been finalized itself.
                if (disposing && timer != null) {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        /// <summary>
        /// Ask to start execution of thread scecified in constructor
        /// </summary>
        /// <param name="onThreadTerminates">Delegate to be invoked when thread has terminated (after all exceptions and traces have been handled).</param>
        [Obsolete("Method Start has been deprecated. Please consider using StartEx instead")]
        public void Start(ThreadTerminatesDeleg onThreadTerminates) {
            // needInit stays true after the default constructor until doInit is called, so derived
            // classes using it must call doInit before starting.
            if (needInit) {
                throw new ApplicationException("Can't start uninitialized");
            }
            // A thread that has finished or was never started lets a new start through.
            if (thread != null && thread.IsAlive) {
                throw new ApplicationException("Already started");
            }
            if (isDisposed) {
                throw new ObjectDisposedException(this.GetType().Name);
            }
            this.onThreadTerminates = onThreadTerminates;
            // The reference is set before the thread runs so Stop can reach it at once.
            thread = new Thread(new ThreadStart(guardedExecute));
            thread.Name = this.niceName;
            InternalTraceEvent(TraceEventType.Start, 1, "Starting");
            thread.Start();
        }

        /// <summary>
        /// Ask to start execution of thread scecified in constructor with an extended diagnostic
        /// </summary>
        /// <param name="onThreadTerminatesEx">Delegate to be invoked when thread has terminated (after all exceptions and traces have been handled).</param>
        public void StartEx(ThreadTerminatesDelegEx onThreadTerminatesEx) {
            // Stored before Start so the worker sees it. It is cleared again if Start rejects the
            // call, so a start that never happened leaves no callback behind.
            this.onThreadTerminatesEx = onThreadTerminatesEx;
            try {
                // Passing null clears any callback left by an earlier Start call.
                Start(null);
            } catch {
                this.onThreadTerminatesEx = null;
                throw;
            }
        }

        /// <summary>
        /// Just stop thread execution
        /// </summary>
        /// <remarks>
        /// This method does not return until the underlying wrapped object does not terminate executing
        /// </remarks>
        public void Stop() {
            Thread theThread = this.thread;
            if (theThread != null) {
                InternalTraceEvent(TraceEventType.Stop, 3, "Stopping");
                try {
                    // The flag is set before the interrupt so the loop sees it when deciding
                    // whether to restart. It is cleared after Join so a later run can restart
                    // again.
                    Interlocked.Exchange(ref stopWasCalled, 1);
                    // Interrupt only takes effect when the worker blocks in a sleep, wait or join;
                    // until then Join keeps waiting for doExecute to return on its own.
                    theThread.Interrupt();
                    theThread.Join();
                } finally {
                    Interlocked.Exchange(ref stopWasCalled, 0);
                }
            }
        }

        /// <summary>
        /// Returns true if thread is in its execution state
        /// </summary>
        public bool Executing { get { return executing != 0; } }

        /// <summary>
        /// Returns the nice name string
        /// </summary>
        public string NiceName { get { return niceName; } }

        /// <summary>
        /// Returns true if a Stop has been raised and automatic restart is not applicable
        /// </summary>
        public bool StopWasCalled { get { return stopWasCalled != 0; } }

        /// <summary>
        /// Explicit implementation: callers reach it only through IDisposable, for example with
        /// using.
        /// </summary>
        void IDisposable.Dispose() {
            doDispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// An exception that carries another exception
        /// </summary>
        class CatchedAsyncException : ApplicationException {
            public CatchedAsyncException(string message, Exception innerException) : base(message, innerException) { }
        }
    }

    /// <summary>
    /// This abstract class wraps a System.Threading.Thread objects to provides extra features:
    /// - automatically sends trace events about starting, executing and ending
    /// - exception raised in terminating thread are logged by derived trace source into file
    /// - allows to specify delay on thread start
    /// </summary>
    /// <remarks>
    /// It's up to derived class to contain a sort of cycle that starts thread's execution
    /// </remarks>
    public abstract class ThreadedBase : ThreadedBaseAbstractLogging {
        protected ExtSourceSwitch sourceSwitch;
        protected ExtTraceSource traceSource;

        protected internal int traceEventBaseID;

        /// <summary>
        /// Default constructor: do nothing
        /// </summary>
        public ThreadedBase() { }

        /// <summary>
        /// An autoRestartDelay of -1 means the thread is never restarted after a failure.
        /// </summary>
        public ThreadedBase(string niceName, int delayOnStart, string sourceSwitchDescription) : this(niceName, delayOnStart, -1, sourceSwitchDescription) { }
        public ThreadedBase(string niceName, int delayOnStart, int autoRestartDelay, string sourceSwitchDescription) {
            doInit(niceName, delayOnStart, autoRestartDelay, sourceSwitchDescription);
        }

        /// <summary>
        /// Both this finalizer and the base one run; the second doDispose call finds isDisposed set
        /// and returns.
        /// </summary>
        ~ThreadedBase() {
            doDispose(false);
        }

        /// <summary>
        /// Initialize this object
        /// </summary>
        /// <param name="niceName">A nice name to reffer to this class</param>
        /// <param name="delayOnStart">A possible delay to be taken before execution really starts (if zero or negative don't wait any)</param>
        /// <param name="sourceSwitchDescription">Switch description</param>
        protected void doInit(string niceName, int delayOnStart, string sourceSwitchDescription) {
            doInit(niceName, delayOnStart, -1, sourceSwitchDescription);
        }

        protected void doInit(string niceName, int delayOnStart, int autoRestartDelay, string sourceSwitchDescription) {
            // Base doInit runs first: a second call throws before a new switch and trace source
            // are created, and this.niceName is set before it is read. A type Poller with niceName
            // "Main" gives the name "Poller: Main" to both switch and source.
            doInit(niceName, delayOnStart, autoRestartDelay);
            string switchName = this.GetType().Name + ": " + this.niceName;
            sourceSwitch = new ExtSourceSwitch(switchName, sourceSwitchDescription);
            traceSource = new ExtTraceSource(switchName, sourceSwitch);
        }

        /// <summary>
        /// Dispose all resources taken by this class
        /// </summary>
        /// <param name="disposing">True if call is coming from delete</param>
        /// <remarks>
        /// Redefine this to protect with if (!isDisposed) {...}
        /// </remarks>
        protected override void doDispose(bool disposing) {
            // Checked here because base.doDispose sets isDisposed. The trace source is released
            // once, after the base has released the timer.
            if (!isDisposed) {
                base.doDispose(disposing);
                if (traceSource != null) {
                    ((IDisposable)traceSource).Dispose();
                    traceSource = null;
                }
            }
        }

        /// <summary>
        /// Can be redefined to alter the default method "traceEvent" generation to the underlyng trace source
        /// </summary>
        /// <param name="eventType">See traceEvent method help of trace source object</param>
        /// <param name="id">See traceEvent method help of trace source object</param>
        /// <param name="message">See traceEvent method help of trace source object</param>
        protected virtual void TraceEventOnTraceSource(TraceEventType eventType, int id, string message) {
            traceSource.TraceEvent(eventType, id, message);
        }

        /// <summary>
        /// Send event trace with an ID relative to traceEventBaseID
        /// </summary>
        /// <param name="eventType">The precise event type</param>
        /// <param name="id">Event ID code</param>
        /// <param name="message">A custom message about the event</param>
        protected override void InternalTraceEvent(TraceEventType eventType, int id, string message) {
            // Event ids are offset by traceEventBaseID: with a base of 100, "Thread starting" is
            // logged as 102. The base ids are 1 Starting, 2 thread starting or re-starting, 3
            // Stopping, 4 end, 5 interrupted and 6 unhandled exception.
            TraceEventOnTraceSource(eventType, traceEventBaseID + id, message);
        }

        /// <summary>
        /// Get reference to trace source switch
        /// </summary>
        public ExtSourceSwitch SourceSwitch { get { return sourceSwitch; } }

        /// <summary>
        /// Returns te name of underlying trace source
        /// </summary>
        public string TraceSourceName { get { return (traceSource != null) ? traceSource.Name : null; } }

        /// <summary>
        /// An exception that carries another exception
        /// </summary>
        class CatchedAsyncException : ApplicationException {
            public CatchedAsyncException(string message, Exception innerException) : base(message, innerException) { }
        }
    }
    public static class UtilFuncs {
        /// <summary>
        /// Get main module file name (the main executable without path and without extension)
        /// </summary>
        public static string GetMainModuleFileNameWithoutExtension() {
            string retVal = Process.GetCurrentProcess().MainModule.FileName;
            retVal = Path.GetFileNameWithoutExtension(Path.GetFileName(retVal));
            // Strips a second extension, so "App.vshost.exe" gives "App", the same as "App.exe".
            if (Path.GetExtension(retVal).Equals(".vshost", StringComparison.InvariantCultureIgnoreCase)) {
                retVal = Path.GetFileNameWithoutExtension(retVal);
            }
            return retVal;
        }

        /// <summary>
        /// Gets the name of the common directory to store common application data for all users in the system
        /// </summary>
        /// <param name="allowCreateDirectory">Creare directory if does not exist</param>
        /// <remarks>
        /// The returned directory has the same name of the main executable file and it's placed in a directory
        /// so defined:
        /// - grabbed the main executable filename without extension (for example File from C:\Path\File.exe)
        /// - retrive the common application data path (for example C:\Documents and Settings\All Users\Application Data)
        /// - combine both elements to obtain the full path (for example C:\Documents and Settings\All Users\Application Data\File)
        /// </remarks>
        public static string GetCommonAppsDataPath(bool allowCreateDirectory) {
            string retVal = UtilFuncs.GetMainModuleFileNameWithoutExtension();

            // Returned directory has the same name of the main executable file D:\Path\FILE.EXT without extension,
            // so it is contained by ApplicationData standard directory
            retVal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), retVal);

            // When creation is not allowed, the path is returned even if the directory does not
            // exist.
            if (!Directory.Exists(retVal)) {
                if (allowCreateDirectory) Directory.CreateDirectory(retVal);
            }

            return retVal;
        }
        
    }

    //*******************************************************************************
    #region Public Enums

    /// <summary>
    /// An emum type that describes 64 bits of a bit variable
    /// </summary>
    [Flags]
    public enum Bits : ulong {
        /// <summary>
        /// The ulong base is needed for Bit_32 to Bit_63.
        /// </summary>
        None = 0x0000,
        Bit_0 = 0x0001, Bit_1 = 0x0002, Bit_2 = 0x0004, Bit_3 = 0x0008, Bit_4 = 0x0010, Bit_5 = 0x0020, Bit_6 = 0x0040, Bit_7 = 0x0080,
        Bit_8 = 0x0100, Bit_9 = 0x0200, Bit_10 = 0x0400, Bit_11 = 0x0800, Bit_12 = 0x1000, Bit_13 = 0x2000, Bit_14 = 0x4000, Bit_15 = 0x8000,
        Bit_16 = 0x00010000, Bit_17 = 0x00020000, Bit_18 = 0x00040000, Bit_19 = 0x00080000, Bit_20 = 0x00100000, Bit_21 = 0x00200000, Bit_22 = 0x00400000, Bit_23 = 0x00800000,
        Bit_24 = 0x01000000, Bit_25 = 0x02000000, Bit_26 = 0x04000000, Bit_27 = 0x08000000, Bit_28 = 0x10000000, Bit_29 = 0x20000000, Bit_30 = 0x40000000, Bit_31 = 0x80000000,
        Bit_32 = 0x0000000100000000, Bit_33 = 0x0000000200000000, Bit_34 = 0x0000000400000000, Bit_35 = 0x0000000800000000, Bit_36 = 0x0000001000000000, Bit_37 = 0x0000002000000000, Bit_38 = 0x0000004000000000, Bit_39 = 0x0000008000000000,
        Bit_40 = 0x0000010000000000, Bit_41 = 0x0000020000000000, Bit_42 = 0x0000040000000000, Bit_43 = 0x0000080000000000, Bit_44 = 0x0000100000000000, Bit_45 = 0x0000200000000000, Bit_46 = 0x0000400000000000, Bit_47 = 0x0000800000000000,
        Bit_48 = 0x0001000000000000, Bit_49 = 0x0002000000000000, Bit_50 = 0x0004000000000000, Bit_51 = 0x0008000000000000, Bit_52 = 0x0010000000000000, Bit_53 = 0x0020000000000000, Bit_54 = 0x0040000000000000, Bit_55 = 0x0080000000000000,
        Bit_56 = 0x0100000000000000, Bit_57 = 0x0200000000000000, Bit_58 = 0x0400000000000000, Bit_59 = 0x0800000000000000, Bit_60 = 0x1000000000000000, Bit_61 = 0x2000000000000000, Bit_62 = 0x4000000000000000, Bit_63 = 0x8000000000000000,
        /// <summary>
        /// Byte_n covers Bit_(8n) to Bit_(8n+7), Word_n covers Bit_(16n) to Bit_(16n+15) and
        /// DWord_n covers Bit_(32n) to Bit_(32n+31). Because these masks overlap the single bits,
        /// ToString of 0xFF gives "Byte_0" rather than the eight bit names.
        /// </summary>
        Byte_0 = 0x00000000000000FF, Byte_1 = 0x000000000000FF00, Byte_2 = 0x0000000000FF0000, Byte_3 = 0x00000000FF000000,
        Byte_4 = 0x000000FF00000000, Byte_5 = 0x0000FF0000000000, Byte_6 = 0x00FF000000000000, Byte_7 = 0xFF00000000000000,
        Word_0 = 0x000000000000FFFF, Word_1 = 0x00000000FFFF0000, Word_2 = 0x0000FFFF00000000, Word_3 = 0xFFFF000000000000,
        DWord_0 = 0x00000000FFFFFFFF, DWord_1 = 0xFFFFFFFF00000000,
        All = 0xFFFFFFFFFFFFFFFF
    }

    #endregion

    public delegate void TraceListenerInterceptionDelegate(object sender, string message, TraceEventType? eventType);

}
