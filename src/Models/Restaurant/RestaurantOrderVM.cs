/*
 * Lists a restaurant point-of-sale order for display: its id and number, optional table, guest
 * count, waiter, order type, status and opening time, and the money totals, which are non-nullable
 * decimals that default to zero.
 */
namespace TalriVan.Models.Restaurant
{
    public class RestaurantOrderVM
    {
        public long POSId { get; set; }
        public string POSNumber { get; set; } = "";
        public string? TableNumber { get; set; }
        public int? GuestCount { get; set; }
        public string? WaiterName { get; set; }
        public string? OrderType { get; set; }
        public string? OrderStatus { get; set; }
        public DateTime? OpenedAt { get; set; }
        public decimal SubTotal { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal DeliveryFee { get; set; }
        public decimal GrandTotal { get; set; }
    }
}
