namespace TalriVan.Pages.CustomerPrices
{
    /// <summary>
    /// One row of the customer price grid. Customer, item and category come from LEFT JOINs.
    /// </summary>
    public class CustomerPriceVM
    {
        public long CustomerItemPriceId { get; set; }

        public long CustomerId { get; set; }

        public long ItemId { get; set; }

        public string CustomerName { get; set; } = "";

        public string SKU { get; set; } = "";

        public string ItemName { get; set; } = "";

        public string CategoryName { get; set; } = "";

        public decimal UnitPrice { get; set; }

        public DateTime EffectiveFrom { get; set; }
    }
}
