namespace TalriVan.Models;

/// <summary>One reminder mail sent, or tried, for an entity (table ReminderLogs).</summary>
public class ReminderLog
{
    public long ReminderLogId { get; set; }
    public long EntityId { get; set; }
    public string EntityType { get; set; } = "";
    public string ReminderType { get; set; } = "";
    public DateTime SentDate { get; set; }
    public string? EmailTo { get; set; }
    public bool IsSuccess { get; set; }
    public string? Status { get; set; }
    public string? ErrorMessage { get; set; }
}
