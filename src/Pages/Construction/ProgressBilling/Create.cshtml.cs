/*
 * Creates a progress billing. The GET handler prepares a blank form, and the POST handler
 * validates header and line input, recomputes every amount on the server, and writes one header
 * row plus one row per line in a single SQL transaction. Both page handlers call LoadDataAsync
 * after their permission check, so a redisplayed form keeps its project and customer options.
 * Several GET handlers return project details, sites, BOQs, BOQ lines and progress records as
 * JSON, scoped to the company stored in session. All data access is Dapper over a new
 * SqlConnection built from the Entity Framework context's connection string.
 */
using Dapper;
using TalriVan.Data;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Pages.Construction.ProgressBilling
{
    /// <summary>
    /// Razor page model. Billing and Lines carry the posted form. The five SelectListItem lists
    /// feed the dropdowns and are rebuilt by LoadDataAsync in both page handlers rather than posted
    /// back.
    /// </summary>
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Used only for its connection string; no query in this class runs through Entity
        /// Framework itself.
        /// </summary>
        private readonly ApplicationDbContext _db;
        /// <summary>
        /// Consulted by OnGetAsync and OnPostAsync before any dropdown data is loaded.
        /// </summary>
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Reads the Entity Framework context's connection string so the Dapper queries reach the
        /// same database. The null-forgiving operator assumes the context was configured with one,
        /// and each handler opens its own SqlConnection from it.
        /// </summary>
        private string Connection =>
            _db.Database.GetConnectionString()!;

        /// <summary>
        /// Header fields posted by the form. During POST the site can be replaced by the one
        /// derived from the chosen progress record before it is saved.
        /// </summary>
        [BindProperty]
        public ProgressBillingHeaderInput Billing { get; set; }
            = new();

        /// <summary>
        /// Posted line rows. Blank rows are dropped during POST, and the amount, cumulative and
        /// percentage fields of each remaining row are recomputed, so any values posted for them
        /// are replaced.
        /// </summary>
        [BindProperty]
        public List<ProgressBillingLineInput> Lines { get; set; }
            = new();

        /// <summary>
        /// Options with the project id as text in Value and the project name in Text, filled by
        /// LoadDataAsync.
        /// </summary>
        public List<SelectListItem> Projects { get; set; } = new();

        /// <summary>
        /// Reset to empty by LoadDataAsync; sites for a chosen project are returned by
        /// OnGetSitesAsync as JSON.
        /// </summary>
        public List<SelectListItem> Sites { get; set; } = new();

        public List<SelectListItem> Customers { get; set; } = new();

        /// <summary>
        /// Filled only by LoadBOQsAsync and reset to empty by LoadDataAsync.
        /// </summary>
        public List<SelectListItem> BOQs { get; set; } = new();

        /// <summary>
        /// Filled only by LoadProjectProgressAsync and reset to empty by LoadDataAsync.
        /// </summary>
        public List<SelectListItem> ProjectProgresses { get; set; } = new();

        // =====================================================
        // CONSTRUCTOR
        // =====================================================
        public CreateModel(
            ApplicationDbContext db,
            PermissionService permissionService)
        {
            _db = db;
            _permissionService = permissionService;
        }

        // =====================================================
        // GET
        // =====================================================
        public async Task<IActionResult> OnGetAsync()
        {
            // The permission check runs before LoadDataAsync, so a user without CONSTRUCTION_EDIT
            // causes no dropdown queries.
            if (!await _permissionService.HasPermission(
                HttpContext,
                "CONSTRUCTION_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }

            // Fills projects and customers for the session company. With no company in session the
            // lists stay empty and the form still renders.
            await LoadDataAsync();

            // Defaults for a fresh form. Both percentages start at zero, so retention and tax
            // compute to zero unless the user changes them.
            Billing.BillingDate = DateTime.Today;
            Billing.RetentionPercent = 0;
            Billing.TaxPercent = 0;
            Billing.CurrencyCode = "SGD";

            // One empty row so the form starts with a line to fill in; if it is left blank, the
            // POST filter discards it.
            Lines.Add(
                new ProgressBillingLineInput());

            return Page();
        }

        // =====================================================
        // POST
        // =====================================================
        public async Task<IActionResult> OnPostAsync()
        {
            // Same gate as the GET handler, repeated because a POST can arrive without the form
            // having been loaded first.
            if (!await _permissionService.HasPermission(
                HttpContext,
                "CONSTRUCTION_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }

            // Loaded before validation because every failure path below returns Page(), which
            // needs the project and customer lists to redraw the dropdowns.
            await LoadDataAsync();

            // ProjectId stays 0 when nothing was chosen, so any value not above zero counts as
            // missing; CustomerId below follows the same rule.
            if (Billing.ProjectId <= 0)
            {
                ModelState.AddModelError(
                    "Billing.ProjectId",
                    "Please select a project.");
            }

            if (Billing.CustomerId <= 0)
            {
                ModelState.AddModelError(
                    "Billing.CustomerId",
                    "Please select a customer.");
            }

            // Catches a BillingDate left at DateTime.MinValue. A date that was never posted keeps
            // the input model's default of today and passes.
            if (Billing.BillingDate == default)
            {
                ModelState.AddModelError(
                    "Billing.BillingDate",
                    "Billing date is required.");
            }

            // Compares only the date parts, so two times on the same day pass. The check is
            // skipped when either end of the period is empty.
            if (Billing.PeriodFrom.HasValue &&
                Billing.PeriodTo.HasValue &&
                Billing.PeriodFrom.Value.Date >
                Billing.PeriodTo.Value.Date)
            {
                ModelState.AddModelError(
                    "Billing.PeriodTo",
                    "Period To cannot be earlier than Period From.");
            }

            // Accepts 0 up to but not including 100: 99.99 passes and 100 fails.
            if (Billing.RetentionPercent < 0 ||
                Billing.RetentionPercent >= 100)
            {
                ModelState.AddModelError(
                    "Billing.RetentionPercent",
                    "Retention percentage must be between 0 and less than 100.");
            }

            // Rounding to two places changes the value only when it has more digits. For example,
            // 5.125 rounds to 5.12, no longer equals the input, and adds this error. A value that
            // is both out of range and too precise collects both messages.
            if (decimal.Round(
                    Billing.RetentionPercent,
                    2) !=
                Billing.RetentionPercent)
            {
                ModelState.AddModelError(
                    "Billing.RetentionPercent",
                    "Retention percentage can have a maximum of 2 decimal places.");
            }

            // Tax follows the same range and two-decimal rules as retention.
            if (Billing.TaxPercent < 0 ||
                Billing.TaxPercent >= 100)
            {
                ModelState.AddModelError(
                    "Billing.TaxPercent",
                    "Tax percentage must be between 0 and less than 100.");
            }

            if (decimal.Round(
                    Billing.TaxPercent,
                    2) !=
                Billing.TaxPercent)
            {
                ModelState.AddModelError(
                    "Billing.TaxPercent",
                    "Tax percentage can have a maximum of 2 decimal places.");
            }

            // Lines is replaced by the model binder, so it is made non-null before the filter
            // below runs on it.
            Lines ??= new List<ProgressBillingLineInput>();

            // Keeps a row when it has a description or any positive contract, previous or current
            // quantity. A row holding only a rate, such as rate 50 with no text and all quantities
            // zero, counts as blank and is dropped before validation, numbering and totals.
            Lines = Lines
                .Where(x =>
                    !string.IsNullOrWhiteSpace(x.Description) ||
                    x.CurrentQuantity > 0 ||
                    x.ContractQuantity > 0 ||
                    x.PreviousQuantity > 0)
                .ToList();

            // The empty key puts this message in the validation summary rather than beside a
            // field.
            if (!Lines.Any())
            {
                ModelState.AddModelError(
                    "",
                    "Please add at least one billing line.");
            }

            // Row errors all use the empty key and start with the row description so the summary
            // can tell rows apart. A row with no description gets messages that begin with a bare
            // colon.
            foreach (var line in Lines)
            {
                if (string.IsNullOrWhiteSpace(line.Description))
                {
                    ModelState.AddModelError(
                        "",
                        "Billing line description is required.");
                }

                // Quantities are limited to 0 through 999999.99 and the rate to 0 through
                // 999999999.99, each with at most two decimals. Each rule is checked separately,
                // so one value can collect several messages.
                if (line.ContractQuantity < 0 ||
                    line.ContractQuantity > 999999.99m)
                {
                    ModelState.AddModelError(
                        "",
                        $"{line.Description}: Contract quantity must be between 0 and 999999.99.");
                }

                if (decimal.Round(
                        line.ContractQuantity,
                        2) != line.ContractQuantity)
                {
                    ModelState.AddModelError(
                        "",
                        $"{line.Description}: Contract quantity can have a maximum of 2 decimal places.");
                }

                if (line.ContractRate < 0 ||
                    line.ContractRate > 999999999.99m)
                {
                    ModelState.AddModelError(
                        "",
                        $"{line.Description}: Rate must be between 0 and 999999999.99.");
                }

                if (decimal.Round(
                        line.ContractRate,
                        2) != line.ContractRate)
                {
                    ModelState.AddModelError(
                        "",
                        $"{line.Description}: Rate can have a maximum of 2 decimal places.");
                }

                if (line.PreviousQuantity < 0 ||
                    line.PreviousQuantity > 999999.99m)
                {
                    ModelState.AddModelError(
                        "",
                        $"{line.Description}: Previous quantity must be between 0 and 999999.99.");
                }

                if (decimal.Round(
                        line.PreviousQuantity,
                        2) != line.PreviousQuantity)
                {
                    ModelState.AddModelError(
                        "",
                        $"{line.Description}: Previous quantity can have a maximum of 2 decimal places.");
                }

                if (line.CurrentQuantity < 0 ||
                    line.CurrentQuantity > 999999.99m)
                {
                    ModelState.AddModelError(
                        "",
                        $"{line.Description}: Current quantity must be between 0 and 999999.99.");
                }

                if (decimal.Round(
                        line.CurrentQuantity,
                        2) != line.CurrentQuantity)
                {
                    ModelState.AddModelError(
                        "",
                        $"{line.Description}: Current quantity can have a maximum of 2 decimal places.");
                }

                // The cumulative limit applies only when a contract quantity is set; with a zero
                // contract quantity, any previous plus current quantity is accepted. Example:
                // contract 100, previous 60 and current 45 give 105 and fail, while current 40
                // gives exactly 100 and passes.
                if (line.ContractQuantity > 0)
                {
                    var cumulativeQuantity =
                        line.PreviousQuantity +
                        line.CurrentQuantity;

                    if (cumulativeQuantity >
                        line.ContractQuantity)
                    {
                        ModelState.AddModelError(
                            "",
                            $"{line.Description}: " +
                            $"Previous quantity ({line.PreviousQuantity:N3}) + " +
                            $"Current quantity ({line.CurrentQuantity:N3}) " +
                            $"cannot exceed contract quantity " +
                            $"({line.ContractQuantity:N3}).");
                    }
                }
            }

            // IsValid also reflects model-binding errors, such as text posted into a numeric
            // field, not only the messages added above.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            // The tenant for every check and write below comes from the CompanyId claim, while
            // LoadDataAsync and the JSON handlers read CompanyId from session. A missing or
            // non-numeric claim redirects to the access denied page, even after validation has
            // passed.
            var tenantId =
                User.FindFirst("CompanyId")?.Value;

            if (!long.TryParse(
                tenantId,
                out var companyId))
            {
                return RedirectToPage("/AccessDenied");
            }

            var userIdClaim =
                User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;

            // CreatedBy stays null when the name identifier claim is absent or not a number; the
            // billing is still saved.
            long? userId = null;

            if (long.TryParse(
                userIdClaim,
                out var parsedUserId))
            {
                userId = parsedUserId;
            }

            // One UTC timestamp shared by the header and every line, so all of them carry the same
            // CreatedAt.
            var now = DateTime.UtcNow;

            // await using disposes the connection and the transaction when the handler exits,
            // including on the early returns inside the try block.
            await using var con =
                new SqlConnection(Connection);

            await con.OpenAsync();

            // Every command below passes this transaction because SqlClient rejects commands on a
            // connection with an open local transaction unless they are enlisted in it.
            await using var transaction =
                await con.BeginTransactionAsync();

            try
            {
                // COUNT(1) always returns a number, so the scalar is 0 or more. The company filter
                // keeps a posted id belonging to another tenant from passing.
                var projectExists =
                    await con.ExecuteScalarAsync<int>(
                        @"
                    SELECT COUNT(1)
                    FROM dbo.Projects
                    WHERE ProjectId = @ProjectId
                      AND CompanyId = @CompanyId
                    ",
                        new
                        {
                            Billing.ProjectId,
                            CompanyId =
                                companyId
                        },
                        transaction);

                if (projectExists == 0)
                {
                    ModelState.AddModelError(
                        "Billing.ProjectId",
                        "Selected project was not found.");

                    // Nothing has been written yet at this point; the rollback simply ends the
                    // transaction before the form is redisplayed, and each later lookup failure
                    // does the same.
                    await transaction.RollbackAsync();
                    return Page();
                }
                // The customer is matched by id and company only; it is not checked against the
                // selected project.
                var customerExists =
                    await con.ExecuteScalarAsync<int>(
                        @"
                    SELECT COUNT(1)
                    FROM dbo.Customers
                    WHERE CustomerId = @CustomerId
                      AND CompanyId = @CompanyId
                    ",
                        new
                        {
                            Billing.CustomerId,
                            CompanyId =
                                companyId
                        },
                        transaction);

                if (customerExists == 0)
                {
                    ModelState.AddModelError(
                        "Billing.CustomerId",
                        "Selected customer was not found.");

                    await transaction.RollbackAsync();
                    return Page();
                }

                // =====================================================
                // AUTO-DERIVE SITE FROM SELECTED PROGRESS
                // =====================================================
                if (Billing.ProjectProgressId.HasValue)
                {
                    // A positive progress id decides the site: its ProjectSiteId overrides
                    // whatever site was posted. A zero or negative id is ignored, and the posted
                    // site is kept.
                    if (Billing.ProjectProgressId.Value > 0)
                    {
                        // Returns null both when no non-deleted progress record matches this
                        // company and project and when that record's site column is NULL; both
                        // cases end in the error below.
                        var derivedProjectSiteId =
                            await con.QueryFirstOrDefaultAsync<long?>(
                                @"
                SELECT ProjectSiteId
                FROM dbo.ProjectProgress
                WHERE ProjectProgressId = @ProjectProgressId
                  AND CompanyId = @CompanyId
                  AND ProjectId = @ProjectId
                  AND ISNULL(IsDeleted, 0) = 0
            ",
                                new
                                {
                                    Billing.ProjectProgressId,
                                    CompanyId = companyId,
                                    Billing.ProjectId
                                },
                                transaction);

                        if (!derivedProjectSiteId.HasValue ||
                            derivedProjectSiteId.Value <= 0)
                        {
                            ModelState.AddModelError(
                                "Billing.ProjectProgressId",
                                "Selected Project Progress does not have a valid Project Site.");

                            await transaction.RollbackAsync();
                            return Page();
                        }

                        Billing.ProjectSiteId =
                            derivedProjectSiteId.Value;
                    }
                }

                // =====================================================
                // FINAL SITE VALIDATION
                // =====================================================
                if (!Billing.ProjectSiteId.HasValue ||
                    Billing.ProjectSiteId.Value <= 0)
                {
                    // A site is mandatory whether it was posted or derived from progress; without
                    // one, the save stops here.
                    ModelState.AddModelError(
                        "Billing.ProjectSiteId",
                        "Please select a Site.");

                    await transaction.RollbackAsync();
                    return Page();
                }

                // The site must belong to the same project and company, must not be deleted and
                // must be active. NULL IsDeleted counts as not deleted and NULL IsActive counts as
                // active.
                var siteExists =
                    await con.ExecuteScalarAsync<int>(
                        @"
            SELECT COUNT(1)
            FROM dbo.ProjectSites
            WHERE ProjectSiteId = @ProjectSiteId
              AND ProjectId = @ProjectId
              AND CompanyId = @CompanyId
              AND ISNULL(IsDeleted, 0) = 0
              AND ISNULL(IsActive, 1) = 1
        ",
                        new
                        {
                            Billing.ProjectSiteId,
                            Billing.ProjectId,
                            CompanyId = companyId
                        },
                        transaction);

                if (siteExists == 0)
                {
                    ModelState.AddModelError(
                        "Billing.ProjectSiteId",
                        "Selected Site does not belong to the selected Project.");

                    await transaction.RollbackAsync();
                    return Page();
                }

                // The BOQ is optional; when given, it must belong to the selected project and
                // company.
                if (Billing.BOQId.HasValue)
                {
                    var boqExists =
                        await con.ExecuteScalarAsync<int>(
                            @"
            SELECT COUNT(1)
            FROM dbo.BOQHeaders
            WHERE BOQId = @BOQId
              AND ProjectId = @ProjectId
              AND CompanyId = @CompanyId
        ",
                            new
                            {
                                Billing.BOQId,
                                Billing.ProjectId,
                                CompanyId = companyId
                            },
                            transaction);

                    if (boqExists == 0)
                    {
                        ModelState.AddModelError(
                            "Billing.BOQId",
                            "Selected BOQ was not found.");

                        await transaction.RollbackAsync();
                        return Page();
                    }
                }

                var boqLineIds = Lines
                    .Where(x => x.BOQLineId.HasValue)
                    .Select(x => x.BOQLineId!.Value)
                    .Distinct()
                    .ToList();

                if (boqLineIds.Any())
                {
                    // Dapper expands the list in IN @BOQLineIds into one SQL parameter per id. A
                    // BOQ line counts only when its header belongs to the company, so any unknown
                    // or foreign id makes the count fall short.
                    var boqLineCount =
                        await con.ExecuteScalarAsync<int>(
                            @"
            SELECT COUNT(DISTINCT bl.BOQLineId)
            FROM dbo.BOQLines bl
            INNER JOIN dbo.BOQHeaders bh
                ON bh.BOQId = bl.BOQId
            WHERE bl.BOQLineId IN @BOQLineIds
              AND bh.CompanyId = @CompanyId
        ",
                            new
                            {
                                BOQLineIds = boqLineIds,
                                CompanyId = companyId
                            },
                            transaction);

                    if (boqLineCount != boqLineIds.Count)
                    {
                        ModelState.AddModelError(
                            "",
                            "Selected BOQ line was not found.");

                        await transaction.RollbackAsync();
                        return Page();
                    }
                }

                // Running totals fed by the per-line amounts computed in the loop below.
                decimal currentBillingAmount = 0m;
                decimal contractAmountTotal = 0m;
                decimal cumulativeAmountTotal = 0m;

                foreach (var line in Lines)
                {
                    // Each amount is quantity times the posted contract rate, rounded to two
                    // places with midpoints away from zero. For example, 12.5 × 40.25 = 503.125
                    // becomes 503.13. The previous amount is priced at the same rate.
                    line.ContractAmount =
                        Math.Round(
                            line.ContractQuantity *
                            line.ContractRate,
                            2,
                            MidpointRounding.AwayFromZero);

                    line.PreviousAmount =
                        Math.Round(
                            line.PreviousQuantity *
                            line.ContractRate,
                            2,
                            MidpointRounding.AwayFromZero);

                    line.CurrentAmount =
                        Math.Round(
                            line.CurrentQuantity *
                            line.ContractRate,
                            2,
                            MidpointRounding.AwayFromZero);

                    line.CumulativeQuantity =
                        line.PreviousQuantity +
                        line.CurrentQuantity;

                    // The cumulative amount adds the two already-rounded amounts instead of
                    // rounding cumulative quantity times rate, so the two approaches can differ by
                    // one cent.
                    line.CumulativeAmount =
                        line.PreviousAmount +
                        line.CurrentAmount;

                    // The percentage is cumulative over contract quantity: 30 previous plus 20
                    // current against 80 gives 62.5. A zero contract quantity yields 0 instead of
                    // dividing by zero, and validation above keeps every other line at or below
                    // 100.
                    line.PercentageCompleted =
                        line.ContractQuantity > 0
                            ? (
                                line.CumulativeQuantity /
                                line.ContractQuantity
                            ) * 100m
                            : 0m;

                    line.PercentageCompleted =
                        Math.Round(
                            line.PercentageCompleted,
                            2,
                            MidpointRounding.AwayFromZero);

                    contractAmountTotal +=
                        line.ContractAmount;

                    currentBillingAmount +=
                        line.CurrentAmount;

                    cumulativeAmountTotal +=
                        line.CumulativeAmount;
                }

                // Sums of two-decimal values already have two decimals, so these roundings leave
                // the totals unchanged and only restate the two-place rule.
                contractAmountTotal =
                    Math.Round(
                        contractAmountTotal,
                        2,
                        MidpointRounding.AwayFromZero);

                currentBillingAmount =
                    Math.Round(
                        currentBillingAmount,
                        2,
                        MidpointRounding.AwayFromZero);

                cumulativeAmountTotal =
                    Math.Round(
                        cumulativeAmountTotal,
                        2,
                        MidpointRounding.AwayFromZero);

                // The total is zero when no line has both a positive current quantity and a
                // positive rate, for example rows kept only for contract or previous quantities;
                // such a billing is refused.
                if (currentBillingAmount <= 0)
                {
                    ModelState.AddModelError(
                        "",
                        "Current billing amount must be greater than zero.");

                    await transaction.RollbackAsync();
                    return Page();
                }

                // Totals CurrentBillingAmount over all of this project's headers that are not
                // cancelled and have IsDeleted = 0, across every site and including drafts; rows
                // with NULL IsDeleted are left out. ISNULL gives 0 when there are none, and the ??
                // covers a null scalar.
                var previousBilledAmount =
                    await con.ExecuteScalarAsync<decimal?>(
                        @"
                    SELECT ISNULL(
                        SUM(CurrentBillingAmount),
                        0
                    )
                    FROM dbo.ProgressBillingHeaders
                    WHERE CompanyId = @CompanyId
                      AND ProjectId = @ProjectId
                      AND IsDeleted = 0
                      AND Status <> 'CANCELLED'
                    ",
                        new
                        {
                            CompanyId = companyId,
                            Billing.ProjectId
                        },
                        transaction) ?? 0m;

                previousBilledAmount =
                    Math.Round(
                        previousBilledAmount,
                        2,
                        MidpointRounding.AwayFromZero);

                // History plus this billing: 25,000 billed before and 10,000 now give 35,000.
                var cumulativeBilledAmount =
                    previousBilledAmount +
                    currentBillingAmount;

                cumulativeBilledAmount =
                    Math.Round(
                        cumulativeBilledAmount,
                        2,
                        MidpointRounding.AwayFromZero);

                // Retention is taken from the current billing amount, and tax is then charged on
                // what remains. Example: 10,000 with 5% retention holds back 500 for a subtotal of
                // 9,500; 9% tax adds 855 for a grand total of 10,355.
                var retentionAmount =
                    Math.Round(
                        currentBillingAmount *
                        Billing.RetentionPercent /
                        100m,
                        2,
                        MidpointRounding.AwayFromZero);

                var subtotal =
                    currentBillingAmount -
                    retentionAmount;

                subtotal =
                    Math.Round(
                        subtotal,
                        2,
                        MidpointRounding.AwayFromZero);

                var taxAmount =
                    Math.Round(
                        subtotal *
                        Billing.TaxPercent /
                        100m,
                        2,
                        MidpointRounding.AwayFromZero);

                var grandTotal =
                    subtotal +
                    taxAmount;

                grandTotal =
                    Math.Round(
                        grandTotal,
                        2,
                        MidpointRounding.AwayFromZero);

                // Contract total minus the cumulative amount of these lines only, floored at zero.
                // Lines with no contract quantity can push cumulative past contract; for example,
                // contract 50,000 and cumulative 62,000 store 0 rather than a negative value.
                var balanceContractAmount =
                    contractAmountTotal -
                    cumulativeAmountTotal;

                if (balanceContractAmount < 0)
                {
                    balanceContractAmount = 0;
                }

                balanceContractAmount =
                    Math.Round(
                        balanceContractAmount,
                        2,
                        MidpointRounding.AwayFromZero);

                // Read inside the open transaction, just before the insert, from the highest
                // number already stored for this company and today's prefix.
                var billingNo =
                    await GenerateBillingNumberAsync(
                        con,
                        transaction,
                        companyId);

                // Status is fixed to DRAFT, InvoiceId to NULL and IsDeleted to 0. SCOPE_IDENTITY
                // returns the identity created by this INSERT in the same batch, cast to BIGINT to
                // match ExecuteScalarAsync<long>. Dates are sent without their time parts, and a
                // blank currency code falls back to the same default as the input model.
                var billingId =
                    await con.ExecuteScalarAsync<long>(
                        @"
                    INSERT INTO dbo.ProgressBillingHeaders
                    (
                        CompanyId,
                        ProjectId,
                        ProjectSiteId,
                        CustomerId,
                        BOQId,
                        ProjectProgressId,

                        BillingNo,
                        BillingDate,
                        PeriodFrom,
                        PeriodTo,

                        Status,
                        Description,
                        CurrencyCode,

                        PreviousBilledAmount,
                        CurrentBillingAmount,
                        CumulativeBilledAmount,

                        RetentionPercent,
                        RetentionAmount,

                        TaxPercent,
                        TaxAmount,

                        Subtotal,
                        GrandTotal,

                        BalanceContractAmount,

                        InvoiceId,
                        CreatedBy,
                        CreatedAt,

                        IsDeleted
                    )
                    VALUES
                    (
                        @CompanyId,
                        @ProjectId,
                        @ProjectSiteId,
                        @CustomerId,
                        @BOQId,
                        @ProjectProgressId,

                        @BillingNo,
                        @BillingDate,
                        @PeriodFrom,
                        @PeriodTo,

                        'DRAFT',
                        @Description,
                        @CurrencyCode,

                        @PreviousBilledAmount,
                        @CurrentBillingAmount,
                        @CumulativeBilledAmount,

                        @RetentionPercent,
                        @RetentionAmount,

                        @TaxPercent,
                        @TaxAmount,

                        @Subtotal,
                        @GrandTotal,

                        @BalanceContractAmount,

                        NULL,
                        @CreatedBy,
                        @CreatedAt,

                        0
                    );

                    SELECT CAST(
                        SCOPE_IDENTITY()
                        AS BIGINT
                    );
                    ",
                        new
                        {
                            CompanyId = companyId,
                            Billing.ProjectId,
                            Billing.ProjectSiteId,
                            Billing.CustomerId,
                            Billing.BOQId,
                            Billing.ProjectProgressId,
                            BillingNo = billingNo,
                            BillingDate = Billing.BillingDate.Date,
                            PeriodFrom = Billing.PeriodFrom?.Date,
                            PeriodTo = Billing.PeriodTo?.Date,
                            Billing.Description,
                            CurrencyCode =
                                string.IsNullOrWhiteSpace(
                                    Billing.CurrencyCode)
                                    ? "SGD"
                                    : Billing.CurrencyCode,

                            PreviousBilledAmount =
                                previousBilledAmount,

                            CurrentBillingAmount =
                                currentBillingAmount,

                            CumulativeBilledAmount =
                                cumulativeBilledAmount,

                            Billing.RetentionPercent,
                            RetentionAmount = retentionAmount,

                            Billing.TaxPercent,
                            TaxAmount = taxAmount,

                            Subtotal = subtotal,
                            GrandTotal = grandTotal,

                            BalanceContractAmount =
                                balanceContractAmount,

                            CreatedBy = userId,
                            CreatedAt = now
                        },
                        transaction);

                // Line numbers start at 1 and follow the order of the filtered Lines, so they stay
                // contiguous after blank rows were dropped. The post-increment in the parameter
                // object hands out 1, 2, 3 and so on.
                var lineNumber = 1;

                foreach (var line in Lines)
                {
                    // One INSERT per line inside the same transaction, so a failure on any line
                    // leaves neither the header nor earlier lines once the catch rolls back.
                    await con.ExecuteAsync(
                        @"
                    INSERT INTO dbo.ProgressBillingLines
                    (
                        ProgressBillingId,

                        BOQLineId,
                        ProjectProgressItemId,
                        ItemId,

                        LineNumber,
                        Description,
                        UnitOfMeasure,

                        ContractQuantity,
                        ContractRate,
                        ContractAmount,

                        PreviousQuantity,
                        CurrentQuantity,
                        CumulativeQuantity,

                        PreviousAmount,
                        CurrentAmount,
                        CumulativeAmount,

                        PercentageCompleted,

                        Remarks,

                        CreatedAt
                    )
                    VALUES
                    (
                        @ProgressBillingId,

                        @BOQLineId,
                        @ProjectProgressItemId,
                        @ItemId,

                        @LineNumber,
                        @Description,
                        @UnitOfMeasure,

                        @ContractQuantity,
                        @ContractRate,
                        @ContractAmount,

                        @PreviousQuantity,
                        @CurrentQuantity,
                        @CumulativeQuantity,

                        @PreviousAmount,
                        @CurrentAmount,
                        @CumulativeAmount,

                        @PercentageCompleted,

                        @Remarks,

                        @CreatedAt
                    )
                    ",
                        new
                        {
                            ProgressBillingId =
                                billingId,

                            line.BOQLineId,
                            line.ProjectProgressItemId,
                            line.ItemId,

                            LineNumber =
                                lineNumber++,

                            line.Description,
                            line.UnitOfMeasure,

                            line.ContractQuantity,
                            line.ContractRate,
                            line.ContractAmount,

                            line.PreviousQuantity,
                            line.CurrentQuantity,
                            line.CumulativeQuantity,

                            line.PreviousAmount,
                            line.CurrentAmount,
                            line.CumulativeAmount,

                            line.PercentageCompleted,

                            line.Remarks,

                            CreatedAt = now
                        },
                        transaction);
                }

                // Commits only after the header and all lines are written, then redirects to
                // Details for the new id.
                await transaction.CommitAsync();

                return RedirectToPage(
                    "Details",
                    new
                    {
                        id = billingId
                    });
            }
            catch
            {
                // Any exception after the transaction started is rolled back and rethrown, so it
                // still reaches the framework's error handling while no partial billing remains.
                await transaction.RollbackAsync();
                throw;
            }
        }

        // =====================================================
        // LOAD BOQS FOR SELECTED PROJECT (HTML BINDING)
        // =====================================================
        private async Task LoadBOQsAsync(
            long projectId)
        {
            // Cleared first so an early return leaves no stale options. A missing session company
            // or a non-positive project id returns with the list empty.
            BOQs = new List<SelectListItem>();

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue ||
                projectId <= 0)
            {
                return;
            }

            // The connection is not opened here; Dapper opens a closed connection for the query
            // and closes it again.
            await using var con =
                new SqlConnection(Connection);

            // Value is the BOQ id as text, and Text joins number, version and status as "number |
            // V<version> | status". Deleted and inactive headers are excluded, and the newest BOQ
            // date comes first, then the highest version and id.
            var items =
                await con.QueryAsync<SelectListItem>(
                    @"
            SELECT
                CAST(BOQId AS NVARCHAR(50)) AS Value,

                CONCAT(
                    BOQNumber,
                    ' | V',
                    VersionNo,
                    ' | ',
                    Status
                ) AS Text

            FROM dbo.BOQHeaders

            WHERE CompanyId = @CompanyId
              AND ProjectId = @ProjectId
              AND ISNULL(IsDeleted, 0) = 0
              AND ISNULL(IsActive, 1) = 1

            ORDER BY
                BOQDate DESC,
                VersionNo DESC,
                BOQId DESC
            ",
                    new
                    {
                        CompanyId =
                            companyId.Value,
                        ProjectId =
                            projectId
                    });

            BOQs = items.ToList();
        }
        // =============================================
        // LOAD PROGRESS FOR SELECTED PROJECT (HTML BINDING)
        // =============================================
        private async Task LoadProjectProgressAsync(
            long projectId,
            long? projectSiteId)
        {
            // Same reset and early-return rules as LoadBOQsAsync.
            ProjectProgresses = new List<SelectListItem>();

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue ||
                projectId <= 0)
            {
                return;
            }

            await using var con =
                new SqlConnection(Connection);

            // A null site id turns off the site filter through the @ProjectSiteId IS NULL branch,
            // so every progress record of the project is listed. Text shows progress number, date
            // and percentage, with '0' when the percentage is NULL.
            var items =
                await con.QueryAsync<SelectListItem>(
                    @"
            SELECT
                CAST(ProjectProgressId AS NVARCHAR(50))
                    AS Value,

                CONCAT(
                    ProgressNo,
                    ' | ',
                    CONVERT(
                        VARCHAR(10),
                        ProgressDate,
                        103
                    ),
                    ' | ',
                    ISNULL(
                        CAST(
                            OverallProgressPercent
                            AS VARCHAR(20)
                        ),
                        '0'
                    ),
                    '%'
                ) AS Text

            FROM dbo.ProjectProgress

            WHERE CompanyId = @CompanyId
              AND ProjectId = @ProjectId
              AND IsDeleted = 0

              AND (
                    @ProjectSiteId IS NULL
                    OR ProjectSiteId = @ProjectSiteId
                  )

            ORDER BY
                ProgressDate DESC,
                ProjectProgressId DESC
            ",
                    new
                    {
                        CompanyId =
                            companyId.Value,

                        ProjectId =
                            projectId,

                        ProjectSiteId =
                            projectSiteId
                    });

            ProjectProgresses =
                items.ToList();
        }

        // =====================================================
        // AJAX: GET PROJECT DETAILS
        // URL:
        // /Construction/ProgressBilling/Create?handler=ProjectDetails&projectId=123
        // =====================================================
        public async Task<IActionResult> OnGetProjectDetailsAsync(
            long projectId)
        {
            // Returns success false without a message when the session has no company or the id is
            // not positive, so callers must check the flag before reading project.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue ||
                projectId <= 0)
            {
                return new JsonResult(
                    new
                    {
                        success = false
                    });
            }

            await using var con =
                new SqlConnection(Connection);

            // The untyped QueryFirstOrDefaultAsync returns a dynamic row or null. The LEFT JOIN
            // keeps the project when its customer is missing, leaving CustomerName null.
            var project =
                await con.QueryFirstOrDefaultAsync(
                    @"
                SELECT
                    p.ProjectId,
                    p.ProjectCode,
                    p.ProjectName,
                    p.CustomerId,
                    c.CustomerName,
                    p.CurrencyCode
                FROM dbo.Projects p
                LEFT JOIN dbo.Customers c
                    ON c.CustomerId = p.CustomerId
                   AND c.CompanyId = p.CompanyId
                WHERE p.ProjectId = @ProjectId
                  AND p.CompanyId = @CompanyId
                  AND ISNULL(p.IsDeleted, 0) = 0
                ",
                    new
                    {
                        ProjectId =
                            projectId,

                        CompanyId =
                            companyId.Value
                    });

            if (project == null)
            {
                return new JsonResult(
                    new
                    {
                        success = false,
                        message = "Project not found."
                    });
            }

            // Property names are spelled out in camelCase here rather than taken from the column
            // names.
            return new JsonResult(
                new
                {
                    success = true,

                    project = new
                    {
                        projectId =
                            project.ProjectId,
                        projectCode =
                            project.ProjectCode,
                        projectName =
                            project.ProjectName,

                        customerId =
                            project.CustomerId,
                        customerName =
                            project.CustomerName,

                        currencyCode =
                            project.CurrencyCode
                    }
                });
        }

        // =====================================================
        // AJAX: GET SITES
        // URL:
        // /Construction/ProgressBilling/Create?handler=Sites&projectId=123
        // =====================================================
        public async Task<IActionResult> OnGetSitesAsync(
            long projectId)
        {
            // This handler checks the project id before the session and sends a message with each
            // failure, unlike the other JSON handlers.
            if (projectId <= 0)
            {
                return new JsonResult(new
                {
                    success = false,
                    message = "Invalid Project."
                });
            }

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue ||
                companyId.Value <= 0)
            {
                return new JsonResult(new
                {
                    success = false,
                    message = "CompanyId not found in session."
                });
            }

            await using var con =
                new SqlConnection(Connection);

            // Raw rows of the project's active, non-deleted sites, ordered by name then id; an
            // empty result still reports success.
            var sites =
                await con.QueryAsync(
                    @"
            SELECT
                ProjectSiteId,
                ProjectId,
                SiteCode,
                SiteName
            FROM dbo.ProjectSites
            WHERE CompanyId = @CompanyId
              AND ProjectId = @ProjectId
              AND ISNULL(IsDeleted, 0) = 0
              AND ISNULL(IsActive, 1) = 1
            ORDER BY
                SiteName,
                ProjectSiteId;
            ",
                    new
                    {
                        CompanyId = companyId.Value,
                        ProjectId = projectId
                    });

            return new JsonResult(new
            {
                success = true,
                sites
            });
        }

        // =====================================================
        // AJAX: GET BOQS
        // URL:
        // /Construction/ProgressBilling/Create?handler=BOQs&projectId=123
        // =====================================================
        public async Task<IActionResult> OnGetBOQsAsync(
            long projectId)
        {
            // Same filter and ordering as LoadBOQsAsync, but the rows go out as JSON with separate
            // columns instead of a joined label.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue ||
                projectId <= 0)
            {
                return new JsonResult(
                    new
                    {
                        success = false
                    });
            }

            await using var con =
                new SqlConnection(Connection);

            var boqs =
                await con.QueryAsync(
                    @"
                SELECT
                    BOQId,
                    ProjectId,
                    BOQNumber,
                    BOQDate,
                    VersionNo,
                    Status,
                    CurrencyCode
                FROM dbo.BOQHeaders
                WHERE CompanyId = @CompanyId
                  AND ProjectId = @ProjectId
                  AND ISNULL(IsDeleted, 0) = 0
                  AND ISNULL(IsActive, 1) = 1
                ORDER BY
                    BOQDate DESC,
                    VersionNo DESC,
                    BOQId DESC
                ",
                    new
                    {
                        CompanyId =
                            companyId.Value,

                        ProjectId =
                            projectId
                    });

            return new JsonResult(
                new
                {
                    success = true,
                    boqs
                });
        }

        // =====================================================
        // AJAX: GET PROGRESSES
        // URL:
        // /Construction/ProgressBilling/Create?handler=Progresses&projectId=123&projectSiteId=456
        // =====================================================
        public async Task<IActionResult> OnGetProgressesAsync(
            long projectId,
            long? projectSiteId)
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue ||
                projectId <= 0)
            {
                return new JsonResult(
                    new
                    {
                        success = false
                    });
            }

            await using var con =
                new SqlConnection(Connection);

            // Same filter as LoadProjectProgressAsync; leaving projectSiteId out of the query
            // string returns progress for every site of the project.
            var progresses =
                await con.QueryAsync(
                    @"
                SELECT
                    ProjectProgressId,
                    ProjectId,
                    ProjectSiteId,
                    ProgressNo,
                    ProgressDate,
                    OverallProgressPercent,
                    Status
                FROM dbo.ProjectProgress
                WHERE CompanyId = @CompanyId
                  AND ProjectId = @ProjectId
                  AND IsDeleted = 0
                  AND (
                        @ProjectSiteId IS NULL
                        OR ProjectSiteId = @ProjectSiteId
                      )
                ORDER BY
                    ProgressDate DESC,
                    ProjectProgressId DESC
                ",
                    new
                    {
                        CompanyId =
                            companyId.Value,

                        ProjectId =
                            projectId,

                        ProjectSiteId =
                            projectSiteId
                    });

            return new JsonResult(
                new
                {
                    success = true,
                    progresses
                });
        }

        // =====================================================
        // AJAX: GET BOQ LINES
        // URL:
        // /Construction/ProgressBilling/Create?handler=BOQLines&boqId=123
        // =====================================================
        public async Task<IActionResult> OnGetBOQLinesAsync(
            long boqId,
            long? projectId)
        {
            // projectId is optional; when it is null, the BOQ is matched by id and company only.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue ||
                boqId <= 0)
            {
                return new JsonResult(
                    new
                    {
                        success = false
                    });
            }

            await using var con =
                new SqlConnection(Connection);

            // The aliases match ProgressBillingLineInput's property names. PreviousQuantity sums
            // CurrentQuantity from every billing line for each BOQ line across the company's
            // non-deleted, non-cancelled headers, drafts included. Example: billings of 30 and 25
            // plus a cancelled one of 10 give 55.
            var lines =
                await con.QueryAsync(
                    @"
            SELECT
                bl.BOQLineId,
                bl.ItemId,
                bl.LineNumber,
                bl.Description,
                bl.UnitOfMeasure,
                bl.Quantity AS ContractQuantity,
                bl.UnitRate AS ContractRate,

                ISNULL(
                    (
                        SELECT SUM(
                            pbl.CurrentQuantity
                        )
                        FROM dbo.ProgressBillingLines pbl
                        INNER JOIN dbo.ProgressBillingHeaders pbh
                            ON pbh.ProgressBillingId =
                               pbl.ProgressBillingId

                        WHERE pbl.BOQLineId =
                              bl.BOQLineId

                          AND pbh.CompanyId =
                              @CompanyId

                          AND pbh.IsDeleted = 0

                          AND pbh.Status <> 'CANCELLED'
                    ),
                    0
                ) AS PreviousQuantity

            FROM dbo.BOQLines bl

            INNER JOIN dbo.BOQHeaders bh
                ON bh.BOQId = bl.BOQId

            WHERE bl.BOQId = @BOQId
              AND bh.CompanyId = @CompanyId
              AND bh.IsDeleted = 0
              AND (
                    @ProjectId IS NULL
                    OR bh.ProjectId = @ProjectId
                  )

            ORDER BY
                bl.LineNumber
            ",
                    new
                    {
                        CompanyId =
                            companyId.Value,
                        BOQId =
                            boqId,
                        ProjectId =
                            projectId
                    });

            return new JsonResult(
                new
                {
                    success = true,
                    lines
                });
        }

        // =====================================================
        // AJAX: GET PROJECT PROGRESS DETAILS
        // URL:
        // /Construction/ProgressBilling/Create?handler=ProjectProgress&projectProgressId=123
        // =====================================================
        public async Task<IActionResult> OnGetProjectProgressAsync(
            long projectProgressId)
        {
            // Returns success false with no message both for a bad request and for a record that
            // is missing, deleted or in another company.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue ||
                projectProgressId <= 0)
            {
                return new JsonResult(
                    new { success = false });
            }

            await using var con =
                new SqlConnection(Connection);

            var progress =
                await con.QueryFirstOrDefaultAsync(
                    @"
            SELECT
                ProjectProgressId,
                ProjectId,
                ProjectSiteId,
                ProgressNo,
                ProgressDate,
                OverallProgressPercent,
                Status,
                Remarks
            FROM dbo.ProjectProgress
            WHERE ProjectProgressId = @ProjectProgressId
              AND CompanyId = @CompanyId
              AND IsDeleted = 0
            ",
                    new
                    {
                        ProjectProgressId = projectProgressId,
                        CompanyId = companyId.Value
                    });

            if (progress == null)
            {
                return new JsonResult(
                    new { success = false });
            }

            return new JsonResult(
                new
                {
                    success = true,
                    progress

                });
        }
        // =====================
        // LOAD SHARED PAGE DATA
        // =====================
        private async Task LoadDataAsync()
        {
            // Reads the company from session. When none is set, it returns early and leaves every
            // list as it was, which on a new request means empty.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue)
            {
                return;
            }

            await using var con =
                new SqlConnection(Connection);

            // Projects are listed newest id first with the name as text; customers below are
            // sorted by name.
            var projects =
                await con.QueryAsync<SelectListItem>(
                    @"
                    SELECT
                        CAST(ProjectId AS NVARCHAR(50))
                            AS Value,

                        ProjectName
                            AS Text

                    FROM dbo.Projects

                    WHERE CompanyId = @CompanyId

                    ORDER BY ProjectId desc
                    ",
                    new
                    {
                        CompanyId =
                            companyId.Value
                    });

            Projects =
                projects.ToList();

            var customers =
                await con.QueryAsync<SelectListItem>(
                    @"
                    SELECT
                        CAST(CustomerId AS NVARCHAR(50))
                            AS Value,

                        CustomerName
                            AS Text

                    FROM dbo.Customers

                    WHERE CompanyId = @CompanyId

                    ORDER BY CustomerName
                    ",
                    new
                    {
                        CompanyId =
                            companyId.Value
                    });

            Customers =
                customers.ToList();

            // Sites, BOQs and progress are cleared here, so a form redisplayed after a failed POST
            // starts with none. These options come per project from the JSON handlers, not from
            // this method.
            Sites =
                new List<SelectListItem>();

            BOQs =
                new List<SelectListItem>();
            ProjectProgresses =
                new List<SelectListItem>();
        }

        // =====================================================
        // GENERATE BILLING NUMBER
        // Format: PB-YYYYMMDD-0001
        // =====================================================
        private async Task<string>
            GenerateBillingNumberAsync(
                SqlConnection con,
                System.Data.IDbTransaction transaction,
                long companyId)
        {
            // The prefix uses the server's local date from DateTime.Today, while CreatedAt is UTC,
            // so near midnight the two can fall on different days.
            var prefix =
                $"PB-{DateTime.Today:yyyyMMdd}-";

            // Takes the last four characters of each matching number, converts them with TRY_CAST
            // so a non-numeric tail yields NULL instead of an error, and keeps the highest. The
            // LIKE matches only this company's numbers with today's prefix, so numbering restarts
            // per company and per day.
            var lastNo =
                await con.ExecuteScalarAsync<int?>(
                    @"
                SELECT MAX(
                    TRY_CAST(
                        RIGHT(BillingNo, 4)
                        AS INT
                    )
                )
                FROM dbo.ProgressBillingHeaders

                WHERE CompanyId = @CompanyId

                  AND BillingNo LIKE
                      @Prefix + '%'
                ",
                    new
                    {
                        CompanyId =
                            companyId,

                        Prefix =
                            prefix
                    },
                    transaction);

            // With no numbers yet, MAX is NULL and numbering starts at 1. The 0000 format pads to
            // four digits, so a highest of 7 gives 0008.
            var nextNo =
                (lastNo ?? 0) + 1;

            return
                $"{prefix}{nextNo:0000}";
        }

        // =====================================================
        // INPUT MODEL
        // =====================================================
        public class ProgressBillingHeaderInput
        {
            /// <summary>
            /// 0 means not chosen; OnPostAsync rejects any value not above zero.
            /// </summary>
            public long ProjectId { get; set; }

            /// <summary>
            /// Nullable because it may be posted empty and then derived from ProjectProgressId on
            /// save.
            /// </summary>
            public long? ProjectSiteId { get; set; }

            public long CustomerId { get; set; }

            /// <summary>
            /// Optional; checked against project and company only when present.
            /// </summary>
            public long? BOQId { get; set; }

            /// <summary>
            /// When positive, its site replaces ProjectSiteId on save.
            /// </summary>
            public long? ProjectProgressId { get; set; }

            /// <summary>
            /// Defaults to today, so a date that is not posted still passes validation.
            /// </summary>
            public DateTime BillingDate { get; set; }
                = DateTime.Today;

            public DateTime? PeriodFrom { get; set; }

            public DateTime? PeriodTo { get; set; }

            public string? Description { get; set; }

            /// <summary>
            /// Default code, also used on save when the posted value is blank.
            /// </summary>
            public string CurrencyCode { get; set; }
                = "SGD";

            /// <summary>
            /// Stored as a percentage, such as 5 for five percent, and divided by 100 when applied;
            /// validation limits it to 0 through 99.99 with two decimals.
            /// </summary>
            public decimal RetentionPercent { get; set; }

            public decimal TaxPercent { get; set; }
        }

        // =====================================================
        // LINE INPUT MODEL
        // =====================================================
        public class ProgressBillingLineInput
        {
            /// <summary>
            /// Optional link to a BOQ line; when set, the id must exist under a BOQ header of the
            /// company.
            /// </summary>
            public long? BOQLineId { get; set; }

            public long? ProjectProgressItemId { get; set; }

            public long? ItemId { get; set; }

            /// <summary>
            /// Defaults to empty text, so a row without a description reads as blank in the filter
            /// and the required check.
            /// </summary>
            public string Description { get; set; }
                = "";

            public string? UnitOfMeasure { get; set; }

            /// <summary>
            /// Zero means no limit for the cumulative-quantity check.
            /// </summary>
            public decimal ContractQuantity { get; set; }

            public decimal ContractRate { get; set; }

            /// <summary>
            /// Computed on save as contract quantity times rate, rounded to two places; a posted
            /// value is overwritten.
            /// </summary>
            public decimal ContractAmount { get; set; }

            /// <summary>
            /// Taken as posted and limited, together with CurrentQuantity, by the contract
            /// quantity; the BOQ lines handler returns a figure under the same name.
            /// </summary>
            public decimal PreviousQuantity { get; set; }

            public decimal CurrentQuantity { get; set; }

            /// <summary>
            /// Computed on save, like the amount fields around it.
            /// </summary>
            public decimal CumulativeQuantity { get; set; }

            public decimal PreviousAmount { get; set; }

            public decimal CurrentAmount { get; set; }

            public decimal CumulativeAmount { get; set; }

            /// <summary>
            /// Computed on save from cumulative and contract quantity and rounded to two places.
            /// </summary>
            public decimal PercentageCompleted { get; set; }

            public string? Remarks { get; set; }
        }
    }
}
