// The warehouse entity (table Warehouses). The code names it TalriVan.Models.Warehouse and, through
// the alias below, Warehouse: one class under both names.
global using Warehouse = TalriVan.Models.Warehouse;

using System;

namespace TalriVan.Models;

/// <summary>
/// Each row belongs to one company through CompanyId; WarehouseCode and WarehouseName start as
/// empty strings, not null.
/// </summary>
public class Warehouse
{
    public long WarehouseId { get; set; }

    public long CompanyId { get; set; }

    public string WarehouseCode { get; set; } = "";

    public string WarehouseName { get; set; } = "";

    public string? Location { get; set; }

    public bool IsDefault { get; set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// The creator id may be null here, unlike BusinessPeriod, where CreatedBy is a required long.
    /// </summary>
    public long? CreatedBy { get; set; }

    public DateTime CreatedAt { get; set; }

    public long? UpdatedBy { get; set; }

    public DateTime? UpdatedAt { get; set; }
}
