namespace TalriVan.Pages.Quotes;

// An RFQ line shown on the new quote form.
public class RFQItemVM
{
    public string ItemName { get; set; } = "";
    public string? SKU { get; set; }
    public string? UnitOfMeasure { get; set; }
    public decimal Quantity { get; set; }
}
