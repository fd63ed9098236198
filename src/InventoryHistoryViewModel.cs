using System;

public class InventoryHistoryViewModel
{
    public DateTime Date { get; set; }

    public string WarehouseName { get; set; } = "";
    public string ItemName { get; set; } = "";

    public long WarehouseId { get; set; }
    public long ItemId { get; set; }

    public string TransactionType { get; set; } = "";

    public decimal QtyIn { get; set; }
    public decimal QtyOut { get; set; }

    public string ReferenceNo { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Remarks { get; set; } = "";
}
