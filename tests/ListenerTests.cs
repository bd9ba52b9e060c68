/*
 * Runs the program end to end and checks what it does. The static constructor starts the server at
 * the back office host, runs the program's entry point on a background thread with that host as
 * its only argument, and waits until the listener on port 8888 answers. Each test then sends jobs,
 * named in request headers, through Post and reads the JSON reply. It checks the files written per
 * printer under Printed and what BackOffice and KhaanService recorded. All tests share one running
 * program, the printed folders and static fields such as Api.token and Utils.printers, so parallel
 * runs are turned off for the assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Melnelin.Local.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melnelin.Local.Client.Tests
{
    // Every test talks to the program as the front end does: over HTTP to the Listener that
    // Program.Main starts, with the back office and the Khaan service stand-ins on loopback.
    public class ListenerTests
    {
        private const string BackOfficeHost = "http://127.0.0.1:5080/";
        /// <summary>
        /// Each payment test uses its own sale id, so the pricePaid it checks on its member sale
        /// cannot include another test's payment.
        /// </summary>
        private const string TdbSale = "0d6f1a2b-3c4d-4e5f-8a9b-000000000001";
        private const string GolomtSale = "0d6f1a2b-3c4d-4e5f-8a9b-000000000002";
        private const string KhaanSale = "0d6f1a2b-3c4d-4e5f-8a9b-000000000003";
        /// <summary>
        /// The tests expect one subfolder here per printer name, holding one file per printed copy.
        /// </summary>
        private static readonly string Printed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Printed");

        /// <summary>
        /// Runs once before the first test. Deleting Printed first means the file counts in Prints
        /// only see this run's output. The server is started before Main because Main is given that
        /// host.
        /// </summary>
        static ListenerTests()
        {
            if (Directory.Exists(Printed))
                Directory.Delete(Printed, true);
            Server.Start(BackOfficeHost);
            // Invoking the entry point in-process means static fields the tests set directly, such
            // as TDB.devport and Api.token, are the same ones the running program uses.
            var main = typeof(Listener).Assembly.EntryPoint;
            new Thread(() => main.Invoke(null, new object[] { new[] { BackOfficeHost } })) { IsBackground = true }.Start();
            // WebClient throws WebException while nothing listens yet, so each failed getVersion
            // call counts as "not started" and WaitFor keeps retrying.
            WaitFor(() => { try { Send("getVersion", "1"); return true; } catch (WebException) { return false; } });
        }

        private static JObject Send(params string[] headers)
        {
            return Post(null, headers);
        }

        /// <summary>
        /// Headers come in name, value pairs, so ("print", "Pos80") sets header print to Pos80. A
        /// null body is sent as an empty string. The reply must be JSON, otherwise JObject.Parse
        /// throws.
        /// </summary>
        private static JObject Post(string body, params string[] headers)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                for (int i = 0; i < headers.Length; i += 2)
                    client.Headers[headers[i]] = headers[i + 1];
                return JObject.Parse(client.UploadString("http://localhost:8888/", body ?? ""));
            }
        }

        /// <summary>
        /// The job header is set to "1", and paymentType 2 and the cashier credentials are fixed.
        /// Extra pairs are appended, and since the header indexer assigns, a later pair with the
        /// same name replaces an earlier one.
        /// </summary>
        private static JObject Pay(string job, string saleId, string amount, params string[] headers)
        {
            return Send(new[] { job, "1", "saleId", saleId, "paymentType", "2", "amount", amount, "username", "cashier", "password", "cashier123" }.Concat(headers).ToArray());
        }

        /// <summary>
        /// Polls up to 100 times with 100 ms sleeps, about 10 seconds, then asserts one final call,
        /// so a condition that never holds fails the test instead of hanging it.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }

        /// <summary>
        /// Waits for at least count files, then returns every file's text ordered by file name.
        /// Tests rely on that order to treat the first element as the first copy.
        /// </summary>
        private static string[] Prints(string printer, int count)
        {
            string folder = Path.Combine(Printed, printer);
            WaitFor(() => Directory.Exists(folder) && Directory.GetFiles(folder).Length >= count);
            Thread.Sleep(300); // the last file may still be being written
            return Directory.GetFiles(folder).OrderBy(f => f).Select(File.ReadAllText).ToArray();
        }

        [Fact]
        public void StartSettlesKhaanInTheBackground()
        {
            // No request is made here, so a Batch above 1 must come from work the program does on
            // its own after starting.
            WaitFor(() => KhaanService.Batch > 1);
        }

        [Fact]
        public void VersionAnswers()
        {
            // Compares the compact serialization, so key order and the empty message are part of
            // the expected reply.
            Assert.Equal("{\"status\":true,\"message\":\"\",\"data\":\"1.0.0\"}", Send("getVersion", "1").ToString(Formatting.None));
        }

        [Fact]
        public void ReceiptPrintsEachCopyWithTheQrCodeOnlyOnTheFirst()
        {
            Sale sale = Sale.CreateData();
            sale.printCount = 2;
            Assert.True((bool)Post(JsonConvert.SerializeObject(sale), "print", "Pos80", "Novat", "false")["status"]);

            string[] copies = Prints("Pos80", 2);
            Assert.Equal(2, copies.Length);
            Assert.All(copies, c => Assert.Contains("Item 9 | 16 |", c));
            Assert.All(copies, c => Assert.Contains("Нийт үнэ: | 10", c));
            Assert.All(copies, c => Assert.Contains("НӨАТ: | 11", c));
            Assert.All(copies, c => Assert.Contains("65497893", c));
            // With printCount 2, only the first copy may carry the QR marker, and the second must
            // have none.
            Assert.Contains("[QRCodeGenerator " + sale.SalePosAPIs[0].QRData + "]", copies[0]);
            Assert.DoesNotContain("QRCodeGenerator", copies[1]);
        }

        [Fact]
        public void ReceiptWithoutVatLeavesOutTheTaxAndFiscalLines()
        {
            Sale sale = Sale.CreateData();
            sale.printCount = 1;
            // With both customer fields cleared, the receipt takes the individual form checked
            // below.
            sale.CustomerCode = sale.CustomerName = null; // an individual, at the same merchant
            // Novat "true" must drop every VAT and fiscal line while keeping the total.
            Post(JsonConvert.SerializeObject(sale), "print", "Kitchen80", "Novat", "true");

            string copy = Prints("Kitchen80", 1)[0];
            Assert.Contains("ИРГЭН ТАНД ОЧИХ БАРИМТ", copy);
            Assert.Contains("Нийт үнэ: | 10", copy);
            Assert.DoesNotContain("НӨАТ", copy);
            Assert.DoesNotContain("ДДТД", copy);
        }

        [Fact]
        public void Pos58PrintsTheNarrowReceipt()
        {
            Sale sale = Sale.CreateData();
            sale.printCount = 1;
            // The VAT line still prints without a Novat header, so a missing header behaves like
            // "false".
            Assert.True((bool)Post(JsonConvert.SerializeObject(sale), "print", "Pos58")["status"]); // no Novat header

            string copy = Prints("Pos58", 1)[0];
            Assert.Contains("in 460x150]", copy);
            Assert.Contains("НӨАТ: | 11", copy);
        }

        [Fact]
        public void StickerPrintsOnceWithinTheDuplicateWindow()
        {
            var sticker = new StickerData { OrderNumber = "A-77", CurrentPage = 2, TotalPages = 3, MainProductName = "Latte" };
            string body = JsonConvert.SerializeObject(sticker);
            // The first post is queued and an identical second one is answered "duplicate". An
            // empty body is refused before any queueing.
            Assert.True((bool)Post(body, "PrintSticker", "Sticker")["data"]["isQueued"]);
            Assert.Equal("duplicate", (string)Post(body, "PrintSticker", "Sticker")["data"]["message"]);
            Assert.Equal("Empty sticker data", (string)Post("", "PrintSticker", "Sticker")["message"]);

            string[] prints = Prints("Sticker", 1);
            // Waiting after the first file appears shows that no second copy arrives late.
            Thread.Sleep(1000);
            Assert.Single(Directory.GetFiles(Path.Combine(Printed, "Sticker")));
            Assert.Contains("#A-77", prints[0]);
            Assert.Contains("2/3", prints[0]);
        }

        [Fact]
        public void TdbPurchasePaysTheSaleAndSettles()
        {
            // Without a devport header the purchase fails. With COM3 it pays 15000 and records a
            // purchase with code 0 under the RRN returned in data.data.RRN.
            JObject unavailable = Pay("purchaseTDB", TdbSale, "15000");
            Assert.False((bool)unavailable["status"]);
            Assert.Equal("Банкны төхөөрөмжтэй холболт хийж чадсангүй.", (string)unavailable["message"]);

            JObject paid = Pay("purchaseTDB", TdbSale, "15000", "devport", "COM3");
            Assert.True((bool)paid["status"]);
            Assert.Equal("Гүйлгээ амжилттай хийгдлээ", (string)paid["message"]);
            Assert.Equal(15000, (double)BackOffice.MemberSale(TdbSale)["pricePaid"]);
            Assert.Contains(BackOffice.Purchases, p => (string)p["memberSaleId"] == TdbSale && (int)p["code"] == 0 && (string)p["rrn"] == (string)paid["data"]["data"]["RRN"]);

            Assert.True((bool)Send("settlement", "1")["status"]);
        }

        [Fact]
        public void TdbVoidsOnlyAnApprovedPurchaseOnce()
        {
            // Sets the static port directly. Voiding an approved RRN gives "0", but voiding it
            // again or voiding an unknown RRN gives "1006".
            TDB.devport = "COM3";
            string rrn = TDB.Purchase(500, TdbSale).data.RRN;
            Assert.Equal("0", TDB.Void(rrn, TdbSale).code);
            Assert.Equal("1006", TDB.Void(rrn, TdbSale).code);
            Assert.Equal("1006", TDB.Void("000000000000", TdbSale).code);
        }

        [Fact]
        public void GolomtPurchasePaysTheSaleOnce()
        {
            // An empty terminalId fails. A repeated identical purchase still reports success but
            // adds no purchase record and leaves pricePaid at 8500.
            Assert.False((bool)Pay("purchaseGolomt", GolomtSale, "8500", "terminalId", "")["status"]);

            Assert.True((bool)Pay("purchaseGolomt", GolomtSale, "8500", "terminalId", "13100001")["status"]);
            Assert.Equal(5, (int)BackOffice.MemberSale(GolomtSale)["orderStatus"]);
            int purchases = BackOffice.Purchases.Count;
            Assert.True((bool)Pay("purchaseGolomt", GolomtSale, "8500", "terminalId", "13100001")["status"]);
            Assert.Equal(purchases, BackOffice.Purchases.Count);
            Assert.Equal(8500, (double)BackOffice.MemberSale(GolomtSale)["pricePaid"]);

            Assert.True((bool)Send("settlementGolomt", "1", "terminalId", "13100001")["status"]);
        }

        [Fact]
        public void KhaanPurchasePaysTheSaleAndIsTheLastTransaction()
        {
            // An empty port fails. COM5 pays the sale, sets orderStatus 5, adds a databank record
            // with status 1, and makes 12000 the last transaction's amount.
            JObject noPort = Pay("purchaseKhaan", KhaanSale, "12000", "terminalId", "1", "saleNo", "100523", "port", "");
            Assert.False((bool)noPort["status"]);
            Assert.StartsWith("Терминалын порт тохируулаагүй байна", (string)noPort["message"]);

            JObject paid = Pay("purchaseKhaan", KhaanSale, "12000", "terminalId", "1", "saleNo", "100523", "port", "COM5");
            Assert.Equal("Амжилттай", (string)paid["message"]);
            Assert.Equal(5, (int)BackOffice.MemberSale(KhaanSale)["orderStatus"]);
            Assert.Contains(BackOffice.DatabankRecords, r => (string)r["memberSaleId"] == KhaanSale && (int)r["status"] == 1);

            Assert.Equal("12000", (string)Send("getLastTransactionKhaan", "1")["data"]["amount"]);
        }

        [Fact]
        public void RefusedLoginFailsTheRequestAndIsLogged()
        {
            // Clearing the token forces a login with these credentials. The refusal message starts
            // with "400" and is also written to BackOffice.Log, and later tests must log in again.
            Api.token = null;
            JObject refused = Send("purchaseGolomt", "1", "terminalId", "13100001", "saleId", GolomtSale, "paymentType", "2", "amount", "1", "username", "cashier", "password", "wrong");
            Assert.False((bool)refused["status"]);
            Assert.StartsWith("400", (string)refused["message"]);
            Assert.Contains(BackOffice.Log, l => ((string)l["note"]).StartsWith((string)refused["message"]));
        }

        [Fact]
        public void SetPrintersTakesOnlyThatBranchsPrinters()
        {
            // Clearing first means the list holds only what SetPrinters added, expected as Pos80
            // then Kitchen80.
            Utils.printers.Clear();
            Api.SetPrinters("5a0c3e1e-2f4b-4c1a-9d38-1b2c3d4e5f01");
            Assert.Equal(new[] { "Pos80", "Kitchen80" }, Utils.printers.Select(p => p.name));
        }
    }
}
