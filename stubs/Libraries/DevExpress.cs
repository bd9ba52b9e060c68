// Stand-in for DevExpress XtraReports, which no registry serves. Only the members that the
// program's reports call. The "printer" is ReportPrintTool.Print(): it writes what the report
// holds as UTF-8 text to a new file in Printed/<printer name>/ beside the program.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using DevExpress.Drawing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraPrinting.Drawing;

namespace DevExpress.Utils
{
    public struct PointFloat
    {
        public PointFloat(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
    }
}

namespace DevExpress.Drawing
{
    public enum DXFontStyle { Regular, Bold }

    public class DXFont
    {
        /// <summary>
        /// This stub drops the name, size and style and has no properties for them, unlike the
        /// DevExpress DXFont, which keeps them as Name, Size and Style.
        /// </summary>
        public DXFont(string name, float size, DXFontStyle style = DXFontStyle.Regular) { }

        public static implicit operator DXFont(Font font)
        {
            return new DXFont(font.Name, font.Size);
        }
    }

    public class DXMargins
    {
        /// <summary>
        /// Top and bottom are ignored in this stub, whereas the DevExpress DXMargins keeps all four
        /// sides.
        /// </summary>
        public DXMargins(int left, int right, int top, int bottom) { Left = left; Right = right; }
        public int Left { get; set; }
        public int Right { get; set; }
    }
}

namespace DevExpress.XtraPrinting
{
    public enum TextAlignment { TopLeft, MiddleLeft, MiddleCenter, MiddleRight }
    public enum ImageSizeMode { ZoomImage }
    public enum ImageAlignment { MiddleCenter }

    public struct PaddingInfo
    {
        /// <summary>
        /// All arguments are ignored, so every padding in this stub is empty, whereas the
        /// DevExpress PaddingInfo keeps the four sides and the dpi.
        /// </summary>
        public PaddingInfo(int left, int right, int top, int bottom, float dpi) { }
    }
}

namespace DevExpress.XtraPrinting.Drawing
{
    public class ImageSource
    {
        public ImageSource(Image image) { Image = image; }
        public Image Image { get; }
    }
}

namespace DevExpress.XtraPrinting.BarCode
{
    public class BarCodeGeneratorBase { }
    public class QRCodeGenerator : BarCodeGeneratorBase { }
}

namespace DevExpress.XtraReports.UI
{
    public enum ReportUnit { TenthsOfAMillimeter }

    public interface IReport { }

    public class StylePriority
    {
        public bool UseFont { get; set; }
        public bool UsePadding { get; set; }
        public bool UseTextAlignment { get; set; }
    }

    public class XRControl : Component, ISupportInitialize
    {
        public string Name { get; set; }
        public float Dpi { get; set; }
        public string Text { get; set; }
        public DXFont Font { get; set; }
        public bool WordWrap { get; set; }
        public double Weight { get; set; }
        public PaddingInfo Padding { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public StylePriority StylePriority { get; } = new StylePriority();
        public PointFloat LocationFloat { get; set; }
        public SizeF SizeF { get; set; }
        public float WidthF { get => SizeF.Width; set => SizeF = new SizeF(value, SizeF.Height); }
        public float HeightF { get => SizeF.Height; set => SizeF = new SizeF(SizeF.Width, value); }

        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }

        // The printed lines of this control, in reading order.
        public virtual IEnumerable<string> Lines()
        {
            if (!string.IsNullOrEmpty(Text))
                yield return Text;
        }
    }

    public class XRLabel : XRControl { }

    public class XRTableCell : XRControl { }

    public class XRTableRow : XRControl
    {
        public List<XRTableCell> Cells { get; } = new List<XRTableCell>();

        public override IEnumerable<string> Lines()
        {
            yield return string.Join(" | ", Cells.Select(c => c.Text ?? ""));
        }
    }

    public class XRTable : XRControl
    {
        public List<XRTableRow> Rows { get; } = new List<XRTableRow>();

        public override IEnumerable<string> Lines()
        {
            return Rows.SelectMany(r => r.Lines());
        }
    }

    public class XRPictureBox : XRControl
    {
        public ImageSource ImageSource { get; set; }
        public ImageSizeMode Sizing { get; set; }
        public ImageAlignment ImageAlignment { get; set; }

        public override IEnumerable<string> Lines()
        {
            yield return $"[picture {ImageSource?.Image.Width}x{ImageSource?.Image.Height} in {WidthF}x{HeightF}]";
        }
    }

    public class XRBarCode : XRControl
    {
        public BarCodeGeneratorBase Symbology { get; set; }

        public override IEnumerable<string> Lines()
        {
            yield return $"[{Symbology?.GetType().Name} {Text}]";
        }
    }

    public class XRSubreport : XRControl
    {
        public XtraReport ReportSource { get; set; }

        public override IEnumerable<string> Lines()
        {
            return ReportSource.Lines();
        }
    }

    public class Band : XRControl
    {
        public List<XRControl> Controls { get; } = new List<XRControl>();

        // Controls top to bottom, then left to right.
        public override IEnumerable<string> Lines()
        {
            return Controls.OrderBy(c => c.LocationFloat.Y).ThenBy(c => c.LocationFloat.X).SelectMany(c => c.Lines());
        }
    }

    public class TopMarginBand : Band { }
    public class BottomMarginBand : Band { }
    public class ReportHeaderBand : Band { }
    public class DetailBand : Band { }
    public class ReportFooterBand : Band { }

    public class XtraReport : Band, IReport
    {
        public List<Band> Bands { get; } = new List<Band>();
        public DXMargins Margins { get; set; }
        public int PageWidth { get; set; }
        public int PageHeight { get; set; }
        public string PrinterName { get; set; }
        public ReportUnit ReportUnit { get; set; }
        public bool RequestParameters { get; set; }
        public float SnapGridSize { get; set; }
        public string Version { get; set; }

        public override IEnumerable<string> Lines()
        {
            return Bands.SelectMany(b => b.Lines());
        }
    }

    public class PrinterSettings
    {
        public string PrinterName { get; set; }
    }

    public class ReportPrintTool : IDisposable
    {
        private static int printed;
        private readonly IReport report;

        public ReportPrintTool(IReport report, bool useDefaultPrinterSettings)
        {
            this.report = report;
        }

        public PrinterSettings PrinterSettings { get; } = new PrinterSettings();

        public void Print()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Printed", PrinterSettings.PrinterName);
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Interlocked.Increment(ref printed):D4}.txt");
            File.WriteAllLines(file, ((XtraReport)report).Lines());
        }

        public void Dispose() { }
    }
}
