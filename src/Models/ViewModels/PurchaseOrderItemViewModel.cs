namespace TalriVan.Models.ViewModels;

/// <summary>A line of the new purchase order form.</summary>
public class PurchaseOrderItemViewModel
{
    public long ItemId { get; set; }
    public string ItemName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}
