/*
 * Maps one site of a project, carrying both CompanyId and ProjectId, with a code and name.
 * IsActive and IsDeleted are separate flags, so an inactive site is still present and a deleted
 * site can still read as active.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>A site of a construction project (table ProjectSites).</summary>
[Table("ProjectSites")]
public class ProjectSite
{
    [Key] public long ProjectSiteId { get; set; }
    public long CompanyId { get; set; }
    public long ProjectId { get; set; }
    public string SiteCode { get; set; } = "";
    public string SiteName { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
}
