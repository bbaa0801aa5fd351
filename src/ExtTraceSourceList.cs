using System;
using System.Collections.Generic;

namespace SOLRALOR.Basics
{
    /// <summary>
    /// Holds the live ExtTraceSources by name, so RuleTraceFilter can find the rules of a source.
    /// The references are weak, so a source that is never disposed can still be finalized.
    /// </summary>
    internal static class ExtTraceSourceList
    {
        private static Dictionary<string, WeakReference<ExtTraceSource>> sources = new Dictionary<string, WeakReference<ExtTraceSource>>();
        private static int lastId;

        internal static void LockedAddOrReplace(ExtTraceSource source)
        {
            lock (sources)
            {
                source.id = ++lastId;
                sources[source.Name] = new WeakReference<ExtTraceSource>(source);
            }
        }

        internal static void LockedRemove(ExtTraceSource source)
        {
            lock (sources)
            {
                WeakReference<ExtTraceSource> held;
                ExtTraceSource target;
                // A source that has since replaced this one under the same name stays.
                if (sources.TryGetValue(source.Name, out held) && (!held.TryGetTarget(out target) || target == source))
                {
                    sources.Remove(source.Name);
                }
            }
        }

        internal static ExtTraceSource GetByName(string name)
        {
            lock (sources)
            {
                WeakReference<ExtTraceSource> held;
                ExtTraceSource target;
                if (sources.TryGetValue(name, out held) && held.TryGetTarget(out target))
                {
                    return target;
                }
                return null;
            }
        }
    }
}
