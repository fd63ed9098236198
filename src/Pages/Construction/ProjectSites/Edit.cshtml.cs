/*
 * Backs the page that edits an existing project site of the signed-in user's company. GET loads
 * the site by id, limited to the company and to undeleted rows, fills the project drop-down and a
 * display label for its project, and swaps in the company's country. POST trims the input,
 * re-reads the stored row inside a transaction, copies the locked name, code and project back from
 * it, checks the date order and updates only the editable columns. The company id comes from
 * claims or the session, and a value of 0 leads to Unauthorized. Unexpected errors in either
 * handler become a page-level model error.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Construction.ProjectSites
{
    public class EditModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public EditModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        [BindProperty]
        public ProjectSiteInput ProjectSite { get; set; } = new();

        public List<SelectListItem> Projects { get; set; } = new();

        /// <summary>
        /// Text of the drop-down item whose value matches the site's project, set only in
        /// OnGetAsync. It is empty when that project is not in the loaded list, for example when it
        /// has been deactivated.
        /// </summary>
        public string SelectedProjectDisplay { get; set; } = "";

        private string Connection =>
            _config.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException("B2BDB connection string is not configured.");

        /// <summary>
        /// The ProjectSiteId parameter is bound by name from the route or query string. Everything
        /// sits inside the try, so a database failure shows the page with the message and
        /// ProjectSite keeps its default values.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long ProjectSiteId)
        {
            try
            {
                var perm = await _permissionService.HasPermission(HttpContext, "PROJECT_VIEW");

                if (!perm)
                    return RedirectToPage("/AccessDenied");
                var companyId = GetCompanyId();

                // A value of 0 means neither a claim nor the session held a parsable company id.
                if (companyId <= 0)
                {
                    return Unauthorized();
                }

                using var con = new SqlConnection(Connection);
                await con.OpenAsync();

                // Projects is loaded while ProjectSite still holds its defaults, so each item's
                // Selected flag is compared with ProjectId 0. The label below is found by matching
                // values instead.
                await LoadProjectsAsync(con, companyId);

                // The query selects CompanyId, which ProjectSiteInput has no property for. Dapper
                // skips columns with no matching member. ISNULL treats a null IsDeleted as not
                // deleted.
                var data =
                    await con.QueryFirstOrDefaultAsync<ProjectSiteInput>(
                        @"
                    SELECT
                        ProjectSiteId,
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
                        Notes
                    FROM dbo.ProjectSites
                    WHERE ProjectSiteId = @ProjectSiteId
                      AND CompanyId = @CompanyId
                      AND ISNULL(IsDeleted, 0) = 0;
                ",
                        new
                        {
                            ProjectSiteId,
                            CompanyId = companyId
                        });

                // A null result covers a missing id, a deleted row and a site of another company
                // alike. All three redirect with the same message.
                if (data == null)
                {
                    TempData["ErrorMessage"] = "Project site was not found.";
                    return RedirectToPage("./Index");
                }

                ProjectSite = data;

                // The match is a string compare of ids, such as "15" against the item value "15".
                var selectedProject = Projects.FirstOrDefault(
                    x => x.Value == ProjectSite.ProjectId.ToString()
                );

                SelectedProjectDisplay = selectedProject?.Text ?? "";

                if (string.IsNullOrWhiteSpace(ProjectSite.Status))
                {
                    ProjectSite.Status = "PLANNING";
                }
                // The displayed country is always the company's. An empty string is shown when the
                // company has no matching country.
                ProjectSite.CountryCode =
                    await GetCompanyCountryAsync(con, companyId);
                return Page();
            }
            catch (Exception ex)
            {
                ModelState.AddModelError(
                    string.Empty,
                    "Unable to load project site: " + ex.Message
                );

                return Page();
            }
        }

        /// <summary>
        /// companyId is declared outside the try so that the outer catch can tell whether it got
        /// far enough to reload the project list.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            long companyId = 0;

            try
            {
                // The edit post is gated by PROJECT_CREATE, the same permission name the create
                // page posts with.
                var perm = await _permissionService.HasPermission(HttpContext, "PROJECT_CREATE");

                if (!perm)
                    return RedirectToPage("/AccessDenied");
                companyId = GetCompanyId();

                if (companyId <= 0)
                {
                    return Unauthorized();
                }

                // ---------------------------------------------------
                // Trim string fields
                // ---------------------------------------------------
                ProjectSite.Address =
                    ProjectSite.Address?.Trim();

                // SiteName, SiteCode and ProjectId are left untouched here because they are
                // overwritten from the stored row later.
                ProjectSite.PostalCode =
                    ProjectSite.PostalCode?.Trim();

                ProjectSite.City =
                    ProjectSite.City?.Trim();

                ProjectSite.State =
                    ProjectSite.State?.Trim();

                ProjectSite.CountryCode =
                    ProjectSite.CountryCode?.Trim();

                ProjectSite.ContactPerson =
                    ProjectSite.ContactPerson?.Trim();

                ProjectSite.ContactPhone =
                    ProjectSite.ContactPhone?.Trim();

                ProjectSite.ContactEmail =
                    ProjectSite.ContactEmail?.Trim();

                ProjectSite.Description =
                    ProjectSite.Description?.Trim();

                ProjectSite.Notes =
                    ProjectSite.Notes?.Trim();

                // A null status becomes PLANNING here. A status of only spaces trims to an empty
                // string and is caught by the check below, so both end as PLANNING.
                ProjectSite.Status =
                    ProjectSite.Status?.Trim() ?? "PLANNING";

                // ---------------------------------------------------
                // Required validations
                // ---------------------------------------------------
                if (ProjectSite.ProjectSiteId <= 0)
                {
                    // ProjectSiteId has to come back with the post. A value of 0 means it was
                    // missing or not numeric, and that blocks the update through the invalid
                    // ModelState.
                    ModelState.AddModelError(
                        string.Empty,
                        "Invalid Project Site."
                    );
                }

                if (ProjectSite.ProjectId <= 0)
                {
                    // Only the presence of a project is checked, because the posted ProjectId is
                    // replaced by the stored one before the update.
                    ModelState.AddModelError(
                        "ProjectSite.ProjectId",
                        "Please select a project."
                    );
                }

                if (string.IsNullOrWhiteSpace(ProjectSite.Status))
                {
                    ProjectSite.Status = "PLANNING";
                }

                using var con =
                    new SqlConnection(Connection);

                await con.OpenAsync();
                // The posted country is discarded, and the company's country is what the update
                // stores; without one the stored code is kept.
                ProjectSite.CountryCode =
                    await GetCompanyCountryAsync(con, companyId);
                // ---------------------------------------------------
                // Check model validation first
                // ---------------------------------------------------
                if (!ModelState.IsValid)
                {
                    // Nothing has been written and no transaction is open, so the list is simply
                    // reloaded for the page that is shown again.
                    await LoadProjectsAsync(
                        con,
                        companyId
                    );

                    return Page();
                }

                // ---------------------------------------------------
                // SQL Server Transaction
                // ---------------------------------------------------
                using var transaction =
                    await con.BeginTransactionAsync();

                // Any exception in this block rolls back and is then rethrown, so the outer catch
                // alone decides how the error reaches the user.
                try
                {
                    // ---------------------------------------------------
                    // Validate existing ProjectSite
                    // ---------------------------------------------------
                    var existing =
                        await con.QueryFirstOrDefaultAsync<ProjectSiteInput>(
                            @"
                        SELECT
                            ProjectSiteId,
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
                            Notes
                        FROM dbo.ProjectSites
                        WHERE ProjectSiteId = @ProjectSiteId
                          AND CompanyId = @CompanyId
                          AND ISNULL(IsDeleted, 0) = 0;
                    ",
                            new
                            {
                                ProjectSite.ProjectSiteId,
                                CompanyId = companyId
                            },
                            transaction: transaction);

                    // The row may have been deleted or never belonged to this company. Both cases
                    // redirect, as in OnGetAsync.
                    if (existing == null)
                    {
                        await transaction.RollbackAsync();

                        TempData["ErrorMessage"] =
                            "Project site was not found.";

                        return RedirectToPage("./Index");
                    }

                    // Locked fields - preserve original values
                    ProjectSite.SiteName = existing.SiteName;
                    // These copies make the success message and the returned page show the stored
                    // values, whatever was posted.
                    ProjectSite.SiteCode = existing.SiteCode;
                    ProjectSite.ProjectId = existing.ProjectId;
                    if (string.IsNullOrEmpty(ProjectSite.CountryCode))
                        ProjectSite.CountryCode = existing.CountryCode;

                    // ---------------------------------------------------
                    // Start Date cannot be later than Expected End Date
                    // ---------------------------------------------------
                    if (ProjectSite.StartDate.HasValue &&
                        ProjectSite.EndDate.HasValue &&
                        ProjectSite.StartDate.Value.Date >
                        ProjectSite.EndDate.Value.Date)
                    {
                        // Only the date parts are compared, so a start and end on the same day
                        // pass whatever the times. If either date is missing, the check is
                        // skipped.
                        ModelState.AddModelError(
                            "ProjectSite.EndDate",
                            "Expected End Date cannot be earlier than Start Date."
                        );

                        // As on the create page, the rollback must come before the reload, because
                        // SqlClient will not run a command outside a pending transaction on the
                        // same connection.
                        await transaction.RollbackAsync();

                        await LoadProjectsAsync(
                            con,
                            companyId
                        );

                        return Page();
                    }

                    // ---------------------------------------------------
                    // Update only editable fields
                    // ---------------------------------------------------
                    var rowsAffected =
                        await con.ExecuteAsync(
                            @"
                        UPDATE dbo.ProjectSites
                        SET
                            Address = @Address,
                            PostalCode = @PostalCode,
                            City = @City,
                            State = @State,
                            CountryCode = @CountryCode,

                            ContactPerson = @ContactPerson,
                            ContactPhone = @ContactPhone,
                            ContactEmail = @ContactEmail,

                            StartDate = @StartDate,
                            EndDate = @EndDate,

                            Status = @Status,

                            Description = @Description,
                            Notes = @Notes,

                            UpdatedAt = SYSUTCDATETIME()
                        WHERE ProjectSiteId = @ProjectSiteId
                          AND CompanyId = @CompanyId
                          AND ISNULL(IsDeleted, 0) = 0;
                    ",
                            new
                            {
                                ProjectSite.ProjectSiteId,
                                CompanyId = companyId,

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
                                ProjectSite.Notes
                            },
                            transaction: transaction);

                    // Zero rows is turned into an exception, so the inner catch rolls back and the
                    // outer catch shows the message.
                    if (rowsAffected == 0)
                    {
                        throw new Exception(
                            "Project Site was not updated. The record may have been deleted or does not belong to this company."
                        );
                    }

                    // Nothing before this commit is kept. Every earlier return has rolled back
                    // already.
                    await transaction.CommitAsync();

                    // Shown once by the Index page after the redirect. SiteCode is the stored code
                    // copied in above.
                    TempData["SuccessMessage"] =
                        $"Project Site {ProjectSite.SiteCode} updated successfully.";

                    return RedirectToPage("./Index");
                }
                catch
                {
                    // The rollback sits in its own try so that a failing rollback does not hide
                    // the exception that caused it. The bare throw keeps the original stack trace.
                    try
                    {
                        await transaction.RollbackAsync();
                    }
                    catch
                    {
                        // Ignore rollback exception
                    }

                    throw;
                }
            }
            catch (Exception ex)
            {
                // This also catches failures from the permission service, from opening the
                // connection and from GetCompanyId's session access.
                ModelState.AddModelError(
                    string.Empty,
                    "Unable to update project site: " + ex.Message
                );

                // The list is rebuilt on a new connection because con is scoped to the try block.
                // A failure here is swallowed so that the page still shows the first error.
                if (companyId > 0)
                {
                    try
                    {
                        await ReloadProjectsAsync(companyId);
                    }
                    catch
                    {
                        // Ignore secondary reload exception
                    }
                }

                return Page();
            }
        }

        /// <summary>
        /// Unlike the create page, this list has no status filter, and a null IsActive counts as
        /// active. Selected is set from whatever ProjectSite.ProjectId holds at the moment of the
        /// call.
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
                  AND ISNULL(IsDeleted, 0) = 0
                  AND ISNULL(IsActive, 1) = 1
                ORDER BY ProjectId DESC;
            ",
                new
                {
                    CompanyId = companyId
                });

            Projects = projects
                .Select(x => new SelectListItem
                {
                    Value = x.ProjectId.ToString(),
                    Text = $"{x.ProjectCode} - {x.ProjectName}",
                    Selected = x.ProjectId == ProjectSite.ProjectId
                })
                .ToList();
        }
        /// <summary>
        /// Opens and disposes its own connection, for callers that no longer hold an open one.
        /// </summary>
        private async Task ReloadProjectsAsync(long companyId)
        {
            using var con =
                new SqlConnection(Connection);

            await con.OpenAsync();

            await LoadProjectsAsync(
                con,
                companyId
            );
        }
        private async Task<string> GetCompanyCountryAsync(
    SqlConnection con,
    long companyId)
        {
            // Same lookup as on the create page. An empty string is returned when the company's
            // country has no matching Countries row.
            var countryName = await con.ExecuteScalarAsync<string>(
                @"
                SELECT TOP 1
                    ctry.CountryCode
                FROM dbo.Companies c
                INNER JOIN dbo.Countries ctry
                    ON c.Country = ctry.CountryCode
                WHERE c.CompanyId = @CompanyId;
            ",
                new
                {
                    CompanyId = companyId
                }
            );

            return countryName ?? "";
        }
        /// <summary>
        /// The first claim present among CompanyId, company_id and CompanyID wins. If its value is
        /// not numeric, the session key is tried next, not the other claim names, and 0 is returned
        /// when neither parses.
        /// </summary>
        private long GetCompanyId()
        {
            var claim =
                User.FindFirst("CompanyId")?.Value
                ?? User.FindFirst("company_id")?.Value
                ?? User.FindFirst("CompanyID")?.Value;

            if (long.TryParse(claim, out var claimCompanyId))
            {
                return claimCompanyId;
            }

            var sessionCompanyId =
                HttpContext.Session.GetString("CompanyId");

            if (long.TryParse(sessionCompanyId, out var sCompanyId))
            {
                return sCompanyId;
            }

            return 0;
        }

        /// <summary>
        /// Edit form model. ProjectSiteId identifies the row. SiteName has no length rule because
        /// its value is always taken from the stored row, while the other fields keep the same
        /// limits and formats as on the create page.
        /// </summary>
        public class ProjectSiteInput
        {
            public long ProjectSiteId { get; set; }

            public long ProjectId { get; set; }

            public string SiteCode { get; set; } = "";

            public string SiteName { get; set; }

            [StringLength(200)]
            public string? Address { get; set; }

            [StringLength(20)]
            public string? PostalCode { get; set; }

            [StringLength(50)]
            public string? City { get; set; }

            [StringLength(50)]
            public string? State { get; set; }

            [StringLength(50)]
            public string? CountryCode { get; set; }

            [StringLength(50)]
            public string? ContactPerson { get; set; }

            [StringLength(20)]
            [System.ComponentModel.DataAnnotations.RegularExpression(
                @"^[0-9]{6,20}$",
                ErrorMessage = "Contact Phone must contain 6 to 20 digits.")]
            public string? ContactPhone { get; set; }

            [StringLength(100)]
            [EmailAddress]
            public string? ContactEmail { get; set; }

            public DateTime? StartDate { get; set; }

            public DateTime? EndDate { get; set; }

            public string Status { get; set; } = "PLANNING";

            [StringLength(500)]
            public string? Description { get; set; }

            [StringLength(200)]
            public string? Notes { get; set; }
        }

        /// <summary>
        /// Row shape for the drop-down query, mapped by Dapper by column name.
        /// </summary>
        private class ProjectOption
        {
            public long ProjectId { get; set; }

            public string ProjectCode { get; set; } = "";

            public string ProjectName { get; set; } = "";
        }
    }
}
