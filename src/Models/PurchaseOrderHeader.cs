/*
 * Maps a purchase order header for a supplier, which may be raised from a material request and
 * tied to a project. It holds dates, status, currency and totals, with the supplier and project as
 * navigations. Subtotal, TaxAmount and GrandTotal are stored values, and this class does not sum
 * the lines.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>A purchase order (table PurchaseOrderHeaders); numbers PO-000000001 from dbo.Seq_PONumber.
/// Status DRAFT, SUBMITTED, PARTIAL_RECEIVED, RECEIVED.</summary>
[Table("PurchaseOrderHeaders")]
public class PurchaseOrderHeader
{
    [Key] public long PurchaseOrderId { get; set; }
    public long CompanyId { get; set; }
    public long SupplierId { get; set; }
    /// <summary>
    /// Both are nullable, so an order need not come from a request or a project.
    /// </summary>
    public long? MaterialRequestId { get; set; }
    public long? ProjectId { get; set; }
    public string PONumber { get; set; } = "";
    public DateTime PODate { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }
    public string Status { get; set; } = "";
    public string Currency { get; set; } = "";
    public string? Remarks { get; set; }
    public decimal Subtotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal GrandTotal { get; set; }
    public long CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Navigations stay null unless they are loaded, for example with Include.
    /// </summary>
    [ForeignKey(nameof(SupplierId))] public Supplier? Supplier { get; set; }
    [ForeignKey(nameof(ProjectId))] public Project? Project { get; set; }
}
