/*
 * Flat, logic-free data for the top and totals of one printed invoice, holding the order, customer
 * and issuing company details side by side.
 */
namespace TalriVan.Services;

// The invoice header printed by InvoicePdfService.
public class InvoicePdfHeaderVM
{
    public string InvoiceNumber { get; set; } = "";
    public DateTime InvoiceDate { get; set; }
    public DateTime? DueDate { get; set; }
    public string? PaymentStatus { get; set; }
    public string? OrderNumber { get; set; }
    public string? OrderStatus { get; set; }
    public string? CustomerName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? PaymentTerms { get; set; }
    public string? ShippingAddress { get; set; }
    public string? BillingAddress { get; set; }
    public string? CompanyName { get; set; }
    public string? LogoPath { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? Country { get; set; }
    public string? Pincode { get; set; }
    public string? CompanyPhone { get; set; }
    public string? CompanyEmail { get; set; }
    public string? CompanyWebsite { get; set; }
    public string? UEN { get; set; }
    /// <summary>
    /// The paid, balance and delivery amounts are nullable, so a missing value stays null rather
    /// than reading as 0, unlike the tax and total fields below.
    /// </summary>
    public decimal? PaidAmount { get; set; }
    public decimal? BalanceAmount { get; set; }
    public decimal? DeliveryAmount { get; set; }
    public decimal TaxPercent { get; set; }
    public decimal Subtotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal GrandTotal { get; set; }
}
