/*
 * Holds the data for one sticker, read from or written to JSON through Newtonsoft attributes that
 * map each property to a camelCase key. LogoBase64 has no attribute, so Json.NET matches it by its
 * own property name. The constructor sets both lists to empty, so a new instance never starts with
 * null lists.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melnelin.Local.Client
{
    /// <summary>
    /// Data Transfer Object (DTO) representing the structured JSON data
    /// of a sticker.
    /// </summary>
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

        /// <summary>
        /// Extra items on the main product, kept apart from Toppings in a list of its own.
        /// </summary>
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

        /// <summary>
        /// The page number and total are ints, so a missing key leaves them at 0.
        /// </summary>
        [JsonProperty("currentPage")]
        public int CurrentPage { get; set; }

        [JsonProperty("totalPages")]
        public int TotalPages { get; set; }

        [JsonProperty("shopName")]
        public string ShopName { get; set; }

        [JsonProperty("website")]
        public string Website { get; set; }

        /// <summary>
        /// Logo image as Base64-encoded string.
        /// </summary>
        public string LogoBase64 { get; set; }

        /// <summary>
        /// Json.NET calls this parameterless constructor when it deserializes, so keys missing from
        /// the JSON leave these lists empty.
        /// </summary>
        public StickerData()
        {
            Addings = new List<string>();
            Toppings = new List<string>();
        }
    }
}
