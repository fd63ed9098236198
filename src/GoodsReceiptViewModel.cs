/*
 * Row model for a goods receipt list that holds display strings, with GRNId as the only key.
 * ReceivedDate is already formatted text, so any ordering on it is string ordering, not date
 * ordering.
 */
using System;

public class GoodsReceiptViewModel
{
    public long GRNId { get; set; }
    public string GRNNumber { get; set; } = "";
    // Set by GoodsReceipts/Index as the formatted date ("dd-MM-yyyy").
    public string ReceivedDate { get; set; } = "";

    public string? PONumber { get; set; } = "";

    public string SupplierName { get; set; } = "";

    public string WarehouseName { get; set; } = "";

    public string ReceivedByName { get; set; } = "";

    // The members GoodsReceipts/Index sets.
    public string GRN { get; set; } = "";
    public string? Supplier { get; set; }
    public string? Project { get; set; }
    /// <summary>
    /// Items is an integer, so it holds a number rather than the receipt's lines.
    /// </summary>
    public int Items { get; set; }
    public string? Warehouse { get; set; }
    public string? ReceivedBy { get; set; }
}
