namespace TalriVan.Models.ViewModels;

/// <summary>A received item as Purchases/GoodsReceipts/Details shows it.</summary>
public class GoodsReceiptLineViewModel
{
    public long ItemId { get; set; }
    public string? ItemName { get; set; }
    public string? UOM { get; set; }
    public decimal ReceivedQty { get; set; }
}
