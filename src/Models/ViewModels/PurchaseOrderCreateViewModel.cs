/*
 * Holds the new purchase order form: the chosen supplier, dates, remarks, the entered lines, and
 * the supplier list for the picker.
 */
namespace TalriVan.Models.ViewModels;

/// <summary>The new purchase order form (Purchases/PurchaseOrders/Create).</summary>
public class PurchaseOrderCreateViewModel
{
    public long SupplierId { get; set; }
    /// <summary>
    /// Defaults to today's local date at the moment the object is created.
    /// </summary>
    public DateTime PODate { get; set; } = DateTime.Today;
    public DateTime? ExpectedDeliveryDate { get; set; }
    public string? Remarks { get; set; }
    public List<PurchaseOrderItemViewModel> Lines { get; set; } = new();
    public List<Supplier> Suppliers { get; set; } = new();
}
