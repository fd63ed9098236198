/*
 * Pairs a user id with a full name for waiter choices.
 */
namespace TalriVan.Models.Restaurant
{
    public class RestaurantWaiterVM
    {
        public long UserId { get; set; }
        public string FullName { get; set; } = "";
    }
}
