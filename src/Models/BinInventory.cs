using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>Opening stock held in bins (table BinInventories), read by Inventory/History.</summary>
[Table("BinInventories")]
public class BinInventory
{
    [Key] public long BinInId { get; set; }
    public long CompanyId { get; set; }
    public long WarehouseId { get; set; }
    public long ItemId { get; set; }
    public DateTime CreatedDate { get; set; }
    public decimal CurrentQty { get; set; }
}
