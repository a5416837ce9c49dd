// Stand-in for SM.Measurer, the metrics library, which no registry serves: histograms of the
// milliseconds that named steps take, kept in memory.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace SM.Measurer
{
    public interface IMeasurerProvider
    {
        /// <summary>
        /// Null when metrics are off; else a timer that adds its milliseconds to that name's
        /// histogram when disposed.
        /// </summary>
        IDisposable? GetHistogram(string name);
    }

    public class MeasurerProvider : IMeasurerProvider
    {
        private readonly bool _enabled;
        private readonly ConcurrentDictionary<string, ConcurrentBag<double>> _histograms = new();

        public MeasurerProvider(bool enabled)
        {
            _enabled = enabled;
        }

        public IDisposable? GetHistogram(string name)
            => _enabled ? new Timer(_histograms.GetOrAdd(name, _ => new ConcurrentBag<double>())) : null;

        private sealed class Timer : IDisposable
        {
            private readonly ConcurrentBag<double> _histogram;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

            public Timer(ConcurrentBag<double> histogram)
            {
                _histogram = histogram;
            }

            public void Dispose() => _histogram.Add(_stopwatch.Elapsed.TotalMilliseconds);
        }
    }
}
