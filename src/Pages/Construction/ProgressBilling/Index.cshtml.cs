/*
 * Lists a company's non-deleted progress billing headers on an authorized Razor page, narrowed by
 * an optional free-text search and an optional status. A GET request first resolves the company id
 * from claims or session and returns 401 when none parses. It then picks up a one-time success
 * message from TempData and runs a single parameterized Dapper query into Billings. The query
 * joins projects, sites and customers, each scoped to the same company. Any exception raised while
 * loading becomes ErrorMessage, and the page still renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Dapper;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Construction.ProgressBilling
{
    [Authorize]
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Starts empty so the view can enumerate it even when the query throws before anything is
        /// assigned.
        /// </summary>
        public List<ProgressBillingRow> Billings { get; set; }
            = new();

        public IndexModel(
            IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Returns an unopened connection that the caller must open and dispose. A missing or blank
        /// "B2BDB" string throws InvalidOperationException, which the catch in OnGetAsync turns
        /// into ErrorMessage.
        /// </summary>
        private SqlConnection GetConnection()
        {
            var connectionString =
                _configuration
                    .GetConnectionString("B2BDB");

            if (
                string.IsNullOrWhiteSpace(
                    connectionString))
            {
                throw new InvalidOperationException(
                    "B2BDB connection string is not configured.");
            }

            return new SqlConnection(
                connectionString);
        }

        /// <summary>
        /// SupportsGet lets these bind from the query string on GET, for example
        /// ?Search=abc&amp;Status=draft.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        public string? ErrorMessage { get; set; }
        public string? SuccessMessage { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            try
            {
                var companyId =
                    GetCompanyId();

                // Zero means neither claims nor session held a parseable id, and a negative parsed
                // id is rejected the same way. Either case answers 401 before any database work.
                if (companyId <= 0)
                {
                    return Unauthorized();
                }

                // Reading TempData marks the entry for removal, so the success message shows on
                // this request only.
                if (TempData["SuccessMessage"]
                    != null)
                {
                    SuccessMessage =
                        TempData["SuccessMessage"]
                            ?.ToString();
                }

                await LoadBillingsAsync(
                    companyId);

                return Page();
            }
            catch (Exception ex)
            {
                // Catches configuration, connection and SQL failures alike and appends the
                // exception text, so the page renders with an empty Billings list.
                ErrorMessage =
                    "Unable to load " +
                    "Progress Billing: " +
                    ex.Message;

                return Page();
            }
        }

        /// <summary>
        /// A blank Search becomes '' and the SQL treats '' as no filter. Otherwise the trimmed text
        /// is matched as a substring of billing number, project code or name, site code or name,
        /// customer name or description. LEFT JOINs keep billings whose project, site or customer
        /// row is absent, returning nulls in those columns. The CompanyId conditions on each join
        /// stop rows from another company attaching. Ordering by BillingId descending breaks ties
        /// between billings on the same date.
        /// </summary>
        private async Task LoadBillingsAsync(
            long companyId)
        {
            using var con =
                GetConnection();

            await con.OpenAsync();

            // ---------------------------------------------------------
            // FILTER CLEANUP
            // ---------------------------------------------------------

            var search =
                string.IsNullOrWhiteSpace(
                    Search)

                    ? string.Empty

                    : Search.Trim();

            // Upper-casing pairs with UPPER(ISNULL(pb.Status, '')) in the query, so " draft "
            // becomes "DRAFT" and matches regardless of stored case. The match is exact, not a
            // substring match.
            var status =
                string.IsNullOrWhiteSpace(
                    Status)

                    ? string.Empty

                    : Status.Trim().ToUpper();

            // ---------------------------------------------------------
            // PROGRESS BILLING QUERY
            // ---------------------------------------------------------

            Billings =
                (
                    await con.QueryAsync<
                        ProgressBillingRow>(

                        @"

SELECT
    pb.ProgressBillingId,

    pb.BillingNo,

    pb.BillingDate,

    pb.ProjectId,

    pb.ProjectSiteId,

    pb.CustomerId,

    pb.BOQId,

    pb.ProjectProgressId,

    pb.Status,

    pb.Description,

    pb.CurrencyCode,

    pb.PreviousBilledAmount,

    pb.CurrentBillingAmount,

    pb.CumulativeBilledAmount,

    pb.RetentionPercent,

    pb.RetentionAmount,

    pb.TaxPercent,

    pb.TaxAmount,

    pb.Subtotal,

    pb.GrandTotal,

    pb.BalanceContractAmount,

    pb.InvoiceId,

    p.ProjectCode,

    p.ProjectName,

    ps.SiteCode,

    ps.SiteName,

    c.CustomerName

FROM dbo.ProgressBillingHeaders pb

LEFT JOIN dbo.Projects p
    ON p.ProjectId = pb.ProjectId
    AND p.CompanyId = pb.CompanyId

LEFT JOIN dbo.ProjectSites ps
    ON ps.ProjectSiteId = pb.ProjectSiteId
    AND ps.ProjectId = pb.ProjectId
    AND ps.CompanyId = pb.CompanyId

LEFT JOIN dbo.Customers c
    ON c.CustomerId = pb.CustomerId
    AND c.CompanyId = pb.CompanyId

WHERE
    pb.CompanyId = @CompanyId

    AND ISNULL(pb.IsDeleted, 0) = 0

    AND
    (
        @Search = ''

        OR pb.BillingNo LIKE '%' + @Search + '%'

        OR p.ProjectCode LIKE '%' + @Search + '%'

        OR p.ProjectName LIKE '%' + @Search + '%'

        OR ps.SiteCode LIKE '%' + @Search + '%'

        OR ps.SiteName LIKE '%' + @Search + '%'

        OR c.CustomerName LIKE '%' + @Search + '%'

        OR pb.Description LIKE '%' + @Search + '%'
    )

    AND
    (
        @Status = ''

        OR UPPER(ISNULL(pb.Status, '')) = @Status
    )

ORDER BY
    pb.BillingDate DESC,
    pb.ProgressBillingId DESC;
",


                        new
                        {
                            CompanyId = companyId,
                            Search = search,
                            Status = status
                        }))
                    .ToList();
        }

        /// <summary>
        /// The ?? chain takes the first claim present among "CompanyId", "company_id" and
        /// "CompanyID", even if its value is not numeric. If that value fails to parse, the later
        /// claim types are not tried and the session "CompanyId" is used instead. Zero is returned
        /// when neither source parses.
        /// </summary>
        private long GetCompanyId()
        {
            var companyIdClaim =
                User.FindFirst(
                    "CompanyId")?.Value

                ?? User.FindFirst(
                    "company_id")?.Value

                ?? User.FindFirst(
                    "CompanyID")?.Value;

            if (
                long.TryParse(
                    companyIdClaim,
                    out var companyId))
            {
                return companyId;
            }

            var sessionValue =
                HttpContext.Session.GetString(
                    "CompanyId");

            if (
                long.TryParse(
                    sessionValue,
                    out companyId))
            {
                return companyId;
            }

            return 0;
        }

        /// <summary>
        /// Dapper maps selected columns to these properties by name, so a renamed column or
        /// property leaves that value at its default instead of failing.
        /// </summary>
        public class ProgressBillingRow
        {
            public long ProgressBillingId { get; set; }

            public string BillingNo { get; set; }
                = string.Empty;

            public DateTime BillingDate { get; set; }

            public long ProjectId { get; set; }

            /// <summary>
            /// Nullable ids and lookup strings cover columns that may be null in the header or
            /// absent through the LEFT JOINs.
            /// </summary>
            public long? ProjectSiteId { get; set; }

            public long CustomerId { get; set; }

            public long? BOQId { get; set; }

            public long? ProjectProgressId { get; set; }

            /// <summary>
            /// "DRAFT" and the currency default below are the values a new instance holds before
            /// any column is mapped.
            /// </summary>
            public string Status { get; set; }
                = "DRAFT";

            public string? Description { get; set; }

            public string CurrencyCode { get; set; }
                = "SGD";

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

            public long? InvoiceId { get; set; }

            public string? ProjectCode { get; set; }

            public string? ProjectName { get; set; }

            public string? SiteCode { get; set; }

            public string? SiteName { get; set; }

            public string? CustomerName { get; set; }
        }
    }
}
