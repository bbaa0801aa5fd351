/*
 * Keeps recent trace output as text lines in a bounded in-memory buffer instead of writing it out.
 * Each TraceData or TraceEvent override first asks the filter. It then builds one line from the
 * source, event type, id, payload and any TraceOutputOptions, and hands it to writeLineToBuffer.
 * That method formats the line through formatBuffLine, drops the oldest lines beyond
 * MaxBufferedLines, then raises OnInterception. Write collects partial text until WriteLine
 * flushes it. The buffer's SyncRoot is the one lock shared by writers, ClearBuffer and subclasses
 * that read the buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Threading;

namespace SOLRALOR.Basics
{
    public class TempBufferingTraceListener : TraceListener
    {
        public TempBufferingTraceListener(uint maxBufferedLines)
        {
            // RuleTraceFilter looks up a trace source by the event's source name and applies that
            // source's rule filter. If no source is found, it lets the event through.
            this.Filter = new RuleTraceFilter();
            this.maxBufferedLines = maxBufferedLines;
            this.bufferedLines = new StringCollection();
        }

        public TempBufferingTraceListener(uint maxBufferedLines, string name) : base(name)
        {
            this.Filter = new RuleTraceFilter();
            this.maxBufferedLines = maxBufferedLines;
            this.bufferedLines = new StringCollection();
        }

        /// <summary>
        /// Appends one "\nName=value" line per set TraceOutputOptions flag, in a fixed order. Stack
        /// entries are joined with dots, the same form ExtTraceSource.TestRuleFilter matches rules
        /// against.
        /// </summary>
        private void addOptionalLines(TraceEventCache eventCache, StringBuilder sb)
        {

            if ((this.TraceOutputOptions & TraceOptions.LogicalOperationStack) == TraceOptions.LogicalOperationStack)
            {
                sb.Append("\nLogicalOperationStack=");
                var stack = eventCache.LogicalOperationStack.ToArray();
                for (int i = 0; i < stack.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(".");
                    }
                    sb.Append(stack[i]);
                }
            }

            if ((this.TraceOutputOptions & TraceOptions.ProcessId) == TraceOptions.ProcessId)
            {
                sb.Append("\nProcessId=");
                sb.Append(eventCache.ProcessId);
            }

            if ((this.TraceOutputOptions & TraceOptions.ThreadId) == TraceOptions.ThreadId)
            {
                sb.Append("\nThreadId=");
                sb.Append(eventCache.ThreadId);
            }

            if ((this.TraceOutputOptions & TraceOptions.DateTime) == TraceOptions.DateTime)
            {
                sb.Append("\nDateTime=");
                // TraceEventCache.DateTime is UTC, so it is appended unchanged only when
                // DateTimeUTC is set; otherwise it is converted to local time.
                if (this.DateTimeUTC)
                    sb.Append(eventCache.DateTime);
                else
                    sb.Append(eventCache.DateTime.ToLocalTime());
            }

            if ((this.TraceOutputOptions & TraceOptions.Timestamp) == TraceOptions.Timestamp)
            {
                sb.Append("\nTimestamp=");
                sb.Append(eventCache.Timestamp);
            }

            if ((this.TraceOutputOptions & TraceOptions.Callstack) == TraceOptions.Callstack)
            {
                sb.Append("\nCallstack=");
                sb.Append(eventCache.Callstack);
            }
        }


        /// <summary>
        /// Holds text from Write calls that no WriteLine has ended yet; it is read and changed only
        /// under the buffer lock.
        /// </summary>
        protected string begunLine = string.Empty;
        /// <summary>
        /// Adding and trimming share one lock, so readers never see more than the limit. With a
        /// limit of 3 and 3 lines held, a fourth add removes index 0. With a limit of 0, nothing is
        /// kept, but the handler still runs. The handler gets the raw message, not the formatted
        /// line. It is called from a local copy of the field, so a concurrent unsubscribe cannot
        /// clear it between the null check and the call.
        /// </summary>
        protected virtual void writeLineToBuffer(string message, TraceEventType? eventType)
        {
            lock (this.bufferedLines.SyncRoot)
            {
                this.bufferedLines.Add(formatBuffLine(message, eventType));
                while (this.bufferedLines.Count > this.maxBufferedLines)
                {
                    this.bufferedLines.RemoveAt(0);
                }
            }
            var handler = this.onInterception;
            if (handler != null)
            {
                handler(this, message, eventType);
            }
        }

        /// <summary>
        /// Hook for subclasses to shape each stored line; the base class stores the message
        /// unchanged.
        /// </summary>
        protected virtual string formatBuffLine(string message, TraceEventType? eventType)
        {
            return message;
        }

        #region TraceListener Impl

        /// <summary>
        /// Reports true because the buffer and begunLine are touched only under the buffer lock,
        /// and subscribers are changed with compare-exchange.
        /// </summary>
        public override bool IsThreadSafe
        {
            get
            {
                return true;
            }
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            if ((this.Filter == null) ||this.Filter.ShouldTrace(eventCache, source, eventType, id, string.Empty, null, data, null))
            {
                var sb = new StringBuilder(source);
                sb.Append("[");
                sb.Append(eventType);
                sb.Append("]: (");
                sb.Append(id);
                sb.Append(")");
                // A null payload leaves out the Data line, so only the source, type and id remain.
                if (data != null)
                {
                    sb.Append("\nData=");
                    sb.Append(data);
                }


                if (this.TraceOutputOptions != TraceOptions.None)
                {
                    this.addOptionalLines(eventCache, sb);
                }

                this.writeLineToBuffer(sb.ToString(), eventType);
            }
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
        {
            if ((this.Filter == null) || this.Filter.ShouldTrace(eventCache, source, eventType, id, string.Empty, null, null, data))
            {
                var sb = new StringBuilder(source);
                sb.Append("[");
                sb.Append(eventType);
                sb.Append("]: (");
                sb.Append(id);
                sb.Append(")");
                // Each element gets its own indexed line; for example, two items give
                // "\nData[0]=a\nData[1]=b".
                for (int i = 0; i < data.Length; i++)
                {
                    sb.Append("\nData[");
                    sb.Append(i);
                    sb.Append("]=");
                    sb.Append(data[i]);
                }

                if (this.TraceOutputOptions != TraceOptions.None)
                {
                    this.addOptionalLines(eventCache, sb);
                }

                this.writeLineToBuffer(sb.ToString(), eventType);
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            if ((this.Filter == null) || this.Filter.ShouldTrace(eventCache, source, eventType, id, string.Empty, null, null, null))
            {
                StringBuilder sb = new StringBuilder(source);
                sb.Append("[");
                sb.Append(eventType);
                sb.Append("]: (");
                sb.Append(id);
                sb.Append(")");

                if (this.TraceOutputOptions != TraceOptions.None)
                {
                    this.addOptionalLines(eventCache, sb);
                }
                this.writeLineToBuffer(sb.ToString(), eventType);
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            if ((this.Filter == null) || this.Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
            {
                StringBuilder sb = new StringBuilder(source);
                // Unlike the other overloads, this one puts a space before the bracket and after
                // the id, then appends the message.
                sb.Append(" [");
                sb.Append(eventType);
                sb.Append("]: (");
                sb.Append(id);
                sb.Append(") ");
                sb.Append(message);

                if (this.TraceOutputOptions != TraceOptions.None)
                {
                    this.addOptionalLines(eventCache, sb);
                }
                this.writeLineToBuffer(sb.ToString(), eventType);
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // The filter is asked here with the raw format and again by the called overload with
            // the formatted text, so both checks must pass.
            if ((this.Filter == null) || this.Filter.ShouldTrace(eventCache, source, eventType, id, format, args, null, null))
            {
                this.TraceEvent(eventCache, source, eventType, id, string.Format(format, args));
            }
        }

        public override void Write(string message)
        {
            lock (this.bufferedLines.SyncRoot)
            {
                // Nothing reaches the buffer here; the text waits until the next WriteLine.
                begunLine += message;
            }
        }

        public override void WriteLine(string message)
        {
            lock (this.bufferedLines.SyncRoot)
            {
                // The pending Write text is prefixed to the message. Because no event type is
                // known, formatBuffLine receives null. begunLine is reset only after the add.
                this.writeLineToBuffer(begunLine + message, null);
                this.begunLine = string.Empty;
            }
        }

        #endregion TraceListener Impl

        #region public methods

        public void ClearBuffer()
        {
            lock (this.bufferedLines.SyncRoot)
            {
                // Only stored lines are removed; pending Write text in begunLine stays.
                this.bufferedLines.Clear();
            }
        }

        #endregion public methods

        #region Properties
        private uint maxBufferedLines;
        /// <summary>
        /// A smaller limit does not trim at once; the excess lines are dropped on the next add.
        /// </summary>
        public uint MaxBufferedLines
        {
            get
            {
                return maxBufferedLines;
            }
            set
            {
                maxBufferedLines = value;
            }
        }

        /// <summary>
        /// Its SyncRoot serves as the lock for begunLine as well as for the lines themselves.
        /// </summary>
        protected StringCollection bufferedLines;

        public bool DateTimeUTC { get; set; }
        #endregion Properties

        #region Events

        private TraceListenerInterceptionDelegate onInterception;


        /// <summary>
        /// Add and remove work without a lock. Each reads the current delegate, builds the combined
        /// or reduced one, and swaps it in only if the field is unchanged, retrying otherwise. This
        /// way concurrent subscribers cannot overwrite each other's change.
        /// </summary>
        public event TraceListenerInterceptionDelegate OnInterception
        {
            add
            {
                TraceListenerInterceptionDelegate oldValue, comparedValue;
                oldValue = this.onInterception;
                do
                {
                    comparedValue = oldValue;
                    oldValue = Interlocked.CompareExchange(ref this.onInterception, (TraceListenerInterceptionDelegate)Delegate.Combine(comparedValue, value), comparedValue);
                }
                while (oldValue != comparedValue);
            }
            remove
            {
                TraceListenerInterceptionDelegate oldValue, comparedValue;
                oldValue = this.onInterception;
                do
                {
                    comparedValue = oldValue;
                    oldValue = Interlocked.CompareExchange(ref this.onInterception, (TraceListenerInterceptionDelegate)Delegate.Remove(comparedValue, value), comparedValue);
                } while (oldValue != comparedValue);
            }
        }

        #endregion Events
    }
}
