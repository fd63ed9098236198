using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>An item (product or service) of a company's catalogue (table Items).</summary>
public class Item
{
    public long ItemId { get; set; }
    public long CompanyId { get; set; }
    public long? CategoryId { get; set; }
    public string ItemType { get; set; } = "";
    public string SKU { get; set; } = "";
    public string? Barcode { get; set; }
    public string ItemName { get; set; } = "";
    public string? Description { get; set; }
    public string UnitOfMeasure { get; set; } = "";
    public decimal DefaultPrice { get; set; }
    public decimal TaxPercent { get; set; }
    public decimal DiscountPercent { get; set; }
    public string? ImageUrl { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public long? CreatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public long? UpdatedBy { get; set; }

    /// <summary>The same value as UnitOfMeasure, under the name some pages read.</summary>
    [NotMapped]
    public string UOM
    {
        get => UnitOfMeasure;
        set => UnitOfMeasure = value;
    }

    // Read from joined rows (Categories, Users).
    [NotMapped] public string? CategoryName { get; set; }
    [NotMapped] public string? CreatedByName { get; set; }
    [NotMapped] public string? UpdatedByName { get; set; }
}
