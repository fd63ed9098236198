using System;

public class Warehouse
{
    public long WarehouseId { get; set; }

    public long CompanyId { get; set; }

    public string WarehouseCode { get; set; } = "";

    public string WarehouseName { get; set; } = "";

    public string? Location { get; set; }

    public bool IsDefault { get; set; }

    public bool IsActive { get; set; }

    public long? CreatedBy { get; set; }

    public DateTime CreatedAt { get; set; }

    public long? UpdatedBy { get; set; }

    public DateTime? UpdatedAt { get; set; }
}
