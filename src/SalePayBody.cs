/*
 * Request body that MemberSalePay serializes to JSON for the payment call.
 */
namespace Melnelin.Local.Client
{
   public class SalePayBody
    {
        public string memberSaleId;
        public double price;
        public int paymentType;
    }
}
