/*
 * Records a customer payment against one or more open invoices for the signed-in user's company,
 * then updates invoice and order payment status. GET fills a customer dropdown and, when a
 * customer id is given, that customer's open invoices; the page posts back the selected rows with
 * their pay amounts. POST checks the permission, validates the posted form, and converts the
 * payment date from the session time zone to UTC. In one SQL transaction it then re-reads each
 * invoice balance under lock, inserts a numbered payment header and one allocation per invoice,
 * and recomputes paid totals. A validation failure redisplays the page, and an exception rolls
 * back and rethrows.
 */
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Security.Claims;
using System.Threading.Tasks;

namespace TalriVan.Pages.Payments
{
/// <summary>
/// Both handlers require the PAYMENTS_MANAGE permission before touching the database and redirect
/// to the access-denied page otherwise.
/// </summary>
public class ReceiveModel : PageModel
{
private readonly IConfiguration _config;
private readonly PermissionService _permissionService;
public ReceiveModel(
    IConfiguration config,
    PermissionService permissionService)
{
    _config = config;
    _permissionService = permissionService;
}
    [BindProperty]
    public long CustomerId { get; set; }

    /// <summary>
    /// Defaults to the current UTC time for the GET form; on POST the bound value is read as
    /// wall-clock time in the user's zone and converted to UTC before it is stored.
    /// </summary>
    [BindProperty]
    public DateTime PaymentDate { get; set; } = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);

    [BindProperty]
    public decimal Amount { get; set; }

    [BindProperty]
    public string PaymentMethod { get; set; } = null!;

    [BindProperty]
    [StringLength(50, ErrorMessage = "Reference number cannot exceed 50 characters.")]
    public string? ReferenceNumber { get; set; }

    /// <summary>
    /// Bound on POST, so Balance, IsSelected and PayAmount come from the form; balances are checked
    /// again against the database inside the transaction.
    /// </summary>
    [BindProperty]
    public List<InvoiceVM> Invoices { get; set; } = new();

    /// <summary>
    /// Not bound, so it is empty after a post until LoadCustomers refills it.
    /// </summary>
    public List<SelectListItem> Customers { get; set; } = new();

    private string Connection =>
        _config.GetConnectionString("B2BDB")!;

    /// <summary>
    /// Needs a CompanyId claim holding a number; a missing claim or a non-numeric value throws
    /// instead of falling back.
    /// </summary>
    private long CompanyId =>
        long.Parse(User.FindFirst("CompanyId")!.Value);

    /// <summary>
    /// Without a customerId only the dropdown is filled and the invoice list stays empty.
    /// </summary>
    public async Task<IActionResult> OnGet(long? customerId)
    
    {
bool hasAccess =
    await _permissionService.HasPermission(
        HttpContext,
        "PAYMENTS_MANAGE"
    );

if (!hasAccess)
    return RedirectToPage("/AccessDenied");
        await LoadCustomers();

        if (customerId.HasValue)
        {
            CustomerId = customerId.Value;
            await LoadInvoices(customerId.Value);
        }

        return Page();
    }
    

 public async Task<IActionResult> OnPost()
{
    bool hasAccess =
        await _permissionService.HasPermission(
            HttpContext,
            "PAYMENTS_MANAGE"
        );

    if (!hasAccess)
        return RedirectToPage("/AccessDenied");


    // Loaded before any validation so every early return of Page() still has a populated dropdown.
    await LoadCustomers();

    if (!ModelState.IsValid)
    {
        await LoadInvoices(CustomerId);
        return Page();
    }

    // -------------------------
    // VALIDATION
    // -------------------------
    if (CustomerId == 0)
    {
        // Returns without reloading invoices, since there is no customer whose invoices could be
        // shown.
        ModelState.AddModelError("", "Please select a customer.");
        return Page();
    }

    if (!Invoices.Any(x => x.IsSelected))
    {
        ModelState.AddModelError("", "Please select at least one invoice.");
        await LoadInvoices(CustomerId);
        return Page();
    }

    // Only these two methods require a reference; other method values pass with a blank one.
    if (PaymentMethod == "Bank Transfer" || PaymentMethod == "Cheque")
    {
        if (string.IsNullOrWhiteSpace(ReferenceNumber))
        {
            ModelState.AddModelError("", "Reference number is required for this payment method.");
            await LoadInvoices(CustomerId);
            return Page();
        }
    }

    if (!Invoices.Any(x =>
        x.IsSelected && x.PayAmount > 0))
    {
        ModelState.AddModelError("",
            "Payment amount must be greater than zero.");

        await LoadInvoices(CustomerId);
        return Page();
    }

    foreach (var inv in Invoices.Where(x => x.IsSelected))
    {
        if (inv.PayAmount <= 0)
        {
            ModelState.AddModelError("",
                $"Enter payment amount for invoice {inv.InvoiceNumber}.");

            await LoadInvoices(CustomerId);
            return Page();
        }

        // The cap keeps amounts within the range the error message states, which a column with two
        // decimals can store.
        if (inv.PayAmount > 999999999.99m)
        {
            ModelState.AddModelError("",
                $"Pay Now cannot exceed 999999999.99 for invoice {inv.InvoiceNumber}.");

            await LoadInvoices(CustomerId);
            return Page();
        }

        // Rejects amounts with more than two decimals; for example 10.123 rounds to 10.12, the two
        // differ, and the row is refused.
        if (decimal.Round(inv.PayAmount, 2) != inv.PayAmount)
        {
            ModelState.AddModelError("",
                $"Pay Now can have a maximum of 2 decimal places for invoice {inv.InvoiceNumber}.");

            await LoadInvoices(CustomerId);
            return Page();
        }

        // This compares against the Balance posted with the form; the locked database read further
        // down is the check that counts.
        if (inv.PayAmount > inv.Balance)
        {
            ModelState.AddModelError("",
                $"Payment exceeds remaining balance for invoice {inv.InvoiceNumber}.");

            await LoadInvoices(CustomerId);
            return Page();
        }
    }
   
// FindSystemTimeZoneById throws if the stored id is not a known zone; with no session value it
// falls back to UTC.
var userTimeZone =
    TimeZoneInfo.FindSystemTimeZoneById(
        HttpContext.Session.GetString("TimeZoneId")
        ?? "UTC"
    );


Console.WriteLine(
    "Session TZ = " + userTimeZone.Id
);

Console.WriteLine(
    $"PaymentDate Before = {PaymentDate}"
);

// The Kind is reset to Unspecified so the value is read as a wall-clock time in the user's zone;
// for example 09:00 in a zone at UTC+2 becomes 07:00 UTC.
PaymentDate = TimeZoneInfo.ConvertTimeToUtc(
    DateTime.SpecifyKind(
        PaymentDate,
        DateTimeKind.Unspecified
    ),
    userTimeZone
);

    using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));
    await con.OpenAsync();

    // Every early return below leaves the transaction uncommitted; disposing it rolls back and
    // releases the locks taken on invoice rows.
    using var tx = con.BeginTransaction();

    try
    {
        long companyId = CompanyId;

        // CreatedBy is stored as NULL when the name-identifier claim is absent or not a number.
        var createdBy =
            long.TryParse(User.FindFirst(
                ClaimTypes.NameIdentifier
            )?.Value, out var id)
            ? id
            : (long?)null;

        // The header amount is always the sum of the selected pay amounts, for example 40 + 60
        // gives 100.
        Amount = Invoices
            .Where(x => x.IsSelected)
            .Sum(x => x.PayAmount);

        if (Amount <= 0)
        {
            ModelState.AddModelError("", "Invalid payment amount.");
            await LoadInvoices(CustomerId);
            return Page();
        }

        var allocationTotal =
            Invoices
                .Where(x => x.IsSelected)
                .Sum(x => x.PayAmount);

        if (Amount != allocationTotal)
        {
            ModelState.AddModelError(
                "",
                "Payment amount must match total allocated amount."
            );

            await LoadInvoices(CustomerId);
            return Page();
        }

        // -------------------------
        // VERIFY INVOICES AGAINST DATABASE
        // -------------------------
        if (Invoices
            .Where(x => x.IsSelected)
            .GroupBy(x => x.InvoiceId)
            .Any(g => g.Count() > 1))
        {
            ModelState.AddModelError("",
                "Each invoice can only be selected once.");

            await LoadInvoices(CustomerId);
            return Page();
        }

        // Duplicates are rejected first because each row is checked on its own against the same
        // database balance, so two rows for one invoice could together exceed it.
        foreach (var inv in Invoices.Where(x => x.IsSelected))
        {
            // UPDLOCK and ROWLOCK keep an update lock on each matched invoice row until commit or
            // rollback, so another transaction asking for the same lock waits. A NULL
            // BalanceAmount counts as the full GrandTotal.
            var actualBalance =
                await con.QuerySingleOrDefaultAsync<decimal?>(@"
SELECT ISNULL(ih.BalanceAmount, ih.GrandTotal)
FROM InvoiceHeaders ih WITH (UPDLOCK, ROWLOCK)
WHERE ih.InvoiceId = @InvoiceId
AND ih.CompanyId = @CompanyId
AND ih.CustomerId = @CustomerId
AND ih.Status <> 'DRAFT'
AND ih.PaymentStatus IN ('UNPAID','PARTIAL')",
                    new
                    {
                        InvoiceId = inv.InvoiceId,
                        CompanyId = companyId,
                        CustomerId
                    },
                    tx);

            // No row means the invoice belongs to another company or customer, is a draft, or is
            // already paid.
            if (actualBalance == null)
            {
                ModelState.AddModelError("",
                    $"Invoice {inv.InvoiceNumber} is not open for this customer.");

                await LoadInvoices(CustomerId);
                return Page();
            }

            if (inv.PayAmount > actualBalance.Value)
            {
                ModelState.AddModelError("",
                    $"Payment exceeds remaining balance for invoice {inv.InvoiceNumber}.");

                await LoadInvoices(CustomerId);
                return Page();
            }
        }

        // -------------------------
        // PAYMENT NUMBER
        // -------------------------
        int paymentSequence =
            await con.ExecuteScalarAsync<int>(
                "SELECT NEXT VALUE FOR Seq_PAYMENT",
                transaction: tx
            );

        // The sequence value is zero-padded to eight digits, so 42 becomes PAY-00000042; larger
        // values simply print more digits.
        string paymentNumber =
            "PAY-" + paymentSequence.ToString("00000000");

        // -------------------------
        // INSERT PAYMENT HEADER
        // -------------------------
        var paymentId =
            await con.ExecuteScalarAsync<long>(@"

INSERT INTO CustomerPayments
(
CompanyId,
CustomerId,
PaymentNumber,
PaymentDate,
Amount,
PaymentMethod,
ReferenceNumber,
Status,
CreatedBy,
CreatedAt
)
VALUES
(
@CompanyId,
@CustomerId,
@PaymentNumber,
@PaymentDate,
@Amount,
@PaymentMethod,
@ReferenceNumber,
'COMPLETED',
@CreatedBy,
SYSUTCDATETIME()
);

SELECT CAST(SCOPE_IDENTITY() as bigint);",
                new
                {
                    CompanyId = companyId,
                    CustomerId,
                    PaymentNumber = paymentNumber,
                    PaymentDate,
                    Amount,
                    PaymentMethod,
                    ReferenceNumber,
                    CreatedBy = createdBy
                },
                tx
            );

// -------------------------
// INSERT ALLOCATIONS
// -------------------------
foreach (var inv in Invoices
    .Where(x => x.IsSelected && x.PayAmount > 0))
{
    // Only selected rows with a positive amount are written, which validation above has already
    // made true for all selected rows.
    await con.ExecuteAsync(@"
INSERT INTO CustomerPaymentAllocations
(CustomerPaymentId,InvoiceId,AllocatedAmount)
VALUES
(@PaymentId,@InvoiceId,@Amount)",
        new
        {
            PaymentId = paymentId,
            InvoiceId = inv.InvoiceId,
            Amount = inv.PayAmount
        },
        tx);

    // update invoice balance / status
    await con.ExecuteAsync(@"
UPDATE ih
SET
    PaidAmount = p.PaidAmount,
    BalanceAmount = ih.GrandTotal - p.PaidAmount,

    PaymentStatus =
        CASE
            WHEN p.PaidAmount >= ih.GrandTotal THEN 'PAID'
            WHEN p.PaidAmount > 0 THEN 'PARTIAL'
            ELSE 'UNPAID'
        END

FROM InvoiceHeaders ih

INNER JOIN
(
    SELECT
        InvoiceId,
        SUM(AllocatedAmount) AS PaidAmount
    FROM CustomerPaymentAllocations
    GROUP BY InvoiceId
) p
ON ih.InvoiceId = p.InvoiceId

WHERE ih.InvoiceId = @InvoiceId",
               
new { InvoiceId = inv.InvoiceId },
tx
);
// auto close invoice if fully paid
await con.ExecuteAsync(@"
UPDATE InvoiceHeaders
SET Status = 'PAID'
WHERE InvoiceId = @InvoiceId
AND PaymentStatus = 'PAID'",
new { InvoiceId = inv.InvoiceId },
tx);


 
    // Recomputes the order's status from all allocations on all of its invoices. An invoice with
    // no order gives a NULL OrderId, which matches nothing, so no order changes.
    await con.ExecuteAsync(@"
UPDATE oh
SET PaymentStatus =
CASE
WHEN SUMALLOC.PaidAmount >= oh.GrandTotal THEN 'PAID'
WHEN SUMALLOC.PaidAmount > 0 THEN 'PARTIAL'
ELSE 'UNPAID'
END
FROM OrderHeaders oh
INNER JOIN
(
SELECT ih.OrderId,
SUM(a.AllocatedAmount) PaidAmount
FROM CustomerPaymentAllocations a
JOIN InvoiceHeaders ih ON a.InvoiceId = ih.InvoiceId
GROUP BY ih.OrderId
) SUMALLOC
ON oh.OrderId = SUMALLOC.OrderId
WHERE oh.OrderId =
(
SELECT OrderId FROM InvoiceHeaders WHERE InvoiceId = @InvoiceId
)", new { InvoiceId = inv.InvoiceId }, tx);

}

        // Commits the payment, allocations and status changes together; the success message
        // survives the redirect through TempData.
        tx.Commit();

        TempData["Success"] = "Payment received successfully.";
        return RedirectToPage("/Payments/Index");
    }
    catch
    {
        // Undoes every insert and update of this post before the exception propagates.
        tx.Rollback();
        throw;
    }
}

/// <summary>
/// Lists only customers with at least one open, non-draft invoice. DISTINCT removes the repeats
/// caused by joining one row per invoice. For healthcare companies with a linked patient, the name
/// is first name plus last name, with the space left out when the last name is null or empty.
/// </summary>
private async Task LoadCustomers()
{
    using var con = new SqlConnection(Connection);

    var result = await con.QueryAsync(@"
SELECT DISTINCT
    c.CustomerId,

    CASE
        WHEN co.BusinessType = 'HEALTHCARE'
             AND p.PatientId IS NOT NULL
        THEN
            LTRIM(RTRIM(
                ISNULL(p.FirstName, '') +
                CASE
                    WHEN NULLIF(p.LastName, '') IS NOT NULL
                    THEN ' ' + p.LastName
                    ELSE ''
                END
            ))

        ELSE c.CustomerName
    END AS DisplayName

FROM Customers c

INNER JOIN InvoiceHeaders ih
    ON c.CustomerId = ih.CustomerId
    AND ih.CompanyId = c.CompanyId

LEFT JOIN Companies co
    ON co.CompanyId = c.CompanyId

LEFT JOIN Patients p
    ON p.CustomerId = c.CustomerId
    AND p.CompanyId = c.CompanyId

WHERE c.CompanyId = @CompanyId
  AND c.IsDeleted = 0
  AND ih.PaymentStatus IN ('UNPAID','PARTIAL')
  AND ih.Status <> 'DRAFT'

ORDER BY DisplayName",
new { CompanyId });

    // Rows are read through dynamic because the query maps to no typed class.
    Customers = result.Select(x => new SelectListItem
    {
        Value = ((dynamic)x).CustomerId.ToString(),
        Text = ((dynamic)x).DisplayName
    }).ToList();
}

    /// <summary>
    /// Returns the customer's non-draft, unpaid or partial invoices with a balance above zero,
    /// oldest invoice date first. A NULL PaidAmount reads as 0 and a NULL BalanceAmount as the
    /// GrandTotal.
    /// </summary>
    private async Task LoadInvoices(long customerId)
    {
        using var con = new SqlConnection(Connection);

        var rows = await con.QueryAsync(@"
SELECT
ih.InvoiceId,
ih.InvoiceNumber,
ih.InvoiceDate,
ih.DueDate,
ih.Currency,
ih.GrandTotal,
ISNULL(ih.PaidAmount,0) AS PaidAmount,
ISNULL(ih.BalanceAmount,ih.GrandTotal) AS Balance
FROM InvoiceHeaders ih
WHERE ih.CompanyId = @CompanyId
AND ih.CustomerId = @CustomerId
AND ih.Status <> 'DRAFT'
AND ih.PaymentStatus IN ('UNPAID','PARTIAL')
AND ISNULL(ih.BalanceAmount, ih.GrandTotal) > 0
ORDER BY ih.InvoiceDate",
new { CompanyId, CustomerId = customerId });

        // Replaces the bound list, so after a failed post the rows are shown again unselected with
        // a zero pay amount.
        Invoices = rows.Select(x => new InvoiceVM
        {
            InvoiceId = ((dynamic)x).InvoiceId,
            InvoiceNumber = ((dynamic)x).InvoiceNumber,
            InvoiceDate = ((dynamic)x).InvoiceDate,
            DueDate = ((dynamic)x).DueDate,
            Currency = ((dynamic)x).Currency,
            GrandTotal = ((dynamic)x).GrandTotal,
            PaidAmount = ((dynamic)x).PaidAmount,
            Balance = ((dynamic)x).Balance
        }).ToList();
    }

    /// <summary>
    /// The first eight properties come from the invoice query, while IsSelected and PayAmount are
    /// filled only by the posted form.
    /// </summary>
    public class InvoiceVM
    {
        public long InvoiceId { get; set; }
        public string InvoiceNumber { get; set; } = "";
        public DateTime InvoiceDate { get; set; }
        public DateTime DueDate { get; set; }
        public string Currency { get; set; } = "";
        public decimal GrandTotal { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal Balance { get; set; }

        public bool IsSelected { get; set; }
        public decimal PayAmount { get; set; }
    }
}
}
