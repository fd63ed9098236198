namespace TorvaRelPortal.Data;

/// <summary>Row of dbo.Tenants as Script.cs creates it (SecurityStamp and the colours keep their defaults).</summary>
public class Tenant
{
    public int Id { get; set; }
    public string TenantCode { get; set; } = "";
    public string TenantName { get; set; } = "";
    public string ContactNumber { get; set; } = "";
    public string? WhatsAppNumber { get; set; }
    public string? Address { get; set; }
    public string ContactPersonName { get; set; } = "";
    public string? ContactInfo { get; set; }
    public string? DefaultCurrency { get; set; }
    public string? ThemeName { get; set; }
    public string? GstNumber { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedDate { get; set; }
}
