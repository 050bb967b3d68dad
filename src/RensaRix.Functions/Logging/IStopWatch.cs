/*
 * Declares a stopwatch contract: start, stop, and read elapsed milliseconds.
 */
namespace ValviRex.Extensions.Logging;

internal interface IStopWatch
{
    void Start();

    void Stop();

    long ElapsedMilliseconds { get; }
}
