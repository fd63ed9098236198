/*
 * Creates a construction project for the signed-in user's company through a Razor page. The GET
 * handler checks the company claim and the PROJECT_CREATE permission, then reads the company's
 * country and time zone. It uses them to pre-fill the start date, status, country, time zone and
 * currency, and loads the customer and manager dropdowns. The POST handler repeats those checks
 * and reloads the lists. It then trims the input, overwrites the company-derived fields,
 * validates, confirms that the customer and manager belong to the company, generates the next PRJ-
 * code, inserts the row, writes an audit entry and redirects. Each handler runs all its Dapper
 * queries on one SqlConnection, and every helper reads CompanyId from the claims on each call.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace TalriVan.Pages.Construction.Projects
{
    /// <summary>
    /// Page model whose handlers both begin with the same order of guards: the company claim, then
    /// the permission, then an active company record. Only after all three pass do they touch the
    /// form data or the lists.
    /// </summary>
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string through the Connection property, which reads it
        /// afresh on every access.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Asked with the current HttpContext whether the user holds PROJECT_CREATE; a false answer
        /// sends the user to /AccessDenied.
        /// </summary>
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Used only after a successful insert, to record a CREATE audit entry against the new
        /// project id.
        /// </summary>
        private readonly LoggingService _logger;

        public CreateModel(
            IConfiguration config,
            PermissionService permissionService,
            LoggingService logger)
        {
            _config = config;
            _permissionService = permissionService;
            _logger = logger;
        }

        /// <summary>
        /// Throws instead of returning null, so a missing connection string fails the request
        /// before any SqlConnection is built.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException("B2BDB connection string is not configured.");

        /// <summary>
        /// Parsed from the "CompanyId" claim on every read. A missing or non-numeric claim yields
        /// 0, which both handlers treat as not signed in. Every query filters on this value, so
        /// rows of other companies are never listed or accepted.
        /// </summary>
        private long CompanyId
        {
            get
            {
                var claim = User.FindFirst("CompanyId")?.Value;
                return long.TryParse(claim, out var id)
                    ? id
                    : 0L;
            }
        }

        /// <summary>
        /// Read from the standard nameidentifier claim, with 0 when the claim is absent or
        /// non-numeric. The value is stored as CreatedBy and passed to the audit log.
        /// </summary>
        private long UserId
        {
            get
            {
                var claim = User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
                return long.TryParse(claim, out var id)
                    ? id
                    : 0L;
            }
        }

        /// <summary>
        /// On POST the form fields bind into this object. On GET it is filled in code so that the
        /// form opens with defaults.
        /// </summary>
        [BindProperty]
        public ProjectInput Project { get; set; } = new();

        /// <summary>
        /// Rebuilt by LoadCustomers in both handlers. Each SelectListItem holds the customer id as
        /// its value, so the chosen option binds back to Project.CustomerId.
        /// </summary>
        public List<SelectListItem> Customers { get; set; } = new();

        /// <summary>
        /// Rebuilt by LoadProjectManagers; an unselected manager leaves ProjectManagerId null,
        /// which the POST handler accepts.
        /// </summary>
        public List<SelectListItem> ProjectManagers { get; set; } = new();

        public async Task<IActionResult> OnGetAsync()
        {
            // A zero CompanyId comes from a missing claim, so the user goes to login before any
            // permission lookup or query runs.
            if (CompanyId <= 0)
                return RedirectToPage("/Login");

            if (!await _permissionService.HasPermission(HttpContext, "PROJECT_CREATE"))
                return RedirectToPage("/AccessDenied");

            using var con = new SqlConnection(Connection);

            var company = await GetCompanySettings(con);

            // A null result means the company row is missing or not ACTIVE. Both cases send the
            // user back to login.
            if (company == null)
                return RedirectToPage("/Login");

            // Defaults the start date to today as seen in the company's time zone. This matches
            // the future-date rule applied on POST.
            Project.StartDate = GetCompanyToday(company.TimeZoneId);

            Project.Status = "PLANNING";

            // A null country or time zone becomes an empty string, so the form fields never bind
            // as null.
            Project.CountryCode = company.CountryCode ?? "";
            Project.TimeZoneId = company.TimeZoneId ?? "";
            Project.CurrencyCode = await GetCompanyCurrency(con);

            await LoadCustomers(con);
            await LoadProjectManagers(con);

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            if (CompanyId <= 0)
                return RedirectToPage("/Login");

            if (!await _permissionService.HasPermission(HttpContext, "PROJECT_CREATE"))
                return RedirectToPage("/AccessDenied");

            using var con = new SqlConnection(Connection);

            var company = await GetCompanySettings(con);

            if (company == null)
                return RedirectToPage("/Login");

            // The lists are loaded before validation because every early return Page() below
            // redisplays the form, and the dropdowns need their options again.
            await LoadCustomers(con);
            await LoadProjectManagers(con);

            // =====================================================
            // SERVER-SIDE NORMALISATION
            // =====================================================

            Project.ProjectName =
                Project.ProjectName?.Trim() ?? "";

            // Optional text that is empty or only whitespace becomes null, so the insert writes
            // NULL instead of an empty string. ProjectName, just above, becomes "" instead, so
            // that the required check below still catches it.
            Project.ProjectType =
                string.IsNullOrWhiteSpace(Project.ProjectType)
                    ? null
                    : Project.ProjectType.Trim();

            Project.Address =
                string.IsNullOrWhiteSpace(Project.Address)
                    ? null
                    : Project.Address.Trim();

            Project.City =
                string.IsNullOrWhiteSpace(Project.City)
                    ? null
                    : Project.City.Trim();

            Project.State =
                string.IsNullOrWhiteSpace(Project.State)
                    ? null
                    : Project.State.Trim();

            Project.PostalCode =
                string.IsNullOrWhiteSpace(Project.PostalCode)
                    ? null
                    : Project.PostalCode.Trim();

            Project.Description =
                string.IsNullOrWhiteSpace(Project.Description)
                    ? null
                    : Project.Description.Trim();

            Project.Notes =
                string.IsNullOrWhiteSpace(Project.Notes)
                    ? null
                    : Project.Notes.Trim();

            // =====================================================
            // ENFORCE FIXED SYSTEM VALUES
            // =====================================================

            Project.CountryCode =
                company.CountryCode ?? "";

            // Like the country code above, the time zone and currency are taken from the company
            // again and whatever the form posted is discarded. The client cannot choose these
            // values.
            Project.TimeZoneId =
                company.TimeZoneId ?? "";

            Project.CurrencyCode =
                await GetCompanyCurrency(con);

            // Computed once, only for the future start date check below.
            var companyToday =
                GetCompanyToday(company.TimeZoneId);

            // =====================================================
            // VALIDATION
            // =====================================================

            if (string.IsNullOrWhiteSpace(Project.ProjectName))
            {
                // These checks apply to the trimmed values. Attribute errors recorded during
                // binding against the raw posted values also stay in ModelState.
                ModelState.AddModelError(
                    "Project.ProjectName",
                    "Project Name is required.");
            }
            else if (Project.ProjectName.Length > 50)
            {
                ModelState.AddModelError(
                    "Project.ProjectName",
                    "Project Name cannot exceed 50 characters.");
            }

            // Address and PostalCode have no manual length check here; only their StringLength
            // attributes limit them.
            if (!string.IsNullOrWhiteSpace(Project.ProjectType) &&
                Project.ProjectType.Length > 50)
            {
                ModelState.AddModelError(
                    "Project.ProjectType",
                    "Project Type cannot exceed 50 characters.");
            }

            if (!string.IsNullOrWhiteSpace(Project.City) &&
                Project.City.Length > 50)
            {
                ModelState.AddModelError(
                    "Project.City",
                    "City cannot exceed 50 characters.");
            }

            if (!string.IsNullOrWhiteSpace(Project.State) &&
                Project.State.Length > 50)
            {
                ModelState.AddModelError(
                    "Project.State",
                    "State cannot exceed 50 characters.");
            }

            if (!string.IsNullOrWhiteSpace(Project.Description) &&
                Project.Description.Length > 500)
            {
                ModelState.AddModelError(
                    "Project.Description",
                    "Description cannot exceed 500 characters.");
            }

            if (!string.IsNullOrWhiteSpace(Project.Notes) &&
                Project.Notes.Length > 200)
            {
                ModelState.AddModelError(
                    "Project.Notes",
                    "Internal Notes cannot exceed 200 characters.");
            }

            // Catches both an empty selection and a non-positive id. The database lookup further
            // down decides whether a positive id really is an active customer.
            if (!Project.CustomerId.HasValue || Project.CustomerId.Value <= 0)
            {
                ModelState.AddModelError(
                    "Project.CustomerId",
                    "Customer is required.");
            }

            // Compares date parts only. If today in the company zone is the 10th, a start date of
            // the 11th fails and the 10th passes. A missing start date is not rejected.
            if (Project.StartDate.HasValue &&
                Project.StartDate.Value.Date > companyToday)
            {
                ModelState.AddModelError(
                    "Project.StartDate",
                    "Start Date cannot be a future date.");
            }

            // Runs only when both dates are present, and an end date on the same day as the start
            // date is allowed.
            if (Project.StartDate.HasValue &&
                Project.EndDate.HasValue &&
                Project.EndDate.Value.Date < Project.StartDate.Value.Date)
            {
                ModelState.AddModelError(
                    "Project.EndDate",
                    "End date cannot be earlier than start date.");
            }

            if (Project.EstimatedValue.HasValue)
            {
                if (Project.EstimatedValue.Value < 0)
                {
                    ModelState.AddModelError(
                        "Project.EstimatedValue",
                        "Contract Value cannot be negative.");
                }

                // The upper bound keeps the value to nine integer digits with two decimals.
                if (Project.EstimatedValue.Value > 999999999.99m)
                {
                    ModelState.AddModelError(
                        "Project.EstimatedValue",
                        "Contract Value cannot exceed 999999999.99.");
                }

                // Rejects more than two decimal places by comparing the value with its own
                // rounding. For example, 12.346 rounds to 12.35, the two differ, and the value is
                // rejected; 12.30 rounds to itself and passes.
                if (decimal.Round(Project.EstimatedValue.Value, 2) !=
                    Project.EstimatedValue.Value)
                {
                    ModelState.AddModelError(
                        "Project.EstimatedValue",
                        "Contract Value can have a maximum of 2 decimal places.");
                }
            }

            var allowedStatuses =
                new[]
                {
                    "PLANNING",
                    "ACTIVE",
                    "ON_HOLD",
                    "COMPLETED",
                    "CANCELLED"
                };

            // The match ignores case, so "active" is accepted and later stored upper-cased. A null
            // status matches nothing and is rejected.
            if (!allowedStatuses.Contains(
                Project.Status,
                StringComparer.OrdinalIgnoreCase))
            {
                ModelState.AddModelError(
                    "Project.Status",
                    "Invalid project status.");
            }

            // Database ownership checks run only once every local rule has passed. Any failure
            // redisplays the form with the lists already loaded.
            if (!ModelState.IsValid)
                return Page();

            // Counts matching rows that are ACTIVE and belong to this company. The null-forgiving
            // access is sound because a null CustomerId was already rejected above.
            var validCustomer = await con.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM dbo.Customers
                    WHERE CustomerId = @CustomerId
                      AND CompanyId = @CompanyId
                      AND Status = 'ACTIVE';
                ",
                new
                {
                    CustomerId =
                        Project.CustomerId!.Value,
                    CompanyId = CompanyId
                });

            // A zero count covers an unknown id, another company's customer and an inactive
            // customer alike. They all show the same message.
            if (validCustomer == 0)
            {
                ModelState.AddModelError(
                    "Project.CustomerId",
                    "Selected customer is not valid.");
                return Page();
            }

            // A manager is optional. When one is given it must be a user of the same company, with
            // no status filter, just as in LoadProjectManagers.
            if (Project.ProjectManagerId.HasValue)
            {
                var validManager = await con.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(1)
                        FROM dbo.Users
                        WHERE UserId = @ProjectManagerId
                          AND CompanyId = @CompanyId;
                    ",
                    new
                    {
                        ProjectManagerId =
                            Project.ProjectManagerId.Value,
                        CompanyId = CompanyId
                    });

                if (validManager == 0)
                {
                    ModelState.AddModelError(
                        "Project.ProjectManagerId",
                        "Selected project manager is not valid.");
                    return Page();
                }
            }

            // =====================================================
            // SAVE
            // =====================================================

            var projectCode =
                await GenerateProjectCode(con);

            // The project code is generated immediately before this insert. OUTPUT
            // INSERTED.ProjectId returns the new key as the scalar result. IsActive and IsDeleted
            // are fixed at 1 and 0, and CreatedAt comes from the server's UTC clock.
            var newProjectId =
                await con.ExecuteScalarAsync<long>(@"

                INSERT INTO dbo.Projects
                (
                    CompanyId,
                    CustomerId,

                    ProjectCode,
                    ProjectName,
                    ProjectType,
                    Description,

                    StartDate,
                    EndDate,

                    Status,

                    ProjectManagerId,

                    Address,
                    City,
                    State,
                    PostalCode,
                    CountryCode,

                    CurrencyCode,
                    TimeZoneId,

                    EstimatedValue,
                    Notes,

                    IsActive,
                    IsDeleted,

                    CreatedAt,
                    CreatedBy
                )

                OUTPUT INSERTED.ProjectId

                VALUES
                (
                    @CompanyId,
                    @CustomerId,

                    @ProjectCode,
                    @ProjectName,
                    @ProjectType,
                    @Description,

                    @StartDate,
                    @EndDate,

                    @Status,

                    @ProjectManagerId,

                    @Address,
                    @City,
                    @State,
                    @PostalCode,
                    @CountryCode,

                    @CurrencyCode,
                    @TimeZoneId,

                    @EstimatedValue,
                    @Notes,

                    1,
                    0,

                    SYSUTCDATETIME(),
                    @CreatedBy
                );
            ",
                new
                {
                    CompanyId = CompanyId,

                    CustomerId =
                        Project.CustomerId!.Value,

                    // 🔒 AUTO-GENERATED ALWAYS
                    ProjectCode = projectCode,

                    ProjectName =
                        Project.ProjectName,

                    ProjectType =
                        Project.ProjectType,

                    Description =
                        Project.Description,

                    StartDate =
                        Project.StartDate,

                    EndDate =
                        Project.EndDate,

                    Status =
                        Project.Status.ToUpperInvariant(),

                    ProjectManagerId =
                        Project.ProjectManagerId,

                    Address =
                        Project.Address,

                    City =
                        Project.City,

                    State =
                        Project.State,

                    PostalCode =
                        Project.PostalCode,

                    CountryCode =
                        Project.CountryCode,

                    CurrencyCode =
                        Project.CurrencyCode,

                    TimeZoneId =
                        Project.TimeZoneId,

                    EstimatedValue =
                        Project.EstimatedValue,

                    Notes =
                        Project.Notes,

                    CreatedBy = UserId
                });

            // =====================================================
            // AUDIT TRAIL
            // =====================================================

            await _logger.LogAudit(
                CompanyId,
                UserId,
                "CREATE",
                "PROJECT",
                newProjectId,
                $"Project '{projectCode}' created"
                );

            // TempData keeps the message across the redirect so that the Index page can show it
            // once.
            TempData["Success"] =
                $"Project {projectCode} created successfully.";

            return RedirectToPage("./Index");
        }

        /// <summary>
        /// Receives the company's Country column through the CountryCode alias in
        /// GetCompanySettings.
        /// </summary>
        private class CompanySettings
        {
            public string? CountryCode { get; set; }
            public string? TimeZoneId { get; set; }
        }

        /// <summary>
        /// Returns null when no ACTIVE company matches the claim's CompanyId. Both handlers treat
        /// that as a reason to send the user to login.
        /// </summary>
        private async Task<CompanySettings?> GetCompanySettings(
            SqlConnection con)
        {
            return await con.QueryFirstOrDefaultAsync<CompanySettings>(@"
                SELECT TOP 1

                    Country AS CountryCode,

                    TimeZoneId

                FROM dbo.Companies

                WHERE CompanyId = @CompanyId

                  AND Status = 'ACTIVE';
            ",
                new
                {
                    CompanyId = CompanyId
                });
        }

        /// <summary>
        /// Falls back to the server's local date when the id is empty or the lookup throws, for
        /// example for an id unknown on this host. Otherwise it converts the current UTC time into
        /// the zone and keeps only the date.
        /// </summary>
        private static DateTime GetCompanyToday(string? timeZoneId)
        {
            if (string.IsNullOrWhiteSpace(timeZoneId))
                return DateTime.Today;

            try
            {
                var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                var localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
                return localTime.Date;
            }
            catch
            {
                return DateTime.Today;
            }
        }

        /// <summary>
        /// Dapper fills these properties by matching the selected column names.
        /// </summary>
        public class CustomerOption
        {
            public long CustomerId { get; set; }

            public string CustomerName { get; set; } = "";
        }

        public class UserOption
        {
            public long UserId { get; set; }

            public string FullName { get; set; } = "";
        }

        /// <summary>
        /// Only ACTIVE customers of the company, sorted by name. This is the same filter the POST
        /// handler uses to accept a selection, so every listed option can pass that check.
        /// </summary>
        private async Task LoadCustomers(SqlConnection con)
        {
            var rows = await con.QueryAsync<CustomerOption>(@"
                    SELECT
                        CustomerId,
                        CustomerName
                    FROM dbo.Customers
                    WHERE CompanyId = @CompanyId
                      AND Status = 'ACTIVE'
                    ORDER BY CustomerName;
                ",
                new
                {
                    CompanyId = CompanyId
                });

            Customers = rows.Select(x =>
                new SelectListItem
                {
                    Value = x.CustomerId.ToString(),
                    Text = x.CustomerName
                }).ToList();
        }

        /// <summary>
        /// Lists every user of the company, sorted by name, with no status filter.
        /// </summary>
        private async Task LoadProjectManagers(SqlConnection con)
        {
            var rows = await con.QueryAsync<UserOption>(@"
                    SELECT
                        UserId,
                        FullName
                    FROM dbo.Users
                    WHERE CompanyId = @CompanyId
                    ORDER BY FullName;
                ",
                new
                {
                    CompanyId = CompanyId
                });

            ProjectManagers = rows.Select(x =>
                new SelectListItem
                {
                    Value = x.UserId.ToString(),
                    Text = x.FullName
                }).ToList();
        }

        /// <summary>
        /// Joins currencies to the company's country and takes the first match. When no row matches
        /// or the value is NULL, "SGD" is returned.
        /// </summary>
        private async Task<string> GetCompanyCurrency(SqlConnection con)
        {
            var currencyCode = await con.ExecuteScalarAsync<string?>(@"
                    SELECT TOP 1
                        c.CurrencyCode

                    FROM dbo.Currencies c

                    INNER JOIN dbo.Companies co
                        ON c.CountryCode = co.Country

                    WHERE co.CompanyId = @CompanyId;
                ",
                new
                {
                    CompanyId = CompanyId
                });

            return currencyCode ?? "SGD";
        }

        /// <summary>
        /// Takes this company's PRJ- codes, strips the prefix and converts the rest with
        /// TRY_CONVERT. Codes that are not numeric turn into NULL, which MAX ignores. For example,
        /// when the highest code is PRJ-000000041, 41 + 1 gives "PRJ-000000042"; with no codes the
        /// result is PRJ-000000001, and D9 pads the number to nine digits.
        /// </summary>
        private async Task<string> GenerateProjectCode(SqlConnection con)
        {
            var lastNumber = await con.ExecuteScalarAsync<int?>(@"

                    SELECT MAX(
                        TRY_CONVERT(
                            INT,
                            REPLACE(ProjectCode, 'PRJ-', '')
                        )
                    )

                    FROM dbo.Projects

                    WHERE CompanyId = @CompanyId

                      AND ProjectCode LIKE 'PRJ-%';

                ",
                new
                {
                    CompanyId = CompanyId
                });

            var nextNumber =
                (lastNumber ?? 0) + 1;

            return $"PRJ-{nextNumber:D9}";
        }

        /// <summary>
        /// Form model whose attributes are checked during model binding. OnPostAsync then adds its
        /// own checks on the trimmed values.
        /// </summary>
        public class ProjectInput
        {
            public long? CustomerId { get; set; }

            [Required(
                ErrorMessage =
                "Project name is required.")]

            [StringLength(
                50,
                ErrorMessage =
                "Project Name cannot exceed 50 characters.")]
            public string ProjectName { get; set; } =
                "";

            [StringLength(
                50,
                ErrorMessage =
                "Project Type cannot exceed 50 characters.")]
            public string? ProjectType { get; set; }

            [StringLength(
                500,
                ErrorMessage =
                "Description cannot exceed 500 characters.")]
            public string? Description { get; set; }

            [DataType(
            DataType.Date)]
            public DateTime? StartDate { get; set; }

            [DataType(
            DataType.Date)]
            public DateTime? EndDate { get; set; }

            /// <summary>
            /// Defaults to PLANNING; the POST handler accepts only the five listed statuses.
            /// </summary>
            [Required(
                ErrorMessage =
                "Project status is required.")]
            public string Status { get; set; } =
                "PLANNING";

            public long? ProjectManagerId { get; set; }

            [StringLength(
                100,
                ErrorMessage =
                "Site Address cannot exceed 100 characters.")]
            public string? Address { get; set; }

            [StringLength(
                50,
                ErrorMessage =
                "City cannot exceed 50 characters.")]
            public string? City { get; set; }

            [StringLength(
                50,
                ErrorMessage =
                "State cannot exceed 50 characters.")]
            public string? State { get; set; }

            [StringLength(
                20,
                ErrorMessage =
                "Postal Code cannot exceed 20 characters.")]
            public string? PostalCode { get; set; }

            /// <summary>
            /// Along with CurrencyCode and TimeZoneId, any posted value here is overwritten from
            /// the company record before validation.
            /// </summary>
            [StringLength(10)]
            public string? CountryCode { get; set; }

            [StringLength(10)]
            public string? CurrencyCode { get; set; }

            [StringLength(100)]
            public string? TimeZoneId { get; set; }

            /// <summary>
            /// Carries no attributes; the sign, the upper bound and the two-decimal scale are all
            /// checked in OnPostAsync.
            /// </summary>
            public decimal? EstimatedValue
            { get; set; }

            [StringLength(
                200,
                ErrorMessage =
                "Internal Notes cannot exceed 200 characters.")]
            public string? Notes { get; set; }
        }
    }
}
