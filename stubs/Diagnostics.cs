// Stand-in for the maker's framework (namespace Telvovio.Diagnostics): not the real library, only
// the members the back end calls.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Telvovio.General;

namespace Telvovio.Diagnostics
{
    public static class GTelemetry
    {
        private static readonly ConcurrentDictionary<string, ActivitySource> Sources = new ConcurrentDictionary<string, ActivitySource>();

        /// <summary>The activity source named after the calling class.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ActivitySource CurrentClassTracer() => Sources.GetOrAdd(GLogManager.CallerClassName(2), name => new ActivitySource(name));
    }
}
