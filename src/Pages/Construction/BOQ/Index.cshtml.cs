/*
 * Lists the active, non-deleted bills of quantities for the signed-in user's company, one page at
 * a time, with an optional text filter. OnGetAsync checks the BOQ_VIEW permission and reads the
 * company id from the user's claims. It then runs a count query and a page query that share the
 * same WHERE clause, so the page figures and the rows always agree. Between the two queries the
 * requested page number is clamped to the valid range. The results land in BOQs, TotalRecords,
 * TotalPages and BOQCount for the view to render.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using TalriVan.Services;
using System.Threading.Tasks;

namespace TalriVan.Pages.Construction.BOQ
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Used only for the permission gate at the start of OnGetAsync.
        /// </summary>
        private readonly PermissionService _permissionService;

        // ================= PAGINATION =================
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound from the request, so every page holds at most 10 rows; the same value drives
        /// both TotalPages and the FETCH NEXT size.
        /// </summary>
        public int PageSize { get; set; } = 10;

        /// <summary>
        /// Starts empty and is replaced by the current page's rows once both queries succeed.
        /// </summary>
        public List<BOQRow> BOQs { get; set; } = new();

        // ================= CONSTRUCTOR =================
        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        // ================= CONNECTION =================
        private string Connection =>
            _config.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException(
                "B2BDB connection string is not configured.");

        // ================= COMPANY =================
        private long GetCompanyId()
        {
            var claim = User.FindFirst("CompanyId");

            // A missing or blank claim fails here with a clear message rather than later inside
            // the SQL.
            if (claim == null || string.IsNullOrWhiteSpace(claim.Value))
                throw new InvalidOperationException(
                    "CompanyId claim was not found.");

            // long.Parse throws FormatException if the claim holds a non-numeric value, so a
            // malformed claim ends the request.
            return long.Parse(claim.Value);
        }

        // ================= SEARCH =================
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        // ================= SUMMARY =================
        public int TotalRecords { get; set; }

        public int TotalPages { get; set; }

        public int BOQCount { get; set; }

        // ================= GET =================
        public async Task<IActionResult> OnGetAsync()
        {
            // The permission check runs before the claim is read or any connection is made, so
            // users without permission never reach the database.
            if (!await _permissionService.HasPermission(HttpContext, "BOQ_VIEW"))
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyId = GetCompanyId();

            // Keeps the offset from going negative; for example, PageNumber 0 or -3 becomes 1,
            // which gives skip 0.
            if (PageNumber < 1)
                PageNumber = 1;

            // Dapper opens the connection for each call and closes it again, and the using
            // declaration disposes it when the method returns.
            using var con =
                new SqlConnection(Connection);

            // SEARCH
            var search = Search?.Trim() ?? "";

            // ================= COUNT =================
            var totalCount =
                await con.ExecuteScalarAsync<long>(@"

                SELECT COUNT_BIG(1)

                FROM dbo.BOQHeaders b

                LEFT JOIN dbo.Projects p
                    ON p.ProjectId = b.ProjectId
                    AND p.CompanyId = b.CompanyId

                LEFT JOIN dbo.Customers c
                    ON c.CustomerId = p.CustomerId
                    AND c.CompanyId = b.CompanyId

                WHERE
                    b.CompanyId = @CompanyId

                    AND b.IsDeleted = 0

                    AND b.IsActive = 1

                    AND
                    (
                        @Search = ''

                        OR b.BOQNumber
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.ProjectCode, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.ProjectName, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(c.CustomerName, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(b.Status, '')
                            LIKE '%' + @Search + '%'
                    );

            ", new
                {
                    CompanyId = companyId,
                    Search = search
                });

            // A null Search has been turned into an empty string, which makes the @Search = ''
            // branch match every row; otherwise the trimmed text is matched as a substring of the
            // BOQ number, project code, project name, customer name or status. The ISNULL calls
            // keep rows whose project or customer join found nothing.
            TotalRecords = (int)totalCount;

            // Holds the filtered count, not the company's total number of BOQs.
            BOQCount = TotalRecords;

            // For example, 25 records give 2.5 and round up to 3 pages, while 0 records give 0
            // pages.
            TotalPages =
                (int)Math.Ceiling(
                    (double)TotalRecords /
                    PageSize);

            // FIX PAGE
            if (TotalPages > 0 &&
                PageNumber > TotalPages)
            {
                // A page past the end, such as 7 when there are 3 pages, is pulled back to the
                // last page. With zero records TotalPages is 0, the clamp is skipped, and the data
                // query simply returns no rows.
                PageNumber = TotalPages;
            }

            // Page 3 gives skip 20, so rows 21 to 30 are returned in descending BOQId order,
            // newest id first.
            var skip =
                (PageNumber - 1) * PageSize;

            // ================= DATA =================
            var data =
                await con.QueryAsync<BOQRow>(@"

                SELECT

                    b.BOQId,

                    b.CompanyId,

                    b.ProjectId,

                    b.BOQNumber,

                    b.BOQDate,

                    b.VersionNo,

                    b.Status,

                    b.Description,

                    b.CurrencyCode,

                    b.Subtotal,

                    b.TaxAmount,

                    b.GrandTotal,

                    b.Notes,

                    b.IsActive,

                    b.IsDeleted,

                    b.CreatedBy,

                    b.CreatedAt,

                    b.UpdatedBy,

                    b.UpdatedAt,


                    -- PROJECT

                    p.ProjectCode,

                    p.ProjectName,


                    -- CUSTOMER

                    p.CustomerId,

                    c.CustomerName


                FROM dbo.BOQHeaders b


                LEFT JOIN dbo.Projects p
                    ON p.ProjectId = b.ProjectId
                    AND p.CompanyId = b.CompanyId


                LEFT JOIN dbo.Customers c
                    ON c.CustomerId = p.CustomerId
                    AND c.CompanyId = b.CompanyId


                WHERE

                    b.CompanyId = @CompanyId

                    AND b.IsDeleted = 0

                    AND b.IsActive = 1

                    AND
                    (
                        @Search = ''

                        OR b.BOQNumber
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.ProjectCode, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(p.ProjectName, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(c.CustomerName, '')
                            LIKE '%' + @Search + '%'

                        OR ISNULL(b.Status, '')
                            LIKE '%' + @Search + '%'
                    )


                ORDER BY

                    b.BOQId DESC


                OFFSET @Offset ROWS

                FETCH NEXT @PageSize ROWS ONLY;

            ", new
                {
                    CompanyId = companyId,
                    Search = search,
                    Offset = skip,
                    PageSize = PageSize
                });

            // Dapper's AsList reuses the result if it is already a List and copies it only
            // otherwise.
            BOQs = data.AsList();
            if (TempData["Success"] != null)
            {
                // Reading TempData marks the message for removal, so a success notice set before a
                // redirect shows on this page only once.
                ViewData["Success"] = TempData["Success"]?.ToString();
            }
            return Page();
        }

        // ================= MODEL =================
        public class BOQRow
        {
            public long BOQId { get; set; }

            public long CompanyId { get; set; }

            /// <summary>
            /// Read straight from the BOQ header, so it has a value even when no matching project
            /// row exists.
            /// </summary>
            public long ProjectId { get; set; }

            /// <summary>
            /// ProjectCode, ProjectName and CustomerName come from LEFT JOINs and are null when no
            /// matching project or customer exists for the same company.
            /// </summary>
            public string ProjectCode { get; set; }

            public string ProjectName { get; set; }

            /// <summary>
            /// Taken from the project row, so it is null whenever the project join finds nothing.
            /// </summary>
            public long? CustomerId { get; set; }

            public string CustomerName { get; set; }


            public string BOQNumber { get; set; } = "";

            public DateTime BOQDate { get; set; }

            public int VersionNo { get; set; }

            public string Status { get; set; } = "DRAFT";

            public string Description { get; set; }

            public string CurrencyCode { get; set; }

            public decimal Subtotal { get; set; }

            public decimal TaxAmount { get; set; }

            public decimal GrandTotal { get; set; }

            public string Notes { get; set; }

            /// <summary>
            /// IsActive and IsDeleted are true and false for every listed row, because the WHERE
            /// clause keeps only rows with those values.
            /// </summary>
            public bool IsActive { get; set; }

            public bool IsDeleted { get; set; }

            public long CreatedBy { get; set; }

            public DateTime CreatedAt { get; set; }

            public long? UpdatedBy { get; set; }

            public DateTime? UpdatedAt { get; set; }
        }
    }
}
