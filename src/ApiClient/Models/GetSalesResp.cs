/*
 * Holds one sale record from the sales export, with Json.NET mapping each snake_case JSON field to
 * a property.
 */
using Newtonsoft.Json;
using System;

namespace Get.Front.Plugin.CoffeeMachine.ApiClient.Models
{
    public class GetSalesResp
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("machine_id")]
        public int MachineId { get; set; }

        [JsonProperty("drink_id")]
        public int DrinkId { get; set; }

        [JsonProperty("stock_id")]
        public string StockId { get; set; }

        /// <summary>
        /// A null or absent value leaves HasValue false, and the sales job then skips the sale;
        /// when present, it is matched against the product id.
        /// </summary>
        [JsonProperty("code_ext")]
        public Guid? CodeExt { get; set; }

        /// <summary>
        /// The sales job adds one unit per order and does not read this value.
        /// </summary>
        [JsonProperty("quantity")]
        public int Quantity { get; set; }

        /// <summary>
        /// The JSON field value lands here and becomes the amount of the order's external payment
        /// item.
        /// </summary>
        [JsonProperty("value")]
        public decimal Price { get; set; }

        [JsonProperty("date")]
        public DateTime Date { get; set; }

        [JsonProperty("payment_type")]
        public string PaymentType { get; set; }

        [JsonProperty("slip_timestamp")]
        public DateTime SlipTimestamp { get; set; }

        [JsonProperty("check_number")]
        public string CheckNumber { get; set; }

        [JsonProperty("terminal")]
        public string Terminal { get; set; }

        [JsonProperty("merchant")]
        public string Merchant { get; set; }

        [JsonProperty("link_num")]
        public string LinkNum { get; set; }

        [JsonProperty("card_num")]
        public string CardNum { get; set; }

        [JsonProperty("card_type")]
        public string CardType { get; set; }

        [JsonProperty("operation_id")]
        public string OperationId { get; set; }

        [JsonProperty("slip_sum")]
        public int SlipSum { get; set; }

        [JsonProperty("comission")]
        public int Comission { get; set; }

        /// <summary>
        /// Typed as object, so Json.NET stores whatever token arrives, such as a string, number or
        /// JSON object, without conversion.
        /// </summary>
        [JsonProperty("sale_point_client_code")]
        public object SalePointClientCode { get; set; }

        [JsonProperty("cashbox")]
        public string Cashbox { get; set; }

        [JsonProperty("processing_type")]
        public string ProcessingType { get; set; }


    }
}
