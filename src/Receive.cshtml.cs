/*
 * Records a customer payment against that customer's open invoices. GET fills the customer
 * dropdown and, when a customer id is given, lists that customer's active, undeleted invoices that
 * have a positive balance. POST keeps the rows marked selected that carry a positive pay amount,
 * reloads those invoices from the database and checks each amount against the stored balance. It
 * then queues one receipt and one ledger row per invoice under a shared receipt number and lowers
 * each invoice's balance. All changes build up on the injected context and are saved together.
 */
using TalriVan.Data;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public class ReceiveModel : PageModel
{
    private readonly AdminDbContext _db;

    public ReceiveModel(AdminDbContext db)
    {
        _db = db;
    }

    public List<SelectListItem> Customers { get; set; } = new();

    /// <summary>
    /// Bound from the form on post, where only IsSelected and PayAmount drive the allocation;
    /// number and currency are replaced from the database, and the stored balance is used rather
    /// than the posted one.
    /// </summary>
    [BindProperty]
    public List<InvoiceVM> Invoices { get; set; } = new();

    [BindProperty]
    public long CustomerId { get; set; }

    /// <summary>
    /// On post this is read as wall-clock time in the session's time zone and converted to UTC
    /// before it is stored.
    /// </summary>
    [BindProperty]
    public DateTime PaymentDate { get; set; } = DateTime.UtcNow;

    [BindProperty]
    public decimal Amount { get; set; }

    [BindProperty]
    public string PaymentMethod { get; set; } = "";

    [BindProperty]
    public string ReferenceNumber { get; set; } = "";

    public async Task<IActionResult> OnGetAsync(long? customerId)
    {
        Customers = await _db.Customers
            .Where(x => x.DatabaseOperation != "DELETE")
            .OrderBy(x => x.CompanyName)
            .Select(x => new SelectListItem
            {
                Value = x.CustomerId.ToString(),
                Text = x.CompanyName
            })
            .ToListAsync();

        if (customerId != null)
        {
            CustomerId = customerId.Value;

            // An invoice without a number is shown with a padded id, so id 42 displays as
            // INV-0000000042.
            Invoices = await _db.Invoices
                .Where(x =>
                    x.CustomerId == customerId.Value &&
                    x.DatabaseOperation != "DELETE" &&
                    x.AmendmentState == "ACTIVE" &&
                    x.Balance > 0)
                .OrderBy(x => x.InvoiceDate)
                .Select(x => new InvoiceVM
                {
                    InvoiceId = x.InvoiceId,
                    InvoiceNumber =
                        x.InvoiceNumber ?? $"INV-{x.InvoiceId:0000000000}",

                    InvoiceDate = x.InvoiceDate,

                    DueDate = x.DueDate,

                    GrandTotal = x.GrandTotal,

                    PaidAmount = x.PaidAmount,

                    Balance = x.Balance,

                    Currency = x.Currency
                })
                .ToListAsync();
        }

        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Fetched once per post, so every receipt and ledger row written below shares this number.
        var receiptNo =
                await _db.GetNextDocumentNoAsync("RECEIPT");
        // Unticked rows and rows with a zero or negative amount are dropped here.
        var selectedInvoices =
        Invoices.Where(x => x.IsSelected && x.PayAmount > 0).ToList();

        decimal totalPaid =
            selectedInvoices.Sum(x => x.PayAmount);

        if (totalPaid <= 0)
        {
            ModelState.AddModelError("",
                "Please allocate payment.");

            // Passing null reloads only the customer list, so Invoices keeps the posted rows for
            // redisplay.
            await OnGetAsync(null);

            return Page();
        }

        var invoiceIds =
            selectedInvoices.Select(x => x.InvoiceId).Distinct().ToList();

        var openInvoices = await _db.Invoices
            .Where(x =>
                invoiceIds.Contains(x.InvoiceId) &&
                x.CustomerId == CustomerId &&
                x.DatabaseOperation != "DELETE" &&
                x.AmendmentState == "ACTIVE" &&
                x.Balance > 0)
            .ToDictionaryAsync(x => x.InvoiceId);

        // A repeated invoice makes the allocation invalid: two rows for invoice 7 give one
        // distinct id against two selections.
        bool allocationValid = invoiceIds.Count == selectedInvoices.Count;

        foreach (var inv in selectedInvoices)
        {
            if (!allocationValid)
                break;

            // Each amount is checked against the balance stored in the database. A balance of 150
            // with a PayAmount of 200 rejects the whole post, as does an invoice that is missing,
            // belongs to another customer or is no longer open.
            if (!openInvoices.TryGetValue(inv.InvoiceId, out var openInvoice) ||
                inv.PayAmount > openInvoice.Balance)
            {
                allocationValid = false;
                break;
            }

            // The posted number and currency are overwritten with the stored values before they
            // are copied into the receipt.
            inv.InvoiceNumber =
                openInvoice.InvoiceNumber ?? $"INV-{openInvoice.InvoiceId:0000000000}";

            inv.Currency = openInvoice.Currency;
        }

        if (!allocationValid)
        {
            ModelState.AddModelError("",
                "One or more selected invoices are not open for this customer or the amount exceeds the invoice balance.");

            await OnGetAsync(null);

            return Page();
        }

        // The session time zone falls back to UTC when none is stored.
        var timezone = TimeZoneInfo.FindSystemTimeZoneById(
    HttpContext.Session.GetString("TimeZoneId") ?? "UTC"
);
        // Marking the value Unspecified makes it count as local time in that zone, because
        // ConvertTimeToUtc throws when a Utc or Local kind disagrees with the source zone. For
        // example, 10:00 in a UTC+2 zone becomes 08:00 UTC.
        PaymentDate = TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(PaymentDate, DateTimeKind.Unspecified), timezone);

        foreach (var inv in selectedInvoices)
        {
            // TotalAmount and AllocatedAmount hold the whole payment on every row, while
            // ReceiptAmount holds this invoice's share: paying 100 and 50 gives two rows, each
            // with a TotalAmount of 150.
            var receipt = new Receipt
            {
                // ==========================
                // RECEIPT HEADER
                // ==========================

                ReceiptNo = receiptNo,
                ReferenceNumber = ReferenceNumber,

                ReceiptDate = DateTime.UtcNow,

                CustomerId = CustomerId,

                PaymentMethod = PaymentMethod,

                TotalAmount = totalPaid,

                AllocatedAmount = totalPaid,

                UnallocatedAmount = 0,

                Currency = inv.Currency,

                Status = "ACTIVE",

                // ==========================
                // LEGACY INVOICE
                // ==========================

                InvoiceId = inv.InvoiceId,

                InvoiceNo = inv.InvoiceNumber,

                ReceiptAmount = inv.PayAmount,

                PaymentDate = PaymentDate,

                CreatedBy = HttpContext.Session.GetString("UserName") ?? "",

                // ==========================
                // SYNC
                // ==========================

                DatabaseOperation = "INSERT",

                DeviceNo = 0,

                SyncDateTime = null,

                SyncStatus = null,

                TransactionState = null
            };
            // Each invoice's share is posted as a separate debit on the customer ledger.
            var receiptLedger = new Ledger
            {
                Date = DateTime.UtcNow,

                CustomerId = CustomerId,

                SupplierId = null,

                Kind = "RECEIPT",

                RefNo = receiptNo,

                Description = $"Receipt {receiptNo}",

                Debit = inv.PayAmount,

                Credit = 0,

                ReferenceNumber = ReferenceNumber,

                CreatedBy = HttpContext.Session.GetString("UserName") ?? "",

                DatabaseOperation = "INSERT",

                DeviceNo = 0,

                SyncDateTime = null,

                SyncStatus = null,

                TransactionState = null
            };
            // The lookup cannot miss, because validation confirmed every id. The entity is
            // tracked, so a balance of 500 paid 200 is saved as 300.
            var paidInvoice = openInvoices[inv.InvoiceId];
            paidInvoice.PaidAmount += inv.PayAmount;
            paidInvoice.Balance -= inv.PayAmount;

            _db.Ledger.Add(receiptLedger);
            _db.Receipts.Add(receipt);
        }

        // Every receipt, ledger row and invoice update is saved in a single SaveChangesAsync call.
        await _db.SaveChangesAsync();

        return RedirectToPage("Index");
    }

    /// <summary>
    /// One row of the invoice grid, rendered on GET and bound back on POST.
    /// </summary>
    public class InvoiceVM
    {
        public bool IsSelected { get; set; }

        public long InvoiceId { get; set; }

        public string InvoiceNumber { get; set; } = "";

        public DateTime InvoiceDate { get; set; }

        public DateTime DueDate { get; set; }

        public decimal GrandTotal { get; set; }

        public decimal PaidAmount { get; set; }

        public decimal Balance { get; set; }

        public string Currency { get; set; } = "";

        /// <summary>
        /// Entered by the user. It must be above zero to count and at most the stored balance to
        /// pass validation.
        /// </summary>
        public decimal PayAmount { get; set; }
    }
}
