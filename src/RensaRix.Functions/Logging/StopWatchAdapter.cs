/*
 * Exposes Stopwatch's start, stop and elapsed milliseconds through the IStopWatch interface
 * members.
 */
namespace ValviRex.Extensions.Logging;

using System.Diagnostics;

internal sealed class StopWatchAdapter : Stopwatch, IStopWatch
{
    public new long ElapsedMilliseconds => base.ElapsedMilliseconds;

    public new void Start() => base.Start();

    public new void Stop() => base.Stop();
}
