/*
 * Subscription details combined with company and plan names and the plan's limits. IsTrial and
 * IsActive compare Status case-insensitively, and a null Status makes both false.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

public class SubscriptionViewModel
{
    public long SubscriptionId { get; set; }

    public long CompanyId { get; set; }

    /// <summary>
    /// CompanyName, PlanName, Status and Currency have no initializer, so they stay null until
    /// assigned.
    /// </summary>
    public string CompanyName { get; set; }

    public long PlanId { get; set; }

    public string PlanName { get; set; }

    public string Status { get; set; }

    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public DateTime? TrialStartDate { get; set; }

    public DateTime? TrialEndDate { get; set; }

    public int MaxUsers { get; set; }

    public int? MaxCustomers { get; set; }

    public int? MaxItems { get; set; }

    /// <summary>
    /// NotMapped keeps Price out of an Entity Framework mapping, so it must be filled by other
    /// code.
    /// </summary>
    [NotMapped]
    public decimal Price { get; set; }

    public string Currency { get; set; }

    public bool IsTrial =>
        Status?.Equals("TRIAL", StringComparison.OrdinalIgnoreCase) == true;

    public bool IsActive =>
        Status?.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase) == true;
}
