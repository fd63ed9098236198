using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>A user of a company (table Users).</summary>
public class User
{
    public long UserId { get; set; }
    public long CompanyId { get; set; }
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? PasswordHash { get; set; }
    public string? Role { get; set; }
    public string? Status { get; set; }
    public string? UserType { get; set; }
    public int IsSystemAdmin { get; set; }
    public bool IsEmailVerified { get; set; }
    public bool IsPhoneVerified { get; set; }
    public int FailedLoginAttempts { get; set; }
    public DateTime? LockedUntil { get; set; }

    /// <summary>The name the goods receipt pages show for a user: the same value as FullName.</summary>
    [NotMapped] public string? UserName => FullName;

    // Read from the joined Companies row.
    [NotMapped] public string? CompanyStatus { get; set; }
    [NotMapped] public string? BusinessType { get; set; }
    [NotMapped] public string? CompanyName { get; set; }
    [NotMapped] public string? TimeZoneId { get; set; }
}
