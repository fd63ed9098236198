/*
 * Holds one requested item of a material request, linked by MaterialRequestId, with the requested
 * amount and a soft-delete flag. ItemName is stored on the row beside ItemId, so it can differ
 * from the item's current name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>An item of a material request (table MaterialRequestItems).</summary>
[Table("MaterialRequestItems")]
public class MaterialRequestItem
{
    [Key] public long MaterialRequestItemId { get; set; }
    public long MaterialRequestId { get; set; }
    public long ItemId { get; set; }
    public string? ItemName { get; set; }
    public decimal RequestedQuantity { get; set; }
    public bool IsDeleted { get; set; }
}
