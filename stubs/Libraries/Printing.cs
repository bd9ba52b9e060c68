// Stand-in for System.Printing (the Windows print spooler), which Mono lacks: only the members
// that Listener.ClearPrintQueue calls, for a spooler whose queues hold no stuck jobs.
using System.Collections.Generic;

namespace System.Printing
{
    public class LocalPrintServer : IDisposable
    {
        public void Dispose() { }

        public PrintQueue GetPrintQueue(string printerName)
        {
            return new PrintQueue();
        }
    }

    public class PrintQueue : IDisposable
    {
        private readonly List<PrintSystemJobInfo> jobs = new List<PrintSystemJobInfo>();

        public void Dispose() { }

        public int NumberOfJobs => jobs.Count;

        public void Refresh() { }

        public IEnumerable<PrintSystemJobInfo> GetPrintJobInfoCollection()
        {
            return jobs;
        }
    }

    public class PrintSystemJobInfo
    {
        public int JobIdentifier { get; set; }

        public DateTime TimeJobSubmitted { get; set; }

        public void Cancel() { }
    }
}
