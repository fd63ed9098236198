namespace TalriVan.Services;

// An RFQ line printed by RFQPdfService and read by RFQService.
public class RfqPdfLineVM
{
    public string ItemName { get; set; } = "";
    public string? Description { get; set; }
    public string? SKU { get; set; }
    public string? UnitOfMeasure { get; set; }
    public decimal Quantity { get; set; }
    public string? Remarks { get; set; }
}
