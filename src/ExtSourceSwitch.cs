using System;
using System.Diagnostics;

namespace SOLRALOR.Basics
{
    /// <summary>
    /// SourceSwitch of an ExtTraceSource that also keeps its description and carries the "raw-Verbose" flag.
    /// </summary>
    public class ExtSourceSwitch : SourceSwitch
    {
        private string description;

        public ExtSourceSwitch(string name, string description)
            : base(name)
        {
            this.description = description;
        }

        /// <summary>
        /// The description given to the constructor; SourceSwitch's constructors take none.
        /// </summary>
        public new string Description { get { return this.description; } }

        /// <summary>
        /// True when unformatted, unsanitised binary data may be traced; false until set.
        /// </summary>
        public bool IncludeRawVerbose { get; set; }
    }
}
