/*
 * Plain data for the header of one printed quote, with no logic: the quote, its customer contact
 * and address, and the salesperson. The required text fields default to empty, and optional ones
 * such as the linked RFQ number may be null.
 */
namespace TalriVan.Services;

// The quote header printed by QuotePdfService.
public class QuotePdfHeaderVM
{
    public string QuoteNumber { get; set; } = "";
    public string Status { get; set; } = "";
    public string Currency { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public DateTime QuoteDate { get; set; }
    public DateTime ExpiryDate { get; set; }
    public decimal TaxPercent { get; set; }
    public string? PaymentTerms { get; set; }
    public string? RFQNumber { get; set; }
    public string? ContactPerson { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? BillingAddress { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? PostalCode { get; set; }
    public string? SalesPerson { get; set; }
}
