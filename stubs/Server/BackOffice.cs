// Stand-in for the back office's REST API: login, member sales and their payments, the card
// purchase records, branch printers and the request log. Users, member sales and printers come
// from data.json beside the program; everything it is sent is kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Stubs.Server
{
    public static class BackOffice
    {
        public static readonly JObject Data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")));
        public static readonly List<JObject> Purchases = new List<JObject>();
        public static readonly List<JObject> DatabankRecords = new List<JObject>();
        public static readonly List<JObject> Log = new List<JObject>();
        private static readonly HashSet<string> tokens = new HashSet<string>();

        public static JObject MemberSale(string id)
        {
            return Data["memberSales"].Cast<JObject>().FirstOrDefault(s => string.Equals((string)s["id"], id, StringComparison.OrdinalIgnoreCase));
        }

        public static Tuple<int, object> Handle(HttpListenerRequest request, string body)
        {
            string path = request.Url.AbsolutePath.Trim('/');
            if (path == "token")
                return Token(body);
            if (path == "branch/printers")
                return Ok(Data["printers"].Where(p => (string)p["branchId"] == request.QueryString["branchId"]));
            if (path == "log")
            {
                Log.Add(JObject.Parse(body));
                return Ok(null);
            }

            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
                return Tuple.Create(401, (object)new { status = false, message = "Unauthorized" });
            switch (path)
            {
                case "member/sale/pay":
                    JObject pay = JObject.Parse(body);
                    JObject sale = MemberSale((string)pay["memberSaleId"]);
                    if (sale == null)
                        return Tuple.Create(200, (object)new { status = false, message = "Member sale not found" });
                    sale["pricePaid"] = (double)sale["pricePaid"] + (double)pay["price"];
                    if ((double)sale["pricePaid"] >= (double)sale["pricePay"])
                        sale["orderStatus"] = 5;
                    return Ok(null);
                case "member/sale/get":
                    JObject found = MemberSale(request.QueryString["id"]);
                    return found == null ? Tuple.Create(200, (object)new { status = false, message = "Member sale not found" }) : Ok(found);
                case "ippos/purchase":
                    Purchases.Add(JObject.Parse(body));
                    return Ok(null);
                case "ippos/databank":
                    DatabankRecords.Add(JObject.Parse(body));
                    return Ok(null);
            }
            return Tuple.Create(404, (object)new { status = false, message = "Not found: " + path });
        }

        // Password grant, form encoded.
        private static Tuple<int, object> Token(string body)
        {
            var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
            string username, password;
            form.TryGetValue("username", out username);
            form.TryGetValue("password", out password);
            if (!Data["users"].Any(u => (string)u["username"] == username && (string)u["password"] == password))
                return Tuple.Create(400, (object)new { error = "invalid_grant", error_description = "The user name or password is incorrect." });
            string token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            return Tuple.Create(200, (object)new { access_token = token, token_type = "bearer", expires_in = 86399 });
        }

        private static Tuple<int, object> Ok(object data)
        {
            return Tuple.Create(200, (object)new { status = true, message = "", data });
        }
    }
}
