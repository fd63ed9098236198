namespace TalriVan.Services
{
    // Line of a POS receipt (POSReceiptPdfService): an InvoiceLines row; ItemCode holds the ItemId.
    public class ReceiptLine
    {
        public long? ItemCode { get; set; }
        public string Description { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal LineTotal { get; set; }
    }
}
