/*
 * Plain data for one requested item; Quantity is decimal, so fractional quantities keep their
 * value.
 */
namespace TalriVan.Pages.RFQ;

// An RFQ line on RFQ/Details.
public class RFQLineVM
{
    public long ItemId { get; set; }
    public string ItemName { get; set; } = "";
    public string? Description { get; set; }
    public string? SKU { get; set; }
    public string? UnitOfMeasure { get; set; }
    public decimal Quantity { get; set; }
}
