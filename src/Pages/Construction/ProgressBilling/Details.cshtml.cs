/*
 * Displays one progress billing (header and lines) for the caller's company and moves it through
 * DRAFT, SUBMITTED and APPROVED, then hands it to invoice generation. Every handler first checks
 * the CONSTRUCTION_EDIT permission and resolves the company id. It then reads or writes with
 * Dapper on a fresh SqlConnection built from the EF Core context's connection string. Saving
 * reloads the stored billing through LoadBillingAsync and validates the posted EditBilling against
 * those stored lines. It then recomputes line amounts and header totals and writes the header and
 * lines in one transaction that rechecks the DRAFT status. Submit and approve use a single
 * status-guarded UPDATE, and invoice creation is delegated to InvoiceService once the billing is
 * APPROVED and has no invoice.
 */
using Dapper;
using TalriVan.Data;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using System.Data;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace TalriVan.Pages.Construction.ProgressBilling
{
    /// <summary>
    /// Header and Lines are only filled by LoadBillingAsync, so any handler that renders Page()
    /// must have loaded the billing earlier in the same request or the view sees empty objects.
    /// </summary>
    public class DetailsModel : PageModel
    {
        private readonly ApplicationDbContext _db;
        private readonly PermissionService _permissionService;
        private readonly InvoiceService _invoiceService;

        /// <summary>
        /// Dapper queries run against the same database as the EF Core context, but each handler
        /// opens its own SqlConnection from this string instead of sharing the context's
        /// connection.
        /// </summary>
        private string Connection => _db.Database.GetConnectionString();

        public DetailsModel(
            ApplicationDbContext db,
            PermissionService permissionService,
            InvoiceService invoiceService)
        {
            _db = db;
            _permissionService = permissionService;
            _invoiceService = invoiceService;
        }

        /// <summary>
        /// OnGetAsync always overwrites this from its edit parameter and the billing status, so a
        /// bound value alone never unlocks editing on GET; the save handler forces it to true when
        /// it re-renders the form.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public bool EditMode { get; set; }

        /// <summary>
        /// Starts as an empty instance so the view can read it before a load; LoadBillingAsync
        /// replaces it with the queried row.
        /// </summary>
        public BillingDetails Header { get; set; } = new();

        public List<BillingLineDetails> Lines { get; set; } = new();

        /// <summary>
        /// On a save post this holds the user's form values; on a GET in edit mode it is rebuilt
        /// from stored data by BuildEditModelFromDatabase.
        /// </summary>
        [BindProperty]
        public EditBillingModel EditBilling { get; set; } = new();

        /// <summary>
        /// Checks run in a fixed order: permission, id, company, then the load. A billing that
        /// belongs to another company or is soft-deleted yields NotFound, the same as a missing id.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long id, bool edit = false)
        {
            var permissionOk = await _permissionService.HasPermission(
                HttpContext,
                "CONSTRUCTION_EDIT"
            );

            if (!permissionOk)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Non-positive ids are rejected before any database call.
            if (id <= 0)
            {
                return RedirectToPage("./Index");
            }

            var companyId = GetCompanyId();

            // Zero means neither the CompanyId claim nor the session value could be parsed as a
            // number.
            if (companyId <= 0)
            {
                return RedirectToPage("/Login");
            }

            var loaded = await LoadBillingAsync(id, companyId);

            if (!loaded)
            {
                return NotFound();
            }

            // Editing is granted only for DRAFT, compared case-insensitively; for example,
            // edit=true on an APPROVED billing still renders read-only.
            EditMode = edit && string.Equals(
                Header.Status,
                "DRAFT",
                StringComparison.OrdinalIgnoreCase
            );

            if (EditMode)
            {
                // Pre-fills the form with the stored header fields and each line's current
                // quantity and remarks.
                BuildEditModelFromDatabase();
            }

            return Page();
        }

        /// <summary>
        /// The billing is reloaded from the database first, so contract quantity, rate and previous
        /// figures always come from stored rows. The post only supplies dates, percentages,
        /// description and each line's current quantity and remarks.
        /// </summary>
        public async Task<IActionResult> OnPostSaveAsync(long id)
        {
            var permissionOk = await _permissionService.HasPermission(
                HttpContext,
                "CONSTRUCTION_EDIT"
            );

            if (!permissionOk)
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyId = GetCompanyId();
            var userId = GetUserId();

            if (companyId <= 0)
            {
                return RedirectToPage("/Login");
            }

            if (id <= 0)
            {
                return RedirectToPage("./Index");
            }

            var loaded = await LoadBillingAsync(id, companyId);

            if (!loaded)
            {
                return NotFound();
            }

            // A billing that is no longer DRAFT is re-rendered with the form rebuilt from the
            // database, which discards what the user posted.
            if (!string.Equals(
                Header.Status,
                "DRAFT",
                StringComparison.OrdinalIgnoreCase))
            {
                ModelState.AddModelError(
                    string.Empty,
                    "Only DRAFT progress billings can be edited."
                );

                EditMode = true;
                BuildEditModelFromDatabase();

                return Page();
            }

            // An unbound or missing date arrives as DateTime.MinValue, the default for DateTime.
            if (EditBilling.BillingDate == default)
            {
                ModelState.AddModelError(
                    "EditBilling.BillingDate",
                    "Billing date is required."
                );
            }

            // The order check runs only when both dates are present, and it compares calendar
            // dates with the time part ignored.
            if (EditBilling.PeriodFrom.HasValue
                && EditBilling.PeriodTo.HasValue
                && EditBilling.PeriodTo.Value.Date < EditBilling.PeriodFrom.Value.Date)
            {
                ModelState.AddModelError(
                    "EditBilling.PeriodTo",
                    "Period To cannot be earlier than Period From."
                );
            }

            // The allowed range is 0 up to but not including 100, so 99.99 passes and 100 is
            // rejected.
            if (EditBilling.RetentionPercent < 0
                || EditBilling.RetentionPercent >= 100)
            {
                ModelState.AddModelError(
                    "EditBilling.RetentionPercent",
                    "Retention percentage must be between 0 and less than 100."
                );
            }

            // Rounding to two places changes any value with more digits: 12.345 does not equal its
            // rounded value and is rejected. Decimal equality ignores trailing zeros, so 12.30
            // equals 12.3 and passes.
            if (decimal.Round(EditBilling.RetentionPercent, 2)
                != EditBilling.RetentionPercent)
            {
                ModelState.AddModelError(
                    "EditBilling.RetentionPercent",
                    "Retention percentage can have a maximum of 2 decimal places."
                );
            }

            if (EditBilling.TaxPercent < 0
                || EditBilling.TaxPercent >= 100)
            {
                ModelState.AddModelError(
                    "EditBilling.TaxPercent",
                    "Tax percentage must be between 0 and less than 100."
                );
            }

            if (decimal.Round(EditBilling.TaxPercent, 2)
                != EditBilling.TaxPercent)
            {
                ModelState.AddModelError(
                    "EditBilling.TaxPercent",
                    "Tax percentage can have a maximum of 2 decimal places."
                );
            }

            // The length is measured before trimming, so surrounding spaces count toward the 500.
            if (!string.IsNullOrWhiteSpace(EditBilling.Description)
                && EditBilling.Description.Length > 500)
            {
                ModelState.AddModelError(
                    "EditBilling.Description",
                    "Description cannot exceed 500 characters."
                );
            }

            // No line fields in the post leave Lines null. An empty list lets the checks below
            // report each stored line as missing instead of throwing.
            if (EditBilling.Lines == null)
            {
                EditBilling.Lines = new List<EditBillingLineModel>();
            }

            // Posted lines are indexed by id, and ids of zero or less are left out. When an id is
            // posted twice, only its first entry is kept and later duplicates are ignored.
            var submittedLookup = EditBilling.Lines
                .Where(x => x.ProgressBillingLineId > 0)
                .GroupBy(x => x.ProgressBillingLineId)
                .ToDictionary(
                    g => g.Key,
                    g => g.First()
                );

            // Every stored line must appear in the post. A missing line gets an error and skips
            // its quantity checks.
            foreach (var line in Lines)
            {
                if (!submittedLookup.TryGetValue(
                    line.ProgressBillingLineId,
                    out var submittedLine))
                {
                    ModelState.AddModelError(
                        string.Empty,
                        $"Line '{line.Description}' is missing from the submitted billing."
                    );
                    continue;
                }

                // The quantity must fall between 0 and 999999.99 inclusive; negative values are
                // rejected.
                if (submittedLine.CurrentQuantity < 0
                    || submittedLine.CurrentQuantity > 999999.99m)
                {
                    ModelState.AddModelError(
                        string.Empty,
                        $"Current quantity for '{line.Description}' must be between 0 and 999999.99."
                    );
                }

                if (decimal.Round(submittedLine.CurrentQuantity, 2)
                    != submittedLine.CurrentQuantity)
                {
                    ModelState.AddModelError(
                        string.Empty,
                        $"{line.Description}: Current quantity can have a maximum of 2 decimal places."
                    );
                }

                // The remaining quantity is floored at zero. With contract 100 and previous 70 it
                // is 30, so posting 35 fails. With previous 110 it is 0, so any positive quantity
                // fails.
                var remainingQuantity = Math.Max(
                    0,
                    line.ContractQuantity - line.PreviousQuantity
                );

                if (submittedLine.CurrentQuantity > remainingQuantity)
                {
                    ModelState.AddModelError(
                        string.Empty,
                        $"Current quantity for '{line.Description}' cannot exceed the remaining quantity of {remainingQuantity:N3}."
                    );
                }
            }

            // This is the reverse check: every posted line must be one of this billing's stored
            // lines. Together with the loop above, the posted set must match the stored set apart
            // from duplicates.
            var existingLineIds = Lines
                .Select(x => x.ProgressBillingLineId)
                .ToHashSet();

            foreach (var submittedLine in EditBilling.Lines)
            {
                if (submittedLine.ProgressBillingLineId <= 0
                    || !existingLineIds.Contains(submittedLine.ProgressBillingLineId))
                {
                    ModelState.AddModelError(
                        string.Empty,
                        "An invalid billing line was submitted."
                    );
                }
            }

            // Validation failures re-render with the user's posted values intact, because
            // EditBilling is not rebuilt here.
            if (!ModelState.IsValid)
            {
                EditMode = true;
                return Page();
            }

            // Validation guaranteed that every stored id is in submittedLookup, so the indexer
            // below cannot throw.
            foreach (var line in Lines)
            {
                var submittedLine = submittedLookup[line.ProgressBillingLineId];

                line.CurrentQuantity = submittedLine.CurrentQuantity;
                line.Remarks = submittedLine.Remarks?.Trim();

                // All line amounts are recomputed from stored quantity and rate, overwriting the
                // loaded values. Example: contract 100 at rate 25 gives 2500. Current 30 gives
                // 750. Previous amount 1000 gives a cumulative 1750. Previous quantity 40 plus 30
                // gives 70, which is 70 percent.
                line.ContractAmount = line.ContractQuantity * line.ContractRate;
                line.CurrentAmount = line.CurrentQuantity * line.ContractRate;
                line.CumulativeQuantity = line.PreviousQuantity + line.CurrentQuantity;
                line.CumulativeAmount = line.PreviousAmount + line.CurrentAmount;
                // A zero contract quantity yields 0 percent instead of dividing by zero.
                line.PercentageCompleted =
                    line.ContractQuantity > 0
                        ? (line.CumulativeQuantity / line.ContractQuantity) * 100
                        : 0;
            }

            // Unrounded line amounts are summed and then rounded half away from zero, so a total
            // of 0.125 becomes 0.13.
            var currentBillingAmount = Math.Round(
                Lines.Sum(x => x.CurrentAmount),
                2,
                MidpointRounding.AwayFromZero
            );

            // The previous-total query, the status recheck and all updates share one transaction,
            // so they commit or roll back together.
            await using var con = new SqlConnection(Connection);

            await con.OpenAsync();

            await using var tx = await con.BeginTransactionAsync();

            try
            {
                // Sums the current amount of every other billing for the same project and company
                // that is not deleted or CANCELLED, whatever its status otherwise, drafts
                // included. ISNULL and the null-coalescing fallback both yield 0 when there are
                // none.
                var previousBilledAmount =
                    await con.ExecuteScalarAsync<decimal?>(
                        @"
SELECT ISNULL(SUM(CurrentBillingAmount), 0)
FROM dbo.ProgressBillingHeaders
WHERE CompanyId = @CompanyId
  AND ProjectId = @ProjectId
  AND ProgressBillingId <> @ProgressBillingId
  AND IsDeleted = 0
  AND Status <> 'CANCELLED';
",
                        new
                        {
                            CompanyId = companyId,
                            Header.ProjectId,
                            ProgressBillingId = id
                        },
                        tx
                    ) ?? 0m;

                previousBilledAmount = Math.Round(
                    previousBilledAmount,
                    2,
                    MidpointRounding.AwayFromZero
                );

                var cumulativeBilledAmount = Math.Round(
                    previousBilledAmount + currentBillingAmount,
                    2,
                    MidpointRounding.AwayFromZero
                );

                // Retention is taken from the current amount, and tax is charged on what remains
                // after retention. Example: current 10,000 at 10 percent retention gives 1,000, so
                // the subtotal is 9,000. Tax at 12 percent is 1,080, so the grand total is 10,080.
                var retentionAmount = Math.Round(
                    currentBillingAmount * EditBilling.RetentionPercent / 100m,
                    2,
                    MidpointRounding.AwayFromZero
                );

                var subtotal = Math.Round(
                    currentBillingAmount - retentionAmount,
                    2,
                    MidpointRounding.AwayFromZero
                );

                var taxAmount = Math.Round(
                    subtotal * EditBilling.TaxPercent / 100m,
                    2,
                    MidpointRounding.AwayFromZero
                );

                var grandTotal = Math.Round(
                    subtotal + taxAmount,
                    2,
                    MidpointRounding.AwayFromZero
                );

                // The contract total and cumulative total are summed from the recomputed line
                // amounts.
                var contractAmount = Math.Round(
                    Lines.Sum(x => x.ContractAmount),
                    2,
                    MidpointRounding.AwayFromZero
                );

                var cumulativeLineAmount = Math.Round(
                    Lines.Sum(x => x.CumulativeAmount),
                    2,
                    MidpointRounding.AwayFromZero
                );

                // The balance is floored at zero, so a contract of 50,000 with 52,000 cumulative
                // stores 0.
                var balanceContractAmount = Math.Max(
                    0,
                    Math.Round(
                        contractAmount - cumulativeLineAmount,
                        2,
                        MidpointRounding.AwayFromZero
                    )
                );

                // Status is re-read inside the transaction so a billing submitted by another
                // request after the load is caught here. A deleted row returns null, which also
                // fails the DRAFT test, and the throw leads to the rollback below.
                var currentStatus = await con.ExecuteScalarAsync<string>(
                    @"
SELECT Status
FROM dbo.ProgressBillingHeaders
WHERE ProgressBillingId = @ProgressBillingId
  AND CompanyId = @CompanyId
  AND IsDeleted = 0;
",
                    new
                    {
                        ProgressBillingId = id,
                        CompanyId = companyId
                    },
                    tx
                );

                if (!string.Equals(
                    currentStatus,
                    "DRAFT",
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "This progress billing is no longer in DRAFT status."
                    );
                }

                // The UPDATE keeps its own DRAFT and company filters. Its affected-row count is
                // not checked; the status read above is what raises the error.
                const string updateHeaderSql = @"
UPDATE dbo.ProgressBillingHeaders
SET
    BillingDate = @BillingDate,
    PeriodFrom = @PeriodFrom,
    PeriodTo = @PeriodTo,
    Description = @Description,
    PreviousBilledAmount = @PreviousBilledAmount,
    CurrentBillingAmount = @CurrentBillingAmount,
    CumulativeBilledAmount = @CumulativeBilledAmount,
    RetentionPercent = @RetentionPercent,
    RetentionAmount = @RetentionAmount,
    TaxPercent = @TaxPercent,
    TaxAmount = @TaxAmount,
    Subtotal = @Subtotal,
    GrandTotal = @GrandTotal,
    BalanceContractAmount = @BalanceContractAmount
WHERE ProgressBillingId = @ProgressBillingId
  AND CompanyId = @CompanyId
  AND IsDeleted = 0
  AND Status = 'DRAFT';
";

                // Dates are stored without their time part, and a blank description is stored as
                // NULL instead of an empty string.
                await con.ExecuteAsync(
                    updateHeaderSql,
                    new
                    {
                        ProgressBillingId = id,
                        CompanyId = companyId,
                        BillingDate = EditBilling.BillingDate.Date,
                        PeriodFrom = EditBilling.PeriodFrom?.Date,
                        PeriodTo = EditBilling.PeriodTo?.Date,
                        Description = string.IsNullOrWhiteSpace(EditBilling.Description)
                            ? null
                            : EditBilling.Description.Trim(),
                        PreviousBilledAmount = previousBilledAmount,
                        CurrentBillingAmount = currentBillingAmount,
                        CumulativeBilledAmount = cumulativeBilledAmount,
                        RetentionPercent = EditBilling.RetentionPercent,
                        RetentionAmount = retentionAmount,
                        TaxPercent = EditBilling.TaxPercent,
                        TaxAmount = taxAmount,
                        Subtotal = subtotal,
                        GrandTotal = grandTotal,
                        BalanceContractAmount = balanceContractAmount
                    },
                    tx
                );

                // Matching on both line id and billing id means a line that is not part of this
                // billing is never touched.
                const string updateLineSql = @"
UPDATE dbo.ProgressBillingLines
SET
    CurrentQuantity = @CurrentQuantity,
    CumulativeQuantity = @CumulativeQuantity,
    CurrentAmount = @CurrentAmount,
    CumulativeAmount = @CumulativeAmount,
    PercentageCompleted = @PercentageCompleted,
    Remarks = @Remarks
WHERE ProgressBillingLineId = @ProgressBillingLineId
  AND ProgressBillingId = @ProgressBillingId;
";

                // Each line is written by its own UPDATE inside the same transaction as the
                // header.
                foreach (var line in Lines)
                {
                    await con.ExecuteAsync(
                        updateLineSql,
                        new
                        {
                            ProgressBillingLineId = line.ProgressBillingLineId,
                            ProgressBillingId = id,
                            line.CurrentQuantity,
                            line.CumulativeQuantity,
                            line.CurrentAmount,
                            line.CumulativeAmount,
                            line.PercentageCompleted,
                            Remarks = string.IsNullOrWhiteSpace(line.Remarks)
                                ? null
                                : line.Remarks.Trim()
                        },
                        tx
                    );
                }

                // The commit happens before the redirect. Redirecting after a successful post
                // means refreshing the details page does not repeat the save.
                await tx.CommitAsync();

                TempData["SuccessMessage"] =
                    "Progress billing updated successfully.";

                return RedirectToPage(
                    "./Details",
                    new { id }
                );
            }
            catch (Exception ex)
            {
                // Rolling back discards any header or line updates already run. The page is
                // re-rendered in edit mode with the posted values, and the exception message is
                // shown as a form error.
                await tx.RollbackAsync();

                ModelState.AddModelError(
                    string.Empty,
                    $"Unable to save progress billing: {ex.Message}"
                );

                EditMode = true;

                return Page();
            }
        }

        /// <summary>
        /// The billing is not loaded here. A single UPDATE both checks for DRAFT and sets
        /// SUBMITTED, so the check and the transition happen in one statement.
        /// </summary>
        public async Task<IActionResult> OnPostSubmitAsync(long id)
        {
            var permissionOk = await _permissionService.HasPermission(
                HttpContext,
                "CONSTRUCTION_EDIT"
            );

            if (!permissionOk)
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyId = GetCompanyId();
            var userId = GetUserId();

            if (companyId <= 0)
            {
                return RedirectToPage("/Login");
            }

            if (id <= 0)
            {
                return RedirectToPage("./Index");
            }

            await using var con = new SqlConnection(Connection);

            await con.OpenAsync();

            // ExecuteAsync returns the affected row count.
            var retCode = await con.ExecuteAsync(@"
UPDATE dbo.ProgressBillingHeaders
SET
    Status = 'SUBMITTED'
WHERE ProgressBillingId = @ProgressBillingId
  AND CompanyId = @CompanyId
  AND IsDeleted = 0
  AND Status = 'DRAFT';",
                new
                {
                    ProgressBillingId = id,
                    CompanyId = companyId
                }
            );

            // Zero rows means the id is missing, belongs to another company, is deleted or is not
            // DRAFT, and all four cases get the same message.
            if (retCode == 0)
            {
                TempData["ErrorMessage"] =
                    "Only DRAFT progress billings can be submitted.";

                return RedirectToPage(
                    "./Details",
                    new { id }
                );
            }

            TempData["SuccessMessage"] =
                "Progress billing submitted successfully.";

            return RedirectToPage(
                "./Details",
                new { id }
            );
        }

        /// <summary>
        /// Same pattern as submit, but it moves SUBMITTED to APPROVED, so approval is only possible
        /// after submission.
        /// </summary>
        public async Task<IActionResult> OnPostApproveAsync(long id)
        {
            var permissionOk = await _permissionService.HasPermission(
                HttpContext,
                "CONSTRUCTION_EDIT"
            );

            if (!permissionOk)
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyId = GetCompanyId();
            var userId = GetUserId();

            if (companyId <= 0)
            {
                return RedirectToPage("/Login");
            }

            if (id <= 0)
            {
                return RedirectToPage("./Index");
            }

            await using var con = new SqlConnection(Connection);

            await con.OpenAsync();

            // The status guard in the WHERE clause is the only check, so a billing already
            // approved affects zero rows.
            var retCode = await con.ExecuteAsync(@"
UPDATE dbo.ProgressBillingHeaders
SET
    Status = 'APPROVED'
WHERE ProgressBillingId = @ProgressBillingId
  AND CompanyId = @CompanyId
  AND IsDeleted = 0
  AND Status = 'SUBMITTED';",
                new
                {
                    ProgressBillingId = id,
                    CompanyId = companyId
                }
            );

            if (retCode == 0)
            {
                TempData["ErrorMessage"] =
                    "Only SUBMITTED progress billings can be approved.";

                return RedirectToPage(
                    "./Details",
                    new { id }
                );
            }

            TempData["SuccessMessage"] =
                "Progress billing approved successfully.";

            return RedirectToPage(
                "./Details",
                new { id }
            );
        }

        /// <summary>
        /// Status and invoice checks run on the loaded header outside any transaction; creating the
        /// invoice is left entirely to InvoiceService.
        /// </summary>
        public async Task<IActionResult> OnPostGenerateInvoiceAsync(long id)
        {
            var permissionOk = await _permissionService.HasPermission(
                HttpContext,
                "CONSTRUCTION_EDIT"
            );

            if (!permissionOk)
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyId = GetCompanyId();
            var userId = GetUserId();

            if (companyId <= 0)
            {
                return RedirectToPage("/Login");
            }

            if (id <= 0)
            {
                return RedirectToPage("./Index");
            }

            try
            {
                var loaded = await LoadBillingAsync(id, companyId);

                if (!loaded)
                {
                    return NotFound();
                }

                // Only APPROVED billings, compared case-insensitively, can proceed to invoicing.
                if (!string.Equals(Header.Status, "APPROVED", StringComparison.OrdinalIgnoreCase))
                {
                    TempData["ErrorMessage"] =
                        "Only APPROVED progress billing can generate an invoice.";

                    return RedirectToPage("./Details", new { id });
                }

                // A stored InvoiceId blocks a second invoice for the same billing.
                if (Header.InvoiceId.HasValue)
                {
                    TempData["ErrorMessage"] =
                        "An invoice has already been generated for this progress billing.";

                    return RedirectToPage("./Details", new { id });
                }

                var invoiceId =
                    await _invoiceService.GenerateInvoiceFromProgressBillingAsync(
                        companyId,
                        id);

                // A returned id of zero or less is treated as failure even when no exception was
                // thrown.
                if (invoiceId <= 0)
                {
                    TempData["ErrorMessage"] =
                        "Unable to generate invoice.";

                    return RedirectToPage("./Details", new { id });
                }

                TempData["SuccessMessage"] =
                    $"Invoice generated successfully. Invoice ID: {invoiceId}";

                return RedirectToPage("./Details", new { id });
            }
            catch (Exception ex)
            {
                // Any exception, including one raised while loading, is reported through TempData
                // and redirects back to the details page.
                TempData["ErrorMessage"] =
                    "Unable to generate invoice: " + ex.Message;

                return RedirectToPage("./Details", new { id });
            }
        }

        /// <summary>
        /// Returns false when no row matches the id, the company and IsDeleted = 0; otherwise it
        /// sets Header and Lines. On false, Lines keeps whatever value it had before.
        /// </summary>
        private async Task<bool> LoadBillingAsync(long id, long companyId)
        {
            await using var con = new SqlConnection(Connection);

            await con.OpenAsync();

            // Left joins keep the billing even when a related project, site, customer, BOQ or
            // progress row is missing, leaving those names null. Each join also matches CompanyId,
            // so rows from another company never supply names.
            var header =
                await con.QueryFirstOrDefaultAsync<BillingDetails>(@"
SELECT
    pbh.ProgressBillingId,
    pbh.CompanyId,
    pbh.ProjectId,
    pbh.ProjectSiteId,
    pbh.CustomerId,
    pbh.BOQId,
    pbh.ProjectProgressId,
    pbh.BillingNo,
    pbh.BillingDate,
    pbh.PeriodFrom,
    pbh.PeriodTo,
    pbh.Status,
    pbh.Description,
    pbh.CurrencyCode,
    pbh.PreviousBilledAmount,
    pbh.CurrentBillingAmount,
    pbh.CumulativeBilledAmount,
    pbh.RetentionPercent,
    pbh.RetentionAmount,
    pbh.TaxPercent,
    pbh.TaxAmount,
    pbh.Subtotal,
    pbh.GrandTotal,
    pbh.BalanceContractAmount,
    pbh.InvoiceId,
    pbh.CreatedBy,
    pbh.CreatedAt,
    p.ProjectName,
    ps.SiteName,
    c.CustomerName,
    bh.BOQNumber,
    pp.ProgressNo,
    pp.ProgressDate,
    pp.OverallProgressPercent,
    pp.Status AS ProgressStatus,
    pp.Remarks AS ProgressRemarks
FROM dbo.ProgressBillingHeaders pbh
LEFT JOIN dbo.Projects p
    ON p.ProjectId = pbh.ProjectId
    AND p.CompanyId = pbh.CompanyId
LEFT JOIN dbo.ProjectSites ps
    ON ps.ProjectSiteId = pbh.ProjectSiteId
    AND ps.CompanyId = pbh.CompanyId
LEFT JOIN dbo.Customers c
    ON c.CustomerId = pbh.CustomerId
    AND c.CompanyId = pbh.CompanyId
LEFT JOIN dbo.BOQHeaders bh
    ON bh.BOQId = pbh.BOQId
    AND bh.CompanyId = pbh.CompanyId
LEFT JOIN dbo.ProjectProgress pp
    ON pp.ProjectProgressId = pbh.ProjectProgressId
    AND pp.CompanyId = pbh.CompanyId
WHERE pbh.ProgressBillingId = @ProgressBillingId
  AND pbh.CompanyId = @CompanyId
  AND pbh.IsDeleted = 0;
",
                    new
                    {
                        ProgressBillingId = id,
                        CompanyId = companyId
                    });

            if (header == null)
            {
                return false;
            }

            Header = header;

            // Lines are joined to their header so the company and soft-delete filters also apply
            // to them. Lines are ordered by LineNumber, and ItemCode comes from the item SKU,
            // which is null when the line has no matching item.
            var lines = await con.QueryAsync<BillingLineDetails>(@"
SELECT
    pbl.ProgressBillingLineId,
    pbl.ProgressBillingId,
    pbl.BOQLineId,
    pbl.ProjectProgressItemId,
    pbl.ItemId,
    pbl.LineNumber,
    pbl.Description,
    pbl.UnitOfMeasure,
    pbl.ContractQuantity,
    pbl.ContractRate,
    pbl.ContractAmount,
    pbl.PreviousQuantity,
    pbl.CurrentQuantity,
    pbl.CumulativeQuantity,
    pbl.PreviousAmount,
    pbl.CurrentAmount,
    pbl.CumulativeAmount,
    pbl.PercentageCompleted,
    pbl.Remarks,
    i.SKU AS ItemCode
FROM dbo.ProgressBillingLines pbl
LEFT JOIN dbo.Items i
    ON i.ItemId = pbl.ItemId
INNER JOIN dbo.ProgressBillingHeaders pbh
    ON pbh.ProgressBillingId = pbl.ProgressBillingId
WHERE pbl.ProgressBillingId = @ProgressBillingId
  AND pbh.CompanyId = @CompanyId
  AND pbh.IsDeleted = 0
ORDER BY pbl.LineNumber;
",
                new
                {
                    ProgressBillingId = id,
                    CompanyId = companyId
                });

            Lines = lines.AsList();

            return true;
        }

        /// <summary>
        /// Requires Header and Lines to be loaded already. It copies only the editable fields and
        /// replaces any posted EditBilling.
        /// </summary>
        private void BuildEditModelFromDatabase()
        {
            EditBilling = new EditBillingModel
            {
                BillingDate = Header.BillingDate,
                PeriodFrom = Header.PeriodFrom,
                PeriodTo = Header.PeriodTo,
                Description = Header.Description,
                RetentionPercent = Header.RetentionPercent,
                TaxPercent = Header.TaxPercent,
                Lines = Lines
                    .Select(x => new EditBillingLineModel
                    {
                        ProgressBillingLineId = x.ProgressBillingLineId,
                        CurrentQuantity = x.CurrentQuantity,
                        Remarks = x.Remarks
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Only fields the user may change are bound; every amount is recomputed by the save
        /// handler rather than posted.
        /// </summary>
        public class EditBillingModel
        {
            public DateTime BillingDate { get; set; }

            public DateTime? PeriodFrom { get; set; }

            public DateTime? PeriodTo { get; set; }

            public string? Description { get; set; }

            public decimal RetentionPercent { get; set; }

            public decimal TaxPercent { get; set; }

            public List<EditBillingLineModel> Lines { get; set; } = new();
        }

        /// <summary>
        /// ProgressBillingLineId ties each posted row to a stored line, and the save handler
        /// rejects ids that do not match.
        /// </summary>
        public class EditBillingLineModel
        {
            public long ProgressBillingLineId { get; set; }

            public decimal CurrentQuantity { get; set; }

            public string? Remarks { get; set; }
        }

        /// <summary>
        /// The CompanyId claim is tried first, then the session value; if neither parses as a
        /// number the result is 0, which the handlers treat as not logged in.
        /// </summary>
        private long GetCompanyId()
        {
            var claim = User.FindFirst("CompanyId")?.Value;

            if (long.TryParse(claim, out var companyId))
            {
                return companyId;
            }

            var sessionCompanyId =
                HttpContext.Session.GetString("CompanyId");

            if (!long.TryParse(
                sessionCompanyId,
                out companyId))
            {
                return 0;
            }

            return companyId;
        }

        /// <summary>
        /// The first claim present wins even if it is not numeric. For example, a non-numeric
        /// NameIdentifier returns 0 without trying UserId.
        /// </summary>
        private long GetUserId()
        {
            var claim =
                User.FindFirst(ClaimTypes.NameIdentifier)?.Value
                ?? User.FindFirst("UserId")?.Value
                ?? User.FindFirst("UserID")?.Value;

            return long.TryParse(claim, out var userId)
                ? userId
                : 0;
        }

        /// <summary>
        /// Dapper fills these properties by matching names to the header query's columns and
        /// aliases; for example, ProgressStatus comes from the aliased progress status.
        /// </summary>
        public class BillingDetails
        {
            public long ProgressBillingId { get; set; }
            public long CompanyId { get; set; }
            public long ProjectId { get; set; }
            public long? ProjectSiteId { get; set; }
            public long CustomerId { get; set; }
            public long? BOQId { get; set; }
            public long? ProjectProgressId { get; set; }
            public string? BillingNo { get; set; }
            public DateTime BillingDate { get; set; }
            public DateTime? PeriodFrom { get; set; }
            public DateTime? PeriodTo { get; set; }
            public string? Status { get; set; }
            public string? Description { get; set; }
            public string? CurrencyCode { get; set; }

            /// <summary>
            /// Stored totals as last written by the save handler; they are shown, not recomputed,
            /// on load.
            /// </summary>
            public decimal PreviousBilledAmount { get; set; }
            public decimal CurrentBillingAmount { get; set; }
            public decimal CumulativeBilledAmount { get; set; }
            public decimal RetentionPercent { get; set; }
            public decimal RetentionAmount { get; set; }
            public decimal TaxPercent { get; set; }
            public decimal TaxAmount { get; set; }
            public decimal Subtotal { get; set; }
            public decimal GrandTotal { get; set; }
            public decimal BalanceContractAmount { get; set; }

            /// <summary>
            /// Set once an invoice exists, and used to refuse a second generation.
            /// </summary>
            public long? InvoiceId { get; set; }
            public long? CreatedBy { get; set; }
            public DateTime? CreatedAt { get; set; }

            /// <summary>
            /// Filled from the left-joined lookups, and null when the related row is missing.
            /// </summary>
            public string? ProjectName { get; set; }
            public string? SiteName { get; set; }
            public string? CustomerName { get; set; }
            public string? BOQNumber { get; set; }

            public string? ProgressNo { get; set; }
            public DateTime? ProgressDate { get; set; }
            public decimal? OverallProgressPercent { get; set; }
            public string? ProgressStatus { get; set; }
            public string? ProgressRemarks { get; set; }
        }

        /// <summary>
        /// The save handler overwrites the current, cumulative, contract amount and percentage
        /// fields in memory before writing them back; the previous figures and the contract
        /// quantity and rate are only read.
        /// </summary>
        public class BillingLineDetails
        {
            public long ProgressBillingLineId { get; set; }
            public long ProgressBillingId { get; set; }
            public long? BOQLineId { get; set; }
            public long? ProjectProgressItemId { get; set; }
            public long? ItemId { get; set; }
            public int LineNumber { get; set; }
            /// <summary>
            /// Comes from the SKU alias in the line query.
            /// </summary>
            public string? ItemCode { get; set; }
            public string? Description { get; set; }
            public string? UnitOfMeasure { get; set; }

            public decimal ContractQuantity { get; set; }
            public decimal ContractRate { get; set; }
            public decimal ContractAmount { get; set; }

            public decimal PreviousQuantity { get; set; }
            public decimal CurrentQuantity { get; set; }
            public decimal CumulativeQuantity { get; set; }

            public decimal PreviousAmount { get; set; }
            public decimal CurrentAmount { get; set; }
            public decimal CumulativeAmount { get; set; }

            /// <summary>
            /// Stored on a 0 to 100 scale, so 70 means seventy percent, not 0.7.
            /// </summary>
            public decimal PercentageCompleted { get; set; }
            public string? Remarks { get; set; }
        }
    }
}
