/*
 * Holds the JSON body of a sticker print request, mapped from camelCase names through
 * JsonProperty. OrderNumber and CurrentPage form the duplicate-check key in Listener, and with
 * TotalPages they appear in the queue and print log lines.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnelin.Local.Client
{
    public class StickerData
    {

        [JsonProperty("orderNumber")]
        public string OrderNumber { get; set; }
        [JsonProperty("tableNumber")]
        public string TableNumber { get; set; }
        [JsonProperty("orderDate")]
        public string OrderDate { get; set; }
        [JsonProperty("mainProductName")]
        public string MainProductName { get; set; }
        [JsonProperty("addings")]
        public List<string> Addings { get; set; }
        [JsonProperty("size")]
        public string Size { get; set; }
        [JsonProperty("iceLevel")]
        public string IceLevel { get; set; }
        [JsonProperty("sugarLevel")]
        public string SugarLevel { get; set; }
        [JsonProperty("toppings")]
        public List<string> Toppings { get; set; }
        [JsonProperty("qrData")]
        public string QrData { get; set; }
        [JsonProperty("currentPage")]
        public int CurrentPage { get; set; }
        [JsonProperty("totalPages")]
        public int TotalPages { get; set; }
        [JsonProperty("shopName")]
        public string ShopName { get; set; }
        [JsonProperty("website")]
        public string Website { get; set; }

        /// <summary>
        /// This property has no JsonProperty attribute, so Json.NET matches it by its own name, and
        /// by default the match ignores case.
        /// </summary>
        public string LogoBase64 { get; set; }

        /// <summary>
        /// When the JSON omits addings or toppings, these empty lists remain, so sticker code gets
        /// empty lists rather than null in that case.
        /// </summary>
        public StickerData()
        {
            Addings = new List<string>();
            Toppings = new List<string>();
        }
    }
}
