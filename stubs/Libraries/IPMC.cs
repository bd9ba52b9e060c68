// Stand-in for the TDB card terminal's IPMC library (a device), which no registry serves. It
// opens no connection: it keeps the terminal's memory (approved purchases, voids, the totals
// since the last settlement) and answers with the JSON that TDBResp reads, amounts in minor units.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IPMC
{
    public class API
    {
        // TDB makes a new API for every operation, so the device's memory is static.
        private static readonly object gate = new object();
        private static readonly Dictionary<string, (decimal amount, object data)> approved = new Dictionary<string, (decimal, object)>();
        private static readonly HashSet<string> voided = new HashSet<string>();
        private static int number, batch = 1, count, voidCount;
        private static decimal total, voidTotal;

        private string device;

        public void setHostIp(string host, string port) { }

        public void setDevice(string port, bool isSerial)
        {
            device = port;
        }

        public string PurchaseF(float amount)
        {
            lock (gate)
            {
                if (string.IsNullOrEmpty(device))
                    return Unavailable();
                if (amount <= 0)
                    return Reply("30", "Invalid amount");
                decimal minor = Math.Round((decimal)amount * 100);
                number++;
                string rrn = $"{DateTime.Now:yyMMdd}{number:D6}";
                var data = new
                {
                    DateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    PAN = $"9496********{number % 10000:D4}",
                    CardHolder = "CARD HOLDER",
                    Trace = number.ToString("D6"),
                    Amount = minor,
                    Currency = "496",
                    ApprovalCode = (number * 7919 % 1000000).ToString("D6"),
                    TerminalID = "TDB" + device,
                    MerchantID = "000000000000001",
                    RRN = rrn,
                    ExpireDate = "2912",
                    BatchNo = batch.ToString("D6"),
                    data = new[] { new { cardType = "UPI", amount = minor.ToString(), count = "1" } }
                };
                approved[rrn] = (minor, data);
                count++;
                total += minor;
                return Reply("0", "Approved", data);
            }
        }

        public string Void(string rrn)
        {
            lock (gate)
            {
                if (string.IsNullOrEmpty(device))
                    return Unavailable();
                (decimal amount, object data) purchase;
                if (rrn == null || !approved.TryGetValue(rrn, out purchase) || !voided.Add(rrn))
                    return Reply("1006", "Original transaction not found");
                voidCount++;
                voidTotal += purchase.amount;
                return Reply("0", "Voided", purchase.data);
            }
        }

        public string Settlement()
        {
            lock (gate)
            {
                if (string.IsNullOrEmpty(device))
                    return Unavailable();
                var data = new
                {
                    BatchNo = batch.ToString("D6"),
                    settledCount = count.ToString(),
                    settledAmnt = total.ToString(),
                    totalVoidCnt = voidCount.ToString(),
                    totalVoidAmt = voidTotal.ToString()
                };
                batch++;
                count = voidCount = 0;
                total = voidTotal = 0;
                return Reply("0", "Settled", data);
            }
        }

        private static string Unavailable()
        {
            return Reply("1", "SCardConnect failed: SCARD_E_READER_UNAVAILABLE");
        }

        private static string Reply(string code, string message, object data = null)
        {
            return JsonConvert.SerializeObject(new { code, message, data });
        }
    }
}
