/*
 * Logs one event in a licence's history: its type, when it happened, optional details, and the
 * installation it concerned, if any.
 */
namespace TalriVan.Models;

/// <summary>A licence's history entry (table LicenseEvents).</summary>
public class LicenseEvent
{
    public long LicenseEventId { get; set; }
    public long LicenseId { get; set; }
    public string? InstallationId { get; set; }
    public string EventType { get; set; } = "";
    public DateTime EventDate { get; set; }
    public string? Details { get; set; }
    public DateTime CreatedAt { get; set; }
}
