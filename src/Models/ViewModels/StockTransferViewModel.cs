namespace TalriVan.Models.ViewModels;

/// <summary>A stock transfer as Inventory/StockTransfers lists it (ToWarehouse holds the site name for SITE).</summary>
public class StockTransferViewModel
{
    public long TransferId { get; set; }
    public string FromWarehouse { get; set; } = "";
    public string ToWarehouse { get; set; } = "";
    public string ItemName { get; set; } = "";
    public decimal Quantity { get; set; }
    public string? Remarks { get; set; }
    public DateTime CreatedAt { get; set; }
}
