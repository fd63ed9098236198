/*
 * Records one activation of a licence on one installation for one company, with its status and
 * validation times. ActivationId needs the Key attribute because EF's convention expects Id or
 * LicenseActivationId.
 */
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Models;

/// <summary>A licence activated on one installation for one company (table LicenseActivations).</summary>
public class LicenseActivation
{
    [Key] public long ActivationId { get; set; }
    public long LicenseId { get; set; }
    public long CompanyId { get; set; }
    public string InstallationId { get; set; } = "";
    public string? MachineName { get; set; }
    public string Status { get; set; } = "";
    public DateTime ActivatedAt { get; set; }
    public DateTime? LastValidatedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
