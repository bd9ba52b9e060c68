/*
 * Runs a small local HTTP service inside a WinForms window and turns header-tagged requests into
 * print jobs or card-terminal payment calls. The constructor starts a background accept loop and a
 * dedup cleanup thread. Each accepted request goes to ListenerCallback, which picks one branch by
 * which request header is non-empty and always answers with JSON and HTTP 200. Sticker and receipt
 * requests are not printed during the request: they become PrintJob objects on a per-printer,
 * per-type ConcurrentQueue, and one lazily started worker thread per queue drains it in FIFO order
 * with a TTL check and a pause between jobs. Payment branches call the TDB, Golomt and Databank
 * helpers, record the payment through Api, and keep the last paid sale in a static field so a
 * repeated request can be answered without charging again.
 */
using DevExpress.XtraReports.UI;
using Newtonsoft.Json;
using PosConfigs;
using System;
using System.Drawing;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Printing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Melnelin.Local.Client
{
    /// <summary>
    /// Form whose only visible content is a status label; the real work runs on background threads
    /// started from the constructor, and the queue, processor and dedup dictionaries are static, so
    /// every instance in the process shares them.
    /// </summary>
    public class Listener : Form
    {
        /// <summary>
        /// Created and started on the accept thread in Init, then read from thread-pool callbacks
        /// in ListenerCallback.
        /// </summary>
        private HttpListener _listener;
        /// <summary>
        /// Loop flag for the accept loop, every queue worker and the dedup cleanup; it is set true
        /// in the constructor, and each of those loops ends once it is false.
        /// </summary>
        private bool _runThread;
        /// <summary>
        /// Holds the sale fetched after a successful Golomt or purchaseKhaan payment and is shared
        /// by all requests; a repeated purchase for the same sale id with orderStatus 5 or more
        /// returns success without calling the terminal again.
        /// </summary>
        public static MemberSale lastSale;
        private IContainer components = null;
        private Label label1;

        // ================================================================
        // PERSISTENT PRINTER QUEUES (Dictionary of Queues)
        // Each printer gets its own ConcurrentQueue + worker thread
        // Lazy creation on first job; threads stay alive forever
        // ================================================================
        private static ConcurrentDictionary<string, ConcurrentQueue<PrintJob>> _printerQueues
            = new ConcurrentDictionary<string, ConcurrentQueue<PrintJob>>();
        /// <summary>
        /// Records which queue keys already have a live worker thread; the entry is added before
        /// the thread starts and removed only when that thread leaves its loop.
        /// </summary>
        private static ConcurrentDictionary<string, bool> _printerProcessors
            = new ConcurrentDictionary<string, bool>();

        // ================================================================
        // DEDUP CACHE (Idempotency) — prevents duplicate/retry printing
        // Key = "{orderNumber}_{page}", Value = timestamp when queued
        // If order arrives within dedup window → silently skip
        // ================================================================
        private static ConcurrentDictionary<string, DateTime> _recentStickerJobs
            = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// With this 10 second window, order 1234 page 2 queued at 12:00:00 and sent again at
        /// 12:00:04 is skipped, while a resend at 12:00:11 is accepted and re-stamped.
        /// </summary>
        private static readonly TimeSpan StickerDedupWindow = TimeSpan.FromSeconds(10);

        // ================================================================
        // TTL for jobs in queue — discard if older than this
        // Prevents: printer off → queue fills → all pages print at once on turn on
        // ================================================================
        private static readonly TimeSpan JobTtl = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Print job structure for queue
        /// </summary>
        private class PrintJob
        {
            public string Type { get; set; }           // "sticker" or "receipt"
            public string PrinterName { get; set; }
            public string QueueKey { get; set; }       // Full queue key (printer::jobType)
            /// <summary>
            /// The worker casts this with "as" to the type that matches Type; a mismatch or a null
            /// value prints nothing and raises no error.
            /// </summary>
            public object Data { get; set; }           // StickerData or Sale
            public bool NoVat { get; set; }            // For receipt printing
            /// <summary>
            /// Local time, compared with DateTime.Now by the worker's TTL check.
            /// </summary>
            public DateTime QueuedAt { get; set; }     // For TTL check
            /// <summary>
            /// The first 8 characters of a new Guid string; short enough for log lines but not
            /// guaranteed unique.
            /// </summary>
            public string JobId { get; set; }          // Unique ID for logging
        }

        /// <summary>
        /// Generate queue key from printer name and job type
        /// Key = "{PrinterName}::{JobType}"
        /// </summary>
        private static string MakeQueueKey(string printerName, string jobType)
        {
            // Example: printer "Pos80" with "sticker" gives "Pos80::sticker". Stickers and
            // receipts for one printer therefore get separate queues and separate worker threads,
            // so the two kinds can reach the same device at once and keep order only within their
            // own kind.
            return $"{printerName}::{jobType}";
        }

        /// <summary>
        /// Start processor thread for a specific printer+jobType queue.
        /// Uses TryAdd (atomic) to prevent double-creation of threads.
        /// </summary>
        private void StartPrinterProcessor(string queueKey)
        {
            // TryAdd succeeds for only one caller per key, so concurrent enqueues for a new key
            // start a single thread; later calls find the key and do nothing while that worker
            // lives.
            if (_printerProcessors.TryAdd(queueKey, true))
            {
                // A background thread never keeps the process alive; the thread name carries the
                // queue key so it can be told apart while debugging.
                Thread processorThread = new Thread(() => ProcessPrinterQueue(queueKey))
                {
                    IsBackground = true,
                    Name = $"PrintProc-{queueKey}"
                };
                processorThread.Start();
                PrintLogger.Info(queueKey, $"Started processor for queue: {queueKey}");
            }
        }

        /// <summary>
        /// Persistent processor thread — runs while the service runs, 100ms poll loop.
        /// Dequeues jobs FIFO, enforces TTL, prints, sleeps 300ms between jobs.
        /// </summary>
        private void ProcessPrinterQueue(string queueKey)
        {
            // One job is taken per pass; the queue is polled rather than waited on, so an idle
            // worker wakes every 100 ms.
            PrintLogger.Info(queueKey, "Processor thread started");

            while (_runThread)
            {
                try
                {
                    // EnqueuePrintJob creates the queue before it starts the worker, so the
                    // missing-key branch below is only a guarded wait.
                    if (_printerQueues.TryGetValue(queueKey, out var queue))
                    {
                        if (queue.TryDequeue(out var job))
                        {
                            // ===== TTL CHECK: discard stale jobs =====
                            if (DateTime.Now - job.QueuedAt > JobTtl)
                            {
                                // Example: a job queued at 10:00 and dequeued at 10:06 is 6
                                // minutes old, above the 5 minute JobTtl, so it is logged as "6min
                                // ago" and dropped. The continue skips the 300 ms pause, so a
                                // backlog of stale jobs drains quickly.
                                PrintLogger.Warn(job.PrinterName,
                                    $"⚠ Job {job.JobId} expired (queued {(int)(DateTime.Now - job.QueuedAt).TotalMinutes}min ago), discarding.");
                                continue;
                            }

                            try
                            {
                                Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{queueKey}] Processing job {job.JobId}: Type={job.Type}");

                                // Process the job based on type
                                if (job.Type == "sticker")
                                {
                                    StickerData stickerData = job.Data as StickerData;
                                    if (stickerData != null)
                                    {
                                        // PrintSticker blocks this worker until the DevExpress
                                        // print call returns, so jobs in one queue never overlap.
                                        PrintSticker(stickerData, job.PrinterName);
                                        PrintLogger.Success(job.PrinterName,
                                            $"✓ Sticker printed: Order #{stickerData.OrderNumber}, Page {stickerData.CurrentPage}/{stickerData.TotalPages}");
                                    }
                                }
                                else if (job.Type == "receipt")
                                {
                                    // Before any copy is printed, ClearPrintQueue cancels spooler
                                    // jobs on that printer that are older than JobTtl; this runs
                                    // once per receipt job, not once per copy.
                                    Sale sale = job.Data as Sale;
                                    if (sale != null)
                                    {
                                        // Clear stuck jobs before first receipt print
                                        ClearPrintQueue(job.PrinterName);

                                        // Print multiple copies
                                        for (int i = 0; i < sale.printCount; i++)
                                        {
                                            // Copies print back to back with no pause, and only
                                            // the first one passes isFirst true. A printCount of
                                            // zero or less prints nothing, but the success line
                                            // below is still logged.
                                            PrintReceipt(sale, job.PrinterName, i == 0, job.NoVat);
                                        }
                                        PrintLogger.Success(job.PrinterName,
                                            $"✓ Receipt printed: {sale.printCount} copies");
                                    }
                                }

                                // Mechanical delay: 300ms between jobs
                                Thread.Sleep(300);
                            }
                            catch (Exception ex)
                            {
                                // A failure in either print path ends here: the job is logged and
                                // sent to RequestLogMo, then dropped with no retry and no 300 ms
                                // pause, and the loop moves on to the next job.
                                PrintLogger.Error(job.PrinterName,
                                    $"✗ Print job {job.JobId} failed: {ex.Message}", ex);
                                RequestLogMo.request(ex.Message + job.Data?.ToString(), null, job.PrinterName);
                            }
                        }
                        else
                        {
                            // Queue empty — wait 100ms (persistent poll, don't exit)
                            Thread.Sleep(100);
                        }
                    }
                    else
                    {
                        // Queue key not found, wait and retry
                        Thread.Sleep(100);
                    }
                }
                catch (Exception ex)
                {
                    PrintLogger.Error(queueKey, $"✗ Queue processor error: {ex.Message}", ex);
                    // Errors outside a single job back off for one second so a repeating fault
                    // does not spin the loop.
                    Thread.Sleep(1000);
                }
            }

            // Only exits when service stops (_runThread = false)
            _printerProcessors.TryRemove(queueKey, out _);
            // The marker was removed just above, so StartPrinterProcessor can start a fresh worker
            // for this key if a job is enqueued later.
            PrintLogger.Info(queueKey, "Processor thread stopped");
        }

        /// <summary>
        /// Enqueue a print job for the specific printer queue.
        /// Lazy creation: new ConcurrentQueue + processor thread on first use.
        /// </summary>
        private void EnqueuePrintJob(PrintJob job)
        {
            // GetOrAdd makes the queue on first use. The job is enqueued before the worker starts,
            // so a new worker finds it on its first pass.
            var queue = _printerQueues.GetOrAdd(job.QueueKey, _ => new ConcurrentQueue<PrintJob>());
            queue.Enqueue(job);

            // Called for every job; after the first call it does nothing unless the worker for
            // this key has exited.
            StartPrinterProcessor(job.QueueKey);
        }

        /// <summary>
        /// IDEMPOTENCY: prevents duplicate/retry printing.
        /// Returns true if the same order page was queued within the dedup window;
        /// otherwise records it and returns false.
        /// </summary>
        private bool IsDuplicateStickerJob(StickerData stickerData)
        {
            // Example: OrderNumber 1234 and CurrentPage 2 give "1234_2". TotalPages is not part of
            // the key, so the same page number of a different page count still counts as a
            // duplicate.
            var key = $"{stickerData.OrderNumber}_{stickerData.CurrentPage}";

            // Check and record under one lock, so two requests at once can't both pass
            lock (_recentStickerJobs)
            {
                // The lock is taken on the dictionary object itself; CleanupDedupCache removes
                // entries without taking it, which ConcurrentDictionary allows.
                if (_recentStickerJobs.TryGetValue(key, out var queuedAt) &&
                    DateTime.Now - queuedAt < StickerDedupWindow)
                {
                    PrintLogger.Warn("DEDUP",
                        $"Duplicate sticker ignored: Order #{stickerData.OrderNumber} page {stickerData.CurrentPage} " +
                        $"(already queued {(DateTime.Now - queuedAt).TotalSeconds:F1}s ago)");
                    return true;
                }

                // First time
                _recentStickerJobs[key] = DateTime.Now;
                // The timestamp is stored when the job is accepted, not when it prints, so the
                // window counts from queueing.
                return false;
            }
        }

        /// <summary>
        /// DEDUP CACHE CLEANUP: Periodic cleanup of stale dedup entries
        /// (runs every 60s, removes entries older than 2x dedup window)
        /// </summary>
        private void CleanupDedupCache()
        {
            // Entries older than twice the window, 20 seconds, can no longer block a request, so
            // removing them only bounds memory. With the 60 second sleep, an entry lives roughly
            // 20 to 80 seconds.
            while (_runThread)
            {
                // The sleep comes first, so the first sweep runs a minute after startup and the
                // loop flag is checked only once a minute.
                Thread.Sleep(60000);
                try
                {
                    var cutoff = DateTime.Now - TimeSpan.FromTicks(StickerDedupWindow.Ticks * 2);
                    // ToList takes a snapshot of the matching keys, so removal does not modify the
                    // dictionary while it is being enumerated.
                    var keysToRemove = _recentStickerJobs
                        .Where(kv => kv.Value < cutoff)
                        .Select(kv => kv.Key)
                        .ToList();

                    foreach (var key in keysToRemove)
                    {
                        _recentStickerJobs.TryRemove(key, out _);
                    }

                    if (keysToRemove.Count > 0)
                    {
                        PrintLogger.Info("DEDUP", $"Cleaned {keysToRemove.Count} stale dedup entries");
                    }
                }
                catch { /* Ignore cleanup errors */ }
            }
        }

        /// <summary>
        /// Builds the form, then starts the accept loop and the cleanup loop on their own
        /// background threads so the UI thread stays free.
        /// </summary>
        public Listener()
        {
            InitializeComponent();

            // Set before either thread starts, because both loops test it on entry.
            _runThread = true;
            ThreadStart listenerStart = new ThreadStart(Init);
            // Background, so closing the window ends the process and frees the port
            new Thread(listenerStart) { IsBackground = true }.Start();

            // ================================================================
            // DEDUP CACHE CLEANUP TASK — runs every 60s
            // ================================================================
            Thread cleanupThread = new Thread(CleanupDedupCache)
            {
                IsBackground = true
            };
            // Also a background thread, so it ends with the process when the window closes.
            cleanupThread.Start();

        }

        /// <summary>
        /// Runs on the accept thread, so a failure to register the prefix or start the listener is
        /// raised there and not in the constructor.
        /// </summary>
        private void Init()
        {
            this._listener = new HttpListener();
            this._listener.Prefixes.Add("http://localhost:8888/");
            // No Windows authentication is requested; the credentials used later arrive as plain
            // request headers.
            this._listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
            this._listener.Start();

            // Each pass hands off one incoming request to ListenerCallback.
            while (this._runThread)
            {
                this.ProcessRequest();
            }
        }

        private void ProcessRequest()
        {
            // BeginGetContext runs ListenerCallback on a pool thread, and WaitOne returns once a
            // request has been accepted. The loop then posts the next accept while earlier
            // callbacks may still be running, so requests can be handled concurrently.
            this._listener.BeginGetContext(new AsyncCallback(this.ListenerCallback), (object)this._listener).AsyncWaitHandle.WaitOne();

        }

        private void ListenerCallback(IAsyncResult result)
        {
            // EndGetContext completes the accept that ProcessRequest started. Status 200 is set up
            // front and never changed, so errors are reported only inside the JSON body.
            var context = _listener.EndGetContext(result);
            context.Response.StatusCode = 200;
            context.Response.StatusDescription = "OK";
            string body = string.Empty;
            // The printer default gives the outer catch a name to log even when no print header
            // was sent; novat stays "false" unless a Novat header is present.
            string printer = "Pos80";
            string novat = "false";
            try
            {
                // The whole body is read as UTF-8 before any branch runs, so every branch can use
                // it.
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();

                // These static Api fields are overwritten on every request, including print
                // requests, and concurrent requests share them.
                Api.username = context.Request.Headers["username"];
                Api.password = context.Request.Headers["password"];

                #region Get Print Sticker

                // The sticker branch is tested first and always returns, so a request that also
                // carries payment or print headers is handled only as a sticker.
                if (string.Concat(context.Request.Headers["PrintSticker"]) != string.Empty)
                {
                    printer = context.Request.Headers["PrintSticker"].ToString();

                    try
                    {
                        if (!string.IsNullOrEmpty(body))
                        {
                            // Deserialize sticker data from request
                            var stickerData = JsonConvert.DeserializeObject<StickerData>(body);

                            // ================================================================
                            // IDEMPOTENCY: prevent duplicate/retry printing
                            // ================================================================
                            if (IsDuplicateStickerJob(stickerData))
                            {
                                // A duplicate is answered with the normal success wrapper and an
                                // inner Success of false with Message "duplicate", so a retrying
                                // client sees a completed call.
                                SendResponse(context.Response,
                                    MyResult.success(true, "", new { Success = false, Message = "duplicate", JobId = (string)null }).toString());
                                return; // Already queued/printed → safeguard returns 200
                            }

                            // ================================================================
                            // NEW ARCHITECTURE: Enqueue print job (persistent FIFO)
                            // ================================================================
                            string queueKey = MakeQueueKey(printer, "sticker");

                            // Nothing is printed here. The job is queued and the reply goes back
                            // at once with its id; whether it actually printed shows only in the
                            // logs.
                            var job = new PrintJob
                            {
                                JobId = Guid.NewGuid().ToString().Substring(0, 8),
                                Type = "sticker",
                                PrinterName = printer,
                                QueueKey = queueKey,
                                Data = stickerData,
                                QueuedAt = DateTime.Now
                            };

                            EnqueuePrintJob(job);
                            // The count is read after the enqueue, so it may already exclude jobs
                            // the worker has taken or include jobs from other requests; it is
                            // informational only.
                            int queueSize = _printerQueues.TryGetValue(queueKey, out var q) ? q.Count : 0;
                            PrintLogger.Info(printer,
                                $"Sticker queued: Job {job.JobId}, Order #{stickerData.OrderNumber} page {stickerData.CurrentPage}/{stickerData.TotalPages}, Queue size: {queueSize}");

                            SendResponse(context.Response, MyResult.success(true, "", new { Success = true, Message = job.JobId, QueueSize = queueSize }).toString());
                        }
                        else
                        {
                            SendResponse(context.Response, MyResult.error(false, "Empty sticker data").toString());
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Deserialization and queueing errors end here with an error body, so the
                        // outer catch is not reached.
                        RequestLogMo.request(ex.Message, null, printer);
                        SendResponse(context.Response, MyResult.error( false, ex.Message).toString());
                        return; // If sticker printing fails, don't proseed with other operations:
                    }
                }

                #endregion


                #region TDB

                // The payment, print, version and settlement branches form one else-if chain, so
                // only the first matching header runs.
                if (string.Concat(context.Request.Headers["purchaseTDB"]) != string.Empty)
                {
                    // The token is fetched once, when it is first needed, and later requests reuse
                    // it.
                    if (Api.token == null) Api.setToken();
                    TDB.devport = context.Request.Headers["devport"];
                    string saleId = context.Request.Headers["saleId"].ToString();
                    // Each Parse throws on a missing or malformed header, and the outer catch
                    // turns that into an error reply; float.Parse and double.Parse follow the
                    // current culture's number format.
                    int paymentType = int.Parse(context.Request.Headers["paymentType"]);
                    var res = TDB.Purchase(float.Parse(context.Request.Headers["amount"]), saleId);
                    var success = true;
                    var msg = TDBResp.getMessage(res.code, res.message);
                    // Codes are compared after trimming. "0" or "95" counts as success and records
                    // the payment through MemberSalePay with the amount the terminal returned;
                    // "94" runs TDB.Settlement and reports failure; any other code reports
                    // failure. The message is built from the code before this check.
                    if (res.code.Trim() == "0" || res.code.Trim() == "95")
                    {
                        success = true;
                        Api.MemberSalePay(saleId, res.amount, paymentType, true);
                    }
                    else if (res.code.Trim() == "94")
                    {
                        TDB.Settlement();
                        success = false;
                    }
                    else
                        success = false;

                    SendResponse(context.Response, MyResult.success(success, msg, res).toString());

                }
                else if (string.Concat(context.Request.Headers["purchaseGolomt"]) != string.Empty)
                {
                    if (Api.token == null) Api.setToken();
                    Golomt.terminalId = context.Request.Headers["terminalId"].ToString();
                    string saleId = context.Request.Headers["saleId"].ToString();
                    int paymentType = int.Parse(context.Request.Headers["paymentType"]);
                    var amount = double.Parse(context.Request.Headers["amount"]);
                    // Repeat guard: if the cached lastSale has this id and orderStatus 5 or more,
                    // the reply is success with no data and the terminal is not called. The TDB
                    // branch never updates lastSale, so this guard covers only this branch and
                    // purchaseKhaan.
                    if (lastSale != null && (lastSale.id.ToString() == saleId && lastSale.orderStatus >= 5))
                    {
                        SendResponse(context.Response, MyResult.success(true, "", null).toString());
                        return;
                    }
                    var res = Golomt.Purchase(amount, saleId);

                    var success = true;

                    // Only status 1 counts as success. lastSale is refreshed only when both
                    // MemberSalePay and MemberSaleGet succeed.
                    if (res.status == 1)
                    {
                        success = true;

                        if (Api.MemberSalePay(saleId, res.amountToDouble, paymentType, true).status)
                        {
                            var result = Api.MemberSaleGet(saleId);

                            if (result.status)
                            {
                                lastSale = JsonConvert.DeserializeObject<MemberSale>(result.data.ToString());
                            }
                        }
                    }
                    else
                        success = false;

                    SendResponse(context.Response, MyResult.success(success, res.TextResponse, res).toString());

                }
                else if (string.Concat(context.Request.Headers["getLastTransactionKhaan"]) != string.Empty)
                {

                    var result = Databank.GetLastTransaction();

                    SendResponse(context.Response, result.toString());

                }
                else if (string.Concat(context.Request.Headers["purchaseKhaan"]) != string.Empty)
                {
                    // This branch sets Golomt.terminalId from the terminalId header; the Databank
                    // calls below use the port header instead.
                    MyResult result = new MyResult();
                    if (Api.token == null) Api.setToken();
                    Golomt.terminalId = context.Request.Headers["terminalId"].ToString();
                    string saleId = context.Request.Headers["saleId"].ToString();
                    string saleNo = context.Request.Headers["saleNo"].ToString();
                    string port = context.Request.Headers["port"].ToString();

                    int paymentType = int.Parse(context.Request.Headers["paymentType"]);
                    var amount = double.Parse(context.Request.Headers["amount"]);

                    //Ping Check:
                    var ping = Databank.PingCheck(port);
                    // An unreachable device throws, so the outer catch logs the error and replies
                    // with the message followed by the port.
                    if (!ping.status) throw new Exception(ping.message+ " --"+port);

                    // The repeat guard is checked after the ping, so even a repeated request needs
                    // the device to answer.
                    if (lastSale != null && (lastSale.id.ToString() == saleId && lastSale.orderStatus >= 5))
                    {
                        SendResponse(context.Response, MyResult.success(true, "" ,null).toString());
                        return;
                    }

                    // The amount goes to the terminal as text formatted in the current culture. On
                    // success, result.data holds the charged amount, which is parsed back to
                    // double for MemberSalePay.
                    result = Databank.Purchase(amount.ToString(), saleId, saleNo);

                    if (result.status)
                    {
                        result = Api.MemberSalePay(saleId, double.Parse(result.data.ToString()), paymentType, true);
                        if (result.status)
                        {
                            var _result = Api.MemberSaleGet(saleId);

                            if (_result.status)
                            {
                                lastSale = JsonConvert.DeserializeObject<MemberSale>(_result.data.ToString());
                            }
                            SendResponse(context.Response, MyResult.success(true, "Амжилттай", null).toString());
                        }
                        else
                        {
                            
                            // The terminal charge succeeded but recording it failed, so the reply
                            // is an error wrapper; a terminal failure below instead returns a
                            // success wrapper with status false and the whole result.
                            SendResponse(context.Response, MyResult.error(false, result.message).toString());
                        }
                    }
                    else
                    {
                        
                        SendResponse(context.Response, MyResult.success(false, result.message, result).toString());
                    }
                }
                else if (string.Concat(context.Request.Headers["settlementGolomt"]) != string.Empty)
                {
                    // Settles whichever terminal id the header names and returns the helper's
                    // result as it stands.
                    Golomt.terminalId = context.Request.Headers["terminalId"].ToString();
                    var res = Golomt.Settlement();
                    SendResponse(context.Response, res.toString());

                }
                #endregion

                #region Get Print
                else if (string.Concat(context.Request.Headers["print"]) != string.Empty)
                {
                    // Header lookup ignores case, so the "print" header tested above and "Print"
                    // read here are the same value, which is used as the printer name.
                    printer = context.Request.Headers["Print"].ToString();
                    novat = context.Request.Headers["Novat"] ?? novat;
                    try
                    {
                        if (!string.IsNullOrEmpty(body))
                        {
                            var sale = JsonConvert.DeserializeObject<Sale>(body);

                            // ================================================================
                            // NEW ARCHITECTURE: Enqueue receipt print job
                            // ================================================================
                            string queueKey = MakeQueueKey(printer, "receipt");

                            // Any Novat value except the exact string "false" gives true, for
                            // example "true" or "False"; with no header it stays false.
                            var job = new PrintJob
                            {
                                JobId = Guid.NewGuid().ToString().Substring(0, 8),
                                Type = "receipt",
                                PrinterName = printer,
                                QueueKey = queueKey,
                                Data = sale,
                                NoVat = novat != "false",
                                QueuedAt = DateTime.Now
                            };

                            EnqueuePrintJob(job);
                            int queueSize = _printerQueues.TryGetValue(queueKey, out var q) ? q.Count : 0;
                            PrintLogger.Info(printer,
                                $"Receipt queued: Job {job.JobId}, Copies={sale.printCount}, Queue size: {queueSize}");

                            SendResponse(context.Response,
                                MyResult.success(true, "", new { Success = true, Message = job.JobId, QueueSize = queueSize }).ToString());
                        }
                        // With an empty body nothing is queued and no JSON is written; the finally
                        // block still closes the response with status 200.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // The body is parsed again only to attach the sale to the log entry.
                        var sale = JsonConvert.DeserializeObject<Sale>(body);
                        RequestLogMo.request(ex.Message, sale, printer);
                           
                        SendResponse(context.Response, MyResult.error(false, ex.Message).toString());
                        return;
                    }

                }
                #endregion

                else if (string.Concat(context.Request.Headers["getVersion"]) != string.Empty)
                {
                    SendResponse(context.Response, Api.GetVersion());

                }

                #region TDB
                else if (string.Concat(context.Request.Headers["settlement"]) != string.Empty)
                {
                    // Uses the same code rule as the TDB purchase, where trimmed "0" or "95" means
                    // success, but runs no follow-up action.
                    var res = TDB.Settlement();

                    var success = true;
                    var msg = TDBResp.getMessage(res.code, "");

                    if (res.code.Trim() == "0" || res.code.Trim() == "95")
                    {
                        success = true;
                    }
                    else
                        success = false;

                    SendResponse(context.Response, MyResult.success(success, msg, res).toString());
                }

                #endregion

            }
            catch (Exception ex)
            {
                // Any exception not handled inside a branch, including header parse errors and
                // payment helper failures, is logged against the current printer value and
                // answered with an error body.
                PrintLogger.Error(printer, $"✗ Request error: {ex.Message}", ex);
                RequestLogMo.request(ex.Message, null, printer);

                SendResponse(context.Response, MyResult.error(false, ex.Message).toString());
            }
            finally
            {
                // Runs after every branch, including the early returns, so each accepted request
                // gets a response.
                context.Response.Close();
            }
        }

        private void SendResponse(HttpListenerResponse response, string json)
        {
            // ContentType, encoding and length are set before the first write because they cannot
            // change once the body starts; the stream is closed here, before Response.Close in the
            // caller.
            using (var writer = response.OutputStream)
            {
                response.ContentType = "application/json; charset=utf-8";
                response.ContentEncoding = Encoding.UTF8;

                // The length is the UTF-8 byte count, not the character count, so multibyte text
                // such as Cyrillic messages is sized correctly.
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(json);
                response.ContentLength64 = buffer.Length;
                writer.Write(buffer, 0, buffer.Length);
                writer.Close();
            }
        }

        /// <summary>
        /// Serializes a ServiceResp holding only a flag and a message.
        /// </summary>
        private string GetServiceRespJson(bool success, string message)
        {
            ServiceResp resp = new ServiceResp
            {
                Success = success,
                Message = message
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(resp);
        }

        /// <summary>
        /// Same shape as the overload above, but always successful, with the payload carried in
        /// TDBResp.
        /// </summary>
        private string GetServiceRespJson(object data)
        {
            ServiceResp resp = new ServiceResp
            {
                Success = true,
                Message = "",
                TDBResp = data
            };

            return Newtonsoft.Json.JsonConvert.SerializeObject(resp);
        }

        /// <summary>
        /// The printer name "Pos58" selects the 58 report, which takes no noVat value; any other
        /// name gets the 80 report.
        /// </summary>
        private void PrintReceipt(Sale sale, string printerName, bool isFirst = false, bool noVat = false)
        {
            using (DevExpress.XtraReports.UI.ReportPrintTool reportPrint = new DevExpress.XtraReports.UI.ReportPrintTool(
                printerName == "Pos58" ? LoadReceiptReport58(sale, isFirst) : LoadReceiptReport80(sale, isFirst, noVat), false))
            {
                try
                {
                    reportPrint.PrinterSettings.PrinterName = printerName;
                    reportPrint.Print();
                    // Both success and failure are sent to RequestLogMo with the sale, and the
                    // rethrow lets the worker's catch log the job as failed as well.
                    RequestLogMo.request("ok-2", sale, printerName);
                }
                catch (Exception ex)
                {
                    RequestLogMo.request(ex.Message, sale, printerName);
                    Console.WriteLine("Failed to print: " + ex.Message);
                    throw;
                }
            }

        }

        /// <summary>
        /// Same flow as receipts with a single report, except that failures go to PrintLogger
        /// before the rethrow.
        /// </summary>
        private void PrintSticker(StickerData stickerData, string printerName)
        {
            using (DevExpress.XtraReports.UI.ReportPrintTool reportPrint = new DevExpress.XtraReports.UI.ReportPrintTool(LoadStickerReport(stickerData), false))
            {
                try
                {
                    reportPrint.PrinterSettings.PrinterName = printerName;
                    reportPrint.Print();
                }
                catch (Exception ex)
                {
                    PrintLogger.Error(printerName, $"✗ Failed to print sticker: {ex.Message}", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Prints a settlement report built from raw string data on the named printer; exceptions
        /// go to the caller.
        /// </summary>
        private void PrintSettlement(string data, string printerName)
        {
            using (DevExpress.XtraReports.UI.ReportPrintTool reportPrint = new DevExpress.XtraReports.UI.ReportPrintTool(LoadSettlementReport(data), false))
            {
                reportPrint.PrinterSettings.PrinterName = printerName;
                reportPrint.Print();
            }

        }

        /// <summary>
        /// Opens the local spooler queue by printer name and cancels only jobs older than JobTtl,
        /// so a fresh job still spooling is not touched.
        /// </summary>
        private void ClearPrintQueue(string printerName)
        {
            try
            {
                using (LocalPrintServer printServer = new LocalPrintServer())
                using (PrintQueue queue = printServer.GetPrintQueue(printerName))
                {
                    // Refresh to get current status from printer
                    queue.Refresh();

                    // Cancel the stuck jobs (older than JobTtl); jobs still spooling are kept
                    if (queue.NumberOfJobs > 0)
                    {
                        foreach (var job in queue.GetPrintJobInfoCollection())
                        {
                            // TimeJobSubmitted is compared with UtcNow, and anything submitted
                            // less than JobTtl ago is skipped.
                            if (DateTime.UtcNow - job.TimeJobSubmitted < JobTtl) continue;
                            try
                            {
                                job.Cancel();
                            }
                            catch (Exception jobEx)
                            {
                                PrintLogger.Warn(printerName, $"Failed to cancel job {job.JobIdentifier}: {jobEx.Message}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log but don't fail - queue clearing is best-effort
                PrintLogger.Warn(printerName, $"ClearPrintQueue failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Each call builds a new report instance, which ReportPrintTool uses for one print and
        /// disposes with its using block.
        /// </summary>
        private DevExpress.XtraReports.IReport LoadReceiptReport80(Sale sale, bool isFirst = false, bool noVat = false)
        {
            return new Receipt80(sale, isFirst, noVat);
        }

        private DevExpress.XtraReports.IReport LoadReceiptReport58(Sale sale, bool isFirst = false)
        {
            return new Receipt58(sale, isFirst);
        }

        private DevExpress.XtraReports.IReport LoadSettlementReport(string data)
        {
            return new ReceiptSettlement(data);
        }

        private DevExpress.XtraReports.IReport LoadStickerReport(StickerData stickerData)
        {
            return new Sticker50x80(stickerData);
        }

        /// <summary>
        /// Releases designer components only on explicit disposal, then lets the Form base class
        /// dispose itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style layout: one "Running" label and the window icon loaded from the form's
        /// resources.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(Listener));

            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(47, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Running";
            // 
            // Listener
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(302, 81);
            this.Controls.Add(this.label1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Listener";
            this.Text = "Local Service";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

    }
}
