/*
 * Receives one invoice row together with customer, order and business-type values from joined
 * tables, as one flat object. Subtotal, TaxAmount and GrandTotal are non-nullable, while discount,
 * delivery, paid and balance amounts are nullable. Code reading those nullable amounts must
 * therefore handle null as well as zero.
 */
namespace TalriVan.Models;

// An InvoiceHeaders row (i.*) with the names the invoice queries join to it.
public class InvoiceHeader
{
    public long InvoiceId { get; set; }
    public long CompanyId { get; set; }
    public long CustomerId { get; set; }
    /// <summary>
    /// Nullable, so an invoice need not come from an order.
    /// </summary>
    public long? OrderId { get; set; }
    public string InvoiceNumber { get; set; } = "";
    public DateTime InvoiceDate { get; set; }
    public DateTime? DueDate { get; set; }
    public string? DeliveryTerms { get; set; }
    public string? Status { get; set; }
    public string? Currency { get; set; }
    public decimal Subtotal { get; set; }
    /// <summary>
    /// TaxPercent and TaxAmount are both stored. Neither one is computed here from the other or
    /// from Subtotal.
    /// </summary>
    public decimal TaxPercent { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal? DiscountAmount { get; set; }
    public decimal? DeliveryAmount { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal? PaidAmount { get; set; }
    public decimal? BalanceAmount { get; set; }
    public string? PaymentStatus { get; set; }
    public DateTime? PaymentDate { get; set; }
    public DateTime? CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    public string? CustomerName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? PaymentTerms { get; set; }
    public string? OrderNumber { get; set; }
    public string? OrderStatus { get; set; }
    public string? BusinessType { get; set; }
    /// <summary>
    /// A separate nullable total next to GrandTotal. This class does not combine the two.
    /// </summary>
    public decimal? StudentFeeGrandTotal { get; set; }
}
