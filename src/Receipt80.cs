/*
 * Builds the 80 mm receipt layout in code, with every size in tenths of a millimetre. It fills
 * three bands from the top: the header with shop, customer and order lines, the detail with the
 * item table, and the footer with totals, card payment, fiscal lines and thanks. The item table,
 * order number and card subreport are each placed at their band's current height, and that height
 * then grows by their size. So the order of the calls here is the order on paper, and reordering
 * them moves content.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DevExpress.Drawing;
using DevExpress.Utils;
using DevExpress.XtraReports.UI;

namespace Melnelin.Local.Client
{
    /// <summary>
    /// The 80 mm receipt: shop and order header, one line per item, the totals, the card payment,
    /// the fiscal part and the thanks. noVat leaves out the tax lines and the fiscal part; only the
    /// first copy carries the lottery and the QR code.
    /// </summary>
    public class Receipt80 : DevExpress.XtraReports.UI.XtraReport
    {
        /// <summary>
        /// Height of one table row: 40 tenths of a millimetre, so a table of n rows is 40 × n tall.
        /// </summary>
        private const float LineHeight = 40f;
        /// <summary>
        /// Printable width; it is kept in a field because AddTable sizes every table to it.
        /// </summary>
        private readonly float width;

        /// <summary>
        /// The standard receipt is 700 wide, which is 70 mm, and passes bank width 0 so the card
        /// slip keeps its designed width.
        /// </summary>
        public Receipt80(Sale sale, bool isFirst, bool noVat) : this(sale, isFirst, noVat, 700f, 0f)
        {
        }

        // bankWidth is handed to ReceiptBankTransaction; 0 keeps its designed width.
        protected Receipt80(Sale sale, bool isFirst, bool noVat, float width, float bankWidth)
        {
            this.width = width;
            // Dpi 254 is ten dots per millimetre, which matches the tenths-of-a-millimetre unit.
            // Each band and control below gets the same Dpi, so its coordinates are read in that
            // unit too.
            Dpi = 254F;
            ReportUnit = ReportUnit.TenthsOfAMillimeter;
            Margins = new DXMargins(15, 15, 0, 0);
            // The page is the printable width plus both 15 margins, e.g. 700 + 30 = 730.
            PageWidth = (int)width + 30;
            var header = new ReportHeaderBand { Dpi = 254F };
            var detail = new DetailBand { Dpi = 254F };
            var footer = new ReportFooterBand { Dpi = 254F };
            Bands.AddRange(new Band[] { header, detail, footer });
            var font = new DXFont("Arial", 8f);
            var bold = new DXFont("Arial", 8f, DXFontStyle.Bold);

            ReceiptBranding.AddLogo(header, width);
            ReceiptBranding.AddLine(header, sale.Name, bold, width);
            ReceiptBranding.AddLine(header, sale.Address, font, width);
            ReceiptBranding.AddLine(header, "ТТД: " + sale.Code, font, width);
            ReceiptBranding.AddLine(header, sale.BillCustomerType, bold, width);
            // The customer code and name lines appear only when their field is non-empty, so a
            // sale without a customer prints neither.
            if (!string.IsNullOrEmpty(sale.CustomerCode))
                ReceiptBranding.AddLine(header, "Худалдан авагч: " + sale.CustomerCode, font, width);
            if (!string.IsNullOrEmpty(sale.CustomerName))
                ReceiptBranding.AddLine(header, sale.CustomerName, font, width);
            // The order number gets a 70-high slot starting at the header's current height. The
            // header is grown by that 70 here, so the date line lands below it.
            ReceiptBranding.AddOrderNumber(header, sale.Number, header.HeightF, 70f, width);
            header.HeightF += 70f;
            ReceiptBranding.AddLine(header, "Огноо: " + sale.Date.ToString("yyyy-MM-dd HH:mm"), font, width);
            ReceiptBranding.AddLine(header, "Кассир: " + sale.CashierName, font, width);
            ReceiptBranding.AddLine(header, "Ширээ: " + sale.TableNumber, font, width);

            // The first row is the column heading, so the table always has at least one row, even
            // for a sale with no items.
            var items = new List<string[]> { new[] { "Бараа", "Тоо", "Үнэ", "Дүн" } };
            // Items of all SalePosAPIs are flattened, in order, into one list. Quantity, price and
            // TaxPrice all go through Money.
            items.AddRange(sale.SalePosAPIs.SelectMany(p => p.SalePosAPIItems)
                .Select(i => new[] { i.ItemName, Money(i.Qty), Money(i.Price), Money(i.TaxPrice) }));
            // The detail band is still empty, so the table starts at 0. With three items it has 4
            // rows, is 160 tall, and has four equal columns of 175.
            AddTable(detail, items);

            var totals = new List<string[]>
            {
                new[] { "Нийт үнэ:", Money(sale.TotalPrice) },
                new[] { "Хөнгөлөлт:", Money(sale.TotalDiscount) },
                new[] { "Картын хөнгөлөлт:", Money(sale.TotalDiscountCard) },
                new[] { "Картад хуримтлагдсан:", Money(sale.TotalDiscountCardSave) },
                new[] { "Цэвэр дүн:", Money(sale.TotalNetPrice) },
            };
            // noVat drops the two tax rows, so the totals table has 9 rows (360 tall) instead of
            // 11 (440), in two columns of 350.
            if (!noVat)
            {
                totals.Add(new[] { "НХАТ:", Money(sale.TotalCityTax) });
                totals.Add(new[] { "НӨАТ:", Money(sale.TotalTax) });
            }
            totals.Add(new[] { "Төлсөн дүн:", Money(sale.TotalPaidAmount) });
            totals.Add(new[] { "Бэлнээр:", Money(sale.TotalCashAmount) });
            totals.Add(new[] { "Бэлэн бус:", Money(sale.TotalNonCashAmount) });
            totals.Add(new[] { "Хариулт:", Money(sale.TotalChange) });
            AddTable(footer, totals);

            // The card slip is embedded as a fixed 105-high subreport right under the totals. The
            // footer is then grown by 105 so later lines start below it.
            if (sale.BankTransaction != null)
            {
                footer.Controls.Add(new XRSubreport
                {
                    Dpi = 254F,
                    LocationFloat = new PointFloat(0F, footer.HeightF),
                    SizeF = new SizeF(width, 105F),
                    ReportSource = new ReceiptBankTransaction(sale.BankTransaction, bankWidth),
                });
                footer.HeightF += 105F;
            }

            if (!noVat)
            {
                // IsHasLottery is read from the sale, not from each SalePosAPI, so when it is set
                // every SalePosAPI prints its lottery number and amount on the first copy.
                foreach (SalePosAPI posAPI in sale.SalePosAPIs)
                {
                    ReceiptBranding.AddLine(footer, "ДДТД: " + posAPI.BillNumber, font, width);
                    if (!isFirst)
                        continue;
                    if (sale.IsHasLottery)
                    {
                        ReceiptBranding.AddLine(footer, "Сугалаа: " + posAPI.LotteryNumber, bold, width);
                        ReceiptBranding.AddLine(footer, "Сугалааны дүн: " + Money(posAPI.LotteryPrice), font, width);
                    }
                    // A QR code 350 across is added on the first copy even when there is no
                    // lottery.
                    ReceiptBranding.AddQrCode(footer, posAPI.QRData, 350f, width);
                }
            }

            // The thanks come last: after the fiscal part, or, with noVat, right after the totals
            // and any card slip.
            ReceiptBranding.AddThanks(footer, width);
        }

        /// <summary>
        /// Groups thousands and shows up to two decimals, none when the value is whole. For
        /// example, 12500 gives 12,500, 1234.5 gives 1,234.5 and 0 gives 0. The separators follow
        /// the current culture.
        /// </summary>
        private static string Money(decimal value)
        {
            return value.ToString("#,0.##");
        }

        // A table of one row per entry, placed below the band's own content.
        private void AddTable(Band band, List<string[]> rows)
        {
            var table = new XRTable
            {
                Dpi = 254F,
                Font = new DXFont("Arial", 7f),
                LocationFloat = new PointFloat(0F, band.HeightF),
                SizeF = new SizeF(width, LineHeight * rows.Count),
            };
            foreach (string[] texts in rows)
            {
                var row = new XRTableRow { Dpi = 254F, Weight = 1D };
                // Every cell has weight 1, so the cells of a row share the table width evenly.
                row.Cells.AddRange(texts.Select(t => new XRTableCell { Dpi = 254F, Text = t, Weight = 1D }));
                table.Rows.Add(row);
            }
            band.Controls.Add(table);
            // Growing the band by the table's height lets the next addition start below it.
            band.HeightF += table.HeightF;
        }
    }
}
