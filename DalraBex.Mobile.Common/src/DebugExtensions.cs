/*
 * Measures elapsed time for debugging. BeginTiming starts a Stopwatch, and EndTiming stops it and
 * writes "tag: elapsed" to the debug output.
 */
using System;
using System.Diagnostics;

namespace DalraBex.Mobile.Common
{
    public static class DebugExtensions
    {
        public static Stopwatch BeginTiming()
        {
            return Stopwatch.StartNew();
        }

        public static void EndTiming(this Stopwatch stopwatch, string tag)
        {
            stopwatch.Stop();

            Debug.WriteLine(
                String.Format(
                    "{0}: {1}",
                    tag,
                    TimeSpan.FromTicks(stopwatch.ElapsedTicks)
                )
            );
        }
    }
}
