/*
 * Sends a log entry about a sale to the server's log endpoint. request fills a new entry with the
 * sale as JSON plus a note, then posts it without reading the reply.
 */
using Newtonsoft.Json;
using RestSharp;
using System;

namespace Melnelin.Local.Client
{
    public class RequestLogMo
    {
        public static string host = "https://api.posserver.example/";

        /// <summary>
        /// Every entry starts with the current local time and lang "mn".
        /// </summary>
        public RequestLogMo()
        {
            date = DateTime.Now;
            lang = "mn";
        }
        public Guid? id { set; get; }
        public string username { set; get; }
        public string password { set; get; }
        public string userAgent { set; get; }
        public string url { set; get; }
        public string requestType { set; get; }
        public string ip { set; get; }
        public string lang { set; get; }
        public string data { set; get; }
        public string note { set; get; }
        public DateTime date { set; get; }

        public static void request(string note, Sale sale, string printer)
        {
            // Any failure, including serialization, is swallowed so that logging never interrupts
            // the caller.
            try
            {
                RequestLogMo requestLogMo = new RequestLogMo();
                requestLogMo.date = DateTime.Now;
                requestLogMo.data = JsonConvert.SerializeObject(sale);
                requestLogMo.username = "printer";
                // The note, version and printer are joined with no separator; for example, "a",
                // "b" and "c" give "abc".
                requestLogMo.note = note + Utils.version + printer;

                var client = new RestClient(host + "log");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                request.AddParameter("application/json", JsonConvert.SerializeObject(requestLogMo), ParameterType.RequestBody);
                client.Execute(request);
            }
            catch (Exception e)
            {

            }
        }
    }
}
