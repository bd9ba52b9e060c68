/*
 * Data types behind a Sale's bill list and card payment. Each bill holds a number, lottery fields,
 * QR text and its items, and BankTransaction carries a card payment's details.
 */
using System.Collections.Generic;

namespace Melnelin.Local.Client
{
    public class SalePosAPI
    {
        /// <summary>
        /// Creates the item list so callers such as Sale.CreateData can add items directly;
        /// LotteryPrice starts at zero.
        /// </summary>
        public SalePosAPI()
        {
            SalePosAPIItems = new List<SalePosAPIItem>();
            LotteryPrice = 0;
        }
        public string BillNumber { set; get; }
        public string LotteryNumber { set; get; }
        public decimal LotteryPrice { set; get; }
        public string QRData { set; get; }

        public List<SalePosAPIItem> SalePosAPIItems { set; get; }
    }
    public class SalePosAPIItem
    {
        public string ItemName { set; get; }
        public decimal Qty { set; get; }
        public decimal Price { set; get; }
        public decimal Tax { set; get; }
        public decimal TaxPrice { set; get; }
    }
    public class BankTransaction
    {
        public decimal Amount { set; get; }
        public string Trace_no { set; get; }
        public string Rrn { set; get; }
        public string Auth_code { set; get; }
        public string Entry_mode { set; get; }
        public string Terminal_id { set; get; }
        public string Pan { set; get; }
    }
}
