/*
 * Lists the session company's hostel assignments ten per page. OnGetAsync clamps the requested
 * page number, counts the company's assignments, and clamps the page again to the last page. It
 * then fetches that page with OFFSET/FETCH. The fetch joins student and admission names, building
 * and floor names, and a currency code found through the company's country.
 */
using System;

using System.Collections.Generic;

using System.Data;

using System.Linq;

using System.Threading.Tasks;

using Dapper;

using Microsoft.AspNetCore.Http;

using Microsoft.AspNetCore.Mvc;

using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Configuration;



namespace TalriVan.Pages.Education.Hostel

{

    public class IndexModel : PageModel

    {

        private readonly IConfiguration _configuration;



        public List<HostelVM> Assignments { get; set; } = new();



        /// <summary>
        /// Holds the clamped page actually shown, not necessarily the requested one.
        /// </summary>
        public int PageNumber { get; set; } = 1;



        public int PageSize { get; set; } = 10;



        public IndexModel(IConfiguration configuration)

        {

            _configuration = configuration;

        }



        public int TotalAssignments { get; set; }



        /// <summary>
        /// With 23 assignments and PageSize 10 this is ceil(2.3) = 3; with 0 assignments it is 0.
        /// </summary>
        public int TotalPages =>

            (int)Math.Ceiling(

                (double)TotalAssignments / PageSize);



        public async Task OnGetAsync(int pageNumber = 1)

        {

            // Page numbers below 1, including 0 and negatives, become 1.
            PageNumber = pageNumber < 1 ? 1 : pageNumber;



            using var con =

                new SqlConnection(

                    _configuration.GetConnectionString("B2BDB"));



            // ========================================

            // COMPANY ID FROM SESSION

            // ========================================



            var sessionCompanyId =

                HttpContext.Session.GetInt32(

                    "CompanyId");



            if (sessionCompanyId == null)

            {

                // The handler returns no IActionResult, so the redirect is set directly on the
                // response and the method stops before querying.
                Response.Redirect(Url.Page("/Login"));

                return;

            }



            var companyId = sessionCompanyId.Value;



            // ========================================

            // TOTAL COUNT

            // ========================================



            TotalAssignments =

                await con.ExecuteScalarAsync<int>(

                    @"
SELECT COUNT(*)
FROM HostelAssignments
WHERE CompanyId = @CompanyId
",
                    new

                    {

                        CompanyId = companyId

                    });



            // Requesting page 5 of 3 shows page 3. With no rows TotalPages is 0, the clamp is
            // skipped, and the fetch below simply returns nothing.
            if (TotalPages > 0 &&

                PageNumber > TotalPages)

            {

                PageNumber = TotalPages;

            }



            // ========================================

            // LOAD DATA

            // ========================================



            var result =

                await con.QueryAsync<HostelVM>(

                    @"
SELECT
    h.StudentHostelId,

    a.AdmissionNo + ' - ' +
    a.FirstName +
    ISNULL(' ' + a.LastName, '') AS StudentName,

    cBuilding.CategoryName AS BuildingName,

    f.ItemName AS FloorName,

    h.RoomNo,

    h.BedNo,

    h.MonthlyFee,

    cur.CurrencyCode AS Currency,

    h.EffectiveFrom,

    h.Status

FROM HostelAssignments h

INNER JOIN Students s
    ON h.StudentId = s.StudentId

INNER JOIN Admissions a
    ON s.AdmissionId = a.AdmissionId

LEFT JOIN Categories cBuilding
    ON h.BuildingCategoryId = cBuilding.CategoryId
    AND cBuilding.CompanyId = h.CompanyId

LEFT JOIN Items f
    ON h.FloorItemId = f.ItemId
    AND f.CompanyId = h.CompanyId

INNER JOIN Companies comp
    ON h.CompanyId = comp.CompanyId

LEFT JOIN Currencies cur
    ON comp.Country = cur.CountryCode
    AND cur.IsActive = 1

WHERE h.CompanyId = @CompanyId

ORDER BY
    a.FirstName,
    a.LastName,
    h.StudentHostelId

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY
",
                    new

                    {

                        CompanyId = companyId,

                        Offset =

                            (PageNumber - 1) *
                            PageSize,

                        PageSize =

                            PageSize

                    });



            // The rows are ordered by first name, last name, then StudentHostelId, so page
            // boundaries stay stable between requests. The offset is (PageNumber - 1) * PageSize,
            // which is 20 for page 3. Building, floor and currency use LEFT JOINs, so an
            // assignment still appears when no match is found there.
            Assignments = result.ToList();

        }



        /// <summary>
        /// One display row of the list. StudentName, BuildingName, FloorName and Currency are built
        /// or looked up by the joins, not stored on the assignment.
        /// </summary>
        public class HostelVM

        {

            public long StudentHostelId { get; set; }



            public string StudentName { get; set; } = "";



            public string BuildingName { get; set; } = "";



            public string FloorName { get; set; } = "";



            public string RoomNo { get; set; } = "";



            public string BedNo { get; set; } = "";



            public decimal MonthlyFee { get; set; }



            public string Currency { get; set; } = "";



            public DateTime EffectiveFrom { get; set; }



            public string Status { get; set; } = "";

        }

    }

}
