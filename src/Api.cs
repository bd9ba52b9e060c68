/*
 * Wraps the remote POS server's REST endpoints behind static methods that share one host, one
 * credential pair and one bearer token. setToken exchanges username and password for a token,
 * which must be set before it runs; the other calls then send that token in an Authorization
 * header. MemberSalePay and the two ippos recorders retry once after a 401 by refreshing the token
 * and calling themselves with isRecurse false. Results come back as the server's MyResult
 * envelope. Failures become failed results or log entries, except in setToken and SetPrinters,
 * which throw to the caller.
 */
using Melnelin.Local.Client.Khaan;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;

namespace Melnelin.Local.Client
{
    /// <summary>
    /// Card purchase record posted as JSON to ippos/purchase. Newtonsoft uses the property names as
    /// keys, so renaming one changes what the server receives.
    /// </summary>
    public class IPPOSPurchase
    {
        public string memberSaleId { set; get; }
        public int type { set; get; }
        public int code { set; get; }
        public string message { set; get; }

        public string pan { set; get; }
        public string cardHolder { set; get; }
        public string trace { set; get; }

        public string dateTime { set; get; }
        public string amount { set; get; }
        public string currency { set; get; }
        public string approvalCode { set; get; }
        public string terminalID { set; get; }
        public string merchantID { set; get; }
        public string rrn { set; get; }
        public string expireDate { set; get; }
        public string batchNo { set; get; }
        public string pinVerified { set; get; }
        public string settledAmnt { set; get; }
        public string totalVoidAmt { set; get; }
        public string totalVoidCnt { set; get; }
        public string cardType { set; get; }
        public string reqAmount { set; get; }
        public string count { set; get; }
        public string voidCnt { set; get; }
        public string voidAmt { set; get; }
    }

    public class Api
    {
        /// <summary>
        /// Base address with a trailing slash, because every endpoint name is appended to it
        /// directly, as in host + "token".
        /// </summary>
        public static string host = "https://api.posserver.example/";
        public static string username = null;
        public static string password = null;
        /// <summary>
        /// Shared bearer token. It stays null until setToken succeeds and is replaced on each
        /// refresh after a 401.
        /// </summary>
        public static string token = null;

        public static string GetVersion()
        {
            // Puts Utils.version into the data of a successful result and returns that result as
            // JSON text.
            return MyResult.success(true, "", Utils.version).toString();
        }

        /// <summary>
        /// Performs a password grant as a form post and stores access_token in the static token
        /// field. It throws on a non-200 status or when the reply carries an error, so callers must
        /// catch; the retrying methods do so in their own catch blocks.
        /// </summary>
        public static void setToken()
        {
            var client = new RestClient(string.Format("{0}{1}", host, "token"));
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddHeader("lang", "mn");
            request.AddParameter("grant_type", "password");
            request.AddParameter("password", password);
            request.AddParameter("username", username);
            IRestResponse<ApiTokenResponse> response = client.Execute<ApiTokenResponse>(request);
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // A 200 reply can still carry error and error_description, so the error field
                // decides between storing the token and throwing.
                ApiTokenResponse tokenResponse = JsonConvert.DeserializeObject<ApiTokenResponse>(response.Content);
                if (tokenResponse.error == null)
                {
                    token = tokenResponse.access_token; 
                }
                else
                {
                    throw new Exception(tokenResponse.error_description);
                }
            }
            else
            {
                throw new Exception(string.Format("{0}: {1}", (int)response.StatusCode, response.StatusDescription));
            }
        }
        /// <summary>
        /// Posts a payment for a member sale and returns the server's result envelope. isRecurse
        /// allows one token refresh: the recursive call passes false, so a second 401 is returned
        /// as it is instead of looping.
        /// </summary>
        public static MyResult MemberSalePay(string membersaleId, double price, int paymentType, bool isRecurse = true)
        {
            try
            {
                SalePayBody body = new SalePayBody();
                body.memberSaleId = membersaleId;
                body.paymentType = paymentType;
                body.price = price;
                var client = new RestClient(host + "member/sale/pay");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                request.AddHeader("Authorization", String.Format("Bearer {0}", token));
                request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
                var response = client.Execute(request);
                // An empty body deserializes to null, so the status check below throws and the
                // catch turns it into a failed result carrying the exception message.
                MyResult result = JsonConvert.DeserializeObject<MyResult>(response.Content);
                // Refresh only when the envelope reports failure and the status is 401; any other
                // failure is returned to the caller unchanged.
                if (!result.status && response.StatusCode == System.Net.HttpStatusCode.Unauthorized && isRecurse)
                {
                    // If the refresh itself throws, the catch below reports its message instead of
                    // retrying.
                    setToken();
                    return MemberSalePay(membersaleId, price, paymentType, false);
                }

                return result;
            }
            catch (Exception e)
            {
                return new MyResult(false, e.Message, null);
            }
        }

        /// <summary>
        /// Fetches a sale by id with the current token. It does not refresh on 401, so an expired
        /// token yields whatever failure envelope the server returns.
        /// </summary>
        public static MyResult MemberSaleGet(string membersaleId)
        {
            try
            {
                var client = new RestClient(host + "member/sale/get?id=" + membersaleId);
                client.Timeout = -1;
                var request = new RestRequest(Method.GET);
                request.AddHeader("Authorization", String.Format("Bearer {0}", token));
                var response = client.Execute(request);
                return JsonConvert.DeserializeObject<MyResult>(response.Content);
            }
            catch (Exception e)
            {
                return new MyResult(false, e.Message, null);
            }
        }

        /// <summary>
        /// Any failure, including the retried call, is written to the local log and not thrown, so
        /// the terminal's answer still reaches the caller.
        /// </summary>
        public static void IPPOSPurchaseCreate(IPPOSPurchase purchase, bool isRecurse = true)
        {
            try
            {
                var client = new RestClient(host + "ippos/purchase");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                request.AddHeader("Authorization", String.Format("Bearer {0}", token));
                request.AddParameter("application/json", JsonConvert.SerializeObject(purchase), ParameterType.RequestBody);
                var response = client.Execute(request);
                MyResult result = JsonConvert.DeserializeObject<MyResult>(response.Content);
                // After a 401, the retry's own outcome is what counts: the inner call logs its own
                // failures, and this call then ends without throwing.
                if (!result.status && response.StatusCode == System.Net.HttpStatusCode.Unauthorized && isRecurse)
                {
                    setToken();
                    IPPOSPurchaseCreate(purchase, false);
                }
                else if (!result.status)
                {
                    // Thrown only to reach the catch, which turns a server-side failure into a log
                    // entry tied to the sale id.
                    throw new Exception(result.message);
                }
            }
            catch (Exception e)
            {
                PrintLogger.Error("API", "✗ ippos/purchase record for sale " + purchase.memberSaleId + " failed: " + e.Message, e);
            }
        }

        /// <summary>
        /// Same single-retry-on-401 pattern as IPPOSPurchaseCreate; errors are logged.
        /// </summary>
        public static void IPPOSDatabank(Databank.DatabankRespBody resp, bool isRecurse = true)
        {
            try
            {
                var client = new RestClient(host + "ippos/databank");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                request.AddHeader("Authorization", String.Format("Bearer {0}", token));
                request.AddParameter("application/json", JsonConvert.SerializeObject(resp), ParameterType.RequestBody);
                var response = client.Execute(request);
                MyResult result = JsonConvert.DeserializeObject<MyResult>(response.Content);
                if (!result.status && response.StatusCode == System.Net.HttpStatusCode.Unauthorized && isRecurse)
                {
                    setToken();
                    IPPOSDatabank(resp, false);
                }
                else if (!result.status)
                {
                    throw new Exception(result.message);
                }
            }
            catch (Exception e)
            {
                // The log names resp.memberSaleId, which Databank.Purchase fills in before
                // posting.
                PrintLogger.Error("API", "✗ ippos/databank record for sale " + resp.memberSaleId + " failed: " + e.Message, e);
            }
        }

        /// <summary>
        /// Loads the branch's printers and appends them to the shared Utils.printers list; each
        /// call adds to whatever is already there. There is no try block, so a failed request or a
        /// null data field throws to the caller.
        /// </summary>
        public static void SetPrinters(string branchId)
        {
            var client = new RestClient(host + "branch/printers");
            client.Timeout = -1;
            var request = new RestRequest(Method.GET);
            request.AddParameter("branchId", branchId);
            IRestResponse response = client.Execute(request);
            MyResult result = JsonConvert.DeserializeObject<MyResult>(response.Content);
            // data arrives as an untyped object, so it is turned back into JSON text and then
            // deserialized as a printer list.
            Utils.printers.AddRange(JsonConvert.DeserializeObject<List<Utils.Printer>>(result.data.ToString()));
        }
    }
}
