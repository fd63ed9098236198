namespace TalriVan.Models.ViewModels;

/// <summary>A stock movement of one warehouse and item (Inventory/WarehouseStock/History); Quantity is signed.</summary>
public class StockHistoryViewModel
{
    public DateTime Date { get; set; }
    public string TransactionType { get; set; } = "";
    public decimal Quantity { get; set; }
    public string? Remarks { get; set; }
}
