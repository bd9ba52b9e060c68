/*
 * Lays out one cup sticker, in tenths of a millimetre, as a single detail band filled from the
 * top. It holds an optional logo, then the shop and a large order number, table and date. Next
 * come the drink with its size, ice and sugar, one line per adding and topping, and the sticker's
 * place in the order. An optional QR code and the website close it.
 */
using System;
using System.Drawing;
using System.IO;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.UI;

namespace Melnelin.Local.Client
{
    /// <summary>
    /// The 50 x 80 mm cup sticker of one drink of an order.
    /// </summary>
    public class Sticker50x80 : DevExpress.XtraReports.UI.XtraReport
    {
        /// <summary>
        /// Content width 480, or 48 mm. With the 10 + 10 side margins it fills the 500-wide page,
        /// which is 800 tall, or 80 mm.
        /// </summary>
        private const float Width = 480f;

        public Sticker50x80(StickerData data)
        {
            Dpi = 254F;
            ReportUnit = ReportUnit.TenthsOfAMillimeter;
            Margins = new DXMargins(10, 10, 0, 0);
            PageWidth = 500;
            PageHeight = 800;
            var detail = new DetailBand { Dpi = 254F };
            Bands.Add(detail);
            var font = new DXFont("Arial", 7f);
            var bold = new DXFont("Arial", 8f, DXFontStyle.Bold);

            // The logo is optional. When present it is decoded from base64 and drawn zoomed in a
            // 480 × 100 box at the top, and the band is set to 110 so the next line starts below
            // it with a small gap. An invalid base64 string makes Convert.FromBase64String throw a
            // FormatException.
            if (!string.IsNullOrEmpty(data.LogoBase64))
            {
                var logo = Image.FromStream(new MemoryStream(Convert.FromBase64String(data.LogoBase64)));
                detail.Controls.Add(new XRPictureBox
                {
                    Dpi = 254F,
                    SizeF = new SizeF(Width, 100F),
                    ImageSource = new ImageSource(logo),
                    Sizing = ImageSizeMode.ZoomImage,
                });
                detail.HeightF = 110F;
            }
            ReceiptBranding.AddLine(detail, data.ShopName, bold, Width);
            ReceiptBranding.AddLine(detail, "#" + data.OrderNumber, new DXFont("Arial", 12f, DXFontStyle.Bold), Width, 60f);
            ReceiptBranding.AddLine(detail, "Ширээ: " + data.TableNumber, font, Width);
            ReceiptBranding.AddLine(detail, data.OrderDate, font, Width);
            ReceiptBranding.AddLine(detail, data.MainProductName, bold, Width);
            ReceiptBranding.AddLine(detail, $"{data.Size} / Мөс: {data.IceLevel} / Чихэр: {data.SugarLevel}", font, Width);
            // Addings print before toppings, one line each, with a leading plus.
            foreach (string adding in data.Addings)
                ReceiptBranding.AddLine(detail, "+ " + adding, font, Width);
            foreach (string topping in data.Toppings)
                ReceiptBranding.AddLine(detail, "+ " + topping, font, Width);
            // Shows which sticker of the order this is, e.g. 2/3 for the second of three.
            ReceiptBranding.AddLine(detail, $"{data.CurrentPage}/{data.TotalPages}", bold, Width);
            // A QR code 200 across is added only when QrData is non-empty.
            if (!string.IsNullOrEmpty(data.QrData))
                ReceiptBranding.AddQrCode(detail, data.QrData, 200f, Width);
            ReceiptBranding.AddLine(detail, data.Website, font, Width);
        }
    }
}
