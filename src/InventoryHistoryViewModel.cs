/*
 * One stock movement row for an item in a warehouse. It keeps separate in and out quantities and
 * also a signed Qty with a running Balance.
 */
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

    // The members Inventory/History sets: Qty is signed (in > 0, out < 0), Balance the running total.
    public long Id { get; set; }
    public string Type { get; set; } = "";
    public decimal Qty { get; set; }
    public string Reference { get; set; } = "";
    /// <summary>
    /// Worked example: movements of +10 and then -3 give Balance 10 on the first row and 7 on the
    /// second.
    /// </summary>
    public decimal Balance { get; set; }
}
