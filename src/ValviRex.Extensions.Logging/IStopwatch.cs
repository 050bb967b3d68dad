/*
 * Declares a stopwatch contract with StartNew, Stop and elapsed milliseconds read back.
 */
namespace ValviRex.Extensions.Logging
{
    internal interface IStopwatch
    {
        void StartNew();

        void Stop();

        long ElapsedMilliseconds { get; }
    }
}
