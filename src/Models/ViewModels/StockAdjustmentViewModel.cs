/*
 * Flattens an InventoryAdjustment for listing, showing the warehouse and item by name instead of
 * by id.
 */
namespace TalriVan.Models.ViewModels;

/// <summary>A stock adjustment as Inventory/StockAdjustments lists it.</summary>
public class StockAdjustmentViewModel
{
    public long AdjustmentId { get; set; }
    public string? WarehouseName { get; set; }
    public string? ItemName { get; set; }
    public string AdjustmentType { get; set; } = "";
    public decimal Quantity { get; set; }
    public string? Remarks { get; set; }
    public DateTime CreatedAt { get; set; }
}
