/*
 * Backs the page that creates a construction project site for the signed-in user's company. A GET
 * checks the PROJECT_VIEW permission, fills the project drop-down and seeds the status, start date
 * and company country. A POST checks PROJECT_CREATE, trims and validates the input, then runs one
 * SQL Server transaction that confirms the chosen project belongs to the company, draws a site
 * code from a sequence, checks that code is unused and inserts the row. Each path that shows the
 * page again first reloads the drop-down, because Projects is not posted back. The company and
 * user ids come from claims, and each handler opens its own connection.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Construction.ProjectSites
{
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public CreateModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Read on each access, so a missing B2BDB entry only throws when a handler builds a
        /// connection, not when the page model is constructed.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException("B2BDB connection string is not configured.");

        /// <summary>
        /// Only this property is bound from the posted form. Projects is rebuilt by
        /// LoadProjectsAsync on every path that returns the page.
        /// </summary>
        [BindProperty]
        public ProjectSiteInput ProjectSite { get; set; } = new();

        public List<SelectListItem> Projects { get; set; } = new();

        /// <summary>
        /// A missing or blank CompanyId claim throws InvalidOperationException, and a non-numeric
        /// value makes long.Parse throw FormatException. Neither handler catches these, so neither
        /// handler goes on with a company id of 0.
        /// </summary>
        private long GetCompanyId()
        {
            var claim = User.FindFirst("CompanyId");

            if (claim == null || string.IsNullOrWhiteSpace(claim.Value))
            {
                throw new InvalidOperationException("CompanyId claim was not found.");
            }

            return long.Parse(claim.Value);
        }

        /// <summary>
        /// Uses a UserId claim if there is one and otherwise the standard name-identifier claim
        /// type, with the same throw rules as GetCompanyId. OnPostAsync stores the result as
        /// CreatedBy.
        /// </summary>
        private long GetUserId()
        {
            var claim = User.FindFirst("UserId")
                        ?? User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");

            if (claim == null || string.IsNullOrWhiteSpace(claim.Value))
            {
                throw new InvalidOperationException("UserId claim was not found.");
            }

            return long.Parse(claim.Value);
        }

        /// <summary>
        /// The company id is read only after the permission check, so a user without PROJECT_VIEW
        /// is redirected even when the claim is missing.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            var perm = await _permissionService.HasPermission(HttpContext, "PROJECT_VIEW");

            if (!perm)
                return RedirectToPage("/AccessDenied");
            var companyId = GetCompanyId();

            using var con = new SqlConnection(Connection);
            await con.OpenAsync();

            // Load Projects
            await LoadProjectsAsync(con, companyId);


            // Set Default Status
            ProjectSite.Status = "PLANNING";
            // DateTime.Today is the server's local date with no time part, used only as the
            // initial form value.
            ProjectSite.StartDate = DateTime.Today;
            // Default to the company's country
            ProjectSite.CountryCode = await GetCompanyCountryAsync(con, companyId);
            return Page();
        }

        /// <summary>
        /// Permission, claims, trimming and field checks run first. The connection opens next, and
        /// the transaction covers only the ownership check, the code draw and the insert.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            var perm = await _permissionService.HasPermission(HttpContext, "PROJECT_CREATE");

            if (!perm)
                return RedirectToPage("/AccessDenied");
            var companyId = GetCompanyId();
            var userId = GetUserId();
            // ---------------------------------------------------
            // Trim string fields
            // ---------------------------------------------------
            ProjectSite.SiteName = ProjectSite.SiteName?.Trim() ?? "";
            // Optional fields stay null when absent and are only trimmed. Annotation checks
            // already ran on the posted values before this step, so a 51-character name that ends
            // in a space still fails StringLength(50).
            ProjectSite.Address = ProjectSite.Address?.Trim();

            ProjectSite.PostalCode = ProjectSite.PostalCode?.Trim();

            ProjectSite.City = ProjectSite.City?.Trim();

            ProjectSite.State = ProjectSite.State?.Trim();

            ProjectSite.ContactPerson = ProjectSite.ContactPerson?.Trim();

            ProjectSite.ContactPhone = ProjectSite.ContactPhone?.Trim();

            ProjectSite.ContactEmail = ProjectSite.ContactEmail?.Trim();

            ProjectSite.Description = ProjectSite.Description?.Trim();

            ProjectSite.Notes = ProjectSite.Notes?.Trim();

            // ---------------------------------------------------
            // Required validations
            // ---------------------------------------------------
            if (ProjectSite.ProjectId <= 0)
            {
                // A ProjectId of 0 is what binding leaves when no project was chosen or the value
                // was not numeric.
                ModelState.AddModelError(
                    "ProjectSite.ProjectId",
                    "Please select a project."
                );
            }
            // SiteName was forced to a non-null value above, so a name made only of spaces is now
            // empty and fails here.
            if (string.IsNullOrWhiteSpace(ProjectSite.SiteName))
            {
                ModelState.AddModelError(
                    "ProjectSite.SiteName",
                    "Site name is required."
                );
            }
            if (string.IsNullOrWhiteSpace(ProjectSite.Status))
            {
                // Status is not on the insert's list of checked values, so it only gets a fallback
                // and is never rejected.
                ProjectSite.Status = "PLANNING";
            }
            // ---------------------------------------------------
            // Open SQL connection
            // ---------------------------------------------------
            using var con = new SqlConnection(Connection);
            // The connection is opened before the validity check because the failing path also
            // needs it, to read the company country and reload the project list.
            await con.OpenAsync();

            // Always reassign again before reloading/returning
            ProjectSite.CountryCode = await GetCompanyCountryAsync(con, companyId);
            // ---------------------------------------------------
            // Stop if model validation fails
            // ---------------------------------------------------
            if (!ModelState.IsValid)
            {
                // The model-level and annotation errors gathered so far are shown again with a
                // fresh drop-down. No transaction has started yet.
                await LoadProjectsAsync(con, companyId);
                return Page();
            }

            // ---------------------------------------------------
            // SQL Server Transaction
            // SiteCode is taken from a SQL SEQUENCE
            // ---------------------------------------------------
            using var transaction = await con.BeginTransactionAsync();

            // A thrown exception anywhere inside this block rolls the transaction back and becomes
            // a page-level error instead of a crash.
            try
            {
                // ---------------------------------------------------
                // Validate selected Project belongs to same company
                // ---------------------------------------------------
                var projectExists = await con.ExecuteScalarAsync<int>(
                    @"
                SELECT COUNT(1)
                FROM dbo.Projects
                WHERE ProjectId = @ProjectId
                  AND CompanyId = @CompanyId
                  AND IsDeleted = 0
                  AND IsActive = 1
                ",
                    new
                    {
                        ProjectId = ProjectSite.ProjectId,
                        CompanyId = companyId
                    },
                    transaction: transaction
                );

                // A count of 0 means the posted id is not an active, undeleted project of this
                // company. This also catches an id edited in the request, since the drop-down is
                // not trusted.
                if (projectExists == 0)
                {
                    ModelState.AddModelError(
                        "ProjectSite.ProjectId",
                        "Selected project is invalid."
                    );

                    // Rollback comes before the reload because SqlClient refuses to run a command
                    // without the transaction while that transaction is still pending on the
                    // connection.
                    await transaction.RollbackAsync();

                    await LoadProjectsAsync(con, companyId);

                    return Page();
                }

                // ---------------------------------------------------
                // Generate SiteCode
                // ---------------------------------------------------
                ProjectSite.SiteCode =
                    await GenerateSiteCodeAsync(
                        con,
                        transaction,
                        companyId
                    );

                // ---------------------------------------------------
                // Check duplicate SiteCode within same company
                // ---------------------------------------------------
                var duplicateSiteCode = await con.ExecuteScalarAsync<int>(
                    @"
                SELECT COUNT(1)
                FROM dbo.ProjectSites
                WHERE CompanyId = @CompanyId
                  AND SiteCode = @SiteCode
                  AND IsDeleted = 0
                ",
                    new
                    {
                        CompanyId = companyId,
                        ProjectSite.SiteCode
                    },
                    transaction: transaction
                );

                // Sequence values do not repeat, so this only trips if a non-deleted site of the
                // same company already holds the drawn code.
                if (duplicateSiteCode > 0)
                {
                    ModelState.AddModelError(
                        "ProjectSite.SiteCode",
                        "This site code already exists."
                    );

                    await transaction.RollbackAsync();

                    await LoadProjectsAsync(con, companyId);

                    return Page();
                }

                // ---------------------------------------------------
                // Insert ProjectSite
                // ---------------------------------------------------
                var projectSiteId = await con.ExecuteScalarAsync<long>(
                    @"
            INSERT INTO dbo.ProjectSites
            (
                CompanyId,
                ProjectId,
                SiteCode,
                SiteName,
                Address,
                PostalCode,
                City,
                State,
                CountryCode,
                ContactPerson,
                ContactPhone,
                ContactEmail,
                StartDate,
                EndDate,
                Status,
                Description,
                Notes,
                IsActive,
                IsDeleted,
                CreatedAt,
                CreatedBy
            )
            VALUES
            (
                @CompanyId,
                @ProjectId,
                @SiteCode,
                @SiteName,
                @Address,
                @PostalCode,
                @City,
                @State,
                @CountryCode,
                @ContactPerson,
                @ContactPhone,
                @ContactEmail,
                @StartDate,
                @EndDate,
                @Status,
                @Description,
                @Notes,
                1,
                0,
                SYSUTCDATETIME(),
                @CreatedBy
            );

            SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
        ",
                    new
                    {
                        CompanyId = companyId,
                        ProjectSite.ProjectId,
                        ProjectSite.SiteCode,
                        ProjectSite.SiteName,
                        ProjectSite.Address,
                        ProjectSite.PostalCode,
                        ProjectSite.City,
                        ProjectSite.State,
                        ProjectSite.CountryCode,

                        ProjectSite.ContactPerson,
                        ProjectSite.ContactPhone,
                        ProjectSite.ContactEmail,

                        ProjectSite.StartDate,
                        ProjectSite.EndDate,

                        ProjectSite.Status,

                        ProjectSite.Description,
                        ProjectSite.Notes,
                        CreatedBy = userId
                    },
                    transaction: transaction
                );

                // SCOPE_IDENTITY returns the identity made by this insert in the same batch. A
                // non-positive value is turned into an exception, so the catch below rolls back
                // and reports it.
                if (projectSiteId <= 0)
                {
                    throw new Exception(
                        "Project Site was not created. SQL Server did not return a ProjectSiteId."
                    );
                }

                // The commit makes the insert visible. The sequence value was consumed earlier
                // whether or not this line is reached.
                await transaction.CommitAsync();

                // TempData keeps the message across the redirect so the Index page can show it
                // once.
                TempData["SuccessMessage"] =
                    $"Project Site {ProjectSite.SiteCode} created successfully.";

                return RedirectToPage("./Index");
            }
            catch (Exception ex)
            {
                // Rollback is wrapped on its own so that a failed rollback, for example on a
                // broken connection, does not replace the original exception whose message is
                // shown below.
                try
                {
                    await transaction.RollbackAsync();
                }
                catch
                {
                    // Ignore rollback failure.
                }

                // The raw exception message goes into a model error with an empty key, which makes
                // it a page-level message rather than one tied to a field.
                ModelState.AddModelError(
                    string.Empty,
                    "Unable to create Project Site: " + ex.Message
                );

                await LoadProjectsAsync(con, companyId);

                return Page();
            }
        }

        /// <summary>
        /// Lists only active, undeleted projects of the company whose status, upper-cased and with
        /// null taken as empty, is PLANNING or ACTIVE, newest id first. Each item's value is the id
        /// and its text is code and name, such as "P1 - Tower".
        /// </summary>
        private async Task LoadProjectsAsync(
            SqlConnection con,
            long companyId)
        {
            var projects = await con.QueryAsync<ProjectOption>(
                @"
                    SELECT
                        ProjectId,
                        ProjectCode,
                        ProjectName
                    FROM dbo.Projects
                    WHERE CompanyId = @CompanyId
                      AND IsDeleted = 0
  AND UPPER(ISNULL(Status, '')) IN ('PLANNING', 'ACTIVE')
                      AND IsActive = 1
                    ORDER BY
                           ProjectId DESC
                    ",
                new
                {
                    CompanyId = companyId
                }
            );

            Projects = projects
                .Select(x => new SelectListItem
                {
                    Value = x.ProjectId.ToString(),
                    Text = $"{x.ProjectCode} - {x.ProjectName}"
                })
                .ToList();
        }

        /// <summary>
        /// Returns the CountryCode column, found by joining Companies.Country to
        /// Countries.CountryCode. Returns "" when the company or country row is missing.
        /// </summary>
        private async Task<string> GetCompanyCountryAsync(
    SqlConnection con,
    long companyId)
        {
            // Companies.Country is matched against Countries.CountryCode, so the query returns
            // that same code only when it exists in Countries. Otherwise no row comes back and the
            // scalar is null.
            var countryName = await con.ExecuteScalarAsync<string>(
                @"
        SELECT TOP 1
            ctry.CountryCode
        FROM dbo.Companies c
        INNER JOIN dbo.Countries ctry
            ON c.Country = ctry.CountryCode
        WHERE c.CompanyId = @CompanyId
    ",
                new
                {
                    CompanyId = companyId
                }
            );

            return countryName ?? "";
        }
        /// <summary>
        /// The site code comes from one database sequence shared by all companies, so codes are
        /// unique across companies and not numbered per company. SQL Server does not give sequence
        /// values back on rollback, so failed saves leave gaps. D8 pads to at least eight digits:
        /// 42 becomes "SIT-00000042", while 123456789 becomes "SIT-123456789".
        /// </summary>
        private async Task<string> GenerateSiteCodeAsync(
            SqlConnection con,
            System.Data.Common.DbTransaction transaction,
            long companyId)
        {
            var nextValue = await con.ExecuteScalarAsync<int>(
                @"
            SELECT NEXT VALUE FOR dbo.Seq_ProjectSiteCode
            ",
                transaction: transaction
            );

            return $"SIT-{nextValue:D8}";
        }

        /// <summary>
        /// Form model for the create page. Binding applies the length limits, the email format and
        /// the phone rule of 6 to 20 digits only, so "0123456" passes while a value with a plus
        /// sign or spaces fails, and an empty phone is not checked. SiteCode is always set on the
        /// server.
        /// </summary>
        public class ProjectSiteInput
        {
            public long ProjectId { get; set; }

            public string SiteCode { get; set; } = "";

            [System.ComponentModel.DataAnnotations.StringLength(50)]
            public string SiteName { get; set; } = "";

            [System.ComponentModel.DataAnnotations.StringLength(200)]
            public string? Address { get; set; }

            [System.ComponentModel.DataAnnotations.StringLength(20)]
            public string? PostalCode { get; set; }

            [System.ComponentModel.DataAnnotations.StringLength(50)]
            public string? City { get; set; }

            [System.ComponentModel.DataAnnotations.StringLength(50)]
            public string? State { get; set; }

            [System.ComponentModel.DataAnnotations.StringLength(50)]
            public string? CountryCode { get; set; }

            [System.ComponentModel.DataAnnotations.StringLength(50)]
            public string? ContactPerson { get; set; }

            [System.ComponentModel.DataAnnotations.StringLength(20)]
            [System.ComponentModel.DataAnnotations.RegularExpression(
                @"^[0-9]{6,20}$",
                ErrorMessage = "Contact Phone must contain 6 to 20 digits."
            )]
            public string? ContactPhone { get; set; }

            [System.ComponentModel.DataAnnotations.StringLength(100)]
            [System.ComponentModel.DataAnnotations.EmailAddress]
            public string? ContactEmail { get; set; }

            public DateTime? StartDate { get; set; }

            public DateTime? EndDate { get; set; }

            public string Status { get; set; } = "PLANNING";

            [System.ComponentModel.DataAnnotations.StringLength(500)]
            public string? Description { get; set; }

            [System.ComponentModel.DataAnnotations.StringLength(200)]
            public string? Notes { get; set; }
        }
        /// <summary>
        /// Row shape for the drop-down query. Dapper maps it by matching column names to property
        /// names.
        /// </summary>
        private class ProjectOption
        {
            public long ProjectId { get; set; }

            public string ProjectCode { get; set; } = "";

            public string ProjectName { get; set; } = "";
        }
    }
}
