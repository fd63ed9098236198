/*
 * Lists the session company's student transport assignments one page at a time. OnGetAsync sends
 * users with no CompanyId to login and counts all assignments. It then pulls PageNumber back into
 * range and fetches one page with OFFSET/FETCH. Each row adds the student name, vehicle, optional
 * driver details and a currency taken from the company's country.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Http;

using Microsoft.Data.SqlClient;
using Dapper;

namespace TalriVan.Pages.Education.Transport
{
    public class IndexModel : PageModel
    {
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        public List<TransportVM> Assignments { get; set; } = new();

        /// <summary>
        /// Read from the query string on GET, so paging links only need to pass the page number.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Fixed at 10; it drives both TotalPages and the OFFSET/FETCH size.
        /// </summary>
        public int PageSize { get; set; } = 10;
        public IndexModel(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _configuration = configuration;
        }
        public int TotalAssignments { get; set; }

        /// <summary>
        /// Rounds up: 23 assignments at 10 per page give 3 pages, and 0 assignments give 0.
        /// </summary>
        public int TotalPages =>
            (int)Math.Ceiling((double)TotalAssignments / PageSize);

        public async Task<IActionResult> OnGetAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            // Zero or negative page numbers become 1, which keeps the offset from going negative.
            PageNumber = PageNumber < 1 ? 1 : PageNumber;

            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB")
                );

            var totalCount =
                await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)

FROM TransportAssignments

WHERE CompanyId = @CompanyId
",
new
{
    CompanyId = companyId.Value
});

            TotalAssignments = totalCount;

            // A page past the end moves to the last page; for example, page 9 with 23 rows becomes
            // page 3 with offset 20, which shows rows 21 to 23. With no rows, TotalPages is 0 and
            // the page stays 1.
            if (TotalPages > 0 &&
                PageNumber > TotalPages)
            {
                PageNumber = TotalPages;
            }

            // StudentName joins the admission number and first name, and ISNULL drops the space
            // when LastName is NULL. The LEFT JOIN keeps assignments that have no driver, and the
            // ORDER BY gives the paging a stable order.
            var data =
            await con.QueryAsync<TransportVM>(@"
SELECT

    ta.StudentTransportId,

    a.AdmissionNo + ' - ' +
    a.FirstName +
    ISNULL(' ' + a.LastName, '') AS StudentName,

    i.ItemName AS TransportName,

    td.TransportDriverId,

    td.DriverName,

    td.RouteName,

    td.StopName,

    ta.MonthlyFee,

    c.CurrencyCode AS Currency,

    ta.EffectiveFrom,

    ta.EffectiveTo,

    ta.Status

FROM TransportAssignments ta

INNER JOIN Companies comp
    ON ta.CompanyId = comp.CompanyId

INNER JOIN Currencies c
    ON comp.Country = c.CountryCode
    AND c.IsActive = 1

INNER JOIN Students st
    ON ta.StudentId = st.StudentId

INNER JOIN Admissions a
    ON st.AdmissionId = a.AdmissionId

INNER JOIN Items i
    ON ta.TransportItemId = i.ItemId
    AND i.CompanyId = ta.CompanyId

LEFT JOIN TransportDrivers td
    ON ta.TransportDriverId = td.TransportDriverId
    AND td.CompanyId = ta.CompanyId

WHERE ta.CompanyId = @CompanyId

ORDER BY
    a.FirstName,
    a.LastName

OFFSET @Offset ROWS

FETCH NEXT @PageSize ROWS ONLY
",
new
{
    CompanyId = companyId.Value,

    Offset =
        (PageNumber - 1) * PageSize,

    PageSize =
        PageSize
});

            Assignments = data.ToList();

            return Page();
        }

        public class TransportVM
        {
            public long StudentTransportId
            {
                get;
                set;
            }

            public string StudentName { get; set; } = "";
            public string TransportName { get; set; } = "";

            /// <summary>
            /// Nullable because the driver comes from a LEFT JOIN and may be absent.
            /// </summary>
            public long? TransportDriverId
            {
                get;
                set;
            }

            public string DriverName { get; set; } = "";
            public string RouteName { get; set; } = "";
            public string StopName { get; set; } = "";

            public decimal MonthlyFee { get; set; }
            public string Currency { get; set; } = "";

            public DateTime EffectiveFrom { get; set; }
            public DateTime? EffectiveTo { get; set; }

            public string Status { get; set; } = "";
        }
    }
}
