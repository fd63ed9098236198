/*
 * Has the same shape as InventoryStock but for a project site instead of a warehouse: available
 * and reserved amounts, a reorder level, an active flag and times.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>The stock of an item at a project site (table SiteInventories).</summary>
[Table("SiteInventories")]
public class SiteInventory
{
    [Key] public long SiteInventoryId { get; set; }
    public long CompanyId { get; set; }
    /// <summary>
    /// ProjectSiteId takes the place of WarehouseId, so site stock and warehouse stock live in
    /// separate rows.
    /// </summary>
    public long ProjectSiteId { get; set; }
    public long ItemId { get; set; }
    public decimal AvailableQty { get; set; }
    public decimal ReservedQty { get; set; }
    public decimal ReorderLevel { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
