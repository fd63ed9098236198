/*
 * Maps one purchase order line: the item, the ordered Quantity, ReceivedQty so far, unit price and
 * line total, with the item as a navigation. ReceivedQty against Quantity shows what is still to
 * come; for example, 4 received of 10 leaves 6.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>A line of a purchase order (table PurchaseOrderLines).</summary>
[Table("PurchaseOrderLines")]
public class PurchaseOrderLine
{
    [Key] public long PurchaseOrderLineId { get; set; }
    public long PurchaseOrderId { get; set; }
    public long ItemId { get; set; }
    public decimal Quantity { get; set; }
    public decimal ReceivedQty { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Stored, not computed here from Quantity and UnitPrice.
    /// </summary>
    public decimal LineTotal { get; set; }

    [ForeignKey(nameof(ItemId))] public Item? Item { get; set; }
}
