/*
 * Data model of a member sale with no behavior of its own. The nullable Guid fields stay null
 * until set, while the numeric, bool, date and time fields start at their type defaults.
 */
using System;

namespace Melnelin.Local.Client
{
    public class MemberSale
    {
        public MemberSale()
        {

        }
        public Guid? id { get; set; }
        public int no { get; set; }
        public int dayNo { get; set; }
        public int printCount { get; set; }
        public string tableNo { get; set; }
        public int saleDeviceType { get; set; }
        public Guid? masterId { get; set; }
        public Guid? branchId { get; set; }
        public Guid? memberId { get; set; }
        public Guid? memberAddress { get; set; }
        public string memberAddressName { get; set; }
        public Guid? serviceEmployeeId { get; set; }
        public DateTime date { get; set; }
        public TimeSpan arrivalTime { get; set; }
        public int orderType { get; set; }
        /// <summary>
        /// Money amounts here are doubles, while the receipt model Sale uses decimal, so moving
        /// values between them needs a conversion.
        /// </summary>
        public double price { get; set; }
        public double priceService { get; set; }
        public double voucherPercent { get; set; }
        public double pricePay { get; set; }
        public double pricePaid { get; set; }
        public string contactName { get; set; }
        public string contactPhone { get; set; }
        public int orderStatus { get; set; }
        public bool isPrint { get; set; }
        public int posApiBillType { get; set; }
        public string posApiCustomerName { get; set; }
        public string posApiCustomerNo { get; set; }
        public Guid? voucherId { set; get; }
    }
}
