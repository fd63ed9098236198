namespace TalriVan.Services;

// A payment allocated to the invoice, printed by InvoicePdfService.
public class InvoicePdfPaymentVM
{
    public string PaymentNumber { get; set; } = "";
    public DateTime PaymentDate { get; set; }
    public string? PaymentMethod { get; set; }
    public decimal AllocatedAmount { get; set; }
}
