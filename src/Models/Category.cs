/*
 * Holds one item category of a company, with its code, name, active flag and audit ids. The two
 * NotMapped names are ignored by EF, so they stay null unless a hand-written query selects them
 * from Users.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>An item category of a company (table Categories).</summary>
public class Category
{
    public long CategoryId { get; set; }
    public long CompanyId { get; set; }
    public string CategoryCode { get; set; } = "";
    public string CategoryName { get; set; } = "";
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// CreatedBy and UpdatedBy are nullable, so the joined names can be null even when a query
    /// joins Users.
    /// </summary>
    public long? CreatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public long? UpdatedBy { get; set; }

    // Read from joined Users rows.
    [NotMapped] public string? CreatedByName { get; set; }
    [NotMapped] public string? UpdatedByName { get; set; }
}
