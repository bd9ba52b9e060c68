// Stand-in for System.Printing (the Windows print spooler), which Mono lacks: only the members
// that Listener.ClearPrintQueue calls, for a spooler whose queues hold no stuck jobs.
using System.Collections.Generic;

namespace System.Printing
{
    public class LocalPrintServer
    {
        public PrintQueue GetPrintQueue(string printerName)
        {
            return new PrintQueue();
        }
    }

    public class PrintQueue
    {
        private readonly List<PrintSystemJobInfo> jobs = new List<PrintSystemJobInfo>();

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

        public void Cancel() { }
    }
}
