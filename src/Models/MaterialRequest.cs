/*
 * Maps a material request for a project, which may be tied to one of its sites. It carries request
 * and required dates, a priority, a status and a soft-delete flag. The context sets no query
 * filter, so queries return deleted rows unless they filter on IsDeleted.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalriVan.Models;

/// <summary>A construction material request (table MaterialRequests); Status DRAFT, SUBMITTED, PO_CREATED.</summary>
[Table("MaterialRequests")]
public class MaterialRequest
{
    [Key] public long MaterialRequestId { get; set; }
    public long CompanyId { get; set; }
    public long ProjectId { get; set; }
    /// <summary>
    /// Nullable, so a request need not name a site.
    /// </summary>
    public long? ProjectSiteId { get; set; }
    public string RequestNo { get; set; } = "";
    public DateTime RequestDate { get; set; }
    public DateTime? RequiredDate { get; set; }
    public string Priority { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Remarks { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
