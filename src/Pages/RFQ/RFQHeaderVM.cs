/*
 * Plain display data for one RFQ header, with no logic. The names default to empty strings, while
 * the remarks, creator, updater, update time and expected delivery date may be null.
 */
namespace TalriVan.Pages.RFQ;

// The RFQ header shown on RFQ/Details.
public class RFQHeaderVM
{
    public string RFQNumber { get; set; } = "";
    public string Status { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string? CreatedBy { get; set; }
    public string? Remarks { get; set; }
    public string? UpdatedBy { get; set; }
    public DateTime RFQDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
