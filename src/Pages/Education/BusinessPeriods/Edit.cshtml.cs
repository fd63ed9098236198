/*
 * Loads one business period belonging to the session's company for editing, and writes the edited
 * fields back. Both handlers first require a CompanyId in session and then the
 * BUSINESSPERIODS_MANAGE permission, in that order. The GET handler reads the row filtered by both
 * id and company and sends the user to the list when nothing matches. The POST handler receives
 * the form through the bound BusinessPeriod property, updates the row for that company, records
 * who changed it and when, and redirects to the list.
 */
using System;
using System.Threading.Tasks;

using Dapper;

using TalriVan.Services;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Education.BusinessPeriods
{
    public class EditModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string, which each handler opens for a single query.
        /// </summary>
        private readonly IConfiguration _config;

        private readonly PermissionService
            _permissionService;

        public EditModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config =
                config;

            _permissionService =
                permissionService;
        }

        /// <summary>
        /// Bound only on POST, since SupportsGet is not set; on GET the handler fills it from the
        /// database. The initializer keeps it non-null before either handler assigns it.
        /// </summary>
        [BindProperty]
        public BusinessPeriod
            BusinessPeriod
        { get; set; }
            = new();

        public async Task<IActionResult>
            OnGetAsync(
                long id)
        {
            // A missing CompanyId is treated as not logged in.
            int? companyId =
                HttpContext.Session.GetInt32(
                    "CompanyId");

            if (companyId == null)
            {
                return
                    RedirectToPage("/Login");
            }

            bool hasPermission =
                await _permissionService
                    .HasPermission(
                        HttpContext,
                        "BUSINESSPERIODS_MANAGE");

            if (!hasPermission)
            {
                return
                    RedirectToPage(
                        "/AccessDenied");
            }

            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString(
                        "B2BDB"));

            // Filtering by CompanyId as well as id means an id from another company finds no row,
            // and is handled the same way as an id that does not exist.
            string query = @"
SELECT *
FROM BusinessPeriods
WHERE BusinessPeriodId=@Id
AND CompanyId=@CompanyId";

            BusinessPeriod? data =
                await con.QueryFirstOrDefaultAsync<
                    BusinessPeriod>(
                        query,
                        new
                        {
                            Id = id,

                            CompanyId =
                                companyId.Value
                        });

            // When no row is found, an empty instance stands in, and the BusinessPeriodId check
            // below turns that case into a redirect.
            BusinessPeriod =
                data ??
                new BusinessPeriod();

            if (BusinessPeriod
                    .BusinessPeriodId == 0)
            {
                return
                    RedirectToPage(
                        "/Education/BusinessPeriods/Index");
            }

            return Page();
        }

        public async Task<IActionResult>
            OnPostAsync()
        {
            // Validation runs before the session and permission checks, so an invalid form is
            // redisplayed with the posted values without those checks running.
            if (!ModelState.IsValid)
            {
                return Page();
            }

            int? companyId =
                HttpContext.Session.GetInt32(
                    "CompanyId");

            // UserId is needed only to fill UpdatedBy, but its absence also sends the user to
            // login.
            int? userId =
                HttpContext.Session.GetInt32(
                    "UserId");

            if (companyId == null ||
                userId == null)
            {
                return
                    RedirectToPage("/Login");
            }

            bool hasPermission =
                await _permissionService
                    .HasPermission(
                        HttpContext,
                        "BUSINESSPERIODS_MANAGE");

            if (!hasPermission)
            {
                return
                    RedirectToPage(
                        "/AccessDenied");
            }

            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString(
                        "B2BDB"));

            // PeriodCode and CompanyId are not in the SET list, so this page cannot change them.
            // The CompanyId condition limits the update to the session's own company whatever id
            // is posted.
            string query = @"
UPDATE BusinessPeriods
SET
    PeriodName=@PeriodName,
    PeriodType=@PeriodType,
    StartDate=@StartDate,
    EndDate=@EndDate,
    IsCurrent=@IsCurrent,
    Status=@Status,
    Remarks=@Remarks,
    UpdatedBy=@UpdatedBy,
    UpdatedAt=@UpdatedAt
WHERE BusinessPeriodId=@BusinessPeriodId
AND CompanyId=@CompanyId";

            // Dapper matches each anonymous property name to the @parameter of the same name;
            // UpdatedAt is taken in UTC.
            await con.ExecuteAsync(
                query,
                new
                {
                    BusinessPeriod.PeriodName,
                    BusinessPeriod.PeriodType,
                    BusinessPeriod.StartDate,
                    BusinessPeriod.EndDate,
                    BusinessPeriod.IsCurrent,
                    BusinessPeriod.Status,
                    BusinessPeriod.Remarks,

                    BusinessPeriod
                        .BusinessPeriodId,

                    CompanyId =
                        companyId.Value,

                    UpdatedBy =
                        userId.Value,

                    UpdatedAt =
                        DateTime.UtcNow
                });

            // Redirecting after a successful post sends the browser to the list with a GET, so a
            // refresh does not resend the form.
            return
                RedirectToPage(
                    "/Education/BusinessPeriods/Index");
        }
    }
}
