namespace TalriVan.Pages.Orders;

// A quote line shown before it becomes an order (ReviewFromQuote).
public class QuoteOrderLineVM
{
    public string ItemName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal? DiscountPercent { get; set; }
}
