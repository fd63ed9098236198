/*
 * Links a company to a plan over an optional date range. SubscriptionId needs the Key attribute
 * because its name matches neither Id nor CompanySubscriptionId, which are the names EF looks for
 * by convention.
 */
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Models;

/// <summary>A company's subscription to a plan (table CompanySubscriptions).</summary>
public class CompanySubscription
{
    [Key] public long SubscriptionId { get; set; }
    public long CompanyId { get; set; }
    public int PlanId { get; set; }
    public string? SubscriptionStatus { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}
