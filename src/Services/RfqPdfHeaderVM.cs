/*
 * Plain data for one RFQ header with its customer contact and address. The number, status and
 * customer name default to empty strings, and the other text fields and the delivery date may be
 * null.
 */
namespace TalriVan.Services;

// The RFQ header printed by RFQPdfService and read by RFQService.
public class RfqPdfHeaderVM
{
    public string RFQNumber { get; set; } = "";
    public string Status { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public DateTime RFQDate { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }
    public string? Remarks { get; set; }
    public string? ContactPerson { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? BillingAddress { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? PostalCode { get; set; }
    public string? CreatedBy { get; set; }
}
