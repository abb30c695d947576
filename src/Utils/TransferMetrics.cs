using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace EvlaTra.Launcher.Utils
{
    public sealed class TransferMetrics
    {
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        private readonly Queue<(long bytes, long ms)> _samples = new();
        private long _last;

        // 3–5 second rolling average window
        private const int WindowMs = 4000;

        public (double bps, TimeSpan eta) Update(long sofar, long total)
        {
            var now = _sw.ElapsedMilliseconds;
            // Each call records only the growth since the previous call, so sofar must never
            // decrease; a reset of the transfer needs a new instance.
            var delta = sofar - _last; _last = sofar;
            _samples.Enqueue((delta, now));

            while (_samples.Count > 0 && now - _samples.Peek().ms > WindowMs) _samples.Dequeue();

            // The window starts at the oldest kept sample. Its bytes arrived before that moment,
            // so they are left out; with one sample the rate is 0 and dt is lifted to 1 ms.
            long bytes = 0; long t0 = _samples.Count > 0 ? _samples.Peek().ms : now;
            foreach (var s in _samples) bytes += s.bytes;
            bytes -= _samples.Peek().bytes;
            var dt = Math.Max(1, now - t0);
            // Example: 8 MB received across 4000 ms gives 2,097,152 bytes per second.
            double bps = bytes * 1000.0 / dt;

            var eta = TimeSpan.Zero;
            // ETA stays zero when the total is unknown or the rate is at most one byte per second.
            if (total > 0 && bps > 1)
                eta = TimeSpan.FromSeconds((total - sofar) / bps);

            return (bps, eta);
        }
    }
}
