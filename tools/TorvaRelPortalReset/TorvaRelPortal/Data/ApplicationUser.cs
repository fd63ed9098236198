using Microsoft.AspNetCore.Identity;

namespace TorvaRelPortal.Data;

/// <summary>Identity user (table AspNetUsers) with the portal's own columns.</summary>
public class ApplicationUser : IdentityUser
{
    public string UserRole { get; set; } = "";
    public string LoginType { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public string VendorId { get; set; } = "";
    public bool IsActive { get; set; }
}
