/*
 * Runs a hidden form that hosts a local HTTP endpoint. Each request's headers decide what happens:
 * queue a receipt or sticker print, run a card-terminal purchase or settlement through TDB, Golomt
 * or Databank, or return a version string. Every accepted request is handled on a thread-pool
 * thread, which replies with JSON through SendResponse and always closes the response. Print
 * requests are not printed inline. They become PrintJob entries in a per-printer, per-type
 * ConcurrentQueue, and the first enqueue for a key starts one background thread to drain it, so a
 * receipt and a sticker for one printer print in parallel while jobs of one type keep their order.
 * Sticker requests first pass a ten-second duplicate check, whose cache a second background thread
 * trims every minute, and all background loops run only while _runThread is true.
 */
using DevExpress.XtraReports.UI;
using Melnelin.Local.Client.Khaan;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Printing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Melnelin.Local.Client
{
    /// <summary>
    /// The form itself only shows a label. Its constructor starts the listener and cleanup threads,
    /// so creating the form is what starts the service.
    /// </summary>
    public class Listener : Form
    {
        #region Print Queue System

        /// <summary>
        /// Keyed by MakeQueueKey. A queue is created on the first enqueue for its key and is never
        /// removed, so an idle key keeps its empty queue and its processor keeps polling it.
        /// </summary>
        private static ConcurrentDictionary<string, ConcurrentQueue<PrintJob>> _printerQueues = new ConcurrentDictionary<string, ConcurrentQueue<PrintJob>>();
        /// <summary>
        /// Used as a set of queue keys that have a running processor thread; the bool value is
        /// never read. Winning TryAdd is what limits each key to one thread, and the entry is
        /// removed only when that thread exits.
        /// </summary>
        private static ConcurrentDictionary<string, bool> _printerProcessors = new ConcurrentDictionary<string, bool>();

        // Sticker duplicate prevention - track recent sticker requests
        private static ConcurrentDictionary<string, DateTime> _recentStickerJobs = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// A second request for the same order number and page inside this span is dropped. The
        /// cleanup keeps entries for twice this span, 20 seconds, before removing them.
        /// </summary>
        private static readonly TimeSpan StickerDedupWindow = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Used in two places: a job older than this when it is dequeued is discarded, and in
        /// ClearPrintQueue, spooler jobs submitted at least this long ago are cancelled.
        /// </summary>
        private static readonly TimeSpan JobTtl = TimeSpan.FromMinutes(5);

        /// <summary>
        /// One queued print request. Data holds a StickerData when Type is "sticker" and a Sale
        /// when it is "receipt", and the processor casts by Type. A job with any other Type is
        /// dequeued and only followed by the pause.
        /// </summary>
        private class PrintJob
        {
            public string Type { get; set; } // "sticker" or "receipt"
            public string PrinterName { get; set; }
            /// <summary>
            /// Always built by MakeQueueKey from PrinterName and Type, so the job lands in the
            /// queue its processor thread polls.
            /// </summary>
            public string QueueKey { get; set; } // PrinterName_JobType
            public object Data { get; set; }
            /// <summary>
            /// Read only for receipts, where it is passed to the 80 mm layout.
            /// </summary>
            public bool NoVat { get; set; }
            /// <summary>
            /// Local time set when the request is handled; the processor compares it with
            /// DateTime.Now for the TTL check.
            /// </summary>
            public DateTime QueuedAt { get; set; }
            /// <summary>
            /// First eight characters of a new Guid string. It is used in logs and returned to the
            /// caller, and its uniqueness is not checked.
            /// </summary>
            public string JobId { get; set; }
        }

        // Create composite key for queue (allows parallel receipt + sticker printing)
        private static string MakeQueueKey(string printerName, string jobType)
        {
            // For example, "Pos80::receipt" and "Pos80::sticker" are separate queues for one
            // printer, each with its own processor thread.
            return $"{printerName}::{jobType}";
        }

        // Start a processor for a specific queue if not already running
        private void StartPrinterProcessor(string queueKey)
        {
            // TryAdd is atomic, so when two requests enqueue to a new key at the same moment, only
            // one of them starts a thread and the other returns.
            if (_printerProcessors.TryAdd(queueKey, true))
            {
                // New processor needed
                Thread processorThread = new Thread(() => ProcessPrinterQueue(queueKey))
                {
                    IsBackground = true,
                    Name = $"PrintProc-{queueKey}"
                };
                // The thread is a background thread, so it never keeps the process alive once the
                // form closes.
                processorThread.Start();
                PrintLogger.Info(queueKey, $"Started processor for queue: {queueKey}");
            }
        }

        // Background thread that processes print jobs from a queue
        private void ProcessPrinterQueue(string queueKey)
        {
            // Each pass takes at most one job. An empty or missing queue costs a 100 ms sleep, and
            // a handled job is followed by a 300 ms pause.
            PrintLogger.Info(queueKey, $"Processor thread started");

            while (_runThread)
            {
                try
                {
                    ConcurrentQueue<PrintJob> queue;
                    if (_printerQueues.TryGetValue(queueKey, out queue))
                    {
                        PrintJob job;
                        if (queue.TryDequeue(out job))
                        {
                            // Example: a job queued at 10:00:00 and dequeued at 10:05:01 is more
                            // than five minutes old and is dropped unprinted. The continue goes
                            // straight to the next dequeue without sleeping.
                            if (DateTime.Now - job.QueuedAt > JobTtl)
                            {
                                PrintLogger.Warn(job.PrinterName, $"⚠ Job {job.JobId} expired (queued {(int)(DateTime.Now - job.QueuedAt).TotalMinutes}min ago), discarding.");
                                continue;
                            }

                            try
                            {
                                Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{queueKey}] Processing job {job.JobId}: Type={job.Type}");

                                // Process the print job
                                if (job.Type == "sticker")
                                {
                                    // The as cast gives null when Data is not a StickerData, and
                                    // the job is then skipped without any log line.
                                    var stickerData = job.Data as StickerData;
                                    if (stickerData != null)
                                    {
                                        PrintSticker(stickerData, job.PrinterName);
                                        PrintLogger.Success(job.PrinterName, $"✓ Sticker printed: Order #{stickerData.OrderNumber}, Page {stickerData.CurrentPage}/{stickerData.TotalPages}");
                                    }
                                }
                                else if (job.Type == "receipt")
                                {
                                    var sale = job.Data as Sale;
                                    if (sale != null)
                                    {
                                        // Runs once per receipt job, before its copies, and
                                        // cancels only spooler jobs older than JobTtl on that
                                        // printer.
                                        ClearPrintQueue(job.PrinterName);
                                        // Each copy is a separate print run, and only copy index 0
                                        // passes isFirst true. A printCount of zero or less prints
                                        // nothing, but the success line is still logged.
                                        for (int i = 0; i < sale.printCount; i++)
                                        {
                                            PrintReceipt(sale, job.PrinterName, i == 0, job.NoVat);
                                        }
                                        PrintLogger.Success(job.PrinterName, $"✓ Receipt printed: {sale.printCount} copies");
                                    }
                                }


                                // Only reached after a handled job; a job that throws goes to the
                                // catch and skips this pause.
                                Thread.Sleep(300); // Reduced delay since queues are separate
                            }
                            catch (Exception ex)
                            {
                                // A failing job is logged and reported through RequestLogMo with
                                // its Data's ToString appended. The loop then moves on to the next
                                // job, so one bad job does not stop the queue.
                                PrintLogger.Error(job.PrinterName, $"✗ Print job {job.JobId} failed: {ex.Message}", ex);
                                RequestLogMo.request(ex.Message + job.Data?.ToString(), null, job.PrinterName);
                                // Continue processing next job instead of stopping the whole queue
                            }
                        }
                        else
                        {
                            // Queue is empty, sleep briefly
                            Thread.Sleep(100);
                        }
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
                catch (Exception ex)
                {
                    // Guards the dictionary and queue access around the job. The one-second sleep
                    // keeps a repeating failure from spinning the thread.
                    PrintLogger.Error(queueKey, $"✗ Queue processor error: {ex.Message}", ex);
                    Thread.Sleep(1000);
                }
            }

            // Remove processor from dictionary when thread stops
            bool removed;
            // Reached only once _runThread is false. Removing the key lets a later enqueue for it
            // start a fresh processor.
            _printerProcessors.TryRemove(queueKey, out removed);
            PrintLogger.Info(queueKey, $"Processor thread stopped");
        }

        // Method to add job to queue
        private void EnqueuePrintJob(PrintJob job)
        {
            // The job is enqueued before StartPrinterProcessor runs, so a newly started thread
            // finds it on its first pass.
            ConcurrentQueue<PrintJob> queue = _printerQueues.GetOrAdd(job.QueueKey, _ => new ConcurrentQueue<PrintJob>());
            queue.Enqueue(job);
            StartPrinterProcessor(job.QueueKey);
        }

        // Check for duplicate sticker (same orderNumber + currentPage within dedup window)
        private bool IsDuplicateStickerJob(StickerData stickerData)
        {
            // Example: order "A12", page 2 gives the key "A12_2". The printer is not part of the
            // key, so the same sticker sent to two printers within the window counts as a
            // duplicate.
            string key = $"{stickerData.OrderNumber}_{stickerData.CurrentPage}";
            DateTime lastRequest;

            // Check and record under one lock, so two requests at once can't both pass
            lock (_recentStickerJobs)
            {
                // Check 1: Same sticker printed recently?
                if (_recentStickerJobs.TryGetValue(key, out lastRequest))
                {
                    // Example: a request at 12:00:00 is recorded, a repeat at 12:00:04 is dropped,
                    // and a repeat at 12:00:11 passes. A dropped repeat does not refresh the time,
                    // so the window runs from the last accepted request.
                    if ((DateTime.Now - lastRequest) < StickerDedupWindow)
                    {
                        PrintLogger.Warn("DEDUP", $"Duplicate sticker ignored: Order #{stickerData.OrderNumber} page {stickerData.CurrentPage} " +
                            $"(already queued {(DateTime.Now - lastRequest).TotalSeconds:F1}s ago)");
                        return true;
                    }
                }

                // Record this request
                _recentStickerJobs[key] = DateTime.Now;
                // Reached only for accepted requests, and by then the time is recorded, so the
                // caller must go on to queue the job.
                return false;
            }
        }


        // Background cleanup for dedup cache
        private void CleanupDedupCache()
        {
            // Runs on its own background thread, started in the constructor, for as long as
            // _runThread stays true.
            while (_runThread)
            {
                // The sleep comes first, so the first trim happens a minute after start.
                Thread.Sleep(60000); // Check every minute
                try
                {
                    // The cutoff is twice the window, 20 seconds back. For example, an entry last
                    // written 25 seconds ago is removed and one written 15 seconds ago is kept.
                    var cutoff = DateTime.Now - TimeSpan.FromTicks(StickerDedupWindow.Ticks * 2);
                    var keysToRemove = new List<string>();

                    // Keys are collected first and removed in a second loop, so the dictionary is
                    // not changed during this enumeration.
                    foreach (var kvp in _recentStickerJobs)
                    {
                        if (kvp.Value < cutoff)
                            keysToRemove.Add(kvp.Key);
                    }

                    foreach (var key in keysToRemove)
                    {
                        DateTime removed;
                        _recentStickerJobs.TryRemove(key, out removed);
                    }

                    if (keysToRemove.Count > 0)
                    {
                        PrintLogger.Info("DEDUP", $"Cleaned {keysToRemove.Count} stale dedup entries");
                    }
                }
                catch { }
            }
        }

        #endregion
        /// <summary>
        /// Created and started in Init on the listener thread; HandleRequest only uses the contexts
        /// it returns.
        /// </summary>
        HttpListener _listener;
        /// <summary>
        /// Read by the accept loop, every processor thread and the cleanup loop. Each of them stops
        /// at its next check once this is false.
        /// </summary>
        private bool _runThread;
        /// <summary>
        /// Static and shared by all requests. The Golomt and Khaan purchase branches use it to
        /// answer a repeated purchase for the same sale with success, without calling the terminal,
        /// once its orderStatus is at least 5.
        /// </summary>
        public static MemberSale lastSale;

        public Listener()
        {
            // The form controls are built before any thread starts.
            InitializeComponent();
            _runThread = true;

            // Background, so closing the window ends the process and frees the port
            Thread th = new Thread(new ThreadStart(Init)) { IsBackground = true };
            // Init runs on its own thread because GetContext blocks until a request arrives.
            th.Start();

            // Cleanup dedup cache periodically (every 60 seconds)
            Thread cleanupThread = new Thread(() => CleanupDedupCache()) { IsBackground = true };
            // This thread only trims _recentStickerJobs. Duplicate checks work without it, but the
            // dictionary would keep every key.
            cleanupThread.Start();
        }

        private void Init()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://localhost:8888/");
            // Anonymous means no credentials are asked of callers. Any identity data reaches the
            // code only as the username and password headers.
            _listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
            try
            {
                // If the prefix cannot be registered, for example because another copy already
                // holds the port, Start throws HttpListenerException.
                _listener.Start();
            }
            catch (HttpListenerException ex)
            {
                PrintLogger.Warn("SYSTEM", "Port 8888 already in use, exiting this copy: " + ex.Message);
                // Ends the whole process with exit code 0, so a second copy quits while the first
                // keeps serving.
                Environment.Exit(0);
                return;
            }
            PrintLogger.Info("SYSTEM", "Listening on http://localhost:8888/");

            while (_runThread)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks for the next request and throws once the listener is
                    // stopped. With _runThread false, that exception ends the loop.
                    context = _listener.GetContext();
                }
                catch (Exception ex)
                {
                    if (!_runThread) break; // Clean shutdown
                    PrintLogger.Error("SYSTEM", "✗ Accept error: " + ex.Message, ex);
                    // A short pause before accepting again keeps a repeating accept error from
                    // becoming a tight loop.
                    Thread.Sleep(200);
                    continue;
                }

                // Handle request asynchronously to allow parallel processing
                ThreadPool.QueueUserWorkItem(_ => HandleRequest(context));
            }

        }

        /// <summary>
        /// The PrintSticker header is tested first and always returns. The others are tested in a
        /// fixed chain where the first non-empty one wins: purchaseTDB, purchaseGolomt,
        /// getLastTransactionKhaan, purchaseKhaan, settlementGolomt, print, getVersion, settlement.
        /// A request with none of them gets an empty 200 response when the finally closes it.
        /// </summary>
        private void HandleRequest(HttpListenerContext context)
        {
            // The status stays 200 even for failures, because success or failure travels in the
            // JSON body.
            context.Response.StatusCode = 200;
            context.Response.StatusDescription = "OK";
            // printer defaults to "Pos80" and serves as the log label until a branch replaces it.
            // Novat defaults to "false".
            string postData = string.Empty, printer = "Pos80", Novat = "false";
            try
            {
                // The body is read in full as UTF-8 before any header is looked at, for every
                // request type, including those that ignore it.
                using (StreamReader sr = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    postData = sr.ReadToEnd();
                }

                // The username and password headers overwrite static Api fields used by all later
                // requests. A missing or empty header keeps the previous value.
                if (!string.IsNullOrEmpty(context.Request.Headers["username"]))
                {
                    Api.username = context.Request.Headers["username"];
                }
                if (!string.IsNullOrEmpty(context.Request.Headers["password"]))
                {
                    Api.password = context.Request.Headers["password"];
                }
                // Appending "" turns a missing header, which is null, into an empty string for the
                // presence test. For stickers, the header's value is also the printer name.
                if (context.Request.Headers["PrintSticker"] + "" != string.Empty)
                {
                    printer = context.Request.Headers["PrintSticker"].ToString();
                    try
                    {
                        if (!string.IsNullOrEmpty(postData))
                        {
                            // The body must be a JSON StickerData. Properties it omits keep their
                            // defaults, so Addings and Toppings stay as empty lists.
                            StickerData stickerData = JsonConvert.DeserializeObject<StickerData>(postData);

                            // Check for duplicate sticker request
                            if (IsDuplicateStickerJob(stickerData))
                            {
                                // A duplicate still reports success true, with isQueued false and
                                // a null jobId, so callers must read isQueued to know whether
                                // anything will print.
                                SendResponse(context.Response, MyResult.success(true, "", new { isQueued = false, message = "duplicate", jobId = default(string) }).toString());
                                return;
                            }

                            // Use composite key: printer + jobType (allows parallel receipt + sticker)
                            string stickerQueueKey = MakeQueueKey(printer, "sticker");

                            // Add to print queue instead of printing directly
                            PrintJob job = new PrintJob
                            {
                                JobId = Guid.NewGuid().ToString().Substring(0, 8),
                                Type = "sticker",
                                PrinterName = printer,
                                QueueKey = stickerQueueKey,
                                Data = stickerData,
                                QueuedAt = DateTime.Now
                            };

                            // The job is queued and the reply is sent right away, without waiting
                            // for the printer. Print failures show up only in the logs.
                            EnqueuePrintJob(job);

                            int queueCount = 0;
                            ConcurrentQueue<PrintJob> queue;
                            if (_printerQueues.TryGetValue(stickerQueueKey, out queue))
                            {
                                // The count is read after the enqueue, so it includes this job
                                // unless the processor has already taken it. It is only a
                                // snapshot.
                                queueCount = queue.Count;
                            }

                            PrintLogger.Info(printer, $"Sticker queued: Job {job.JobId}, Order #{stickerData.OrderNumber} page {stickerData.CurrentPage}/{stickerData.TotalPages}, Queue size: {queueCount}");

                            SendResponse(context.Response, MyResult.success(true, "", new { isQueued = true, jobId = job.JobId, queueSize = queueCount }).toString());
                        }
                        else
                        {
                            // An empty body is answered with an error and nothing is queued.
                            SendResponse(context.Response, MyResult.error(false, "Empty sticker data").toString());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Bad JSON or any other failure in this branch is logged and answered
                        // here, so the outer catch is not reached.
                        RequestLogMo.request(ex.Message, null, printer);
                        SendResponse(context.Response, MyResult.error(false, ex.Message).toString());
                    }
                    // Sticker requests always return here, so they never reach the header chain
                    // below.
                    return;
                }
                if (context.Request.Headers["purchaseTDB"] + "" != string.Empty)
                {
                    // The API token is fetched on the first payment request that finds it missing.
                    if (Api.token == null)
                        Api.setToken();

                    // devport is a static field on TDB, so requests handled at the same time share
                    // one value.
                    TDB.devport = context.Request.Headers["devport"];
                    string saleId = context.Request.Headers["saleId"].ToString();
                    // int.Parse and float.Parse throw on a missing or malformed header and use the
                    // current culture's number format. A throw goes to the outer catch, which
                    // returns an error.
                    int paymentType = int.Parse(context.Request.Headers["paymentType"]);
                    TDBResp resp = TDB.Purchase(float.Parse(context.Request.Headers["amount"]), saleId);
                    bool status = true;
                    string message = TDBResp.getMessage(resp.code, resp.message);
                    // After trimming, codes "0" and "95" count as paid and record the payment
                    // through MemberSalePay, code "94" runs TDB.Settlement and reports failure,
                    // and any other code fails.
                    if (resp.code.Trim() == "0" || resp.code.Trim() == "95")
                    {
                        status = true;
                        Api.MemberSalePay(saleId, resp.amount, paymentType, true);
                    }
                    else if (resp.code.Trim() == "94")
                    {
                        TDB.Settlement();
                        status = false;
                    }
                    else
                    {
                        status = false;
                    }
                    // Failures are also sent through MyResult.success. The status argument carries
                    // the outcome, and the terminal response is attached as data.
                    SendResponse(context.Response, MyResult.success(status, message, resp).toString());

                }
                else if (context.Request.Headers["purchaseGolomt"] + "" != string.Empty)
                {
                    if (Api.token == null)
                        Api.setToken();

                    // terminalId is static on Golomt and is overwritten by each Golomt or Khaan
                    // request.
                    Golomt.terminalId = context.Request.Headers["terminalId"].ToString();
                    string saleId = context.Request.Headers["saleId"].ToString();
                    int paymentType = int.Parse(context.Request.Headers["paymentType"]);
                    double amount = double.Parse(context.Request.Headers["amount"]);
                    if (lastSale != null)
                    {
                        // Example: lastSale with id 42 and orderStatus 5, and a request with
                        // saleId "42", gets an immediate success with no terminal call.
                        if (lastSale.id.ToString() == saleId && lastSale.orderStatus >= 5)
                        {
                            SendResponse(context.Response, MyResult.success(true, "", null).toString());
                            return;
                        }
                    }
                    Golomt.GolomtPurchaseResp resp = Golomt.Purchase(amount, saleId);
                    bool status = true;
                    // Status 1 means paid. MemberSalePay receives the amount the terminal reports
                    // through amountToDouble, not the requested amount.
                    if (resp.status == 1)
                    {
                        status = true;
                        MyResult mr = Api.MemberSalePay(saleId, resp.amountToDouble, paymentType, true);
                        if (mr.status)
                        {
                            MyResult mrGet = Api.MemberSaleGet(saleId);
                            // lastSale is refreshed only when both the payment record and the
                            // fetch succeed, so the repeat guard sees only fully recorded sales.
                            if (mrGet.status) lastSale = JsonConvert.DeserializeObject<MemberSale>(mrGet.data.ToString());
                        }
                    }
                    else
                    {
                        status = false;
                    }
                    // The terminal's TextResponse becomes the reply message for both outcomes.
                    SendResponse(context.Response, MyResult.success(status, resp.TextResponse, resp).toString());
                }
                else if (context.Request.Headers["getLastTransactionKhaan"] + "" != string.Empty)
                {
                    // Uses no token and reads no other headers; Databank's result is returned as
                    // it stands.
                    MyResult mr = Databank.GetLastTransaction();
                    SendResponse(context.Response, mr.toString());
                }
                else if (context.Request.Headers["purchaseKhaan"] + "" != string.Empty)
                {
                    MyResult khaanResp = new MyResult();

                    if (Api.token == null)
                        Api.setToken();
                    // This branch also writes Golomt.terminalId, the same static field the Golomt
                    // branch uses.
                    Golomt.terminalId = context.Request.Headers["terminalId"].ToString();
                    string saleId = context.Request.Headers["saleId"].ToString();
                    string saleNo = context.Request.Headers["saleNo"].ToString();
                    string port = context.Request.Headers["port"].ToString();
                    int paymentType = int.Parse(context.Request.Headers["paymentType"]);
                    double amount = double.Parse(context.Request.Headers["amount"]);
                    // The port is checked before anything else. On failure the throw reaches the
                    // outer catch, whose error reply includes the message followed by " --" and
                    // the port.
                    MyResult khaanPing = Databank.PingCheck(port);
                    if (!khaanPing.status)
                        throw new Exception(khaanPing.message + " --" + port);
                    if (lastSale != null)
                    {
                        if (lastSale.id.ToString() == saleId && lastSale.orderStatus >= 5)
                        {
                            SendResponse(context.Response, MyResult.success(true, "", null).toString());
                            return;
                        }
                    }
                    // amount is turned back into text with the current culture and sent to
                    // Databank with the sale id and number.
                    khaanResp = Databank.Purchase(amount.ToString(), saleId, saleNo);
                    if (khaanResp.status)
                    {
                        // The terminal result's data is parsed as the paid amount, and khaanResp
                        // is reused to hold the payment-record result.
                        khaanResp = Api.MemberSalePay(saleId, double.Parse(khaanResp.data.ToString()), paymentType, true);
                        if (khaanResp.status)
                        {
                            MyResult mrGet = Api.MemberSaleGet(saleId);
                            if (mrGet.status) lastSale = JsonConvert.DeserializeObject<MemberSale>(mrGet.data.ToString());
                            SendResponse(context.Response, MyResult.success(true, "Амжилттай", null).toString());
                        }
                        else
                        {
                            // A failed payment record is sent as an error carrying the API's
                            // message, while a failed terminal purchase below is sent as
                            // success(false) with the terminal result attached.
                            SendResponse(context.Response, MyResult.error(false, khaanResp.message).toString());
                        }
                    }
                    else
                    {
                        SendResponse(context.Response, MyResult.success(false, khaanResp.message, khaanResp).toString());
                    }

                }
                else if (context.Request.Headers["settlementGolomt"] + "" != string.Empty)
                {
                    // The settlement result from Golomt is passed back as it stands, with no
                    // status mapping.
                    Golomt.terminalId = context.Request.Headers["terminalId"].ToString();
                    MyResult resp = Golomt.Settlement();
                    SendResponse(context.Response, resp.toString());
                }
                else if (context.Request.Headers["print"] + "" != string.Empty)
                {
                    // HTTP header lookup ignores case, so "Print" reads the same header that was
                    // tested as "print". Its value names the printer.
                    printer = context.Request.Headers["Print"].ToString();
                    // Novat stays "false" when the header is missing. Any other value, even
                    // "False" or "0", later sets NoVat true on the job.
                    Novat = context.Request.Headers["Novat"] ?? Novat;
                    try
                    {
                        // An empty body queues nothing and sends no body, so the finally closes an
                        // empty 200 response.
                        if (!string.IsNullOrEmpty(postData))
                        {
                            // Sale.printCount from this body decides how many copies the processor
                            // prints.
                            Sale sale = JsonConvert.DeserializeObject<Sale>(postData);

                            // Use composite key: printer + jobType (allows parallel receipt + sticker)
                            string receiptQueueKey = MakeQueueKey(printer, "receipt");

                            // Add to print queue instead of printing directly
                            PrintJob job = new PrintJob
                            {
                                JobId = Guid.NewGuid().ToString().Substring(0, 8),
                                Type = "receipt",
                                PrinterName = printer,
                                QueueKey = receiptQueueKey,
                                Data = sale,
                                NoVat = Novat != "false",
                                QueuedAt = DateTime.Now
                            };

                            EnqueuePrintJob(job);

                            int queueCount = 0;
                            ConcurrentQueue<PrintJob> queue;
                            if (_printerQueues.TryGetValue(receiptQueueKey, out queue))
                            {
                                queueCount = queue.Count;
                            }

                            PrintLogger.Info(printer, $"Receipt queued: Job {job.JobId}, Copies={sale.printCount}, Queue size: {queueCount}");

                            SendResponse(context.Response, MyResult.success(true, "", new { isQueued = true, jobId = job.JobId, queueSize = queueCount }).toString());
                        }
                    }
                    catch (Exception ex)
                    {
                        // The body is deserialized again here only so the sale can be attached to
                        // the log entry. If this throws too, the outer catch answers the request.
                        Sale sale = JsonConvert.DeserializeObject<Sale>(postData);
                        RequestLogMo.request(ex.Message, sale, printer);
                        SendResponse(context.Response, MyResult.error(false, ex.Message).toString());
                    }
                }
                else if (context.Request.Headers["getVersion"] + "" != string.Empty)
                {
                    // GetVersion's string is sent as the body without wrapping.
                    SendResponse(context.Response, Api.GetVersion());
                }
                else if (context.Request.Headers["settlement"] + "" != string.Empty)
                {

                    // Uses the same "0" or "95" success rule as the TDB purchase, but passes an
                    // empty fallback message to getMessage.
                    TDBResp resp = TDB.Settlement();
                    bool status = true;
                    string message = TDBResp.getMessage(resp.code, "");
                    if (resp.code.Trim() == "0" || resp.code.Trim() == "95")
                    {
                        status = true;
                    }
                    else
                    {
                        status = false;
                    }
                    SendResponse(context.Response, MyResult.success(status, message, resp).toString());

                }

            }
            catch (Exception ex)
            {
                // Catches failures from header parsing, terminal calls and API calls. Each is
                // logged under the current printer label, reported through RequestLogMo and
                // answered as an error.
                PrintLogger.Error(printer, "✗ Request error: " + ex.Message, ex);
                RequestLogMo.request(ex.Message, null, printer);
                SendResponse(context.Response, MyResult.error(false, ex.Message).toString());
            }
            finally
            {
                // Runs for every request, whether or not a body was sent, so an unanswered request
                // still ends as an empty 200 response.
                context.Response.Close();
            }

        }
        /// <summary>
        /// Sets the content type, encoding and byte length before writing, then closes the output
        /// stream. Call it at most once per response. The length is the UTF-8 byte count, so "é"
        /// counts as 2.
        /// </summary>
        private void SendResponse(HttpListenerResponse response, string json)
        {
            using (var stream = response.OutputStream)
            {
                response.ContentType = "application/json; charset=utf-8";
                response.ContentEncoding = Encoding.UTF8;
                var buffer = Encoding.UTF8.GetBytes(json);
                response.ContentLength64 = buffer.Length;
                stream.Write(buffer, 0, buffer.Length);
                stream.Close();
            }
        }

        /// <summary>
        /// Wraps a flag and a message as ServiceResp JSON.
        /// </summary>
        private string GetServiceRespJson(bool success, string message)
        {
            ServiceResp resp = new ServiceResp() { Success = success, Message = message };
            return JsonConvert.SerializeObject(resp);
        }
        /// <summary>
        /// Always sets Success true with an empty message, and puts the payload in the TDBResp
        /// property.
        /// </summary>
        private string GetServiceRespJson(object data)
        {
            ServiceResp resp = new ServiceResp() { Success = true, Message = "", TDBResp = data };
            return JsonConvert.SerializeObject(resp);
        }

        /// <summary>
        /// Only a printer named exactly "Pos58" gets the 58 mm layout, which ignores noVat; any
        /// other name gets Receipt80. A failure is logged and rethrown so the processor records the
        /// job as failed.
        /// </summary>
        private void PrintReceipt(Sale sale, string printerName, bool isFirst = false, bool noVat = false)
        {
            using (ReportPrintTool printTool = new ReportPrintTool(printerName == "Pos58"
                ? LoadReceiptReport58(sale, isFirst: isFirst)
                : LoadReceiptReport80(sale, isFirst: isFirst, noVat: noVat), false))
            {
                try
                {
                    printTool.PrinterSettings.PrinterName = printerName;
                    printTool.Print();
                    // Each successful copy is reported through RequestLogMo with the marker "ok-2"
                    // and the sale.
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
        /// Every sticker uses the Sticker50x80 layout. A failure is logged and rethrown so the
        /// processor records the job as failed.
        /// </summary>
        private void PrintSticker(StickerData stickerData, string printerName)
        {
            using (ReportPrintTool printTool = new ReportPrintTool(LoadStickerReport(stickerData), false))
            {
                try
                {
                    printTool.PrinterSettings.PrinterName = printerName;
                    printTool.Print();
                }
                catch (Exception ex)
                {
                    PrintLogger.Error(printerName, "✗ Failed to print sticker: " + ex.Message, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Prints the settlement text on the named printer through ReceiptSettlement. Nothing here
        /// catches exceptions, so they go to the caller.
        /// </summary>
        private void PrintSettlement(string data, string printerName)
        {
            using (ReportPrintTool printTool = new ReportPrintTool(LoadSettlementReport(data), false))
            {
                printTool.PrinterSettings.PrinterName = printerName;
                printTool.Print();
            }
        }

        // Clear stuck jobs (older than JobTtl) from Windows spooler before starting a new batch.
        // This prevents duplicate/stuck jobs from accumulating; jobs still spooling are kept.
        private void ClearPrintQueue(string printerName)
        {
            // Errors from opening the print server or queue, such as an unknown printer name, are
            // caught and logged as warnings, so the receipt still goes on to print.
            try
            {
                using (LocalPrintServer server = new LocalPrintServer())
                using (PrintQueue queue = server.GetPrintQueue(printerName))
                {
                    queue.Refresh();
                    if (queue.NumberOfJobs > 0)
                    {
                        foreach (PrintSystemJobInfo job in queue.GetPrintJobInfoCollection())
                        {
                            // TimeJobSubmitted is in UTC, hence UtcNow. A job submitted 3 minutes
                            // ago is kept and one submitted 6 minutes ago is cancelled.
                            if (DateTime.UtcNow - job.TimeJobSubmitted < JobTtl) continue;
                            // Each cancel failure is logged on its own, so one job that cannot be
                            // cancelled does not stop the rest.
                            try { job.Cancel(); } catch (Exception ex) { PrintLogger.Warn(printerName, $"Failed to cancel job {job.JobIdentifier}: {ex.Message}"); }
                        }
                    }
                }
            }
            catch (Exception ex) { PrintLogger.Warn(printerName, "ClearPrintQueue failed: " + ex.Message); }
        }

        private IReport LoadReceiptReport80(Sale sale, bool isFirst = false, bool noVat = false)
        {
            // Builds a new report from the sale and flags on each call. The flags decide which
            // layout variant the copy uses.
            return new Receipt80(sale, isFirst, noVat);
        }

        private IReport LoadReceiptReport58(Sale sale, bool isFirst = false)
        {
            return new Receipt58(sale, isFirst);
        }

        private IReport LoadSettlementReport(string data)
        {
            return new ReceiptSettlement(data);
        }

        private IReport LoadStickerReport(StickerData stickerData)
        {
            return new Sticker50x80(stickerData);
        }

        #region
        /// <summary>
        /// Holds designer components so that Dispose can release them.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Disposes the designer components, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private Label label1;
        /// <summary>
        /// Builds the single "Running" label and the window icon. Program then overrides the title,
        /// the icon visibility and the window state.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Listener));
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

        #endregion
    }
}
