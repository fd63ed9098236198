namespace TalriVan.Services
{
    // Header of a POS receipt (POSReceiptPdfService): one InvoiceHeaders row with its customer's name.
    public class ReceiptHeader
    {
        public long InvoiceId { get; set; }
        public string InvoiceNumber { get; set; } = "";
        public DateTime InvoiceDate { get; set; }
        public decimal Subtotal { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal GrandTotal { get; set; }
        public string? CustomerName { get; set; }
    }
}
