using System.ComponentModel.DataAnnotations;

namespace TalriVan.Models;

/// <summary>A subscription plan (table SubscriptionPlans).</summary>
public class SubscriptionPlan
{
    [Key] public int PlanId { get; set; }
    public string PlanName { get; set; } = "";
}
