// Stand-in for the Golomt card terminal's DualConnector library (a device), which no registry
// serves. Exchange answers a request packet by its OperationCode as the terminal would, keeping
// the purchases since the last end-of-day totals.
using System;

namespace DualConnector
{
    public interface ISAPacket
    {
        int OperationCode { get; set; }
        string TerminalID { get; set; }
        string Amount { get; set; }
        string CurrencyCode { get; set; }
        int Status { get; set; }
        string TextResponse { get; set; }
        string PAN { get; set; }
        string AuthorizationCode { get; set; }
        string MerchantID { get; set; }
        string ReferenceNumber { get; set; }
        string CardExpiryDate { get; set; }
        string DateTimeHost { get; set; }
    }

    public class SAPacket : ISAPacket
    {
        public int OperationCode { get; set; }
        public string TerminalID { get; set; }
        public string Amount { get; set; }
        public string CurrencyCode { get; set; }
        public int Status { get; set; }
        public string TextResponse { get; set; }
        public string PAN { get; set; }
        public string AuthorizationCode { get; set; }
        public string MerchantID { get; set; }
        public string ReferenceNumber { get; set; }
        public string CardExpiryDate { get; set; }
        public string DateTimeHost { get; set; }
    }

    public class DCLink
    {
        private static readonly object gate = new object();
        private static int number, count;
        private static long total;

        public string ErrorDescription { get; private set; }

        public int InitResources()
        {
            return 0;
        }

        public int FreeResources()
        {
            return 0;
        }

        public int Exchange(ref ISAPacket request, ref ISAPacket reply, uint timeout)
        {
            int code = request.OperationCode;
            if (code != 1 && code != 26 && code != 59)
            {
                ErrorDescription = "Unknown operation code " + code;
                return 1;
            }
            lock (gate)
            {
                reply.TerminalID = request.TerminalID;
                if (string.IsNullOrEmpty(request.TerminalID))
                {
                    reply.Status = 0;
                    reply.TextResponse = "Terminal not found";
                }
                else if (code == 26)
                {
                    reply.Status = 1;
                    reply.TextResponse = "Connected";
                }
                else if (code == 59)
                {
                    reply.Status = 1;
                    reply.TextResponse = $"Totals: {count} purchases, {total / 100m:0.00}";
                    count = 0;
                    total = 0;
                }
                else
                {
                    Purchase(request, reply);
                }
            }
            return 0;
        }

        private static void Purchase(ISAPacket request, ISAPacket reply)
        {
            long amount;
            if (!long.TryParse(request.Amount, out amount) || amount <= 0)
            {
                reply.Status = 0;
                reply.TextResponse = "Declined: invalid amount";
                return;
            }
            number++;
            count++;
            total += amount;
            reply.Status = 1;
            reply.TextResponse = "APPROVED";
            reply.Amount = amount.ToString();
            reply.ReferenceNumber = $"{DateTime.Now:yyMMdd}{number:D6}";
            reply.AuthorizationCode = (number * 7919 % 1000000).ToString("D6");
            reply.PAN = $"4000********{number % 10000:D4}";
            reply.CardExpiryDate = "2912";
            reply.MerchantID = "GLMT00000000001";
            reply.DateTimeHost = DateTime.Now.ToString("yyyyMMddHHmmss");
        }
    }
}
