/// <summary>
/// Kitchen board model: each KitchenOrderVM is one POS bill with its table, waiter, chef, status
/// and guest count, and it holds that bill's KitchenItemVM lines.
/// </summary>
public class KitchenItemVM
{
    public string ItemName { get; set; } = "";
    public decimal Qty { get; set; }
}

public class KitchenOrderVM
{
    public string POSNumber { get; set; } = "";

    public string TableNumber { get; set; } = "";
    public string WaiterName { get; set; } = "";
    public string ChefName { get; set; } = "";
    public string OrderStatus { get; set; } = "";

    public int GuestCount { get; set; }

    public string OrderType { get; set; } = "";


    public long POSId { get; set; }
    /// <summary>
    /// ChefUserId is nullable, so an order can carry no chef id while ChefName stays a separate
    /// display string.
    /// </summary>
    public long? ChefUserId { get; set; }

    public DateTime OpenedAt { get; set; }

    // Multiple items under one bill
    public List<KitchenItemVM> Items { get; set; } = new();
}
