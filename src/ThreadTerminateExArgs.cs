/*
 * Event data for a thread's end: whether it was interrupted, the exception caught if any, and a
 * restart flag that handlers can change.
 */
using System;


namespace SOLRALOR.Basics
{
    /// <summary>
    /// Eventargs for thread termination exception
    /// </summary>
    public class ThreadTerminateExArgs : EventArgs
    {
        private bool onInterruption;
        private Exception exceptionCaught;
        private bool restarting;

        public ThreadTerminateExArgs(bool onInterruption, Exception exceptionCaught, bool restarting)
        {
            this.onInterruption = onInterruption;
            this.exceptionCaught = exceptionCaught;
            this.restarting = restarting;
        }

        public bool OnInterruption { get { return this.onInterruption; } }
        public Exception ExceptionCaught { get { return this.exceptionCaught; } }
        /// <summary>
        /// Derived from the exception, so it is true exactly when a non-null exception was passed
        /// in.
        /// </summary>
        public bool OnException { get { return this.exceptionCaught != null; } }
        /// <summary>
        /// The only settable property, so a handler can overwrite the value passed to the
        /// constructor.
        /// </summary>
        public bool Restarting { get { return this.restarting; } set { this.restarting = value; } }
    }

}
