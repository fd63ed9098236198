/// <summary>
/// Posted shape of a POS sale: customer, hold bill, salesperson and payment ids with the amount
/// paid, plus item lines. Items starts as an empty list, so a new instance can be filled without
/// first creating the list.
/// </summary>
public class POSSaleViewModel
{
    public long InvoiceId { get; set; }

    public long? CustomerId { get; set; }

    public long? HoldBillId { get; set; }

    public long? SalesPersonId { get; set; }

    public int PaymentMethodId { get; set; }

    public decimal AmountPaid { get; set; }

    public List<POSItemViewModel> Items { get; set; } = new();
}

public class POSItemViewModel
{
    public long InvoiceLineId { get; set; }

    public long ItemId { get; set; }

    public string ItemName { get; set; } = "";

    public decimal Qty { get; set; }

    /// <summary>
    /// ReturnedQty is kept apart from the sold Qty, so a line carries both figures.
    /// </summary>
    public decimal ReturnedQty { get; set; }

    public decimal UnitPrice { get; set; }

    public decimal TaxPercent { get; set; }

    public decimal DiscountPercent { get; set; }

    /// <summary>
    /// LineTotal is a stored value; nothing in this class derives it from Qty, UnitPrice,
    /// TaxPercent or DiscountPercent.
    /// </summary>
    public decimal LineTotal { get; set; }
}
