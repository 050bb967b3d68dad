/*
 * Adapts System.Diagnostics.Stopwatch to IStopwatch; StartNew resets and restarts this same
 * instance through Restart instead of creating a new one.
 */
using System.Diagnostics;

namespace ValviRex.Extensions.Logging
{
    internal sealed class Stopwatch : System.Diagnostics.Stopwatch, IStopwatch
    {
        public Stopwatch()
        {
        }

        void IStopwatch.StartNew()
        {
            this.Restart();
        }

        void IStopwatch.Stop()
        {
            this.Stop();
        }

        long IStopwatch.ElapsedMilliseconds => this.ElapsedMilliseconds;
    }
}
