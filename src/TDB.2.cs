/*
 * Drives a card payment terminal through the IPMC.API library and records each card purchase or
 * void on the backend. Purchase and Void open a fresh device connection with InitDevice and parse
 * the device's JSON reply into TDBResp. They convert it with toIPPOSPurchase, attach a staff
 * message from getMessage and the sale id, and send the result through Api.IPPOSPurchaseCreate. On
 * an exception both still try to log a record carrying the exception text, then return a TDBResp
 * whose code is "-". The connection settings are static fields shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Windows;

using DevExpress.XtraReports.UI;

using Newtonsoft.Json;

using RestSharp;

using DualConnector;
using System.Linq;
using System.Printing;

namespace Melnelin.Local.Client {
    #region public class TDB

    public class TDB {
        /// <summary>
        /// Purchase checks this flag before each sale and runs Settlement first while it is false.
        /// </summary>
        public static bool isTDBSettlemented = false;

        /// <summary>
        /// Serial port of the terminal, plus the host and port handed to the device. InitDevice
        /// reads them on every call, so a change takes effect on the next transaction.
        /// </summary>
        public static string devport = "COM3";
        public static string host = "203.0.113.10";
        public static string port = "26031";

        public static bool isPrint = false;
        public static string printerName = "Pos80";

        /// <summary>
        /// Clears the temp folder first, then builds a new API object on every call, so no
        /// connection object is kept between Purchase, Void and Settlement.
        /// </summary>
        static IPMC.API InitDevice() {
            DeleteTempFolder();
            var ipmc = new IPMC.API();
            ipmc.setHostIp(host, port);
            ipmc.setDevice(devport, true);
            return ipmc;
        }

        public static TDBResp Purchase(float amount, string saleId) {
            TDBResp result = null;
            try {
                // The Settlement reply is discarded, so a failed settlement does not stop the
                // purchase.
                if (!isTDBSettlemented) {
                    Settlement();
                }
                // If the device returns text that is not valid JSON, this throws before result is
                // set. The recovery attempt in the catch block then records the failure without
                // the device's data.
                result = JsonConvert.DeserializeObject<TDBResp>(InitDevice().PurchaseF(amount));
                var posPurchase = result.toIPPOSPurchase();
                // Type 0 marks a purchase in the log record; Void uses 1.
                posPurchase.type = 0;
                posPurchase.message = TDBResp.getMessage(result.code, result.message);
                posPurchase.memberSaleId = saleId;
                Api.IPPOSPurchaseCreate(posPurchase, true);
                return result;
            }
            catch (Exception ex) {
                // This is a best-effort log of the failure. If parsing failed, result is an empty
                // TDBResp. Its null code makes int.Parse throw inside toIPPOSPurchase, which
                // returns a record with code 9999. Because getMessage(null) falls to the default,
                // the message becomes the unknown-code text, a hyphen and the exception text.
                try {
                    result = result ?? new TDBResp();
                    var posPurchase = result.toIPPOSPurchase();
                    posPurchase.type = 0;
                    posPurchase.message = TDBResp.getMessage(result.code, result.message) + "-" + ex.Message;
                    posPurchase.memberSaleId = saleId;
                    Api.IPPOSPurchaseCreate(posPurchase, true);
                }
                catch (Exception) { }
                // getMessage maps "-" to its default text, and toIPPOSPurchase turns it into code
                // 9999, so callers treat this reply as a failure.
                return new TDBResp() {
                    code = "-",
                    message = ex.Message
                };
            }
        }

        /// <summary>
        /// Follows the same flow as Purchase for the transaction identified by rrn, but skips
        /// settlement and logs with type 1.
        /// </summary>
        public static TDBResp Void(string rrn, string saleId) {
            TDBResp result = null;
            try {
                result = JsonConvert.DeserializeObject<TDBResp>(InitDevice().Void(rrn));
                var posPurchase = result.toIPPOSPurchase();
                posPurchase.type = 1;
                posPurchase.message = TDBResp.getMessage(result.code, result.message);
                posPurchase.memberSaleId = saleId;
                Api.IPPOSPurchaseCreate(posPurchase, true);
                return result;
            }
            catch (Exception ex) {
                try {
                    result = result ?? new TDBResp();
                    var posPurchase = result.toIPPOSPurchase();
                    posPurchase.type = 1;
                    posPurchase.message = TDBResp.getMessage(result.code, result.message) + "-" + ex.Message;
                    posPurchase.memberSaleId = saleId;
                    Api.IPPOSPurchaseCreate(posPurchase, true);
                }
                catch (Exception) { }
                return new TDBResp() {
                    code = "-",
                    message = ex.Message
                };
            }
        }

        /// <summary>
        /// Returns the parsed device reply. If the device call or parsing throws, it returns code
        /// "-" with the exception message instead.
        /// </summary>
        public static TDBResp Settlement() {
            try {
                return JsonConvert.DeserializeObject<TDBResp>(InitDevice().Settlement());
            }
            catch (Exception ex) {
                return new TDBResp() {
                    code = "-",
                    message = ex.Message
                };
            }
        }

        /// <summary>
        /// Starts a hidden cmd.exe with its input redirected and sends commands that delete the
        /// "Ones" folder next to the user temp path. Any exception is swallowed, so a failure here
        /// never blocks InitDevice.
        /// </summary>
        public static void DeleteTempFolder() {
            try {
                var proc = new Process();
                var si = new ProcessStartInfo();
                var tempPath = Path.GetTempPath();

                si.FileName = "cmd.exe";
                si.RedirectStandardInput = true;
                si.RedirectStandardOutput = true;
                si.CreateNoWindow = true;
                si.UseShellExecute = false;
                si.WorkingDirectory = tempPath;

                proc.StartInfo = si;
                proc.Start();
                using (var proc_stdin = proc.StandardInput) {
                    if (proc_stdin.BaseStream.CanWrite) {
                        proc_stdin.WriteLine("cd " + tempPath);
                        // "cd .." moves to the parent of the temp path. rmdir /S then removes the
                        // folder with all its files and subfolders, and /Q skips the confirmation
                        // prompt.
                        proc_stdin.WriteLine("cd .. \n" +
                            " rmdir /S /Q Ones");
                    }
                }
                proc.StandardInput.Close();
                proc.Close();
            }
            catch (Exception ex) {
                ex.Message.ToString();
            }
        }
    }

    #endregion

    #region TDB Object

    /// <summary>
    /// Shape of the device's JSON reply: a string code plus optional data and message.
    /// </summary>
    public class TDBResp {
        public string code { get; set; }
        public TDBRespData data { get; set; }
        public string message { get; set; }
        /// <summary>
        /// Copies the device fields into a backend record. The code must parse as an integer. For
        /// "-", null or other text, or for any other exception, it returns a record with code 9999,
        /// the exception message and no card fields.
        /// </summary>
        public IPPOSPurchase toIPPOSPurchase() {
            try {
                var res = new IPPOSPurchase();
                res.code = int.Parse(code);
                if (data != null) {
                    res.pan = data.PAN;
                    res.cardHolder = data.CardHolder;
                    res.trace = data.Trace;
                    res.dateTime = data.DateTime;
                    // The amount is written here unscaled, unlike the amount property, which
                    // divides by 100.
                    res.amount = data.Amount.ToString();
                    res.currency = data.Currency;
                    res.approvalCode = data.ApprovalCode;
                    res.terminalID = data.TerminalID;
                    res.merchantID = data.MerchantID;
                    res.rrn = data.RRN;
                    res.expireDate = data.ExpireDate;
                    res.batchNo = data.BatchNo;
                    // Only the first card entry supplies cardType and reqAmount; an empty or
                    // missing list leaves both unset.
                    if (data.data != null && data.data.Count() > 0) {
                        res.cardType = data.data.First().cardType;
                        res.reqAmount = data.data.First().amount;
                    }
                }
                return res;
            }
            catch (Exception ex) {
                return new IPPOSPurchase() {
                    code = 9999,
                    message = ex.Message
                };
            }
        }
        /// <summary>
        /// Converts the minor-unit amount to a double, for example Amount 12345 gives 12345 / 100 =
        /// 123.45. Returns zero when data is missing.
        /// </summary>
        public double amount {
            get {
                if (data == null)
                    return 0;
                // The decimal is divided first and then passed through a string into double.Parse,
                // which keeps the two decimal places from the decimal division.
                return double.Parse((data.Amount / 100).ToString());
            }
        }
        /// <summary>
        /// Turns a terminal response code into a Mongolian message for staff. For code "1", the raw
        /// message is searched for known connection and smart-card error texts to pick a more
        /// specific message. A null message reads as empty.
        /// </summary>
        public static string getMessage(string code, string message = "") {
            switch (code) {
                case "0": { return "Гүйлгээ амжилттай хийгдлээ"; }
                case "1": {
                        // A null message is turned into an empty string so the Contains checks
                        // below cannot throw.
                        message = message ?? "";
                        if (message.Contains("connected host has failed")) { return "Банкны сервертэй холбогдож чадсангүй!"; }
                        else if (message.Contains("SCARD_E_TIMEOUT")) { return "Картын гүйлгээ хийх явц хэтэрхий удаан байсан тул цуцлагдлаа!"; }
                        else if (message.Contains("SCARD_E_READER_UNAVAILABLE")) { return "Банкны төхөөрөмжтэй холболт хийж чадсангүй."; }
                        else { return "Гүйлгээ хийх явцад алдаа гарлаа"; }
                    }
                case "3": { return "Форматын алдаа гарлаа"; }
                case "5": { return "Гүйлгээ зөвшөөрөгдөхгүй"; }
                case "12": { return "Гүйлгээний төрөл зөвшөөрөгдөхгүй"; }
                case "13": { return "Терминалын лимит хэтэрсэн байна"; }
                case "14": { return "Картын соронзон туузны мэдээлэл буруу байна"; }
                case "22": { return "Биллийн жагсаалтаас сонголт хийнэ үү"; }
                case "25": { return "ПИН кодын нууцлал стандарт бус байна"; }
                case "30": { return "Буруу форматтай байна"; }
                case "41": { return "Хаягдсан карт байна"; }
                case "43": { return "Хулгайлагдсан карт байна"; }
                case "51": { return "Үлдэгдэл хүрэлцэхгүй байна"; }
                case "54": { return "Картын хугацаа дууссан байна"; }
                case "55": { return "ПИН код буруу байна"; }
                case "58": { return "Гүйлгээний төрөл буруу байна"; }
                case "62": { return "Мессеж нууцлах түлхүүрийн алдаа"; }
                case "65": { return "Ашиглах лимит хэтэрсэн байна"; }
                case "78": { return "Үндсэн гүйлгээний мэдээлэл олдсонгүй"; }
                case "81": { return "Картын мэдээлэл шалгахад алдаа гарлаа"; }
                case "82": { return "Препэйд код олдсонгүй"; }
                case "89": { return "Төхөөрөмжийн дугаар буруу байна. \nБанктай холбоо барина уу"; }
                case "91": { return "Карт гаргагч банктай холбогдож чадаагүй"; }
                case "94": { return "Давхардсан хүсэлт тул дахин гүйлгээ хийнэ үү"; }
                // "95" returns the same success text as "0".
                case "95": { return "Гүйлгээ амжилттай хийгдлээ"; }
                case "96": { return "Терминалын мэдээлэл буруу байна. \nБанктай холбогдоно уу"; }
                case "1001": { return "Түлхүүр шарахад алдаа гарлаа"; }
                case "1002": { return "Карт эзэмшигч гүйлгээг цуцаллаа"; }
                case "1003": { return "Мессеж бэлдэхэд алдаа гарлаа"; }
                case "1004": { return "Карт уншихад алдаа гарлаа"; }
                case "1005": { return "Буцаагдсан гүйлгээ байна"; }
                case "1006": { return "Буцаалтын гүйлгээний мэдээлэл олдсонгүй"; }
                case "1007": { return "Буцаалтын гүйлгээн дээр өөр карт ашиглах боломжгүй"; }
                case "1008": { return "Сүүлийн гүйлгээний мэдээлэл олдсонгүй"; }
                case "1009": { return "Мессеж задлахад алдаа гарлаа"; }
                case "1010": { return "Функц олдсонгүй"; }
                case "1011": { return "Гүйлгээний хязгаар хэтэрсэн"; }
                // Every code not listed above lands here, including null and the "-" used for
                // local failures.
                default: return "Хариу код тодорхойгүй байна";
            }
        }
    }

    /// <summary>
    /// Payload of a device reply. toIPPOSPurchase copies only some of these fields, and Amount is a
    /// decimal so the amount property can divide it exactly.
    /// </summary>
    public class TDBRespData {
        public string DateTime { get; set; }
        public string Flag { get; set; }
        public string PAN { get; set; }
        public string CardHolder { get; set; }
        public string Trace { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string ApprovalCode { get; set; }
        public string TerminalID { get; set; }
        public string MerchantID { get; set; }
        public string RRN { get; set; }
        public string ExpireDate { get; set; }
        public string BatchNo { get; set; }
        public string PinVerified { get; set; }
        public string MobileNo { get; set; }
        public string VatUserNo { get; set; }
        public string settledAmnt { get; set; }
        public string totalVoidAmt { get; set; }
        public string totalVoidCnt { get; set; }
        public string settledCount { get; set; }
        /// <summary>
        /// Per-card entries; toIPPOSPurchase reads only the first one.
        /// </summary>
        public IList<TDBRespCard> data { get; set; }
    }

    /// <summary>
    /// One card entry in a reply. Every value here is kept as a string, including amount, which is
    /// copied as-is into reqAmount.
    /// </summary>
    public class TDBRespCard {
        public string cardType { get; set; }
        public string amount { get; set; }
        public string count { get; set; }
        public string voidCnt { get; set; }
        public string voidAmt { get; set; }
    }
    #endregion

    /// <summary>
    /// Wraps a terminal reply so it can be passed to event handlers.
    /// </summary>
    public class PaymentRespEventArgs : EventArgs {
        public TDBResp TdbResp { get; set; }
    }

    /// <summary>
    /// Application-wide static settings; printers is a single mutable list shared by every user of
    /// Utils.
    /// </summary>
    public class Utils {
        public static string version = "1.0.0";
        public static bool isSettlement = false;

        public static List<Printer> printers = new List<Printer>();

        /// <summary>
        /// Printer entry, with a name, a kitchen flag, the branch it belongs to, a type and a
        /// number.
        /// </summary>
        public class Printer {
            public string name;
            public bool isKitchen;
            public string branchId;
            public int type;
            public int printerNum;
        }
    }
}
