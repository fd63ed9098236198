/*
 * Represents one issued licence: the hash of its key, optional links to a company and a
 * subscription, type, plan and status strings, a validity window with an optional grace end, a
 * limit on activations, and the buyer's contact details.
 */
namespace TalriVan.Models;

/// <summary>An issued licence; only the hash of its key is kept (table Licenses).</summary>
public class License
{
    public long LicenseId { get; set; }
    /// <summary>
    /// To find a licence by key, a presented key has to be hashed the same way before it is
    /// compared with this value.
    /// </summary>
    public string LicenseKeyHash { get; set; } = "";
    /// <summary>
    /// Both links are nullable, so a licence can exist before it is bound to a company.
    /// </summary>
    public long? CompanyId { get; set; }
    public long? SubscriptionId { get; set; }
    public string LicenseType { get; set; } = "";
    public string PlanType { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime? GraceEndDate { get; set; }
    /// <summary>
    /// A plain count. This class enforces nothing against the licence's LicenseActivations rows.
    /// </summary>
    public int MaxActivations { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? CustomerEmail { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
