using System;

public class GoodsReceiptViewModel
{
    public long GRNId { get; set; }
    public string GRNNumber { get; set; } = "";
    public DateTime ReceivedDate { get; set; }

    public string PONumber { get; set; } = "";

    public string SupplierName { get; set; } = "";

    public string WarehouseName { get; set; } = "";

    public string ReceivedByName { get; set; } = "";
}
