/// <summary>
/// One display line of a POS order; LineTotal is stored, not computed here.
/// </summary>
public class POSOrderLineVM
{
    public long POSLineId { get; set; }

    public string ItemName { get; set; } = "";

    public decimal Qty { get; set; }

    public decimal UnitPrice { get; set; }

    public decimal LineTotal { get; set; }
}
