/*
 * Plain data for one printed invoice line; LineTotal is held as given and is not computed here
 * from quantity, price and discount.
 */
namespace TalriVan.Services;

// An invoice line printed by InvoicePdfService.
public class InvoicePdfLineVM
{
    public string ItemName { get; set; } = "";
    public string? Description { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal LineTotal { get; set; }
}
