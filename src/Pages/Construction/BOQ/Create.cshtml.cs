/*
 * Razor page model that creates a bill of quantities (BOQ) for a project owned by the signed-in
 * user's company. GET checks the BOQ_CREATE permission, fills the project and item pick-lists,
 * resolves a currency and the company's current tax rate, and seeds one starter line dated to the
 * session's local day. POST repeats the permission check and validates the header. It checks each
 * line against the database, recomputes line amounts with the company tax rate, then writes the
 * header and all lines in one transaction before auditing and redirecting. Company and user ids
 * come from claims, and project and item lookups are filtered by the company id.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Claims;

namespace TalriVan.Pages.Construction.BOQ;

/// <summary>
/// Holds both the form's bound input and the lists and tax values the page displays; a new instance
/// serves each request.
/// </summary>
public class CreateModel : PageModel
{
    private readonly IConfiguration _config;
    private readonly LoggingService _logger;
    private readonly PermissionService _permissionService;

    public CreateModel(
        IConfiguration config,
        LoggingService logger,
        PermissionService permissionService)
    {
        _config = config;
        _logger = logger;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Read on every use, so a missing B2BDB entry makes the handler throw before any query runs.
    /// </summary>
    private string Connection =>
        _config.GetConnectionString("B2BDB")
        ?? throw new InvalidOperationException("B2BDB connection string is not configured.");

    /// <summary>
    /// The CompanyId claim scopes every project and item query; a missing or blank claim throws,
    /// and a non-numeric value makes long.Parse throw FormatException.
    /// </summary>
    private long GetCompanyId()
    {
        var claim = User.FindFirst("CompanyId");

        if (claim == null || string.IsNullOrWhiteSpace(claim.Value))
            throw new InvalidOperationException("CompanyId claim was not found.");

        return long.Parse(claim.Value);
    }

    /// <summary>
    /// Taken from the NameIdentifier claim and stored as CreatedBy on the header and every line;
    /// the same missing-claim and parse rules apply.
    /// </summary>
    private long GetUserId()
    {
        var claim = User.FindFirst(ClaimTypes.NameIdentifier);

        if (claim == null || string.IsNullOrWhiteSpace(claim.Value))
            throw new InvalidOperationException("UserId claim was not found.");

        return long.Parse(claim.Value);
    }

    [BindProperty]
    public long ProjectId { get; set; }

    /// <summary>
    /// Defaults to 1; POST accepts only 1 through 99999.
    /// </summary>
    [BindProperty]
    public int VersionNo { get; set; } = 1;

    [BindProperty]
    public DateTime BOQDate { get; set; }

    /// <summary>
    /// The 500-character limit is enforced by model validation, so it shows up in
    /// ModelState.IsValid without an explicit check.
    /// </summary>
    [BindProperty]
    [StringLength(500, ErrorMessage = "Description cannot exceed 500 characters.")]
    public string? Description { get; set; }

    [BindProperty]
    public string CurrencyCode { get; set; } = "";

    [BindProperty]
    public string? Notes { get; set; }

    /// <summary>
    /// Not bound from the form; each request refills these from the company tax lookup, so a posted
    /// rate can never override them.
    /// </summary>
    public long? TaxId { get; set; }
    public string TaxName { get; set; } = "";
    public decimal TaxPercent { get; set; }

    /// <summary>
    /// Set only in POST, after every line has passed validation, as sums of the rounded line
    /// values.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal GrandTotal { get; set; }

    /// <summary>
    /// Not bound, so they are empty after a post until LoadProjects and LoadItems refill them for
    /// redisplay.
    /// </summary>
    public List<ProjectVM> Projects { get; set; } = new();
    public List<ItemVM> Items { get; set; } = new();

    /// <summary>
    /// Bound from indexed form fields; the Lines[i] keys used in the validation errors match these
    /// indexes.
    /// </summary>
    [BindProperty]
    public List<BOQLineInput> Lines { get; set; } = new();

    public async Task<IActionResult> OnGetAsync()
    {
        var hasPermission = await _permissionService.HasPermission(
            HttpContext,
            "BOQ_CREATE"
        );

        if (!hasPermission)
            return RedirectToPage("/AccessDenied");

        // The connection is never opened here; Dapper opens and closes a closed connection around
        // each query.
        using var con = new SqlConnection(Connection);

        var companyId = GetCompanyId();

        // Falls back to UTC when the session has no zone; FindSystemTimeZoneById throws if the
        // stored id is unknown.
        var timeZoneId = HttpContext.Session.GetString("TimeZoneId") ?? "UTC";

        var tz = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

        // Converts the current instant to the zone's calendar date, e.g. 23:30 UTC in a +08:00
        // zone gives the next day.
        BOQDate = TimeZoneInfo
            .ConvertTimeFromUtc(DateTime.UtcNow, tz)
            .Date;

        await LoadProjects(con, companyId);
        await LoadItems(con, companyId);

        CurrencyCode = await GetCompanyCurrency(con, companyId);

        await LoadCompanyTax(con, companyId);

        // Properties marked BindProperty are not bound on GET by default, so this normally seeds
        // one line with quantity 1 at the company tax rate.
        if (Lines.Count == 0)
        {
            Lines.Add(new BOQLineInput
            {
                LineNumber = 1,
                Quantity = 1,
                TaxPercent = TaxPercent
            });
        }

        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var hasPermission = await _permissionService.HasPermission(
            HttpContext,
            "BOQ_CREATE"
        );

        if (!hasPermission)
            return RedirectToPage("/AccessDenied");

        using var con = new SqlConnection(Connection);
        // Opened explicitly because BeginTransaction further down needs an open connection.
        await con.OpenAsync();

        var companyId = GetCompanyId();
        var userId = GetUserId();


        if (ProjectId <= 0)
            ModelState.AddModelError("ProjectId", "Project is required.");

        // A missing date defaults to today's UTC date, not the session-zone date that GET shows.
        if (BOQDate == default)
            BOQDate = DateTime.UtcNow.Date;

        if (VersionNo <= 0)
            ModelState.AddModelError("VersionNo", "Version must be greater than 0.");

        if (VersionNo > 99999)
            ModelState.AddModelError("VersionNo", "Version cannot exceed 5 digits.");

        // Validation keeps going after this so every error is collected in one pass; the line loop
        // below is guarded against null separately.
        if (Lines == null || Lines.Count == 0)
            ModelState.AddModelError("", "At least one BOQ item is required.");

        // Re-reads the posted project so that only a non-deleted project of this company with
        // status PLANNING or ACTIVE, in any letter case, is accepted.
        var project = await con.QueryFirstOrDefaultAsync<ProjectVM>(@"

                    SELECT
                        p.ProjectId,
                        p.ProjectCode,
                        p.ProjectName,
                        p.CurrencyCode,
                        p.CompanyId

                    FROM dbo.Projects p

                    WHERE
                        p.ProjectId = @ProjectId
                        AND p.CompanyId = @CompanyId
                        AND ISNULL(p.IsDeleted, 0) = 0
  AND UPPER(ISNULL(p.Status, '')) IN ('PLANNING', 'ACTIVE')

                ",
            new
            {
                ProjectId = ProjectId,
                CompanyId = companyId
            });
        if (project == null)
            ModelState.AddModelError("ProjectId", "Selected project is not available for BOQ creation. Only Planning or Active projects can be used.");

        if (project != null)
        {
            // The project's own currency takes precedence; a blank one falls back to the company's
            // country currency.
            CurrencyCode = string.IsNullOrWhiteSpace(project.CurrencyCode)
                ? await GetCompanyCurrency(con, companyId)
                : project.CurrencyCode;
        }

        var tax = await GetCompanyTax(con, companyId);

        TaxId = tax?.TaxId;
        TaxName = tax?.TaxName ?? "";
        TaxPercent = tax?.TaxPercent ?? 0;

        if (Lines != null)
        {
            // Errors are keyed by zero-based index so each one sits beside its row, while messages
            // show the one-based line number.
            for (int i = 0; i < Lines.Count; i++)
            {
                var line = Lines[i];

                if (line.ItemId <= 0)
                {
                    ModelState.AddModelError(
                        $"Lines[{i}].ItemId",
                        $"Item is required for line {i + 1}."
                    );
                }
                else
                {
                    // Per-line lookup that repeats the LoadItems filter: the item must belong to
                    // the company, not be deleted, and be active, with a null IsActive counted as
                    // active.
                    var item = await con.QueryFirstOrDefaultAsync<ItemVM>(@"
                    SELECT
                        i.ItemId,
                        i.SKU,
                        i.ItemName,
                        i.Description,
                        i.UnitOfMeasure,
                        ISNULL(i.DefaultPrice, 0) AS DefaultPrice,
                        ISNULL(i.TaxPercent, 0) AS TaxPercent,
                        i.CategoryId,
                        ISNULL(c.CategoryName, '') AS CategoryName
                    FROM dbo.Items i
                    LEFT JOIN dbo.Categories c
                        ON c.CategoryId = i.CategoryId
                        AND c.CompanyId = i.CompanyId
                    WHERE
                        i.ItemId = @ItemId
                        AND i.CompanyId = @CompanyId
                        AND ISNULL(i.IsDeleted, 0) = 0
                        AND ISNULL(i.IsActive, 1) = 1
                    ",
                        new
                        {
                            ItemId = line.ItemId,
                            CompanyId = companyId
                        });

                    if (item == null)
                    {
                        ModelState.AddModelError(
                            $"Lines[{i}].ItemId",
                            $"Selected item was not found for line {i + 1}."
                        );
                    }
                    else
                    {
                        // Item code and unit are always taken from the stored item, not the form;
                        // a blank SKU becomes null and a blank unit becomes "Nos".
                        line.ItemCode = !string.IsNullOrWhiteSpace(item.SKU)
                            ? item.SKU
                            : null;

                        line.UnitOfMeasure = !string.IsNullOrWhiteSpace(item.UnitOfMeasure)
                            ? item.UnitOfMeasure
                            : "Nos";

                        // A description the user typed is kept; otherwise the item's description,
                        // or failing that its name, is used after trimming.
                        if (string.IsNullOrWhiteSpace(line.Description))
                        {
                            line.Description = !string.IsNullOrWhiteSpace(item.Description)
                                ? item.Description.Trim()
                                : item.ItemName.Trim();
                        }

                        // Only reached with a blank value when the item's description and name are
                        // both blank.
                        if (string.IsNullOrWhiteSpace(line.Description))
                        {
                            ModelState.AddModelError(
                                $"Lines[{i}].Description",
                                $"Description is required for line {i + 1}."
                            );
                        }
                    }
                }

                // Checked after the default is filled in, because an item's stored description can
                // itself exceed 200 characters.
                if (!string.IsNullOrWhiteSpace(line.Description) &&
                    line.Description.Length > 200)
                {
                    ModelState.AddModelError(
                        $"Lines[{i}].Description",
                        $"BOQ line description cannot exceed 200 characters for line {i + 1}."
                    );
                }

                if (line.ItemId > 0)
                {
                    var duplicateCount = Lines.Count(x => x.ItemId == line.ItemId);

                    if (duplicateCount > 1)
                    {
                        ModelState.AddModelError(
                            $"Lines[{i}].ItemId",
                            $"Item cannot be added more than once in the same BOQ (line {i + 1})."
                        );
                    }
                }

                if (line.Quantity <= 0)
                {
                    ModelState.AddModelError(
                        $"Lines[{i}].Quantity",
                        $"Quantity must be greater than 0 for line {i + 1}."
                    );
                }

                if (line.Quantity > 999999.99m)
                {
                    ModelState.AddModelError(
                        $"Lines[{i}].Quantity",
                        $"Quantity cannot exceed 999999.99 for line {i + 1}."
                    );
                }

                // Rejects quantities with more than two decimals, e.g. 1.005 rounds to 1.00, which
                // differs, so the line fails.
                if (decimal.Round(line.Quantity, 2) != line.Quantity)
                {
                    ModelState.AddModelError(
                        $"Lines[{i}].Quantity",
                        $"Quantity can have a maximum of 2 decimal places for line {i + 1}."
                    );
                }

                // A zero rate is allowed; only negative rates are rejected.
                if (line.UnitRate < 0)
                {
                    ModelState.AddModelError(
                        $"Lines[{i}].UnitRate",
                        $"Unit rate cannot be negative for line {i + 1}."
                    );
                }

                // Every line uses the company rate; the item's own TaxPercent column is not
                // consulted here.
                line.TaxPercent = TaxPercent;
                // Each step rounds to 2 places, e.g. 2.5 × 10.333 = 25.8325 gives 25.83, 9% tax
                // gives 2.3247 and so 2.32, and the line total is 28.15.
                line.Amount = Math.Round(line.Quantity * line.UnitRate, 2);
                line.TaxAmount = Math.Round(line.Amount * line.TaxPercent / 100m, 2);
                line.LineTotal = Math.Round(line.Amount + line.TaxAmount, 2);
                // Lines are renumbered by position, so posted numbers are ignored and gaps from
                // deleted rows close up.
                line.LineNumber = i + 1;
            }
        }

        // The computed line values stay on the model, so the redisplayed page shows recalculated
        // amounts next to the errors.
        if (!ModelState.IsValid)
        {
            await LoadProjects(con, companyId);
            await LoadItems(con, companyId);
            return Page();
        }

        // Summing already-rounded line values keeps GrandTotal exactly equal to Subtotal plus
        // TaxAmount.
        Subtotal = Lines.Sum(x => x.Amount);
        TaxAmount = Lines.Sum(x => x.TaxAmount);
        GrandTotal = Lines.Sum(x => x.LineTotal);

        // Header and lines are written together or not at all; every command below passes this
        // transaction.
        using var transaction = con.BeginTransaction();

        try
        {
            // Takes the next number from the Seq_BOQ sequence; a SQL Server sequence value is not
            // returned when a transaction rolls back.
            var boqNoNext = await con.ExecuteScalarAsync<int>(@"
                        SELECT NEXT VALUE FOR Seq_BOQ
                        ",
                            null,
                            transaction
);

            // Zero-pads to nine digits, e.g. 42 becomes BOQ-000000042.
            var boqNumber = $"BOQ-{boqNoNext:000000000}";

            // OUTPUT INSERTED.BOQId hands back the new identity in the same round trip; new
            // headers start as DRAFT and active.
            var boqId = await con.ExecuteScalarAsync<long>(@"

                        INSERT INTO dbo.BOQHeaders
                        (
                            CompanyId,
                            ProjectId,
                            BOQNumber,
                            BOQDate,
                            VersionNo,
                            Status,
                            Description,
                            CurrencyCode,
                            Subtotal,
                            TaxAmount,
                            GrandTotal,
                            Notes,
                            IsActive,
                            IsDeleted,
                            CreatedBy,
                            CreatedAt
                        )

                        OUTPUT INSERTED.BOQId

                        VALUES
                        (
                            @CompanyId,
                            @ProjectId,
                            @BOQNumber,
                            @BOQDate,
                            @VersionNo,
                            'DRAFT',
                            @Description,
                            @CurrencyCode,
                            @Subtotal,
                            @TaxAmount,
                            @GrandTotal,
                            @Notes,
                            1,
                            0,
                            @CreatedBy,
                            SYSUTCDATETIME()
                        )

                        ",
                    new
                    {
                        CompanyId = companyId,
                        ProjectId = ProjectId,
                        BOQNumber = boqNumber,
                        BOQDate = BOQDate.Date,
                        VersionNo = VersionNo,
                        Description = Description,
                        CurrencyCode = CurrencyCode,
                        Subtotal = Subtotal,
                        TaxAmount = TaxAmount,
                        GrandTotal = GrandTotal,
                        Notes = Notes,
                        CreatedBy = userId
                    },
                    transaction
                );

            // One insert per line, in LineNumber order, all sharing the header id; line amounts
            // are not written to this table.
            foreach (var line in Lines)
            {
                await con.ExecuteAsync(@"

    INSERT INTO dbo.BOQLines
    (
        BOQId,
        ItemId,
        LineNumber,
        SectionName,
        ItemCode,
        Description,
        UnitOfMeasure,
        Quantity,
        UnitRate,
        TaxPercent,
        Notes,
        CreatedBy,
        CreatedAt
    )

    VALUES
    (
        @BOQId,
        @ItemId,
        @LineNumber,
        @SectionName,
        @ItemCode,
        @Description,
        @UnitOfMeasure,
        @Quantity,
        @UnitRate,
        @TaxPercent,
        @Notes,
        @CreatedBy,
        SYSUTCDATETIME()
    )

    ",
                            new
                            {
                                BOQId = boqId,
                                ItemId = line.ItemId,
                                LineNumber = line.LineNumber,
                                SectionName = line.SectionName,
                                ItemCode = line.ItemCode,
                                Description = string.IsNullOrWhiteSpace(line.Description)
                                    ? "BOQ Item"
                                    : line.Description.Trim(),
                                UnitOfMeasure = line.UnitOfMeasure,
                                Quantity = line.Quantity,
                                UnitRate = line.UnitRate,
                                TaxPercent = line.TaxPercent,
                                Notes = line.Notes,
                                CreatedBy = userId
                            },
                            transaction
                        );
            }

            // The audit entry is written after commit, outside the transaction.
            transaction.Commit();

            await _logger.LogAudit(
                companyId,
                userId,
                "CREATE",
                "BOQ",
                boqId,
                $"BOQ '{boqNumber}' created for project {project?.ProjectCode}"
            );

            // Redirecting after a successful post keeps a browser refresh from resubmitting the
            // form.
            return RedirectToPage("/Construction/BOQ/Index");
        }
        catch
        {
            // Undoes the header and any inserted lines, then rethrows so the original error
            // propagates unchanged.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Uses the same company, deletion and status filter as the POST project check, newest project
    /// first.
    /// </summary>
    private async Task LoadProjects(SqlConnection con, long companyId)
    {
        var projects = await con.QueryAsync<ProjectVM>(@"

                    SELECT
                        p.ProjectId,
                        p.ProjectCode,
                        p.ProjectName,
                        p.CurrencyCode,
                        p.CompanyId

                    FROM dbo.Projects p

                    WHERE
                        p.CompanyId = @CompanyId
                        AND ISNULL(p.IsDeleted, 0) = 0
    AND UPPER(ISNULL(p.Status, '')) IN ('PLANNING', 'ACTIVE')

                    ORDER BY
                        p.ProjectId DESC

                    ",
            new
            {
                CompanyId = companyId
            });

        Projects = projects.AsList();
    }

    /// <summary>
    /// Active, non-deleted items of the company with their category name, ordered by name; a
    /// missing category gives an empty name.
    /// </summary>
    private async Task LoadItems(SqlConnection con, long companyId)
    {
        var items = await con.QueryAsync<ItemVM>(@"
        SELECT
            i.ItemId,
            i.SKU,
            i.ItemName,
            i.Description,
            i.UnitOfMeasure,
            ISNULL(i.DefaultPrice, 0) AS DefaultPrice,
            ISNULL(i.TaxPercent, 0) AS TaxPercent,
            i.CategoryId,
            ISNULL(c.CategoryName, '') AS CategoryName

        FROM dbo.Items i

        LEFT JOIN dbo.Categories c
            ON c.CategoryId = i.CategoryId
            AND c.CompanyId = i.CompanyId

        WHERE
            i.CompanyId = @CompanyId
            AND ISNULL(i.IsDeleted, 0) = 0
            AND ISNULL(i.IsActive, 1) = 1

        ORDER BY
            i.ItemName;
    ",
            new
            {
                CompanyId = companyId
            });

        Items = items.AsList();
    }

    /// <summary>
    /// Treats the company's Country column as a country code; a blank value yields "SGD". Otherwise
    /// it returns the alphabetically first currency for that code, or null when Dapper finds no
    /// row.
    /// </summary>
    private async Task<string> GetCompanyCurrency(SqlConnection con, long companyId)
    {
        var country = await con.ExecuteScalarAsync<string?>(@"

                    SELECT Country
                    FROM dbo.Companies
                    WHERE CompanyId = @CompanyId

                    ",
            new
            {
                CompanyId = companyId
            });

        if (string.IsNullOrWhiteSpace(country))
            return "SGD";

        return await con.ExecuteScalarAsync<string?>(@"

                    SELECT TOP 1 CurrencyCode

                    FROM dbo.Currencies

                    WHERE CountryCode = @CountryCode

                    ORDER BY CurrencyCode

                    ",
            new
            {
                CountryCode = country
            });
    }

    /// <summary>
    /// Copies the company tax onto the page fields, resetting them to no tax and a 0 rate when none
    /// applies.
    /// </summary>
    private async Task LoadCompanyTax(SqlConnection con, long companyId)
    {
        var tax = await GetCompanyTax(con, companyId);

        if (tax == null)
        {
            TaxId = null;
            TaxName = "";
            TaxPercent = 0;
            return;
        }

        TaxId = tax.TaxId;
        TaxName = tax.TaxName ?? "";
        TaxPercent = tax.TaxPercent;
    }

    /// <summary>
    /// Turns the company's country code into a country name through Countries, then picks the
    /// active tax whose start and optional end bracket the current UTC time. The latest start date
    /// wins, and the result is null when the company has no country or no such tax exists.
    /// </summary>
    private async Task<TaxVM?> GetCompanyTax(SqlConnection con, long companyId)
    {
        var country = await con.ExecuteScalarAsync<string?>(@"

                    SELECT Country

                    FROM dbo.Companies

                    WHERE CompanyId = @CompanyId

                    ",
            new
            {
                CompanyId = companyId
            });

        if (string.IsNullOrWhiteSpace(country))
            return null;

        return await con.QueryFirstOrDefaultAsync<TaxVM>(@"

                    SELECT TOP 1

                        t.TaxId,

                        t.TaxName,

                        t.TaxPercent

                    FROM dbo.Taxes t

                    INNER JOIN dbo.Countries c

                        ON t.Country =
                           c.CountryName

                    WHERE

                        c.CountryCode =
                            @CountryCode

                        AND t.IsActive = 1

                        AND SYSUTCDATETIME()
                            >= t.StartDate

                        AND
                        (
                            t.EndDate IS NULL

                            OR

                            SYSUTCDATETIME()
                                <= t.EndDate
                        )

                    ORDER BY
                        t.StartDate DESC

                    ",
            new
            {
                CountryCode = country
            });
    }
}

/// <summary>
/// Row shape shared by the project list and the single-project check in POST.
/// </summary>
public class ProjectVM
{
    public long ProjectId { get; set; }
    public string ProjectCode { get; set; } = "";
    public string ProjectName { get; set; } = "";

    /// <summary>
    /// Nullable, because a blank project currency falls back to the company currency.
    /// </summary>
    public string? CurrencyCode { get; set; }

    public long CompanyId { get; set; }
}

/// <summary>
/// Row shape for item lookups; ISNULL in the queries keeps DefaultPrice and TaxPercent from being
/// null.
/// </summary>
public class ItemVM
{
    public long ItemId { get; set; }

    public string SKU { get; set; } = "";

    public string ItemName { get; set; } = "";

    public string Description { get; set; } = "";

    public string? UnitOfMeasure { get; set; }

    public long? CategoryId { get; set; }

    public string? CategoryName { get; set; }

    public decimal DefaultPrice { get; set; }

    public decimal TaxPercent { get; set; }
}

/// <summary>
/// One posted BOQ row plus the fields POST derives for it; ItemCode, UnitOfMeasure, TaxPercent and
/// the amounts are overwritten server-side.
/// </summary>
public class BOQLineInput
{
    public long ItemId { get; set; }

    public int LineNumber { get; set; }

    public string? SectionName { get; set; }

    public string? ItemCode { get; set; }

    [StringLength(200, ErrorMessage = "BOQ line description cannot exceed 200 characters.")]
    public string? Description { get; set; }

    public string? UnitOfMeasure { get; set; }

    /// <summary>
    /// Defaults to 1 so a freshly added row starts valid.
    /// </summary>
    public decimal Quantity { get; set; } = 1;

    public decimal UnitRate { get; set; }

    /// <summary>
    /// Quantity × UnitRate rounded to 2 places; recalculated on every post.
    /// </summary>
    public decimal Amount { get; set; }

    public decimal TaxPercent { get; set; }

    public decimal TaxAmount { get; set; }

    public decimal LineTotal { get; set; }

    public string? Notes { get; set; }
}

/// <summary>
/// The single tax rate GetCompanyTax selects for a company; TaxName may be null and is mapped to an
/// empty string by callers.
/// </summary>
public class TaxVM
{
    public long TaxId { get; set; }

    public string? TaxName { get; set; }

    public decimal TaxPercent { get; set; }
}
