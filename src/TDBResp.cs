/*
 * Models the JSON reply from the card device: a string code, an optional data block and a message.
 * toIPPOSPurchase copies the reply into the IPPOSPurchase record that TDB saves. The amount
 * property scales the raw amount down by 100. getMessage turns a response code into the Mongolian
 * text that is stored with each payment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnelin.Local.Client
{
    public class TDBResp
    {
        public string code { get; set; }
        public TDBRespData data { get; set; }
        public string message { get; set; }

        /// <summary>
        /// Parses code as an integer, so "0" gives 0. A null or non-numeric code throws inside, and
        /// the catch returns a new record holding only code 9999 and the exception text, so no card
        /// field is kept.
        /// </summary>
        public IPPOSPurchase toIPPOSPurchase()
        {
            try
            {
                var payment = new IPPOSPurchase();
                payment.code = int.Parse(code);

                // Without a data block, only the code is set.
                if (data != null)
                {
                    payment.pan = data.PAN;
                    payment.cardHolder = data.CardHolder;
                    payment.trace = data.Trace;
                    payment.dateTime = data.DateTime;
                    // The amount is copied unscaled, as decimal text; only the amount property
                    // below divides it by 100.
                    payment.amount = data.Amount.ToString();
                    payment.currency = data.Currency;
                    payment.approvalCode = data.ApprovalCode;
                    payment.terminalID = data.TerminalID;
                    payment.merchantID = data.MerchantID;
                    payment.rrn = data.RRN;
                    payment.expireDate = data.ExpireDate;
                    payment.batchNo = data.BatchNo;

                    // Only the first card entry is read. cardType and reqAmount stay unset when
                    // the list is null or empty.
                    if (data.data != null && data.data.Count() > 0)
                    {
                        payment.cardType = data.data.First().cardType;
                        payment.reqAmount = data.data.First().amount;
                    }
                }
                return payment;
            }
            catch (Exception ex)
            {
                return new IPPOSPurchase { code = 9999, message = ex.Message };
            }
        }

        /// <summary>
        /// Gives Amount divided by 100 as a double, or 0 when there is no data block: an Amount of
        /// 12345 gives 123.45. The decimal is formatted and parsed back under the same current
        /// culture, so the decimal separator matches both ways.
        /// </summary>
        public double amount
        {
            get
            {
                if (data == null)
                {
                    return 0;
                }
                return double.Parse((data.Amount / 100).ToString());
            }
        }

        /// <summary>
        /// Codes are matched as exact strings, so "00" or " 0" fall to the default. The message is
        /// read only for code "1"; a null one reads as empty.
        /// </summary>
        public static String getMessage(String code, String message = "") {
            // Codes "0" and "95" return the same success text, and a null code goes to the
            // default.
            switch (code)
            {
                case "0":
                    return "Гүйлгээ амжилттай хийгдлээ";
                case "1":
                    message = message ?? "";
                    // The substring checks run in order and the first match wins. A message
                    // containing both "connected host has failed" and "SCARD_E_TIMEOUT" gets the
                    // host-connection text; a message with neither gets the general error text.
                    if (message.Contains("connected host has failed"))
                    {
                        return "Банкны сервертэй холбогдож чадсангүй!";
                    } else if (message.Contains("SCARD_E_TIMEOUT"))
                    {
                        return "Картын гүйлгээ хийх явц хэтэрхий удаан байсан тул цуцлагдлаа!";
                    } else if (message.Contains("SCARD_E_READER_UNAVAILABLE"))
                    {
                        return "Банкны төхөөрөмжтэй холболт хийж чадсангүй.";
                    }
                    
                    return "Гүйлгээ хийх явцад алдаа гарлаа";
                case "3":
                    return "Форматын алдаа гарлаа";
                case "5":
                    return "Гүйлгээ зөвшөөрөгдөхгүй";
                case "12":
                    return "Гүйлгээний төрөл зөвшөөрөгдөхгүй";
                case "13":
                    return "Терминалын лимит хэтэрсэн байна";
                case "14":
                    return "Картын соронзон туузны мэдээлэл буруу байна";
                case "22":
                    return "Биллийн жагсаалтаас сонголт хийнэ үү";
                case "25":
                    return "ПИН кодын нууцлал стандарт бус байна";
                case "30":
                    return "Буруу форматтай байна";
                case "41":
                    return "Хаягдсан карт байна";
                case "43":
                    return "Хулгайлагдсан карт байна";
                case "51":
                    return "Үлдэгдэл хүрэлцэхгүй байна";
                case "54":
                    return "Картын хугацаа дууссан байна";
                case "55":
                    return "ПИН код буруу байна";
                case "58":
                    return "Гүйлгээний төрөл буруу байна";
                case "62":
                    return "Мессеж нууцлах түлхүүрийн алдаа";
                case "65":
                    return "Ашиглах лимит хэтэрсэн байна";
                case "78":
                    return "Үндсэн гүйлгээний мэдээлэл олдсонгүй";
                case "81":
                    return "Картын мэдээлэл шалгахад алдаа гарлаа";
                case "82":
                    return "Препэйд код олдсонгүй";
                case "89":
                    return "Төхөөрөмжийн дугаар буруу байна. \nБанктай холбоо барина уу";
                case "91":
                    return "Карт гаргагч банктай холбогдож чадаагүй";
                case "94":
                    return "Давхардсан хүсэлт тул дахин гүйлгээ хийнэ үү";
                case "95":
                    return "Гүйлгээ амжилттай хийгдлээ";
                case "96":
                    return "Терминалын мэдээлэл буруу байна. \nБанктай холбогдоно уу";
                case "1001":
                    return "Түлхүүр шарахад алдаа гарлаа";
                case "1002":
                    return "Карт эзэмшигч гүйлгээг цуцаллаа";
                case "1003":
                    return "Мессеж бэлдэхэд алдаа гарлаа";
                case "1004":
                    return "Карт уншихад алдаа гарлаа";
                case "1005":
                    return "Буцаагдсан гүйлгээ байна";
                case "1006":
                    return "Буцаалтын гүйлгээний мэдээлэл олдсонгүй";
                case "1007":
                    return "Буцаалтын гүйлгээн дээр өөр карт ашиглах боломжгүй";
                case "1008":
                    return "Сүүлийн гүйлгээний мэдээлэл олдсонгүй";
                case "1009":
                    return "Мессеж задлахад алдаа гарлаа";
                case "1010":
                    return "Функц олдсонгүй";
                case "1011":
                    return "Гүйлгээний хязгаар хэтэрсэн";
                // Reached by any code not listed above, including null.
                default:
                    return "Хариу код тодорхойгүй байна";
            }
        }
    }

    /// <summary>
    /// Card and transaction fields of a device reply. Amount is kept unscaled: TDBResp.amount
    /// divides it by 100, while toIPPOSPurchase copies it as text.
    /// </summary>
    public class TDBRespData
    {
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
        /// Per-card entries. TDBResp reads cardType and amount from the first entry only.
        /// </summary>
        public IList<TDBRespCard> data { get; set; }
    }

    public class TDBRespCard
    {
        public string cardType { get; set; }
        public string amount { get; set; }
        public string count { get; set; }
        public string voidCnt { get; set; }
        public string voidAmt { get; set; }
    }
}
