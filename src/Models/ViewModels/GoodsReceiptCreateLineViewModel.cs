namespace TalriVan.Models.ViewModels;

/// <summary>A line of the goods receipt form: what was ordered, received so far, and received now.</summary>
public class GoodsReceiptCreateLineViewModel
{
    public long ItemId { get; set; }
    public string ItemName { get; set; } = "";
    public decimal OrderedQty { get; set; }
    public decimal AlreadyReceivedQty { get; set; }
    public decimal ReceivedQty { get; set; }
}
