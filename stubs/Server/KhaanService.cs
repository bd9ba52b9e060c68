// Stand-in for the Khaan card terminal's local service (a device) on localhost:27028: ping, and
// doSaleTransaction, getLastTransaction and doSettlement posted to its root.
using System;
using System.Globalization;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Stubs.Server
{
    public static class KhaanService
    {
        public const string Prefix = "http://localhost:27028/";
        public static int Batch = 1;
        private static int number;
        private static object last;

        public static Tuple<int, object> Handle(HttpListenerRequest request, string body)
        {
            JObject json = JObject.Parse(body);
            if (request.Url.AbsolutePath.Trim('/') == "ping")
            {
                return string.IsNullOrEmpty((string)json["port_num"])
                    ? Reply(new { status_code = "error", msg = new { body = "Терминалын порт тохируулаагүй байна", code = "PORT" } })
                    : Reply(new { status_code = "ok" });
            }
            string service = (string)json["service_name"];
            switch (service)
            {
                case "doSaleTransaction":
                    last = Sale((string)json["service_params"]["db_ref_no"], (string)json["service_params"]["amount"]);
                    return Reply(new { status = true, response = last });
                case "getLastTransaction":
                    return last == null
                        ? Reply(new { status = false, msg = new { body = "Сүүлийн гүйлгээ байхгүй байна" } })
                        : Reply(new { status = true, response = last });
                case "doSettlement":
                    Batch++;
                    return Reply(new { status = true });
            }
            return Reply(new { status = false, msg = new { body = "Unknown service " + service } });
        }

        private static object Sale(string refNo, string amount)
        {
            decimal value;
            if (!decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out value) || value <= 0)
                return new { response_code = "013", response_msg = "Дүн буруу байна", amount, db_ref_no = refNo };
            number++;
            return new
            {
                response_code = "000",
                response_msg = "Гүйлгээ амжилттай",
                amount,
                db_ref_no = refNo,
                rrn = $"{DateTime.Now:yyMMdd}{number:D6}",
                auth_code = (number * 7919 % 1000000).ToString("D6"),
                pan = $"4111********{number % 10000:D4}",
                terminal_id = "13000001",
                trace_no = number.ToString("D6"),
                batch_no = Batch.ToString("D6"),
                date = DateTime.Now.ToString("yyyy-MM-dd"),
                time = DateTime.Now.ToString("HH:mm:ss")
            };
        }

        private static Tuple<int, object> Reply(object reply)
        {
            return Tuple.Create(200, reply);
        }
    }
}
