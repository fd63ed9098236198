namespace TalriVan.Models.ViewModels;

/// <summary>The stock of an item at a project site as Inventory/SiteInventory lists it.</summary>
public class SiteInventoryViewModel
{
    public long SiteInventoryId { get; set; }
    public long ProjectSiteId { get; set; }
    public long ItemId { get; set; }
    public string SiteCode { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public decimal AvailableQty { get; set; }
    public decimal ReservedQty { get; set; }
    public decimal ReorderLevel { get; set; }
    public bool IsActive { get; set; }
}
