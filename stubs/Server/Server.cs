// Stand-in for the two servers the program talks to and this machine can't reach: the back office
// (Api.host, RequestLogMo.host) and the Khaan terminal's local service (Databank.host). Both run
// on loopback in this one program and print a line for each request they take.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Stubs.Server
{
    public static class Server
    {
        private static readonly object gate = new object();

        // Usage: Stubs.Server.exe [back-office prefix, default http://127.0.0.1:5080/]
        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string backOfficePrefix)
        {
            Serve(backOfficePrefix, BackOffice.Handle);
            Serve(KhaanService.Prefix, KhaanService.Handle);
        }

        private static void Serve(string prefix, Func<HttpListenerRequest, string, Tuple<int, object>> handle)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix);
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(context, prefix, handle));
                }
            }) { IsBackground = true }.Start();
        }

        private static void Answer(HttpListenerContext context, string prefix, Func<HttpListenerRequest, string, Tuple<int, object>> handle)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {prefix} {context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {body}");
            Tuple<int, object> reply;
            try
            {
                lock (gate)
                    reply = handle(context.Request, body);
            }
            catch (Exception e)
            {
                reply = Tuple.Create(400, (object)new { status = false, message = e.Message });
            }
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply.Item2));
            context.Response.StatusCode = reply.Item1;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
