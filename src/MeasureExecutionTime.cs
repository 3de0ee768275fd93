using System;
using System.Diagnostics;

namespace PELDEBEX.Library.CommonLibrary
{
    /// <summary>Times its scope and writes "name: N ms" to the trace when disposed.</summary>
    public class MeasureExecutionTime : IDisposable
    {
        private readonly string name;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public MeasureExecutionTime(string name)
        {
            this.name = name;
        }

        public void Dispose()
        {
            stopwatch.Stop();
            Trace.WriteLine(string.Format("{0}: {1} ms", name, stopwatch.ElapsedMilliseconds));
        }
    }
}
