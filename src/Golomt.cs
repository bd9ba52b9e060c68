/*
 * Drives a card terminal through the DualConnector library. Each operation fills a request packet
 * with an operation code and terminalId, then runs InitResources and Exchange on a new DCLink,
 * with FreeResources in finally. Purchase settles first while the static isSettlemented flag is
 * false. Settlement sets that flag after a status 1 reply, so later purchases in the same process
 * skip it. Purchase records each terminal reply with Api.IPPOSPurchaseCreate and returns a
 * GolomtPurchaseResp whose status is 1 only for an approved sale.
 */
using DualConnector;
using Newtonsoft.Json;
using System;
using System.Windows.Forms;

namespace Melnelin.Local.Client
{
    public class Golomt
    {
        /// <summary>
        /// Operation codes written to requestPacket.OperationCode, cast to int.
        /// </summary>
        private enum TransactionType
        {
            Purchase = 1,
            Check_Connection = 26,
            EODTotal = 59,
        }

        /// <summary>
        /// Throws when the terminal cannot be reached or replies with a status other than 1, and
        /// returns nothing on success. The catch rethrows only the message, so callers see a plain
        /// Exception.
        /// </summary>
        public static void CheckConnection()
        {
            DCLink dcConnect = new DCLink();
            ISAPacket requestPacket = new SAPacket(); 
            ISAPacket replyPacket = new SAPacket();

            requestPacket.OperationCode = (int)TransactionType.Check_Connection;
            requestPacket.TerminalID = terminalId;
            try
            {
                if (dcConnect.InitResources() != 0)
                {
                    throw new Exception("Exception during InitResource: " + dcConnect.ErrorDescription);
                }
                if (dcConnect.Exchange(ref requestPacket, ref replyPacket, 5000 * 1000) != 0)
                {
                    // Timeout in milliseconds
                    throw new Exception("Exception during Exchange: " + dcConnect.ErrorDescription);
                }
                if (replyPacket.Status != 1)
                {
                    throw new Exception("Error reason:" + replyPacket.TextResponse);
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            finally
            {
                dcConnect.FreeResources();
            }
        }
        /// <summary>
        /// Requests end-of-day totals and reports failures as results. CheckConnection runs before
        /// the try, so a connection failure throws to the caller instead.
        /// </summary>
        public static MyResult Settlement()//SETTLEMENT
        {
            DCLink dcConnect = new DCLink();// Used for DCLink Methods
            ISAPacket requestPacket = new SAPacket();// Used for Reading packet information sent to POS
            ISAPacket replyPacket = new SAPacket();// Used for Reading packet information received from POS

            requestPacket.OperationCode = (int)TransactionType.EODTotal;
            requestPacket.TerminalID = terminalId;
            CheckConnection();
           try
            {
                if (dcConnect.InitResources() != 0)
                {
                    return MyResult.error(false, "Exception during InitResource: " + dcConnect.ErrorDescription);
                }
                if (dcConnect.Exchange(ref requestPacket, ref replyPacket, 5000 * 1000) != 0) // Timeout in milliseconds
                {
                    return MyResult.error(false, "Exception during DCExchange: " + dcConnect.ErrorDescription);
                }
                if (replyPacket.Status != 1)
                {
                    return MyResult.error(false, "Settlement Failed error code:" + replyPacket.TextResponse);
                }
                // Only a status 1 reply sets the flag, and Purchase reads it to skip settlement
                // next time; nothing in this class resets it.
                isSettlemented = true;
                return MyResult.success();
            }
            catch (Exception e)
            {
                return MyResult.error(false, e.Message);
            }
            finally
            {
                dcConnect.FreeResources();
            }
        }
        /// <summary>
        /// Terminal id sent in every request packet from this class.
        /// </summary>
        public static string terminalId = "YOUR_TERMINAL_ID";
        public static bool isSettlemented = false;
        /// <summary>
        /// Charges amount, given in major units, on the terminal and records the result against
        /// saleId. Settlement's result is not checked here, so a failed settlement only leaves the
        /// flag false for the next purchase. CheckConnection runs outside the try and throws to the
        /// caller if the terminal is unreachable.
        /// </summary>
        public static GolomtPurchaseResp Purchase(double amount, string saleId)
        {
            if(!isSettlemented)
            {
                Golomt.CheckConnection();
                Golomt.Settlement();
            }
            GolomtPurchaseResp purchaseResp = null;
            DCLink dcConnect = new DCLink();// Used for DCLink Methods
            ISAPacket requestPacket = new SAPacket();// Used for Reading packet information sent to POS
            ISAPacket replyPacket = new SAPacket();  // Used for Reading packet information received from POS
            requestPacket.OperationCode = (int)TransactionType.Purchase;
            requestPacket.TerminalID = terminalId;
            try
            {
                // Scales to minor units and formats without decimals, so 1500.5 becomes 150050 and
                // then "150050". An amount of 0 formats as an empty string, int.Parse throws, and
                // the catch returns status 0.
                requestPacket.Amount = int.Parse((amount * 100).ToString("#.##")).ToString(); // Integer-like string, in minor currency units
                requestPacket.CurrencyCode = "496"; // ISO code for the purchase currency (Mongolian tugrik)
                if (dcConnect.InitResources() != 0)
                {
                    throw new Exception("Exception during InitResource: " + dcConnect.ErrorDescription);
                }
                #region DC Transaction
                if (dcConnect.Exchange(ref requestPacket, ref replyPacket, 5000 * 1000) != 0) // Timeout in milliseconds
                {
                    throw new Exception("Exception during DCExchange: " + dcConnect.ErrorDescription);
                }
                // Built before the status check so that the catch can still record a declined
                // reply.
                purchaseResp = new GolomtPurchaseResp()
                {
                    status = replyPacket.Status,
                    TextResponse = replyPacket.TextResponse.Replace('ј', 'Ү').ToUpper(),
                    PAN = replyPacket.PAN,
                    AuthorizationCode = replyPacket.AuthorizationCode,
                    TerminalID = replyPacket.TerminalID,
                    MerchantID = replyPacket.MerchantID,
                    Amount = replyPacket.Amount,
                    ReferenceNumber = replyPacket.ReferenceNumber,
                    CardExpiryDate = replyPacket.CardExpiryDate,
                    DateTimeHost = replyPacket.DateTimeHost
                };
                if (replyPacket.Status == 1)// Transaction successful
                {
                    IPPOSPurchase iPPOSPurchase = purchaseResp.toIPPOSPurchase();
                    iPPOSPurchase.type = 0;// PURCHASE
                    iPPOSPurchase.memberSaleId = saleId;
                    Api.IPPOSPurchaseCreate(iPPOSPurchase);
                }
                else
                {
                    // A decline becomes an exception so that the catch records it and returns
                    // status 0 with the same text.
                    throw new Exception(replyPacket.TextResponse.Replace('ј', 'Ү').ToUpper());
                }

                return purchaseResp;
                #endregion
            }
            catch (Exception e)
            {
                // The record is sent only when the terminal replied. Recording failures are
                // swallowed so the caller still gets the error response.
                try
                {
                    if (purchaseResp != null)
                    {
                        IPPOSPurchase iPPOSPurchase = purchaseResp.toIPPOSPurchase();
                        iPPOSPurchase.type = 0;// PURCHASE
                        iPPOSPurchase.memberSaleId = saleId;
                        Api.IPPOSPurchaseCreate(iPPOSPurchase);
                    }
                }
                catch (Exception)
                {
                }

                return new GolomtPurchaseResp()
                {
                    status = 0,
                    TextResponse = e.Message
                };
            }
            finally
            {
                dcConnect.FreeResources();
            }
        }
        public class GolomtPurchaseResp
        {
           public int status { set; get; }
           public string TextResponse { set; get; }
           public string PAN { set; get; }
           public string DateTimeHost { set; get; }
           public string AuthorizationCode { set; get; }
           public string TerminalID { set; get; }
           public string MerchantID { set; get; }
           public string Amount { set; get; }
           public string CardExpiryDate { set; get; }
           public string ReferenceNumber { set; get; }

            /// <summary>
            /// Copies the terminal fields into the server record, with code taking the packet
            /// status. trace, cardHolder, type and the totals are left at their defaults for the
            /// caller to fill.
            /// </summary>
            public IPPOSPurchase toIPPOSPurchase()
            {
                try
                {
                    return new IPPOSPurchase()
                    {
                        pan = PAN,
                        dateTime = DateTimeHost,
                        amount = Amount,
                        approvalCode = AuthorizationCode,
                        terminalID = TerminalID,
                        merchantID = MerchantID,
                        rrn = ReferenceNumber,
                        expireDate = CardExpiryDate,
                        message = TextResponse,
                        code = status
                    };
                }
                catch (Exception e)
                {
                    return new IPPOSPurchase()
                    {
                        code = 9999,
                        message = e.Message
                    };
                }
            }

            /// <summary>
            /// Amount holds minor units as text, so "150050" gives 1500.5. A null Amount gives 0,
            /// while non-numeric text makes Convert throw.
            /// </summary>
            public double amountToDouble
            {
                get
                {
                    if (Amount != null)
                    {
                        return Convert.ToDouble(Amount) / 100;
                    }
                    return 0;
                }
            }
        }
    }
}
