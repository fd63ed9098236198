namespace TalriVan.Models;

// One line posted with a new RFQ (RFQ/Create).
public class RFQItem
{
    public long ItemId { get; set; }
    public decimal Quantity { get; set; }
    public string? Description { get; set; }
    public string? Unit { get; set; }
}
