/*
 * Holds one client company row with its contact, address, status and business type. TotalUsers is
 * a per-query count that EF does not map, so it reads zero unless a query fills it.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>A client company (table Companies).</summary>
public class Company
{
    public long CompanyId { get; set; }
    public string? CompanyCode { get; set; }
    public string CompanyName { get; set; } = "";
    public string? UEN { get; set; }
    public string? Country { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? Pincode { get; set; }
    public string? Status { get; set; }
    public string? BusinessType { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Not stored. It is filled only by queries that count a company's users.
    /// </summary>
    [NotMapped] public int TotalUsers { get; set; }
}
