/*
 * Drives a card terminal through a local HTTP service. It posts JSON either to the service's ping
 * path or to its root, where service_name picks settlement, last-transaction lookup or sale.
 * Replies are read as DatabankResp; status together with response.response_code "000" marks an
 * approved transaction. Purchase reports each outcome (approved, declined or failed) to the server
 * through Api.IPPOSDatabank, after tying the terminal reply to the member sale id.
 */
using System;
using RestSharp;
using Newtonsoft.Json;

namespace Melnelin.Local.Client.Khaan
{
    public class Databank
    {
        /// <summary>
        /// Local service address. The ping check appends its path here, while the other operations
        /// post to the root.
        /// </summary>
        public static string host = "http://localhost:27028/";
        public static string terminalId = "";

        public class Check
        {
            public string port_num;
        }

        /// <summary>
        /// Request envelope for the root endpoint. Newtonsoft writes service_params as a nested
        /// object, and unset ServiceParams properties go out as null.
        /// </summary>
        public class DatabankSaleBody
        {
            public string service_name { set; get; }
            public ServiceParams service_params;
        }
        public class ServiceParams
        {
            public string db_ref_no { set; get; }
            public string amount { set; get; }
            public string vatps_bill_type { set; get; }
        }
        public class PingCheckResp
        {
        }

        /// <summary>
        /// Reply envelope. PingCheck reads status_code, the other calls read status, and msg
        /// carries the service's own error text.
        /// </summary>
        public class DatabankResp
        {
            public string status_code;
            public bool status;
            public DatabankRespBody response { set; get; }
            public DatabankMsg msg { set; get; }
        }
        public class DatabankMsg
        {
            public string body;
            public string code;
            public string module;
        }
        /// <summary>
        /// Transaction details from the terminal, reused as the body posted to ippos/databank.
        /// Purchase overwrites memberSaleId and status before posting: status 1 for approved, 2 for
        /// declined or failed.
        /// </summary>
        public class DatabankRespBody
        {
            public int status { set; get; }
            public string db_ref_no { set; get; }
            public string has_kb_loyalty { set; get; }
            public string model { set; get; }
            public string pos_firmware { set; get; }
            public string reader_id { set; get; }
            public string response_code { set; get; }
            public string response_msg { set; get; }
            public string term_app_name { set; get; }
            public string terminal_date { set; get; }


            public string aid { set; get; }
            public string amount { set; get; }
            public string app_name { set; get; }
            public string auth_code { set; get; }
            public string bank_mb_code { set; get; }
            public string batch_no { set; get; }
            public string card_holder_name { set; get; }
            public string date { set; get; }
            public string entry_mode { set; get; }
            public string is_vatps { set; get; }
            public string merchant_id { set; get; }
            public string merchant_name { set; get; }
            public string pan { set; get; }
            public string rrn { set; get; }
            public string tc { set; get; }
            public string terminal_id { set; get; }
            public string time { set; get; }
            public string trace_no { set; get; }
            public string memberSaleId { set; get; }
        }

        /// <summary>
        /// Asks the service whether the terminal on the given port answers. A reply whose
        /// status_code is not "ok" returns msg.body. An empty reply, or one without msg, throws
        /// inside the try and comes back as a failed result with the exception text.
        /// </summary>
        public static MyResult PingCheck(string port)
        {
            try
            {
                Check check = new Check();
                check.port_num = port;
                var client = new RestClient(host + "ping");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                request.AddParameter("application/json", JsonConvert.SerializeObject(check), ParameterType.RequestBody);
                var response = client.Execute(request);
                DatabankResp resp = JsonConvert.DeserializeObject<DatabankResp>(response.Content);
                if (resp.status_code == "ok")
                {
                    return MyResult.success(true, "");
                }
                else
                {
                    return MyResult.error(false, resp.msg.body);
                }
            }
            catch (Exception e)
            {
                return MyResult.error(false, e.Message);
            }
        }
        /// <summary>
        /// Asks the terminal to settle. An empty reply deserializes to null and gives the
        /// no-connection error; otherwise status alone decides the result. There is no try block,
        /// so an exception from parsing reaches the caller.
        /// </summary>
        public static MyResult Settlement()
        {
            DatabankSaleBody body = new DatabankSaleBody();
            body.service_name = "doSettlement";
            body.service_params = new ServiceParams()
            {
                db_ref_no = "123123",
            };
            var client = new RestClient(host);
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
            var response = client.Execute(request);

            DatabankResp resp = JsonConvert.DeserializeObject<DatabankResp>(response.Content);
            if (resp == null)
            {
                return MyResult.error(false, "Холболтгүй");
            }
            else
            {
                if (resp.status)
                {
                    return MyResult.success();
                }
                else
                {
                    return MyResult.error(false, "Карт уншигч холболтгүй байна");
                }
            }
        }

        public static MyResult GetLastTransaction()
        {
            try
            {
                DatabankSaleBody body = new DatabankSaleBody();
                body.service_name = "getLastTransaction";
                // Unix-millisecond time gives each lookup its own reference number, one per
                // millisecond.
                body.service_params = new ServiceParams()
                {
                    db_ref_no = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()
                };
                var client = new RestClient(host);
                // Unlike the other calls here, this lookup gives up after 30000 ms.
                client.Timeout = 30000;
                var request = new RestRequest(Method.POST);
                request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
                var response = client.Execute(request);
                // Checked before parsing, so a silent terminal gets its own message instead of the
                // null-reply one.
                if (string.IsNullOrEmpty(response.Content))
                {
                    return MyResult.error(false, "Карт уншигч хариу өгсөнгүй");
                }
                DatabankResp resp = JsonConvert.DeserializeObject<DatabankResp>(response.Content);
                if (resp == null)
                {
                    return MyResult.error(false, "Холболтгүй");
                }
                else
                {
                    if (resp.status && resp.response != null && resp.response.response_code == "000")
                    {
                        return MyResult.success(true, "", resp.response);
                    }
                    else
                    {
                        // The message falls back in order: the transaction's response_msg, then
                        // the service's msg.body, then a fixed text when neither exists.
                        return MyResult.error(false, resp.response?.response_msg ?? resp.msg?.body ?? "Сүүлчийн гүйлгээ олдсонгүй");
                    }
                }
            }
            catch (Exception e)
            {
                return MyResult.error(false, e.Message);
            }
        }

        /// <summary>
        /// Runs a card sale for amount, passed through as text, using saleNo as the terminal
        /// reference and saleId as the key for the server record. It returns the approved amount as
        /// data on success, or the decline text otherwise. Every path, including exceptions, posts
        /// a record through Api.IPPOSDatabank, which logs its own failures and so cannot throw back
        /// into this method.
        /// </summary>
        public static MyResult Purchase(string amount, string saleId, string saleNo)
        {
            // Starts non-null with a null response, so an exception thrown before the reply is
            // parsed takes the e.Message branch of the catch.
            DatabankResp resp = new DatabankResp();
            try
            {
                DatabankSaleBody body = new DatabankSaleBody();
                body.service_name = "doSaleTransaction";
                body.service_params = new ServiceParams()
                {
                    db_ref_no = saleNo,
                    amount = amount,
                };
                var client = new RestClient(host);
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
                var response = client.Execute(request);
                resp = JsonConvert.DeserializeObject<DatabankResp>(response.Content);
                // An empty reply leaves resp null, and a reply without response leaves
                // resp.response null. Either case throws here and is handled by the catch.
                if (resp.response.response_code == "000" && resp.status)
                {
                    resp.response.memberSaleId = saleId;
                    resp.response.status = 1;
                    Api.IPPOSDatabank(resp.response);
                    return MyResult.success(true, "", resp.response.amount);
                }
                else
                {
                    resp.response.memberSaleId = saleId;
                    resp.response.status = 2;
                    Api.IPPOSDatabank(resp.response);
                    // When the service itself reports failure, response_msg may be absent, so a
                    // fixed text is shown instead.
                    return MyResult.error(false, resp.status ? resp.response.response_msg : "Алдаатай гүйлгээ");
                }
            }
            catch (Exception e)
            {
                // A fresh body is posted, tied to the sale as a declined one.
                DatabankResp er = new DatabankResp();
                er.response = new DatabankRespBody();
                er.response.memberSaleId = saleId;
                er.response.status = 2;
                // Without a parsed response, only the short message is recorded. When a response
                // existed, the full exception text and the code "Exception" are stored instead.
                if (resp == null || resp.response == null)
                {
                    er.response.response_msg = e.Message;
                    Api.IPPOSDatabank(er.response);
                }
                else
                {
                    er.response.response_msg = e.ToString();
                    er.response.response_code = "Exception";
                    Api.IPPOSDatabank(er.response);
                }
                return MyResult.error(false, e.Message);
            }
        }
    }
}
