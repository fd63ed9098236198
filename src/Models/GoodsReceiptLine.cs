/*
 * Maps one received item of a goods receipt to a GoodsReceiptLines row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>A received item of a goods receipt (table GoodsReceiptLines).</summary>
[Table("GoodsReceiptLines")]
public class GoodsReceiptLine
{
    [Key] public long GRNLineId { get; set; }
    public long GRNId { get; set; }
    public long ItemId { get; set; }
    public decimal ReceivedQty { get; set; }

    /// <summary>
    /// The ForeignKey attribute binds this navigation to ItemId, so both must name the same item.
    /// </summary>
    [ForeignKey(nameof(ItemId))] public Item? Item { get; set; }
}
