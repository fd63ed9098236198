/*
 * Plain entity class with no behaviour. Id is the integer key by EF convention, and CustomerId is
 * a separate string code.
 */
namespace TorvaRelPortal.Data;

/// <summary>Row of dbo.Customers as Script.cs creates it (IsMapped, TransactionCount... keep their defaults).</summary>
public class Customer
{
    public int Id { get; set; }
    /// <summary>
    /// Machine.CustomerId refers to this string code, not to Id.
    /// </summary>
    public string CustomerId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string? Address { get; set; }
    public string? ContactNo { get; set; }
    public string? PrimaryUserId { get; set; }
    public bool IsSelfManaged { get; set; }
    public int ApprovalStatus { get; set; }
    public string? ApprovedBy { get; set; }
    public DateTime? ApprovedDate { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Non-nullable strings start as "", so a new instance never carries a null for required
    /// columns.
    /// </summary>
    public DateTime CreatedDate { get; set; }
}
