/*
 * Runs card purchase, void and settlement requests through the IPMC device API and turns its JSON
 * replies into TDBResp objects. Every request builds a fresh device connection with InitDevice.
 * InitDevice first clears the Ones temp folder and then applies the static host, port and devport
 * values, so changes to those fields apply from the next call. Purchase and Void also save each
 * outcome through Api.IPPOSPurchaseCreate, with type 0 for purchases and 1 for voids. None of the
 * public calls lets an exception escape: failures come back as code "-" with the exception text.
 */
using System;
using IPMC;
using Newtonsoft.Json;

namespace Melnelin.Local.Client
{
    public class TDB
    {
        /// <summary>
        /// Called once per request. The returned device is not kept, so each call repeats the
        /// folder cleanup and the host, port and device setup.
        /// </summary>
        private static IPMC.API InitDevice()
        {

            // Ones хавтас байвал устгана
            DeleteTempFolder();

            // Device-р холбогдох
            IPMC.API device = new API();
            device.setHostIp($"{host}", $"{port}");

            // COM3 
            device.setDevice($"{devport}", true);

            return device;
        }

        /// <summary>
        /// Read by Purchase: while this is false, each purchase first runs a settlement and
        /// discards its result.
        /// </summary>
        public static bool isTDBSettlemented = false;
        /// <summary>
        /// Passed to setDevice by InitDevice and read again each time a request starts.
        /// </summary>
        public static string devport = "COM3";
        /// <summary>
        /// Host and port are passed as strings to setHostIp on every InitDevice call.
        /// </summary>
        public static string host = "203.0.113.10";
        public static string port = "26031";

        public static bool isPrint = false;
        public static string printerName = "Pos80";

        public static TDBResp Purchase(float amount, String saleId)
        {
            TDBResp result = null;
            try
            {
                if (!isTDBSettlemented) // Төлөөл хийгээгүй бол
                {
                    Settlement();
                }

                // If the reply deserializes to null, the toIPPOSPurchase call below throws, which
                // sends the flow into the catch.
                result = JsonConvert.DeserializeObject<TDBResp>(InitDevice().PurchaseF(amount));

                // Payment хадгалах
                var payment = result.toIPPOSPurchase();
                payment.type = 0;
                payment.message = TDBResp.getMessage(result.code, result.message);
                payment.memberSaleId = saleId;
                // Any exception here, including one from the save itself, also goes to the catch.
                // The caller then gets code "-" and the exception text even though the device
                // reply was read.
                Api.IPPOSPurchaseCreate(payment, true);

                return result;
            }
            catch (Exception ex)
            {
                // A second save attempt with the exception text appended, also when the device
                // gave no result. Its own failure is ignored, so the caller always gets a response.
                try //Алдаа гарвал Нөөц хадгалах
                {
                    // With no reply, the empty TDBResp has a null code. toIPPOSPurchase then
                    // returns its 9999 fallback, and getMessage falls to its default text. For
                    // example, a device exception saves that default text followed by "-" and the
                    // exception message.
                    result = result ?? new TDBResp();
                    var payment = result.toIPPOSPurchase();
                    payment.type = 0;
                    payment.message = TDBResp.getMessage(result.code, result.message) + "-" + ex.Message;
                    payment.memberSaleId = saleId;
                    Api.IPPOSPurchaseCreate(payment, true);
                }
                catch (Exception) { }

                return new TDBResp
                {
                    code = "-",
                    message = ex.Message
                };
            }
        }

        /// <summary>
        /// Same flow as Purchase, with the transaction identified by rrn, the record saved with
        /// type 1, and no settlement step first.
        /// </summary>
        public static TDBResp Void(string rrn, String saleId)
        {
            TDBResp result = null;
            try
            {
                result = JsonConvert.DeserializeObject<TDBResp>(InitDevice().Void(rrn));

                // Payment хадгалах
                var payment = result.toIPPOSPurchase();
                payment.type = 1;
                payment.message = TDBResp.getMessage(result.code, result.message);
                payment.memberSaleId = saleId;
                Api.IPPOSPurchaseCreate(payment, true);
                return result;
            }
            catch (Exception ex)
            {
                try //Алдаа гарвал Нөөц хадгалах
                {
                    result = result ?? new TDBResp();
                    var payment = result.toIPPOSPurchase();
                    payment.type = 1;
                    payment.message = TDBResp.getMessage(result.code, result.message) + "-" + ex.Message;
                    payment.memberSaleId = saleId;
                    Api.IPPOSPurchaseCreate(payment, true);
                }
                catch (Exception) { }

                return new TDBResp
                {
                    code = "-",
                    message = ex.Message
                };
            }
        }

        /// <summary>
        /// The reply is not saved through Api and isTDBSettlemented is left unchanged. A device
        /// error comes back as code "-" with the exception text.
        /// </summary>
        public static TDBResp Settlement()
        {
            try
            {
                return JsonConvert.DeserializeObject<TDBResp>(InitDevice().Settlement());
            }
            catch (Exception ex)
            {
                return new TDBResp
                {
                    code = "-",
                    message = ex.Message
                };
            }
        }

        /// <summary>
        /// Removes a folder named Ones that sits beside the temp folder: a temp path ending in
        /// \Local\Temp\ gives \Local\Ones. The trailing separator is trimmed first so that
        /// GetParent returns the temp folder's parent rather than the temp folder itself. All
        /// errors are ignored.
        /// </summary>
        public static void DeleteTempFolder()
        {
            try
            {
                string tempPath = System.IO.Path.GetTempPath();
                string parentPath = System.IO.Directory.GetParent(tempPath.TrimEnd(System.IO.Path.DirectorySeparatorChar)).FullName;
                string folder = System.IO.Path.Combine(parentPath, "Ones");

                if (System.IO.Directory.Exists(folder))
                {
                    System.IO.Directory.Delete(folder, true);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
