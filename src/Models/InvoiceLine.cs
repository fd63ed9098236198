namespace TalriVan.Models;

// An InvoiceLines row; ItemCode holds the item id, or the item's name where a query aliases it so.
public class InvoiceLine
{
    public long InvoiceLineId { get; set; }
    public long InvoiceId { get; set; }
    public int LineNumber { get; set; }
    public string? ItemCode { get; set; }
    public string? Description { get; set; }
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal? DiscountPercent { get; set; }
    public decimal LineTotal { get; set; }
}
