/*
 * Maps a goods receipt header together with its navigations: the warehouse that received the
 * goods, the purchase order it may belong to, the receiving user, and its lines. PurchaseOrderId
 * is nullable, which is what lets a receipt exist with no order behind it. GRNNumber is a plain
 * string that this class never fills.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>A goods receipt, or a stock-in without a purchase order for RETAIL (table GoodsReceiptHeaders);
/// numbers GRN-000000001 from dbo.Seq_GRNNumber.</summary>
[Table("GoodsReceiptHeaders")]
public class GoodsReceiptHeader
{
    [Key] public long GRNId { get; set; }
    public long CompanyId { get; set; }
    public long? PurchaseOrderId { get; set; }
    public long WarehouseId { get; set; }
    public string GRNNumber { get; set; } = "";
    public DateTime ReceivedDate { get; set; }
    public long ReceivedBy { get; set; }
    public string? Remarks { get; set; }

    [ForeignKey(nameof(WarehouseId))] public Warehouse? Warehouse { get; set; }
    [ForeignKey(nameof(PurchaseOrderId))] public PurchaseOrderHeader? PurchaseOrder { get; set; }
    /// <summary>
    /// ReceivedBy is non-nullable, so every receipt names a user.
    /// </summary>
    [ForeignKey(nameof(ReceivedBy))] public User? ReceivedByUser { get; set; }
    /// <summary>
    /// On a collection, the attribute names the property on the line class, so EF uses
    /// GoodsReceiptLine.GRNId as the foreign key. Lines starts as an empty list, never null.
    /// </summary>
    [ForeignKey(nameof(GoodsReceiptLine.GRNId))] public List<GoodsReceiptLine> Lines { get; set; } = new();
}
