/*
 * Renders buffered trace lines as HTML list items and writes them to a stream as one unordered
 * list. The base class calls formatBuffLine as each line is stored, so the buffer already holds
 * finished markup. WriteHTMLToStream only wraps those lines in ul tags and encodes everything with
 * ConvHelper.IsoEncoding.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Web;
using System.IO;

namespace SOLRALOR.Basics
{
    public class HtmlBufferingTraceListener : TempBufferingTraceListener
    {
        #region Constructors
        public HtmlBufferingTraceListener(uint maxBufferedLines) : base(maxBufferedLines) { }

        public HtmlBufferingTraceListener(uint maxBufferedLines, string name) : base(maxBufferedLines, name) { }
        #endregion Constructors

        #region Implementation
        protected override string formatBuffLine(string message, TraceEventType? eventType)
        {
            string prefix;
            if (eventType.HasValue)
            {
                // The lower-cased event type name becomes the CSS class; for example, Warning
                // gives class="warning".
                prefix = "<li class=\"" + eventType.ToString().ToLowerInvariant() + "\">";
            }
            else
            {
                prefix = "<li>";
            }
            // The message is HTML-encoded first, so the br tags added afterwards stay real markup
            // and are not escaped.
            return prefix + "<span>" + HttpUtility.HtmlEncode(message).Replace("\n", "<br />") + "</span></li>";
        }

        public void WriteHTMLToStream(Stream strm)
        {
            byte[] data;
            var ie = ConvHelper.IsoEncoding;
            data = ie.GetBytes("<ul>");
            strm.Write(data, 0, data.Length);
            // The buffer's lock is held while its lines are written, so no line is added or
            // trimmed mid-output.
            lock (this.bufferedLines.SyncRoot)
            {
                for (int i = 0; i < this.bufferedLines.Count; i++)
                {
                    data = ie.GetBytes(this.bufferedLines[i]);
                    strm.Write(data, 0, data.Length);
                }

            }
            data = ie.GetBytes("</ul>");
            strm.Write(data, 0, data.Length);
        }
        #endregion Implementation
    }


}
