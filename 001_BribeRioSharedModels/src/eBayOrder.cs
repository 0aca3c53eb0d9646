/*
 * Maps an EbayImportOrders row holding an imported eBay order with its order id, import date, firm
 * and user.
 */
using BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels
{
    [Table("EbayImportOrders")]
    public class eBayOrder : BaseModel
    {
        [PrimaryKey("id", false)]
        public int ID { get; set; }

        [Column("firma_id")]
        public int FirmaID { get; set; }

        [Column("ImportDatum")]
        public DateTime ImportDatum { get; set; }

        /// <summary>
        /// The whole OrderModel sits in the single column ORDER and is written and read as one
        /// nested JSON value.
        /// </summary>
        [Column("ORDER")]
        public OrderModel? Order { get; set; }

        [Column("OrderId")]
        public string? OrderId { get; set; }

        [Column("User_Id")]
        public Guid User_Id { get; set; }
    }
}
