using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;


namespace SOLRALOR.Basics
{
    /// <summary>
    /// extension für TraceSource, die zusätzlich nach Regeln filtert (siehe LoadRuleFilter / TestRuleFilter) und das "raw-Verbose" Flag
    /// des ExtSourceSwitch bereitstellt, welches besagt, dass nichtformatierte, unsanitisierte Binaer-Daten mittracet werden duerfen.
    /// Dies ist nur zum Debuggen vonnöten.
    /// </summary>
    public class ExtTraceSource : TraceSource, IDisposable
    {

        private bool isDisposed = false;
        internal int id;


        /// <summary>
        /// Replaces whatever listeners the base constructor set up with a copy of the global
        /// Trace.Listeners taken now; listeners added to Trace later are not picked up by this
        /// source.
        /// </summary>
        public ExtTraceSource(string name, ExtSourceSwitch sourceSwitch)
            : base(name)
        {
            this.Switch = sourceSwitch;
            this.Listeners.Clear();
            this.Listeners.AddRange(Trace.Listeners);
            // Registration makes the source findable by name, which RuleTraceFilter relies on to
            // apply its rules.
            ExtTraceSourceList.LockedAddOrReplace(this);
        }

        ~ExtTraceSource()
        {
            // Called from the finalizer, so it must touch no other managed objects beyond
            // unregistering from the list.
            doDispose(false);
        }

        private void doDispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                // The flag is set before removal so a second Dispose or the finalizer after
                // Dispose does nothing.
                this.isDisposed = true;
                ExtTraceSourceList.LockedRemove(this);
            }

        }


        public bool AllowTrace(TraceEventType traceEventType)
        {
            // Bitwise test of the event type against the switch level, e.g. level Warning
            // (Critical|Error|Warning) allows Error but not Information.
            return ((((int)this.Switch.Level & (int)traceEventType) != 0));

        }


        #region Filter

        /// <summary>
        /// Returns an array of strings that are contained in the filter 
        /// </summary>
        /// <returns></returns>
        public string[] GetRuleFilterLines()
        {
            string[] rulelines;
            // The list itself is the lock object, shared with LoadRuleFilter and TestRuleFilter,
            // so a reader never sees a half-loaded rule set.
            lock (ruleFilterItems)
            {
                rulelines = new string[ruleFilterItems.Count];
                for (int i = 0; i < this.ruleFilterItems.Count; i++)
                {
                    rulelines[i] = ruleFilterItems[i].ToString();
                }
            }
            return rulelines;
        }


        /// <summary>
        /// Load the filter from array of strings
        /// You ought to lock the instance of this class between individual calls LoadRuleFilter, TestRuleFilter calls!
        /// </summary>
        /// <param name="rulelines"></param>
        public void LoadRuleFilter(string[] rulelines)
        {
            RuleFilterItem curItem;
            lock (ruleFilterItems)
            {
                // Replaces all rules; a null array leaves the filter empty, which lets everything
                // through.
                ruleFilterItems.Clear();
                if (rulelines != null)
                {
                    foreach (string line in rulelines)
                    {
                        // Lines that fail the syntax check are dropped silently, so a bad line
                        // never raises an error here.
                        curItem = RuleFilterItem.itemFromString(line);
                        if (curItem != null)
                        {
                            ruleFilterItems.Add(curItem);
                        }
                    }
                }
            }


        }

        /// <summary>
        /// Test the filter with the information given. If the filterlist is empty, this method ALWAYS returns true.
        /// Otherwise it compares the given infos against the rules; the last matching rule determines if the given call may be passed or not.
        /// The presentation format in the UI will be defined by simple lines of
        /// +-Text* ==> include/exclude text and derived text like subcategories (Example: +System.Text* ==> System.Text.Regex will also be given)
        /// +-Text ==> include/exclude text with exact match only (Example: -System.Text ==> only System.Text itself will NOT be given)
        /// +-1234 ==> include/exclude event id "1234" (Example: -123456789 will prevent ANY output with this event id)
        /// </summary>
        /// <param name="logicalOperationStack"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool TestRuleFilter(Stack logicalOperationStack, int id)
        {
            bool result = true;
            bool? fRes;
            fRes = null;
            // The stack is turned into a string once per call, its entries joined with dots as
            // TempBufferingTraceListener prints them, and every string rule is matched against that text.
            string lop = string.Join(".", logicalOperationStack.ToArray());
            lock (ruleFilterItems)
            {
                for (int i = 0; i < this.ruleFilterItems.Count; i++)
                {
                    // No early exit: every rule is tested so the last matching one decides, e.g.
                    // "-*" then "+System*" passes only sources under System.
                    if ((fRes = ruleFilterItems[i].testFilter(lop, id)).HasValue)
                    {
                        result = fRes.Value;
                    }
                }
                return result;
            }
        }


        internal List<RuleFilterItem> ruleFilterItems = new List<RuleFilterItem>();

        internal class RuleFilterItem
        {
            private enum RuleFilterType
            {
                IncludeByInt,
                ExcludeByInt,
                IncludeByString,
                ExcludeByString,
            }
            private RuleFilterType filterType;
            private int intVal;
            private string strPattern;
            private bool strPatternExact;

            /// <summary>
            /// Accepts a sign followed by an identifier of up to ten dotted parts with an optional
            /// trailing dot and star, a lone star, or an event id of at most nine digits, so the
            /// number always fits in an int.
            /// </summary>
            private static Regex syntaxChecker = new Regex(@"^(\+|-)((([a-zA-Z]\w{0,49}(\.\w{1,50}){0,9}\.?\*?)|\*)|([0-9]{1,9}))$", RegexOptions.Singleline);

            internal static RuleFilterItem itemFromString(string s)
            {
                RuleFilterItem result = null;
                if (syntaxChecker.IsMatch(s))
                {
                    bool include = (s[0] == '+');
                    // The sign is stripped first; the next character then tells numeric rules from
                    // text rules.
                    s = s.Remove(0, 1);
                    result = new RuleFilterItem();
                    if (Char.IsNumber(s[0]))
                    {
                        result.intVal = Convert.ToInt32(s);
                        if (include)
                            result.filterType = RuleFilterType.IncludeByInt;
                        else
                            result.filterType = RuleFilterType.ExcludeByInt;
                    }
                    else
                    {
                        if (s.EndsWith("*"))
                        {
                            // A trailing star makes it a prefix rule; a lone "*" leaves an empty
                            // pattern, which matches every string.
                            s = s.Remove(s.Length - 1);
                        }
                        else
                        {
                            result.strPatternExact = true;
                        }
                        result.strPattern = s;
                        if (include)
                            result.filterType = RuleFilterType.IncludeByString;
                        else
                            result.filterType = RuleFilterType.ExcludeByString;
                    }
                }
                return result;
            }


            /// <summary>
            /// Returns null when the rule does not apply, so the caller keeps the result of earlier
            /// rules.
            /// </summary>
            internal bool? testFilter(string strval, int intval)
            {
                switch (filterType)
                {
                    case RuleFilterType.IncludeByInt:
                        if (intval == intVal) return true;
                        break;
                    case RuleFilterType.ExcludeByInt:
                        if (intval == intVal) return false;
                        break;
                    case RuleFilterType.IncludeByString:
                    case RuleFilterType.ExcludeByString:
                        if (strPatternExact)
                        {
                            // Text comparison ignores case, so "+system.text" and "+System.Text"
                            // act alike.
                            if (strval.Equals(strPattern, StringComparison.OrdinalIgnoreCase))
                                return filterType == RuleFilterType.IncludeByString;
                        }
                        else
                        {
                            if ((String.IsNullOrEmpty(strPattern) || (strval.StartsWith(strPattern, StringComparison.OrdinalIgnoreCase))))
                                return filterType == RuleFilterType.IncludeByString;
                        }
                        break;

                }
                return null;
            }

            /// <summary>
            /// Produces the same text form that itemFromString accepts, so GetRuleFilterLines
            /// output can be loaded back.
            /// </summary>
            public override string ToString()
            {
                switch (filterType)
                {
                    case RuleFilterType.IncludeByInt:
                        return "+" + intVal.ToString();
                    case RuleFilterType.ExcludeByInt:
                        return "-" + intVal.ToString();
                    case RuleFilterType.IncludeByString:
                        return "+" + strPattern + ((strPatternExact) ? string.Empty : "*");
                    case RuleFilterType.ExcludeByString:
                        return "-" + strPattern + ((strPatternExact) ? string.Empty : "*");
                }
                return string.Empty;
            }

        }


        #endregion Filter


        #region Properties

        /// <summary>
        /// gets the containing extended SourceSwitch
        /// </summary>
        public ExtSourceSwitch ExtSwitch
        {
            get
            {
                // Throws an invalid cast if Switch was later replaced by a plain SourceSwitch.
                return (ExtSourceSwitch)this.Switch;
            }
        }

        public int Id { get { return this.id; } }

        public bool IncludeRawVerbose
        {
            get
            {
                return ((ExtSourceSwitch)this.Switch).IncludeRawVerbose;
            }
        }

        #endregion Properties
        #region IDisposable interface implementation

        void IDisposable.Dispose()
        {
            this.doDispose(true); // go do disposal
            GC.SuppressFinalize(this); // we don't need finalize by GC
        }

        #endregion IDisposable interface implementation

    }


    /// <summary>
    /// Finds the source by name; events from sources not registered in the list are never blocked.
    /// </summary>
    internal class RuleTraceFilter : TraceFilter
    {
        public override bool ShouldTrace(TraceEventCache cache, string source, TraceEventType eventType, int id, string formatOrMessage, object[] args, object data1, object[] data)
        {
            ExtTraceSource s = ExtTraceSourceList.GetByName(source);
            if (s == null)
            {
                return true;
            }
            return s.TestRuleFilter(cache.LogicalOperationStack, id);
        }

    }
}
