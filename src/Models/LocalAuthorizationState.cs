/*
 * Describes the authorisation that one installation keeps for itself: its installation id and, for
 * each company, the licence and subscription values the licence server last confirmed, with the
 * time of that confirmation and a stored authorised flag.
 */
namespace TalriVan.Models;

/// <summary>This installation's authorisation, kept encrypted in authorization.dat.</summary>
public class LocalAuthorizationState
{
    public string InstallationId { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, with one entry per company.
    /// </summary>
    public List<CompanyAuthorizationState> Companies { get; set; } = new();
}

/// <summary>One company's licence and subscription as the licence server last confirmed them.</summary>
public class CompanyAuthorizationState
{
    public long CompanyId { get; set; }
    public long? SubscriptionId { get; set; }
    public long LicenseId { get; set; }
    public string LicenseType { get; set; } = "";
    public string LicensePlanType { get; set; } = "";
    public string LicenseStatus { get; set; } = "";
    public string SubscriptionStatus { get; set; } = "";
    public DateTime? LicenseStartDate { get; set; }
    public DateTime? LicenseEndDate { get; set; }
    public DateTime? SubscriptionStartDate { get; set; }
    public DateTime? SubscriptionEndDate { get; set; }
    /// <summary>
    /// Two separate DateTime values. Only LastSeenUtc says by its name that it is UTC.
    /// </summary>
    public DateTime ServerValidatedAt { get; set; }
    public DateTime LastSeenUtc { get; set; }
    /// <summary>
    /// A stored flag. It is not computed from the statuses and dates above.
    /// </summary>
    public bool IsAuthorized { get; set; }
}
