namespace TalriVan.Models.POS
{
    // A menu item of the company as the restaurant billing screen lists it.
    public class POSQuickItemVM
    {
        public long ItemId { get; set; }
        public string ItemName { get; set; } = "";
        public decimal DefaultPrice { get; set; }
        public decimal TaxPercent { get; set; }
        public decimal DiscountPercent { get; set; }
        public string? ImageUrl { get; set; }
        public long? CategoryId { get; set; }
        public string? CategoryName { get; set; }
    }
}
