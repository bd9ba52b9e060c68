/*
 * Receipt model for a sale. It holds header fields, decimal totals, an optional card transaction
 * and a list of SalePosAPI bills with their items. The two computed properties pick receipt
 * variants from the customer fields, and CreateData builds a fully filled sample.
 */
using System;
using System.Collections.Generic;

namespace Melnelin.Local.Client
{
public class Sale
{
    /// <summary>
    /// Starts SalePosAPIs empty so that bills can be added without a null check.
    /// </summary>
    public Sale()
    {
            SalePosAPIs = new List<SalePosAPI>();
    }
    public string Code { set; get; }
    public string Name { set; get; }
    public string Address { set; get; }
    public DateTime Date { set; get; }
    public string Number { set; get; }
    public string CashierName { set; get; }
    public string TableNumber { set; get; }
    public int printCount { set; get; }

    public string CustomerCode { set; get; }
    public string CustomerName { set; get; }
    /// <summary>
    /// Chooses the receipt heading: the first text only when both CustomerCode and CustomerName are empty.
    /// </summary>
    public string BillCustomerType
    {
        get
        {
            if (string.IsNullOrEmpty(CustomerCode) && string.IsNullOrEmpty(CustomerName))
            {
                return "ИРГЭН ТАНД ОЧИХ БАРИМТ";
            }
            return "ДАРАА ТӨЛБӨР";
        }
    }
    /// <summary>
    /// True only when CustomerCode is null or empty; unlike BillCustomerType, CustomerName plays no
    /// part here.
    /// </summary>
    public bool IsHasLottery
    {
        get => string.IsNullOrEmpty(CustomerCode);
    }

    public decimal TotalPrice { set; get; }
    public decimal TotalDiscount { set; get; }
    public decimal TotalDiscountCard { set; get; }
    public decimal TotalDiscountCardSave { set; get; }
    public decimal TotalNetPrice { set; get; }
    public decimal TotalCityTax { set; get; }
    public decimal TotalTax { set; get; }
    public decimal TotalPaidAmount { set; get; }
    public decimal TotalCashAmount { set; get; }
    public decimal TotalNonCashAmount { set; get; }
    public decimal TotalTaxPrice { set; get; }
    public decimal TotalChange { set; get; }
    /// <summary>
    /// Null unless set; CreateData is the only code in this class that fills it.
    /// </summary>
    public BankTransaction BankTransaction { set; get; }
    public List<SalePosAPI> SalePosAPIs { set; get; }

    /// <summary>
    /// Returns a fixed sample with every field set, including CustomerCode, so IsHasLottery is
    /// false and BillCustomerType gives the second text. The sample holds one bill with nine items.
    /// </summary>
    public static Sale CreateData()
    {
        Sale sale = new Sale();
        sale.Address = "Жишээ дүүрэг, 1-р хороо";
        sale.CashierName = "Кассир 1";
        sale.Code = "1234567";
        sale.CustomerCode = "1234567";
        sale.CustomerName = "Sample LLC";
        sale.Date = DateTime.Now;
        sale.Name = "Sample LLC";
        sale.Number = "100524";
        sale.TableNumber = "36";
        sale.TotalCashAmount = 1;
        sale.TotalChange = 2;
        sale.TotalCityTax = 3;
        sale.TotalDiscount = 4;
        sale.TotalDiscountCard = 5;
        sale.TotalDiscountCardSave = 6;
        sale.TotalNetPrice = 7;
        sale.TotalNonCashAmount = 8;
        sale.TotalPaidAmount = 9;
        sale.TotalPrice = 10;
        sale.TotalTax = 11;
        sale.TotalTaxPrice = 12;
        sale.BankTransaction = new BankTransaction()
        {
            Amount = 12,
            Auth_code = "15454",
            Entry_mode = "PIN VERIFIED",
            Pan = "4564********4654",
            Rrn = "65497893",
            Terminal_id = "2225",
            Trace_no = ""
        };
        SalePosAPI posAPI = new SalePosAPI();
        posAPI.BillNumber = "012345678901234567890123456789012";
        posAPI.LotteryNumber = "ZX 84030418";
        posAPI.LotteryPrice = 999999999;
        posAPI.QRData = "012345678901234567890123456789012012345678901234567890123456789012012345678901234567890123456789012012345678901234567890123456789012";

        // Runs for i from 1 to 9. Item i gets price and tax price 546 * i and quantity i + 7, so
        // item 3 gets 1638 and 10, while tax stays 54.
        for (int i = 1; i < 10; i++)
        {
            SalePosAPIItem posAPIItem = new SalePosAPIItem();
            posAPIItem.ItemName = "Item " + i;
            posAPIItem.Price = 546 * i;
            posAPIItem.Qty = i + 7;
            posAPIItem.Tax = 54;
            posAPIItem.TaxPrice = 546 * i;
            posAPI.SalePosAPIItems.Add(posAPIItem);
        }

        sale.SalePosAPIs.Add(posAPI);
        return sale;
    }
}
}
