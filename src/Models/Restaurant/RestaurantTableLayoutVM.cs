/*
 * Gives one dining table's capacity, floor, position in the plan, status and active flag, with the
 * guest count, waiter and order fields of its latest order.
 */
namespace TalriVan.Models.Restaurant
{
    // A table on the floor plan with its latest dining order.
    public class RestaurantTableLayoutVM
    {
        public long TableId { get; set; }
        public string TableNumber { get; set; } = "";
        public int Capacity { get; set; }
        public string? FloorName { get; set; }
        public int DisplayOrder { get; set; }
        public string Status { get; set; } = "";
        public bool IsActive { get; set; }
        public int GuestCount { get; set; }
        /// <summary>
        /// DiningOrderId and the order fields after it are nullable, so a table with no order
        /// carries nulls there.
        /// </summary>
        public long? DiningOrderId { get; set; }
        public string? OrderStatus { get; set; }
        /// <summary>
        /// A whole-minute count held as given. This class does not compute it from a time.
        /// </summary>
        public int? MinutesOpen { get; set; }
        public string? WaiterName { get; set; }
    }
}
