/*
 * List row for a purchase order with its supplier, total and status. MaterialRequestId and
 * MaterialRequestNo are nullable, which allows an order that has no material request.
 */
using System;

public class PurchaseOrderViewModel
{
    public long PurchaseOrderId { get; set; }
    public string PONumber { get; set; } = "";
    public DateTime PODate { get; set; }
    public string SupplierName { get; set; } = "";
    public decimal GrandTotal { get; set; }
    public string Status { get; set; } = "";

    public long? MaterialRequestId { get; set; }
    public string? MaterialRequestNo { get; set; }
}
