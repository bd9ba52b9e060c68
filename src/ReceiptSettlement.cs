/*
 * Lays out a one-band settlement slip in tenths of a millimetre: a bold 9 pt heading over the
 * given text in 7 pt, both 700 wide on a 730-wide page, with no margins set here.
 */
using DevExpress.Drawing;
using DevExpress.XtraReports.UI;

namespace Melnelin.Local.Client
{
    /// <summary>
    /// A settlement slip: the terminal's settlement text under a heading.
    /// </summary>
    public class ReceiptSettlement : DevExpress.XtraReports.UI.XtraReport
    {
        public ReceiptSettlement(string data)
        {
            Dpi = 254F;
            ReportUnit = ReportUnit.TenthsOfAMillimeter;
            PageWidth = 730;
            var detail = new DetailBand { Dpi = 254F };
            Bands.Add(detail);
            ReceiptBranding.AddLine(detail, "Төлбөр тооцоо", new DXFont("Arial", 9f, DXFontStyle.Bold), 700f);
            ReceiptBranding.AddLine(detail, data, new DXFont("Arial", 7f), 700f);
        }
    }
}
