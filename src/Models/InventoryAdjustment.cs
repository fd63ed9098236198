/*
 * Records one change to an item's stock in a warehouse, with the warehouse and the item as
 * navigations. The direction is a string held apart from the decimal Quantity.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>A stock adjustment (table InventoryAdjustments); AdjustmentType INCREASE or DECREASE.</summary>
[Table("InventoryAdjustments")]
public class InventoryAdjustment
{
    [Key] public long AdjustmentId { get; set; }
    public long CompanyId { get; set; }
    public long WarehouseId { get; set; }
    public long ItemId { get; set; }
    /// <summary>
    /// Stored as free text. This class does not reject a value other than the two documented types.
    /// </summary>
    public string AdjustmentType { get; set; } = "";
    public decimal Quantity { get; set; }
    public string? Remarks { get; set; }
    public DateTime CreatedAt { get; set; }

    [ForeignKey(nameof(WarehouseId))] public Warehouse? Warehouse { get; set; }
    [ForeignKey(nameof(ItemId))] public Item? Item { get; set; }
}
