/*
 * Builds a small card-payment slip as a DevExpress report: one three-row table with headers, card
 * number, auth code, RRN, terminal, entry mode and amount, and a one-row table directly beneath
 * it. The constructor loads the designer layout, optionally narrows it with smaller fonts and
 * fixed column weights, then overwrites the design-time sample text with the transaction's fields.
 */
using System.Drawing;
using System.Drawing.Printing;

namespace Melnelin.Local.Client
{
    public class ReceiptBankTransaction : DevExpress.XtraReports.UI.XtraReport
    {
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraReports.UI.DetailBand Detail;
        private DevExpress.XtraReports.UI.TopMarginBand TopMargin;
        private DevExpress.XtraReports.UI.BottomMarginBand BottomMargin;
        private DevExpress.XtraReports.UI.XRTable xrTable1;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow1;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell1;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell2;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell4;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell3;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow2;
        private DevExpress.XtraReports.UI.XRTableCell xrCardNum;
        private DevExpress.XtraReports.UI.XRTableCell xrAuthCode;
        private DevExpress.XtraReports.UI.XRTableCell xrRRN;
        private DevExpress.XtraReports.UI.XRTableCell xrTerminal;
        private DevExpress.XtraReports.UI.XRTableRow xrTableRow3;
        private DevExpress.XtraReports.UI.XRTableCell xrMode;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell10;
        private DevExpress.XtraReports.UI.XRTableCell xrTableCell11;
        private DevExpress.XtraReports.UI.XRTableCell xrAmount;
        private DevExpress.XtraReports.UI.XRTable xrTable2;
        private DevExpress.XtraReports.UI.XRTableRow xrCopyRow;
        private DevExpress.XtraReports.UI.XRTableCell xrCopy;

        public ReceiptBankTransaction(BankTransaction bankTransaction, float width = 0)
        {
            InitializeComponent();

            // The narrowing applies only when the width is positive and below the designed table
            // width of 668.7083 tenths of a millimetre, so the default 0 or a wider value keeps
            // the designer fonts and weights.
            if (width > 0 && width < xrTable1.WidthF)
            {
                xrTable1.WidthF = width;
                xrTable2.WidthF = width;

                // Page width follows the table, rounded up; with the designer's zero margins a
                // width of 480.5 gives a page width of 481.
                this.PageWidth = (int)System.Math.Ceiling(width + this.Margins.Left + this.Margins.Right);

                Font fontHeader = new Font("Arial", 5.5f, FontStyle.Bold);
                Font fontData = new Font("Arial", 5.5f);

                xrTableRow1.Font = fontHeader;
                // With word wrap off, each header stays on one line in the narrower columns.
                foreach (var c in new[] { xrTableCell1, xrTableCell2, xrTableCell4, xrTableCell3 })
                    c.WordWrap = false;

                foreach (var c in new[] { xrCardNum, xrAuthCode, xrRRN, xrTerminal })
                {
                    c.Font = fontData;
                    c.WordWrap = false;
                }

                // Header and data rows get identical weights so their columns stay aligned.
                SetWeights(new[] { xrTableCell1, xrTableCell2, xrTableCell4, xrTableCell3 });
                SetWeights(new[] { xrCardNum, xrAuthCode, xrRRN, xrTerminal });

                xrMode.Font = new Font("Arial", 6f, FontStyle.Italic);
                xrTableCell11.Font = new Font("Arial", 6f);
                // These weights also sum to 3.0, the same total as the four columns above.
                xrMode.Weight = 1.15;
                xrTableCell10.Weight = 0.05;
                xrTableCell11.Weight = 1.10;
                xrAmount.Weight = 0.70;
            }

            // The "#" format drops the decimals, so 800.00 prints as "800" and zero prints as an
            // empty string.
            xrAmount.Text = bankTransaction.Amount.ToString("#");
            xrAuthCode.Text = bankTransaction.Auth_code;
            xrCardNum.Text = bankTransaction.Pan;
            xrMode.Text = bankTransaction.Entry_mode;
            xrRRN.Text = bankTransaction.Rrn;
            xrTerminal.Text = bankTransaction.Terminal_id;
        }

        /// <summary>
        /// Weights are assigned by position, so the cell order must match the column order, and
        /// more than four cells would run past the array.
        /// </summary>
        private static void SetWeights(DevExpress.XtraReports.UI.XRTableCell[] cells)
        {
            double[] weights = { 1.05, 0.42, 0.88, 0.65 };
            for (int i = 0; i < cells.Length; i++)
                cells[i].Weight = weights[i];
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The layout is in tenths of a millimetre, and xrTable2 starts at y 92.835, exactly where
        /// xrTable1 ends.
        /// </summary>
        private void InitializeComponent()
        {
            Detail = new DevExpress.XtraReports.UI.DetailBand();
            xrTable2 = new DevExpress.XtraReports.UI.XRTable();
            xrCopyRow = new DevExpress.XtraReports.UI.XRTableRow();
            xrCopy = new DevExpress.XtraReports.UI.XRTableCell();
            xrTable1 = new DevExpress.XtraReports.UI.XRTable();
            xrTableRow1 = new DevExpress.XtraReports.UI.XRTableRow();
            xrTableCell1 = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell2 = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell4 = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell3 = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableRow2 = new DevExpress.XtraReports.UI.XRTableRow();
            xrCardNum = new DevExpress.XtraReports.UI.XRTableCell();
            xrAuthCode = new DevExpress.XtraReports.UI.XRTableCell();
            xrRRN = new DevExpress.XtraReports.UI.XRTableCell();
            xrTerminal = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableRow3 = new DevExpress.XtraReports.UI.XRTableRow();
            xrMode = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell10 = new DevExpress.XtraReports.UI.XRTableCell();
            xrTableCell11 = new DevExpress.XtraReports.UI.XRTableCell();
            xrAmount = new DevExpress.XtraReports.UI.XRTableCell();
            TopMargin = new DevExpress.XtraReports.UI.TopMarginBand();
            BottomMargin = new DevExpress.XtraReports.UI.BottomMarginBand();
            ((System.ComponentModel.ISupportInitialize)(xrTable2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(xrTable1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // 
            // Detail
            // 
            Detail.Controls.AddRange(new DevExpress.XtraReports.UI.XRControl[] {
                xrTable2,
                xrTable1});
            Detail.Dpi = 254F;
            Detail.HeightF = 104.585F;
            Detail.Name = "Detail";
            Detail.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 254F);
            Detail.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopLeft;
            // 
            // xrTable2
            // 
            xrTable2.Dpi = 254F;
            xrTable2.Font = new Font("Microsoft Sans Serif", 6F);
            xrTable2.LocationFloat = new DevExpress.Utils.PointFloat(0F, 92.83505F);
            xrTable2.Name = "xrTable2";
            xrTable2.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] { xrCopyRow });
            xrTable2.SizeF = new System.Drawing.SizeF(668.7083F, 5F);
            xrTable2.StylePriority.UseFont = false;
            xrTable2.StylePriority.UseTextAlignment = false;
            xrTable2.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrCopyRow
            // 
            xrCopyRow.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { xrCopy });
            xrCopyRow.Dpi = 254F;
            xrCopyRow.Name = "xrCopyRow";
            xrCopyRow.StylePriority.UseTextAlignment = false;
            xrCopyRow.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
            xrCopyRow.Weight = 0.12987012987012991D;
            // 
            // xrCopy
            // 
            xrCopy.Dpi = 254F;
            xrCopy.Name = "xrCopy";
            xrCopy.Weight = 1.9999999999999998D;
            // 
            // xrTable1
            // 
            xrTable1.Dpi = 254F;
            xrTable1.Font = new Font("Arial", 6F);
            xrTable1.LocationFloat = new DevExpress.Utils.PointFloat(0F, 0F);
            xrTable1.Name = "xrTable1";
            xrTable1.Rows.AddRange(new DevExpress.XtraReports.UI.XRTableRow[] {
                xrTableRow1,
                xrTableRow2,
                xrTableRow3});
            xrTable1.SizeF = new System.Drawing.SizeF(668.7083F, 92.83505F);
            xrTable1.StylePriority.UseFont = false;
            xrTable1.StylePriority.UseTextAlignment = false;
            xrTable1.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
            // 
            // xrTableRow1
            // 
            xrTableRow1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
                xrTableCell1,
                xrTableCell2,
                xrTableCell4,
                xrTableCell3});
            xrTableRow1.Dpi = 254F;
            xrTableRow1.Font = new Font("Arial", 7F, FontStyle.Bold);
            xrTableRow1.Name = "xrTableRow1";
            xrTableRow1.StylePriority.UseFont = false;
            xrTableRow1.Weight = 1D;
            // 
            // xrTableCell1
            // 
            xrTableCell1.Dpi = 254F;
            xrTableCell1.Name = "xrTableCell1";
            xrTableCell1.Text = "Картын дугаар";
            xrTableCell1.Weight = 1D;
            // 
            // xrTableCell2
            // 
            xrTableCell2.Dpi = 254F;
            xrTableCell2.Name = "xrTableCell2";
            xrTableCell2.Text = "З/код";
            xrTableCell2.Weight = 0.53834422041730172D;
            // 
            // xrTableCell4
            // 
            xrTableCell4.Dpi = 254F;
            xrTableCell4.Name = "xrTableCell4";
            xrTableCell4.Text = "RRN";
            xrTableCell4.Weight = 0.7531662416726519D;
            // 
            // xrTableCell3
            // 
            xrTableCell3.Dpi = 254F;
            xrTableCell3.Name = "xrTableCell3";
            xrTableCell3.Text = "Терминал";
            xrTableCell3.Weight = 0.70848953791004626D;
            // 
            // xrTableRow2
            // 
            xrTableRow2.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
                xrCardNum,
                xrAuthCode,
                xrRRN,
                xrTerminal});
            xrTableRow2.Dpi = 254F;
            xrTableRow2.Font = new Font("Arial", 7F);
            xrTableRow2.Name = "xrTableRow2";
            xrTableRow2.StylePriority.UseFont = false;
            xrTableRow2.Weight = 1D;
            // 
            // xrCardNum
            // 
            xrCardNum.Dpi = 254F;
            xrCardNum.Font = new Font("Arial", 6F);
            xrCardNum.Name = "xrCardNum";
            xrCardNum.StylePriority.UseFont = false;
            xrCardNum.Text = "6546546465464659";
            xrCardNum.Weight = 1.000000085884366D;
            // 
            // xrAuthCode
            // 
            xrAuthCode.Dpi = 254F;
            xrAuthCode.Font = new Font("Arial", 6F);
            xrAuthCode.Name = "xrAuthCode";
            xrAuthCode.StylePriority.UseFont = false;
            xrAuthCode.Text = "546048";
            xrAuthCode.Weight = 0.53834413453293555D;
            // 
            // xrRRN
            // 
            xrRRN.Dpi = 254F;
            xrRRN.Font = new Font("Arial", 6F);
            xrRRN.Name = "xrRRN";
            xrRRN.StylePriority.UseFont = false;
            xrRRN.Text = "71256546468";
            xrRRN.Weight = 0.7531662416726519D;
            // 
            // xrTerminal
            // 
            xrTerminal.Dpi = 254F;
            xrTerminal.Font = new Font("Arial", 6F);
            xrTerminal.Name = "xrTerminal";
            xrTerminal.StylePriority.UseFont = false;
            xrTerminal.Text = "65467897978";
            xrTerminal.Weight = 0.70848953791004626D;
            // 
            // xrTableRow3
            // 
            xrTableRow3.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] {
                xrMode,
                xrTableCell10,
                xrTableCell11,
                xrAmount});
            xrTableRow3.Dpi = 254F;
            xrTableRow3.Name = "xrTableRow3";
            xrTableRow3.Weight = 1D;
            // 
            // xrMode
            // 
            xrMode.Dpi = 254F;
            xrMode.Font = new Font("Arial", 7F, FontStyle.Italic);
            xrMode.Name = "xrMode";
            xrMode.StylePriority.UseFont = false;
            xrMode.Text = "Chip pin vierfied";
            xrMode.Weight = 1.000000085884366D;
            // 
            // xrTableCell10
            // 
            xrTableCell10.Dpi = 254F;
            xrTableCell10.Font = new Font("Arial", 5F);
            xrTableCell10.Name = "xrTableCell10";
            xrTableCell10.StylePriority.UseFont = false;
            xrTableCell10.Weight = 0.42378923384129018D;
            // 
            // xrTableCell11
            // 
            xrTableCell11.Dpi = 254F;
            xrTableCell11.Font = new Font("Arial", 7F);
            xrTableCell11.Name = "xrTableCell11";
            xrTableCell11.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 5, 0, 0, 254F);
            xrTableCell11.StylePriority.UseFont = false;
            xrTableCell11.StylePriority.UsePadding = false;
            xrTableCell11.StylePriority.UseTextAlignment = false;
            xrTableCell11.Text = "ТӨЛСӨН ДҮН :";
            xrTableCell11.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
            xrTableCell11.Weight = 0.86772114236429721D;
            // 
            // xrAmount
            // 
            xrAmount.Dpi = 254F;
            xrAmount.Font = new Font("Arial", 7F, FontStyle.Bold);
            xrAmount.Name = "xrAmount";
            xrAmount.StylePriority.UseFont = false;
            xrAmount.Text = "800.00";
            xrAmount.Weight = 0.70848953791004626D;
            // 
            // TopMargin
            // 
            TopMargin.Dpi = 254F;
            TopMargin.HeightF = 0F;
            TopMargin.Name = "TopMargin";
            TopMargin.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 254F);
            TopMargin.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopLeft;
            // 
            // BottomMargin
            // 
            BottomMargin.Dpi = 254F;
            BottomMargin.HeightF = 0F;
            BottomMargin.Name = "BottomMargin";
            BottomMargin.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0, 254F);
            BottomMargin.TextAlignment = DevExpress.XtraPrinting.TextAlignment.TopLeft;
            // 
            // ReceiptBankTransaction
            // 
            Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {
                Detail,
                TopMargin,
                BottomMargin});
            Dpi = 254F;
            Margins = new DevExpress.Drawing.DXMargins(0, 0, 0, 0);
            PageHeight = 300;
            PageWidth = 730;
            PrinterName = "BIXOLON SLP-DX220";
            ReportUnit = DevExpress.XtraReports.UI.ReportUnit.TenthsOfAMillimeter;
            RequestParameters = false;
            SnapGridSize = 25F;
            Version = "20.2";
            ((System.ComponentModel.ISupportInitialize)(xrTable2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(xrTable1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }
    }
}
