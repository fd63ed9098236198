using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>A stock transfer from a warehouse to a warehouse (TransferType WAREHOUSE) or to a
/// project site (SITE) (table InventoryTransfers).</summary>
[Table("InventoryTransfers")]
public class InventoryTransfer
{
    [Key] public long TransferId { get; set; }
    public long CompanyId { get; set; }
    public long FromWarehouseId { get; set; }
    public long? ToWarehouseId { get; set; }
    public long? ToSiteId { get; set; }
    public long ItemId { get; set; }
    public decimal Quantity { get; set; }
    public string TransferType { get; set; } = "";
    public string? Remarks { get; set; }
    public long? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
}
