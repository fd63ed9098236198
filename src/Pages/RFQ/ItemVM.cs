namespace TalriVan.Pages.RFQ;

// An item offered for a new RFQ line.
public class ItemVM
{
    public long ItemId { get; set; }
    public string ItemName { get; set; } = "";
    public string? Description { get; set; }
    public string? SKU { get; set; }
    public string? UnitOfMeasure { get; set; }
}
