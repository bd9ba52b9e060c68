using System.Drawing;
using DevExpress.Drawing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.UI;

namespace Melnelin.Local.Client
{
    // Branding elements added to the receipt bands (logo, order number, thanks).
    internal static class ReceiptBranding
    {
        // Height of the logo picture box, in report units (254 DPI).
        private const float LogoHeight = 150f;
        // Millimetres to report units (1/254 inch = 0.1 mm).
        private const float MillimetresToUnits = 10f;

        // Loaded once from the embedded receipt logo png.
        private static Image _logo;
        /// <summary>
        /// Cached after the first successful load. If the resource is missing, null is returned and
        /// the lookup is retried on every call, because _logo stays null.
        /// </summary>
        private static Image Logo
        {
            get
            {
                if (_logo != null)
                    return _logo;

                var asm = typeof(ReceiptBranding).Assembly;
                // The name is the embedded resource's manifest name: default namespace, folder and
                // file name. Renaming or moving the png changes it, and the logo silently
                // disappears.
                using (var s = asm.GetManifestResourceStream("Melnelin.Local.Client.Images.receipt_logo.png"))
                {
                    if (s == null)
                        return null;
                    // Copy into a new Bitmap so the image does not depend
                    // on the resource stream after it is disposed.
                    using (var loaded = Image.FromStream(s))
                        _logo = new Bitmap(loaded);
                }
                return _logo;
            }
        }

        // Extends the band, shifts every element down and places the logo
        // at the top of the band. Returns the height that was added.
        public static float AddLogo(Band header, float width)
        {
            var logo = Logo;
            // Without a logo the band is left untouched, and 0 is returned so callers can add the
            // result to their offsets unconditionally.
            if (logo == null)
                return 0f;

            // 160 = LogoHeight 150 plus a 10-unit gap below the picture.
            float reserved = 160f; // logo + a small gap
            header.HeightF += reserved;
            // Existing controls are shifted before the picture is added, so the picture itself
            // stays at y = 0.
            foreach (XRControl c in header.Controls)
                c.LocationFloat = new PointFloat(c.LocationFloat.X, c.LocationFloat.Y + reserved);

            var picture = new XRPictureBox
            {
                Name = "xrLogo",
                Dpi = 254f,
                LocationFloat = new PointFloat(0f, 0f),
                SizeF = new SizeF(width, LogoHeight),
                ImageSource = new ImageSource(logo),
                Sizing = ImageSizeMode.ZoomImage,
                ImageAlignment = ImageAlignment.MiddleCenter,
            };
            header.Controls.Add(picture);
            return reserved;
        }

        // "ORD" + order number as two labels, centred together; the number
        // is bold.
        public static void AddOrderNumber(Band header, string number, float y, float height, float width)
        {
            // A null number draws only the prefix, measured and placed as if the number were
            // empty.
            number = number ?? "";
            // Measured with a GDI Font of the same family, size and style as the DXFont on the
            // label, so the widths match what is printed.
            float prefixW = TextWidth("ORD ", new Font("Arial", 14f));
            float numW = TextWidth(number, new Font("Arial", 14f, FontStyle.Bold));
            // Centres the pair as one unit. Example: width 700, prefixW 100, numW 200 gives x =
            // 200. If the texts are wider than the band, x is clamped to 0.
            float x = (width - prefixW - numW) / 2f;
            if (x < 0f) x = 0f;

            header.Controls.Add(OrderPart("xrOrderPrefix", "ORD ",
                new DXFont("Arial", 14f), x, y, prefixW, height, TextAlignment.MiddleLeft));
            // Starts exactly where the prefix ends; zero padding and no wrapping keep both parts
            // on one line.
            header.Controls.Add(OrderPart("xrOrderNumber", number,
                new DXFont("Arial", 14f, DXFontStyle.Bold), x + prefixW, y, numW, height, TextAlignment.MiddleLeft));
        }

        private static XRLabel OrderPart(string name, string text, DXFont font,
            float x, float y, float w, float h, TextAlignment align)
        {
            return new XRLabel
            {
                Name = name,
                Dpi = 254f,
                Text = text,
                Font = font,
                WordWrap = false,
                LocationFloat = new PointFloat(x, y),
                SizeF = new SizeF(w, h),
                Padding = new PaddingInfo(0, 0, 0, 0, 254f),
                TextAlignment = align,
            };
        }

        // Width of `text` (trailing spaces included) measured with the given
        // font, converted from mm to report units, plus a small margin.
        private static float TextWidth(string text, Font font)
        {
            // Disposes the font it is given, so each caller passes a new Font.
            using (font)
            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            {
                // Measured in mm; × MillimetresToUnits (10) converts to 254-DPI units, then 4 is added.
                // Example: 12.5 mm gives 125 + 4 = 129.
                g.PageUnit = GraphicsUnit.Millimeter;
                // GenericTypographic drops GDI's extra padding. MeasureTrailingSpaces keeps the
                // space in "ORD " counted, so the number does not touch the prefix.
                var sf = new StringFormat(StringFormat.GenericTypographic)
                {
                    FormatFlags = StringFormatFlags.MeasureTrailingSpaces
                };
                return g.MeasureString(text, font, PointF.Empty, sf).Width * MillimetresToUnits + 4f;
            }
        }

        // "Танд баярлалаа!" + "Powered by Ones" below the band's own content.
        public static void AddThanks(Band footer, float width)
        {
            float gap = 15f;
            // Placed below whatever the band already holds, with a 15-unit gap.
            float y = footer.HeightF + gap;
            var thanks = Label("xrThanks", "Танд баярлалаа!",
                new DXFont("Arial", 9f, DXFontStyle.Bold), y, width, 45f);
            var powered = Label("xrPoweredBy", "Powered by Ones",
                new DXFont("Arial", 6f), y + 45f, width, 30f);
            footer.Controls.Add(thanks);
            footer.Controls.Add(powered);
            // Example: a band 100 high gives y = 115 and a new height of 115 + 45 + 30 = 190.
            footer.HeightF = y + 45f + 30f;
        }

        // One centred line of text below the band's own content.
        public static void AddLine(Band band, string text, DXFont font, float width, float height = 40f)
        {
            band.Controls.Add(Label("xrLine" + band.Controls.Count, text, font, band.HeightF, width, height));
            band.HeightF += height;
        }

        // A square QR code centred below the band's own content.
        public static void AddQrCode(Band band, string data, float size, float width)
        {
            band.Controls.Add(new XRBarCode
            {
                Name = "xrQr" + band.Controls.Count,
                Dpi = 254f,
                Symbology = new QRCodeGenerator(),
                Text = data,
                LocationFloat = new PointFloat((width - size) / 2f, band.HeightF),
                SizeF = new SizeF(size, size),
            });
            band.HeightF += size + 10f;
        }

        private static XRLabel Label(string name, string text, DXFont font, float y, float width, float height)
        {
            return new XRLabel
            {
                Name = name,
                Dpi = 254f,
                Text = text,
                Font = font,
                LocationFloat = new PointFloat(0f, y),
                SizeF = new SizeF(width, height),
                Padding = new PaddingInfo(0, 0, 0, 0, 254f),
                TextAlignment = TextAlignment.MiddleCenter,
            };
        }
    }
}
