/*
 * Holds one company's business period: a date range, a current flag, a status and audit fields.
 * When validation runs, the MaxLength attributes limit PeriodName to 50 characters and Remarks to
 * 100, each with its own error text.
 */
using System;
using System.ComponentModel.DataAnnotations;

public class BusinessPeriod
{
    public long BusinessPeriodId { get; set; }

    public long CompanyId { get; set; }

    public string PeriodCode { get; set; } = "";


    [MaxLength(50, ErrorMessage = "Period Name cannot exceed 50 characters.")]
    public string PeriodName { get; set; } = "";

    public string PeriodType { get; set; } = "";

    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    public bool IsCurrent { get; set; }

    /// <summary>
    /// A new instance starts with the status "Active" rather than empty.
    /// </summary>
    public string Status { get; set; } = "Active";

    [MaxLength(100, ErrorMessage = "Remarks cannot exceed 100 characters.")]
    public string? Remarks { get; set; }

    public long CreatedBy { get; set; }

    public DateTime CreatedAt { get; set; }

    public long? UpdatedBy { get; set; }

    public DateTime? UpdatedAt { get; set; }
}
