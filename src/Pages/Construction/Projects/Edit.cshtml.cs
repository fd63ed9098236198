/*
 * Lets a user edit a construction project that belongs to the current company. GET checks the
 * PROJECT_EDIT permission and reads the company's country and time zone. It then loads the
 * non-deleted project for that company and fills the customer and project-manager drop-downs. POST
 * repeats the permission and company lookups and reloads the drop-downs so the page can be shown
 * again with errors. It then trims and validates the bound Project and re-checks the project,
 * customer and manager against the database. Finally it updates the row, writes an audit entry and
 * redirects to the index with a TempData message.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;

namespace TalriVan.Pages.Construction.Projects
{
    public class EditModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;
        private readonly LoggingService _logger;

        public EditModel(
            IConfiguration config,
            PermissionService permissionService,
            LoggingService logger)
        {
            _config = config;
            _permissionService = permissionService;
            _logger = logger;
        }

        /// <summary>
        /// Filled by model binding only on POST, because BindProperty does not bind GET requests by
        /// default. On GET it is replaced with the row read from dbo.Projects.
        /// </summary>
        [BindProperty]
        public ProjectInput Project { get; set; } = new();

        /// <summary>
        /// Options for the customer drop-down, rebuilt by LoadCustomers in both handlers before any
        /// Page() result.
        /// </summary>
        public List<SelectListItem> Customers { get; set; } = new();
        public List<SelectListItem> ProjectManagers { get; set; } = new();

        /// <summary>
        /// Set from dbo.Companies in both handlers. It is trimmed, and a null column becomes an
        /// empty string.
        /// </summary>
        public string CompanyCountryCode { get; set; } = "";
        public string CompanyTimeZoneId { get; set; } = "";
        /// <summary>
        /// The company's current date as yyyy-MM-dd, produced by GetCompanyToday from
        /// CompanyTimeZoneId.
        /// </summary>
        public string TodayDate { get; set; } = "";

        /// <summary>
        /// Read from configuration on every access, so each new SqlConnection looks the string up
        /// again. It throws at that point when B2BDB is absent.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException("B2BDB connection string is not configured.");

        /// <summary>
        /// Prefers the CompanyId claim and falls back to the session. For example, a claim of "42"
        /// gives 42. A missing or non-numeric claim with session value 7 gives 7. If neither is
        /// present, it throws, so every query using it fails before touching the database.
        /// </summary>
        private long CompanyId
        {
            get
            {
                var sessionCompanyId = User.FindFirst("CompanyId")?.Value;

                if (long.TryParse(sessionCompanyId, out var companyId))
                    return companyId;

                var sessionCompanyIdInt = HttpContext.Session.GetInt32("CompanyId");
                if (sessionCompanyIdInt.HasValue)
                    return sessionCompanyIdInt.Value;

                throw new InvalidOperationException("CompanyId is not available.");
            }
        }

        /// <summary>
        /// Needs a NameIdentifier claim holding a number. If the claim is absent or not numeric,
        /// reading the value or long.Parse throws.
        /// </summary>
        private long UserId =>
            long.Parse(User.FindFirst(ClaimTypes.NameIdentifier)!.Value);

        /// <summary>
        /// ProjectId is bound from the request by parameter name. The permission check comes first,
        /// so users without PROJECT_EDIT are redirected before any query runs.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long ProjectId)
        {
            var permission = await _permissionService.HasPermission(HttpContext, "PROJECT_EDIT");
            if (!permission)
            {
                return RedirectToPage("/AccessDenied");
            }

            using var con = new SqlConnection(Connection);

            // Country is aliased to CountryCode so Dapper can map it by name onto CompanySettings.
            var companySettings = await con.QueryFirstOrDefaultAsync<CompanySettings>(
                @"
                    SELECT
                                Country AS CountryCode,
                        TimeZoneId
                    FROM dbo.Companies
                    WHERE CompanyId = @CompanyId;
                ",
                new { CompanyId });

            if (companySettings == null)
            {
                TempData["Error"] = "Company settings could not be found.";
                return RedirectToPage("./Index");
            }

            CompanyCountryCode = companySettings.CountryCode?.Trim() ?? "";
            CompanyTimeZoneId = companySettings.TimeZoneId?.Trim() ?? "";
            // The date uses the company's time zone, not the server's, unless the zone is blank or
            // unknown.
            TodayDate = GetCompanyToday(CompanyTimeZoneId);

            // Filtering on CompanyId and IsDeleted means a project from another company, or a
            // deleted one, comes back null. Both cases get the same "not found" redirect.
            var project = await con.QueryFirstOrDefaultAsync<ProjectInput>(
                @"
                    SELECT
                        ProjectId,
                        ProjectCode,
                        ProjectName,
                        CustomerId,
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
                        Notes
                    FROM dbo.Projects
                    WHERE ProjectId = @ProjectId
                    AND CompanyId = @CompanyId
                    AND IsDeleted = 0;
                ",
                new
                {
                    ProjectId,
                    CompanyId
                });

            if (project == null)
            {
                TempData["Error"] = "Project not found.";
                return RedirectToPage("./Index");
            }

            Project = project;
            // The stored country and time zone are replaced with the company's values, so the form
            // always shows the company settings.
            Project.CountryCode = CompanyCountryCode;
            Project.TimeZoneId = CompanyTimeZoneId;

            // LoadCustomers reuses this connection, while LoadProjectManagers opens its own.
            await LoadCustomers(con);
            await LoadProjectManagers();

            return Page();
        }

        /// <summary>
        /// Project, including ProjectId, comes entirely from the posted form. Everything in it is
        /// re-validated here and re-checked against the database below.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            var permission = await _permissionService.HasPermission(HttpContext, "PROJECT_EDIT");
            if (!permission)
            {
                return RedirectToPage("/AccessDenied");
            }

            using var con = new SqlConnection(Connection);

            var companySettings = await con.QueryFirstOrDefaultAsync<CompanySettings>(
                @"
                    SELECT
                     Country AS CountryCode,
                        TimeZoneId
                    FROM dbo.Companies
                    WHERE CompanyId = @CompanyId;
                ",
                new { CompanyId });

            if (companySettings == null)
            {
                TempData["Error"] = "Company settings could not be found.";
                return RedirectToPage("./Index");
            }

            CompanyCountryCode = companySettings.CountryCode?.Trim() ?? "";
            CompanyTimeZoneId = companySettings.TimeZoneId?.Trim() ?? "";
            TodayDate = GetCompanyToday(CompanyTimeZoneId);

            // Loaded before validation so that every later return Page() renders with populated
            // drop-downs.
            await LoadCustomers(con);
            await LoadProjectManagers();

            // A blank name becomes "" and is caught by the required check. The optional text
            // fields below become null when blank, so they are stored as NULL. Description and
            // Notes are not trimmed.
            Project.ProjectName = Project.ProjectName?.Trim() ?? "";
            Project.ProjectType = string.IsNullOrWhiteSpace(Project.ProjectType)
                ? null
                : Project.ProjectType.Trim();
            Project.Address = string.IsNullOrWhiteSpace(Project.Address)
                ? null
                : Project.Address.Trim();
            Project.City = string.IsNullOrWhiteSpace(Project.City)
                ? null
                : Project.City.Trim();
            Project.State = string.IsNullOrWhiteSpace(Project.State)
                ? null
                : Project.State.Trim();
            Project.PostalCode = string.IsNullOrWhiteSpace(Project.PostalCode)
                ? null
                : Project.PostalCode.Trim();
            // Posted country and time zone values are discarded in favour of the company's.
            Project.CountryCode = CompanyCountryCode;
            Project.TimeZoneId = CompanyTimeZoneId;

            if (Project.ProjectId <= 0)
            {
                ModelState.AddModelError("", "Invalid project.");
            }

            // These manual limits run on trimmed values and can be tighter than the StringLength
            // attributes. Those attributes already added their own errors during binding, on the
            // untrimmed input. For example, a 60-character name passes the 100-character attribute
            // but fails here at 50.
            if (string.IsNullOrWhiteSpace(Project.ProjectName))
            {
                ModelState.AddModelError("Project.ProjectName", "Project name is required.");
            }
            else if (Project.ProjectName.Length > 50)
            {
                ModelState.AddModelError("Project.ProjectName", "Project name cannot exceed 50 characters.");
            }

            if (!string.IsNullOrWhiteSpace(Project.ProjectType) && Project.ProjectType.Length > 50)
            {
                ModelState.AddModelError("Project.ProjectType", "Project type cannot exceed 50 characters.");
            }

            if (!string.IsNullOrWhiteSpace(Project.Address) && Project.Address.Length > 100)
            {
                ModelState.AddModelError("Project.Address", "Site Address cannot exceed 100 characters.");
            }

            if (!string.IsNullOrWhiteSpace(Project.PostalCode) && Project.PostalCode.Length > 20)
            {
                ModelState.AddModelError("Project.PostalCode", "Postal Code cannot exceed 20 characters.");
            }

            if (!string.IsNullOrWhiteSpace(Project.City) && Project.City.Length > 50)
            {
                ModelState.AddModelError("Project.City", "City cannot exceed 50 characters.");
            }

            if (!string.IsNullOrWhiteSpace(Project.State) && Project.State.Length > 50)
            {
                ModelState.AddModelError("Project.State", "State cannot exceed 50 characters.");
            }

            if (!string.IsNullOrWhiteSpace(Project.Description) && Project.Description.Length > 500)
            {
                ModelState.AddModelError("Project.Description", "Description cannot exceed 500 characters.");
            }

            if (!string.IsNullOrWhiteSpace(Project.Notes) && Project.Notes.Length > 200)
            {
                ModelState.AddModelError("Project.Notes", "Internal Notes cannot exceed 200 characters.");
            }

            // All three checks can add errors for the same value. For example, 12.345 rounds to
            // 12.35, which differs, so it fails. 12.50 rounds to itself and passes.
            if (Project.EstimatedValue.HasValue)
            {
                if (Project.EstimatedValue.Value < 0)
                {
                    ModelState.AddModelError("Project.EstimatedValue", "Contract Value cannot be negative.");
                }

                if (Project.EstimatedValue.Value > 999999999.99m)
                {
                    ModelState.AddModelError("Project.EstimatedValue", "Contract Value cannot exceed 999999999.99.");
                }

                if (decimal.Round(Project.EstimatedValue.Value, 2) != Project.EstimatedValue.Value)
                {
                    ModelState.AddModelError("Project.EstimatedValue", "Contract Value can have a maximum of 2 decimal places.");
                }
            }

            // A null CustomerId is not caught here, because a lifted comparison with null is
            // false. It fails later, when the customer count query matches no row.
            if (Project.CustomerId <= 0)
            {
                ModelState.AddModelError("Project.CustomerId", "Customer is required.");
            }

            // Same company-local date as TodayDate, but kept as a DateTime for comparison.
            var today = GetCompanyTodayDate(CompanyTimeZoneId);

            // Only the start date is limited to today or earlier. For example, a start equal to
            // the company's today passes, while tomorrow fails.
            if (Project.StartDate.HasValue)
            {
                if (Project.StartDate.Value.Date > today.Date)
                {
                    ModelState.AddModelError("Project.StartDate", "Start date cannot be a future date.");
                }
            }

            // The order check runs only when both dates are given. An end date on its own may be
            // any date, including a future one.
            if (Project.StartDate.HasValue && Project.EndDate.HasValue)
            {
                if (Project.EndDate.Value.Date < Project.StartDate.Value.Date)
                {
                    ModelState.AddModelError("Project.EndDate", "End date cannot be earlier than start date.");
                }
            }

            // Matching is case-insensitive, so "active" passes and is saved as "ACTIVE" by the
            // update. A null status never matches, so it is rejected here.
            var allowedStatuses = new[] { "PLANNING", "ACTIVE", "ON_HOLD", "COMPLETED", "CANCELLED" };
            if (!allowedStatuses.Contains(Project.Status, StringComparer.OrdinalIgnoreCase))
            {
                ModelState.AddModelError("Project.Status", "Invalid project status.");
            }

            // ModelState holds both the attribute errors from binding and the manual errors added
            // above.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            // Read without the IsDeleted filter, then checked in code, so a missing row and a
            // deleted row get the same redirect. ProjectCode for the messages comes from this row,
            // not from the form.
            var existingProject = await con.QueryFirstOrDefaultAsync<ProjectExisting>(
                @"
                    SELECT
                        ProjectId,
                        ProjectCode,
                        CompanyId,
                        CurrencyCode,
                        TimeZoneId,
                        IsDeleted
                    FROM dbo.Projects
                    WHERE ProjectId = @ProjectId
                    AND CompanyId = @CompanyId;
                ",
                new
                {
                    Project.ProjectId,
                    CompanyId
                });

            if (existingProject == null || existingProject.IsDeleted)
            {
                TempData["Error"] = "Project not found.";
                return RedirectToPage("./Index");
            }

            // The customer must belong to this company and be ACTIVE, the same filter that
            // LoadCustomers uses for the drop-down.
            var validCustomer = await con.ExecuteScalarAsync<int>(
                @"
                    SELECT COUNT(1)
                    FROM dbo.Customers
                    WHERE CustomerId = @CustomerId
                    AND CompanyId = @CompanyId
                    AND Status = 'ACTIVE';
                ",
                new
                {
                    Project.CustomerId,
                    CompanyId
                });

            if (validCustomer == 0)
            {
                ModelState.AddModelError("Project.CustomerId", "Selected customer is not valid.");
                return Page();
            }

            // A project manager is optional. When one is given, it must be a user of this company,
            // with no status filter, matching LoadProjectManagers.
            if (Project.ProjectManagerId.HasValue)
            {
                var validManager = await con.ExecuteScalarAsync<int>(
                    @"
                        SELECT COUNT(1)
                        FROM dbo.Users
                        WHERE UserId = @ProjectManagerId
                        AND CompanyId = @CompanyId;
                    ",
                    new
                    {
                        Project.ProjectManagerId,
                        CompanyId
                    });

                if (validManager == 0)
                {
                    ModelState.AddModelError("Project.ProjectManagerId", "Selected project manager is not valid.");
                    return Page();
                }
            }

            // ProjectCode and CurrencyCode are not in the SET list, so they keep their stored
            // values. The CompanyId and IsDeleted conditions are repeated, so a project deleted
            // after the earlier check updates no rows.
            var rows = await con.ExecuteAsync(
                @"
                UPDATE dbo.Projects
                SET
                    CustomerId = @CustomerId,
                    ProjectName = @ProjectName,
                    ProjectType = @ProjectType,
                    StartDate = @StartDate,
                    EndDate = @EndDate,
                    Status = @Status,
                    ProjectManagerId = @ProjectManagerId,
                    Address = @Address,
                    City = @City,
                    State = @State,
                 PostalCode = @PostalCode,
CountryCode = @CountryCode,
TimeZoneId = @TimeZoneId,
EstimatedValue = @EstimatedValue,
Description = @Description,
Notes = @Notes,
UpdatedAt = SYSUTCDATETIME(),
                    UpdatedBy = @UpdatedBy
                WHERE ProjectId = @ProjectId
                AND CompanyId = @CompanyId
                AND IsDeleted = 0;
            ",
                new
                {
                    Project.ProjectId,
                    CompanyId,

                    Project.CustomerId,
                    Project.ProjectName,
                    Project.ProjectType,
                    Project.StartDate,
                    Project.EndDate,
                    Status = Project.Status.ToUpperInvariant(),
                    Project.ProjectManagerId,
                    Project.Address,
                    Project.City,
                    Project.State,
                    Project.PostalCode,
                    CountryCode = CompanyCountryCode,
                    TimeZoneId = CompanyTimeZoneId,
                    Project.EstimatedValue,
                    Project.Description,
                    Project.Notes,
                    UpdatedBy = UserId
                });


            // Zero rows means the WHERE clause matched nothing at update time, for example after a
            // concurrent delete.
            if (rows == 0)
            {
                TempData["Error"] = "Project could not be updated.";
                return RedirectToPage("./Index");
            }

            // Written only after a successful update. It uses the stored ProjectCode read before
            // the update.
            await _logger.LogAudit(
    CompanyId,
    UserId,
    "UPDATE",
    "PROJECT",
    Project.ProjectId,
    $"Project '{existingProject.ProjectCode}' updated");

            TempData["Success"] = $"Project {existingProject.ProjectCode} updated successfully.";

            return RedirectToPage("./Index");
        }
        /// <summary>
        /// Replaces Customers with this company's ACTIVE customers ordered by name. The option
        /// value is the id as a string, so the selected value binds back to Project.CustomerId.
        /// </summary>
        private async Task LoadCustomers(SqlConnection con)
        {
            var customers = await con.QueryAsync<CustomerOption>(
                @"
                    SELECT
                        CustomerId,
                        CustomerName
                    FROM dbo.Customers
                    WHERE CompanyId = @CompanyId
                    AND Status = 'ACTIVE'
                    ORDER BY CustomerName;
                ",
                new { CompanyId });

            Customers = customers.Select(x => new SelectListItem
            {
                Value = x.CustomerId.ToString(),
                Text = x.CustomerName
            }).ToList();
        }

        /// <summary>
        /// Opens a separate connection. It lists every user of the company, ordered by name, as
        /// possible project managers.
        /// </summary>
        private async Task LoadProjectManagers()
        {
            using var con = new SqlConnection(Connection);

            var users = await con.QueryAsync<UserOption>(
                @"
                    SELECT
                        UserId,
                        FullName
                    FROM dbo.Users
                    WHERE CompanyId = @CompanyId
                    ORDER BY FullName;
                ",
                new { CompanyId });

            ProjectManagers = users.Select(x => new SelectListItem
            {
                Value = x.UserId.ToString(),
                Text = x.FullName
            }).ToList();
        }

        /// <summary>
        /// Formats the company-local date as yyyy-MM-dd.
        /// </summary>
        private string GetCompanyToday(string timeZoneId)
        {
            return GetCompanyTodayDate(timeZoneId).ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Returns today's date in the named system time zone. A blank id, or any exception such as
        /// an unknown id, falls back to the server's local date.
        /// </summary>
        private DateTime GetCompanyTodayDate(string timeZoneId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(timeZoneId))
                {
                    return DateTime.Today;
                }

                var tz = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                var localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);

                return localTime.Date;
            }
            catch
            {
                return DateTime.Today;
            }
        }

        /// <summary>
        /// Serves both as the Dapper target for the GET query and as the form model bound on POST.
        /// Its column names must match the SELECT list for the GET mapping.
        /// </summary>
        public class ProjectInput
        {
            public long ProjectId { get; set; }

            public string ProjectCode { get; set; } = "";

            [Required(ErrorMessage = "Project name is required.")]
            [StringLength(100, ErrorMessage = "Project name cannot exceed 100 characters.")]
            public string ProjectName { get; set; } = "";

            /// <summary>
            /// Nullable so an unselected customer binds as null instead of failing binding.
            /// </summary>
            public long? CustomerId { get; set; }

            [StringLength(100, ErrorMessage = "Project type cannot exceed 100 characters.")]
            public string? ProjectType { get; set; }

            [StringLength(500, ErrorMessage = "Description cannot exceed 500 characters.")]
            public string? Description { get; set; }

            [DataType(DataType.Date)]
            public DateTime? StartDate { get; set; }

            [DataType(DataType.Date)]
            public DateTime? EndDate { get; set; }

            /// <summary>
            /// Defaults to PLANNING when no value is loaded or posted.
            /// </summary>
            [Required(ErrorMessage = "Project status is required.")]
            public string Status { get; set; } = "PLANNING";

            public long? ProjectManagerId { get; set; }

            [StringLength(300)]
            public string? Address { get; set; }

            [StringLength(100)]
            public string? City { get; set; }

            [StringLength(100)]
            public string? State { get; set; }

            [StringLength(30)]
            public string? PostalCode { get; set; }

            [StringLength(10)]
            public string? CountryCode { get; set; }

            [StringLength(10)]
            public string? CurrencyCode { get; set; }

            [StringLength(100)]
            public string? TimeZoneId { get; set; }

            public decimal? EstimatedValue { get; set; }

            [StringLength(200, ErrorMessage = "Internal Notes cannot exceed 200 characters.")]
            public string? Notes { get; set; }
        }

        /// <summary>
        /// Row read just before the update, to confirm the project exists for this company and to
        /// supply its code.
        /// </summary>
        private class ProjectExisting
        {
            public long ProjectId { get; set; }
            public string ProjectCode { get; set; } = "";
            public long CompanyId { get; set; }
            public string? CurrencyCode { get; set; }
            public string? TimeZoneId { get; set; }
            public bool IsDeleted { get; set; }
        }

        /// <summary>
        /// Holds the two company columns that both handlers read. CountryCode is filled through the
        /// Country alias.
        /// </summary>
        private class CompanySettings
        {
            public string? CountryCode { get; set; }
            public string? TimeZoneId { get; set; }
        }

        /// <summary>
        /// One active customer row, mapped by Dapper from LoadCustomers' query.
        /// </summary>
        public class CustomerOption
        {
            public long CustomerId { get; set; }
            public string CustomerName { get; set; } = "";
        }

        /// <summary>
        /// One company user row, mapped by Dapper from LoadProjectManagers' query.
        /// </summary>
        public class UserOption
        {
            public long UserId { get; set; }
            public string FullName { get; set; } = "";
        }
    }
}
