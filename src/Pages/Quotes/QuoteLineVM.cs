namespace TalriVan.Pages.Quotes;

// A quote line whose price and discount are edited on Quotes/Details.
public class QuoteLineVM
{
    public long QuoteLineId { get; set; }
    public string? ItemName { get; set; }
    public string? SKU { get; set; }
    public string? Description { get; set; }
    public string? UnitOfMeasure { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
}
