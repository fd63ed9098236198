/*
 * Maps a construction project of a company with its code, name, optional status and a soft-delete
 * flag. Sites point to it through ProjectSite.ProjectId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>A construction project (table Projects).</summary>
[Table("Projects")]
public class Project
{
    [Key] public long ProjectId { get; set; }
    public long CompanyId { get; set; }
    public string ProjectCode { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string? Status { get; set; }
    public bool IsDeleted { get; set; }
}
