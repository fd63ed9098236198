/*
 * Plain entity class with no behaviour; Id is the integer key by EF convention.
 */
namespace TorvaRelPortal.Data;

/// <summary>Row of dbo.Machines of the TorvaRelPortal database (company = Customers.CustomerId).</summary>
public class Machine
{
    public int Id { get; set; }
    public string MachineCode { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string? Location { get; set; }
    public string? MachineType { get; set; }
    public string? ProductionLine { get; set; }
    public decimal Capacity { get; set; }
    public string? CapacityUOM { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// This is a string code with no navigation property, so reading a machine with its customer
    /// needs an explicit join.
    /// </summary>
    public string CustomerId { get; set; } = "";
}
