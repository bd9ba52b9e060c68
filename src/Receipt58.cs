namespace Melnelin.Local.Client
{
    /// <summary>
    /// The receipt on 58 mm paper, always with VAT; the card payment part is narrowed to fit.
    /// </summary>
    public class Receipt58 : Receipt80
    {
        public Receipt58(Sale sale, bool isFirst) : base(sale, isFirst, false, 460f, 460f)
        {
        }
    }
}
