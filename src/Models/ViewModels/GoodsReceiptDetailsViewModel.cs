/*
 * Flattens a goods receipt header for display, showing the order number, project, warehouse and
 * receiving user by name.
 */
namespace TalriVan.Models.ViewModels;

/// <summary>The header of a goods receipt as Purchases/GoodsReceipts/Details shows it.</summary>
public class GoodsReceiptDetailsViewModel
{
    public long GRNId { get; set; }
    public string GRNNumber { get; set; } = "";
    public long PurchaseOrderId { get; set; }
    public string? PONumber { get; set; }
    public string? ProjectName { get; set; }
    public string? WarehouseName { get; set; }
    public DateTime ReceivedDate { get; set; }
    public string? ReceivedByName { get; set; }
    public string? Remarks { get; set; }
}
