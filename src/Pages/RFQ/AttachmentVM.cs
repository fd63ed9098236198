namespace TalriVan.Pages.RFQ;

// A file attached to an RFQ.
public class AttachmentVM
{
    public long AttachmentId { get; set; }
    public string FileName { get; set; } = "";
    public string FileUrl { get; set; } = "";
}
