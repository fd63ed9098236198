/*
 * Drafts a sales quote from an existing RFQ for the signed-in user's company. The GET handler
 * checks the QUOTES_CREATE permission and sends the user to any existing non-cancelled quote for
 * the RFQ. Otherwise it fills read-only display fields: customer, country name, salesperson,
 * currency and tax from the company's country, and the RFQ items. It also defaults the quote date
 * to now in the session time zone and the expiry to thirty days later. The POST handler repeats
 * the permission and duplicate checks, validates the dates and notes, and re-reads RFQ, terms,
 * currency and tax itself. Inside one serializable transaction it inserts the header and priced
 * lines and marks the RFQ QUOTED; after commit it writes an audit entry.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Net.Mail;
using System.Security.Claims;

namespace TalriVan.Pages.Quotes
{
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// These display fields carry no BindProperty, so on POST they start empty and are refilled
        /// only when a failed validation re-runs OnGet.
        /// </summary>
        public string RFQNumber { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string CustomerCountry { get; set; } = "";
        public string Currency { get; set; } = "";
        public string TaxName { get; set; } = "";
        public string SalesPerson { get; set; } = "";
        public string PaymentTerms { get; set; } = "";

        public List<RFQItemVM>
        RFQItems
        { get; set; } = new();
        public CreateModel(IConfiguration config, LoggingService logger, PermissionService permissionService)
        {
            _config = config;
            _logger = logger;
            _permissionService = permissionService;
        }
        /// <summary>
        /// SupportsGet lets the query string or the form fill RFQId; OnGet also sets it from its
        /// own rfqId parameter, and OnPost relies on the posted value.
        /// </summary>
        [BindProperty(
 SupportsGet = true
 )]
        public long RFQId { get; set; }
        /// <summary>
        /// Set only by OnGet for display; OnPost looks up the tax again and ignores these.
        /// </summary>
        public long? TaxId { get; set; }
        public decimal TaxPercent { get; set; }
        [BindProperty]
        public DateTime QuoteDate { get; set; }

        [BindProperty]
        public DateTime ExpiryDate { get; set; }
        [BindProperty]
        public string DeliveryTerms { get; set; }
        [BindProperty]
        [StringLength(500, ErrorMessage = "Notes cannot exceed 500 characters.")]
        public string Notes { get; set; }
        /// <summary>
        /// Read from configuration on every access under the name B2BDB.
        /// </summary>
        string Connection =>
_config.GetConnectionString("B2BDB")!;

        /// <summary>
        /// FindFirst returns null when the claim is absent, so a missing claim throws on .Value,
        /// and a non-numeric value makes long.Parse throw.
        /// </summary>
        private long GetCompanyId()
=>
long.Parse(User.FindFirst("CompanyId")!.Value);

        private long GetUserId()
=>
long.Parse(User.FindFirst(ClaimTypes.NameIdentifier)!.Value);

        /// <summary>
        /// Refills the read-only fields and keeps the posted dates; passes on any redirect.
        /// </summary>
        private async Task<IActionResult> RedisplayAsync()
        {
            // OnGet overwrites both dates with defaults, so the posted values are saved here and
            // restored after it runs, keeping the user's entries on screen next to the error.
            var quoteDate = QuoteDate;
            var expiryDate = ExpiryDate;
            var result = await OnGet(RFQId);
            // A redirect from OnGet (access denied, existing quote, RFQ no longer available) is
            // returned instead of redisplaying the form with errors.
            if (result is not PageResult)
                return result;
            QuoteDate = quoteDate;
            ExpiryDate = expiryDate;
            return Page();
        }

        public async Task<IActionResult> OnGet(long? rfqId)
        {
            bool quoteCreate =
await _permissionService.HasPermission(HttpContext, "QUOTES_CREATE");

            if (!quoteCreate)
                return RedirectToPage("/AccessDenied");
            // Without an RFQ id there is nothing to quote, so the user goes back to the RFQ list.
            if (!rfqId.HasValue)
                return RedirectToPage("/RFQ/Index");
            RFQId = rfqId.Value;
            using var con =
new SqlConnection(Connection);

            long companyId =
GetCompanyId();

            long userId =
GetUserId();

            // Prevent duplicate quote
            long? existingQuote =
await con.QueryFirstOrDefaultAsync<long?>(@"
SELECT QuoteId
FROM QuoteHeaders
WHERE RFQId = @RFQId
AND CompanyId = @CompanyId
AND Status NOT IN ('CANCELLED')
", new { RFQId, CompanyId = companyId });

            // Only non-cancelled quotes block a new one; once every earlier quote for the RFQ is
            // cancelled, a new one can be drafted.
            if (existingQuote != null)
                return RedirectToPage("/Quotes/Details", new { id = existingQuote });

            // The time zone id comes from session with UTC as the default; FindSystemTimeZoneById
            // throws if the stored id is unknown on the server.
            var tz =
TimeZoneInfo.FindSystemTimeZoneById(

HttpContext.Session.GetString("TimeZoneId") ?? "UTC"

);

            // QuoteDate holds local wall-clock time in the session zone; OnPost converts it back
            // to UTC before storing.
            QuoteDate =
TimeZoneInfo.ConvertTimeFromUtc(
 DateTime.UtcNow, tz );

            // Default Expiry Date = Quote Date + 30 Days
            ExpiryDate = QuoteDate.Date.AddDays(30);
            // ---------- RFQ Data ----------
            var data =
await con.QueryFirstOrDefaultAsync(@"

SELECT
r.RFQId,
r.RFQNumber,
r.Status,
c.CustomerId,
c.CustomerName,
c.Country,
c.PaymentTerms
FROM RFQ r
JOIN Customers c
ON r.CustomerId = c.CustomerId
WHERE r.RFQId = @rfqId
AND r.CompanyId = @companyId
AND r.Status NOT IN ('CLOSED','CANCELLED')
",
new { rfqId, companyId }
);

            // The query filters by company and excludes CLOSED and CANCELLED, so null means the
            // RFQ is missing, belongs to another company, or is in one of those states.
            if (data == null)
                return RedirectToPage("/RFQ/Index");

            if (data.Status == "CLOSED" || data.Status == "CANCELLED")
            {
                TempData["Error"] =
"Quote cannot be created for this RFQ.";

                return RedirectToPage("/RFQ/Details", new { id = RFQId }); }
            RFQNumber =
     data.RFQNumber;

            CustomerName =
data.CustomerName;

            var country =
await con.ExecuteScalarAsync<string>(@"

SELECT CountryName
FROM Countries
WHERE CountryCode = @CountryCode

",
new { CountryCode = data.Country }
);

            // Falls back to the raw country code when no Countries row matches it.
            CustomerCountry =
country ?? data.Country;

            PaymentTerms =
data.PaymentTerms ?? "";


            // ---------- Sales Person ----------
            var person =
await con.ExecuteScalarAsync<string>(@"

SELECT FullName
FROM Users
WHERE UserId = @UserId

", new
{ UserId = userId });


            // Prefers the user's FullName, then the identity name, then an empty string.
            SalesPerson =
person ??
User.Identity?.Name ?? "";

            // Currency and tax below are chosen by the company's country, not the customer's.
            var companyCountryCode =
await con.ExecuteScalarAsync<string>(@"

SELECT Country
FROM Companies
WHERE CompanyId = @CompanyId

",
new {
 CompanyId = companyId
 }
);

            // ---------- Currency ----------
            var currency =
await con.ExecuteScalarAsync<string>(@"

SELECT TOP 1 CurrencyCode
FROM Currencies
WHERE CountryCode = @CountryCode

",
new
{
 CountryCode = companyCountryCode
 }
);

            // TOP 1 without ORDER BY means which row is taken is not fixed when a country has
            // several currencies; SGD is used when none match.
            Currency =
currency ?? "SGD";

            // ---------- Tax ----------
            var tax =
await con.QueryFirstOrDefaultAsync(@"

SELECT TOP 1 t.*
FROM Taxes t
JOIN Countries c
ON t.Country = c.CountryName
WHERE c.CountryCode = @CountryCode
AND t.IsActive = 1
ORDER BY t.StartDate DESC

",
new
{
 CountryCode = companyCountryCode
 }
);

            // With no active tax for the country, TaxId stays null and TaxPercent stays 0.
            if (tax != null)
            {
                TaxId =
 tax.TaxId;

                TaxName =
tax.TaxName;

                TaxPercent =
tax.TaxPercent;
            }

            // ---------- Items ----------
            RFQItems =
(await con.QueryAsync<RFQItemVM>(@"

SELECT
i.ItemName,
i.SKU,
i.UnitOfMeasure,
rfi.Quantity

FROM RFQItems rfi
JOIN Items i
ON rfi.ItemId = i.ItemId

WHERE rfi.RFQId = @RFQId
AND i.CompanyId = @CompanyId

ORDER BY rfi.LineNumber

",
new { RFQId, CompanyId = companyId }))
.ToList();

            return Page();
        }
        /// <summary>
        /// The posted QuoteDate and ExpiryDate arrive in the session's local time, the same form
        /// OnGet produced.
        /// </summary>
        public async Task<IActionResult> OnPost()

        {
            bool quoteCreate =
  await _permissionService.HasPermission(HttpContext, "QUOTES_CREATE");

            if (!quoteCreate)
                return RedirectToPage("/AccessDenied");
            using var con = new SqlConnection(Connection);

            long companyId =
 GetCompanyId();

            long userId =
 GetUserId();
            // Compared with today's UTC date rather than the session-local date, so near midnight
            // the accepted earliest day can differ from the user's calendar day.
            if (ExpiryDate < DateTime.UtcNow.Date)
            {
                ModelState.AddModelError("",
"Quote Valid Until cannot be in the past.");

                return await RedisplayAsync();
            }
            // The expiry must be strictly later; for example a quote dated 10:00 on the 5th with
            // expiry the 5th (midnight) fails.
            if (ExpiryDate <= QuoteDate)
            {
                ModelState.AddModelError("",
"Expiry Date must be after Quote Date.");

                return await RedisplayAsync();
            }
            // Prevent duplicate quote
            var existing =
 await con.QueryFirstOrDefaultAsync<long?>(@"
SELECT QuoteId
FROM QuoteHeaders
WHERE RFQId = @RFQId
AND CompanyId = @CompanyId
AND Status NOT IN ('CANCELLED')
", new { RFQId, CompanyId = companyId });

            // Checked before any writes, and checked again under lock inside the transaction
            // because another post can slip in between.
            if (existing != null)
                return RedirectToPage("/Quotes/Details", new { id = existing });
            // Validate notes length
            if (!string.IsNullOrWhiteSpace(Notes) && Notes.Length > 500)
            {
                // Mirrors the StringLength attribute with the same message; null or
                // whitespace-only notes skip the check.
                ModelState.AddModelError("Notes",
    "Notes cannot exceed 500 characters.");

                return await RedisplayAsync();
            }
            // ---------- Validate RFQ ----------
            var rfq = await con.QueryFirstOrDefaultAsync(@"
SELECT
    RFQId,
    CustomerId,
    Status
FROM RFQ
WHERE RFQId = @RFQId
AND CompanyId = @CompanyId
", new { RFQId, CompanyId = companyId });

            // Unlike the GET query this one does not filter by status, so closed and cancelled
            // RFQs reach the checks below and each gets its own message.
            if (rfq == null)
                return RedirectToPage("/RFQ/Index");

            if (rfq.Status == "CLOSED")
            {
                TempData["Error"] =
                 "This RFQ has already been closed.";

                return RedirectToPage("/RFQ/Details", new { id = RFQId }); }

            if (rfq.Status == "CANCELLED")
            {
                TempData["Error"] =
                "Cannot create a quote for a cancelled RFQ.";

                return RedirectToPage("/RFQ/Details", new { id = RFQId }); }
            // ---------- Get Payment Terms ----------
            PaymentTerms =
await con.ExecuteScalarAsync<string>(@"
SELECT PaymentTerms
FROM Customers
WHERE CustomerId = @CustomerId
", new { CustomerId = rfq.CustomerId });

            // A customer without payment terms is stored with an empty string.
            PaymentTerms ??= "";
            // ---------- Get Company Country ----------
            var companyCountryCode =
                await con.ExecuteScalarAsync<string>(@"
SELECT Country
FROM Companies
WHERE CompanyId = @CompanyId
", new { CompanyId = companyId });

            // ---------- Currency ----------
            var currency =
                await con.ExecuteScalarAsync<string>(@"
SELECT TOP 1 CurrencyCode
FROM Currencies
WHERE CountryCode = @CountryCode
", new
                {
                    CountryCode = companyCountryCode
                });

            // ---------- Tax ----------
            var tax =
                await con.QueryFirstOrDefaultAsync(@"
SELECT TOP 1 t.*
FROM Taxes t
JOIN Countries c
ON t.Country = c.CountryName
WHERE c.CountryCode = @CountryCode
AND t.IsActive = 1
ORDER BY t.StartDate DESC
", new
                {
                    CountryCode = companyCountryCode
                });

            // Without an active tax row the quote is saved with a null TaxId and a zero percent.
            long? taxId =
            tax?.TaxId;

            decimal taxPercent = tax?.TaxPercent ?? 0;

            // ---------- Quote Number ----------
            var next = await con.ExecuteScalarAsync<int>(

"SELECT NEXT VALUE FOR Seq_QUOTE"

);

            // The sequence value is padded to nine digits, for example 42 becomes QTN-000000042;
            // it is drawn outside the transaction, and SQL Server does not return sequence values
            // on rollback, so an aborted post leaves a gap.
            string quoteNumber =
"QTN-" + next.ToString("000000000");

            var tz =
TimeZoneInfo.FindSystemTimeZoneById(

HttpContext.Session.GetString("TimeZoneId") ?? "UTC"

);

            // Turns the local quote time into UTC, for example 14:00 in a UTC+8 zone is stored as
            // 06:00.
            var quoteDateUtc =
TimeZoneInfo.ConvertTimeToUtc(
 QuoteDate,
 tz );

            // The expiry keeps only its date part and is not converted from the session zone.
            var expiryUtc =
ExpiryDate.Date;

            // ---------- Insert Header ----------
            await con.OpenAsync();
            // BeginTransaction needs an open connection, which is why it is opened just above.
            using var tx = con.BeginTransaction(IsolationLevel.Serializable);

            // UPDLOCK with HOLDLOCK keeps the matched range locked until the transaction ends, so
            // a concurrent post for the same RFQ waits here and then finds this quote.
            var duplicate = await con.QueryFirstOrDefaultAsync<long?>(@"
SELECT QuoteId
FROM QuoteHeaders WITH (UPDLOCK, HOLDLOCK)
WHERE RFQId = @RFQId
AND CompanyId = @CompanyId
AND Status NOT IN ('CANCELLED')
", new { RFQId, CompanyId = companyId }, tx);

            // Returning disposes the transaction without Commit, which rolls it back.
            if (duplicate != null)
                return RedirectToPage("/Quotes/Details", new { id = duplicate });

            // OUTPUT INSERTED.QuoteId returns the new key for the line insert; the quote starts as
            // DRAFT. The line insert then copies every item of the RFQ and prices it from
            // CustomerItemPrices for the RFQ's customer and company, using 0 where no price
            // exists.
            var quoteId = await con.ExecuteScalarAsync<long>(
                @"

INSERT INTO QuoteHeaders
(
QuoteNumber,
RFQId,
CompanyId,
CustomerId,
Status,
QuoteDate,
ExpiryDate,
Currency,
TaxId,
TaxPercent,
CreatedBy,
PaymentTerms,
DeliveryTerms,
Remarks
)

OUTPUT INSERTED.QuoteId

VALUES
(
@QuoteNumber,
@RFQId,
@CompanyId,
@CustomerId,
'DRAFT',
@QuoteDate,
@ExpiryDate,
@Currency,
@TaxId,
@TaxPercent,
@CreatedBy,
@PaymentTerms,
@DeliveryTerms,
@Remarks
)

",
 new
 {
 QuoteNumber = quoteNumber,
 RFQId,
 CompanyId = companyId,
 CustomerId = rfq.CustomerId,
 QuoteDate = quoteDateUtc,
 ExpiryDate = expiryUtc,
 Currency = currency ?? "SGD",
 TaxId = taxId,
 TaxPercent = taxPercent,
 CreatedBy = userId,
 PaymentTerms,
 DeliveryTerms,
 Remarks = Notes
 },
 tx
);


            // ---------- Insert Lines ----------
            await con.ExecuteAsync(@"

INSERT INTO QuoteLines
(
QuoteId,
ItemId,
Quantity,
UnitPrice
)

SELECT
@QuoteId,
rfi.ItemId,
rfi.Quantity,
ISNULL(cp.UnitPrice,0)

FROM RFQItems rfi
JOIN RFQ r
ON rfi.RFQId = r.RFQId

LEFT JOIN CustomerItemPrices cp
ON cp.ItemId = rfi.ItemId
AND cp.CustomerId = r.CustomerId
AND cp.CompanyId = r.CompanyId

WHERE rfi.RFQId = @RFQId

",
new
{
QuoteId = quoteId,
RFQId
},
tx
);
            // ---------- Update RFQ Status ----------
            await con.ExecuteAsync(@"
UPDATE RFQ
SET Status = 'QUOTED'
WHERE RFQId = @RFQId
AND CompanyId = @CompanyId
", new { RFQId, CompanyId = companyId }, tx);

            // Header, lines and the QUOTED status become visible together; an exception before
            // this point rolls all three back. The audit entry is written after the commit, so a
            // logging failure does not undo the quote.
            tx.Commit();

            // ---------- Log ----------
            await _logger.LogAudit(

companyId,
userId,
"CREATE",
 "QUOTE",
quoteId,
$"Quote '{quoteNumber}' created from RFQ {RFQId}"

);
            return RedirectToPage(
"/Quotes/Details",
new { id = quoteId }
);
        }
    }
}
