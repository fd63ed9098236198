/*
 * Holds one row of stock for an item in a warehouse: the available and reserved amounts, a reorder
 * level, an active flag, and creation and update times. It has no navigations, so joins to
 * Warehouse or Item must be written in the query.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>The stock of an item in a warehouse (table InventoryStocks).</summary>
[Table("InventoryStocks")]
public class InventoryStock
{
    [Key] public long InventoryStockId { get; set; }
    public long CompanyId { get; set; }
    public long WarehouseId { get; set; }
    public long ItemId { get; set; }
    /// <summary>
    /// Two independent amounts. This class derives neither one from the other.
    /// </summary>
    public decimal AvailableQty { get; set; }
    public decimal ReservedQty { get; set; }
    public decimal ReorderLevel { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
