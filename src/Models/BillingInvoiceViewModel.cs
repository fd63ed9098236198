namespace TalriVan.Models;

/// <summary>A subscription billing invoice as the subscription page shows it.</summary>
public class BillingInvoiceViewModel
{
    public long BillingInvoiceId { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? Currency { get; set; }
    public string? Status { get; set; }
    public decimal Amount { get; set; }
    public DateTime? InvoiceDate { get; set; }
    public DateTime? DueDate { get; set; }
}
