/*
 * Lists the signed-in company's patients ten per page, with an optional substring search over
 * codes, names, mobile, identity numbers and insurer name. After the session and permission
 * checks, the search is trimmed and the page number clamped. A COUNT query with the same filter as
 * the page query gives the total records and pages. The page query then fetches one slice ordered
 * newest id first, with age worked out in SQL.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Threading.Tasks;

using Dapper;

using Microsoft.AspNetCore.Http;

using Microsoft.AspNetCore.Mvc;

using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Configuration;

using TalriVan.Services;

namespace TalriVan.Pages.Healthcare.Patients

{

    /// <summary>
    /// Read-only: there is only a GET handler, and the page model keeps nothing between requests.
    /// </summary>
    public class IndexModel : PageModel

    {

        private readonly IConfiguration _config;

        private readonly PermissionService _permissionService;

        public IndexModel(IConfiguration config, PermissionService permissionService)

        {

            _config = config;

            _permissionService = permissionService;

        }

        /// <summary>
        /// Bound from the query string on GET, so a search stays in paging links that carry it.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        public List<PatientListModel> Patients { get; set; }

            = new();

        /// <summary>
        /// Also from the query string. Out-of-range values are clamped in OnGetAsync, never
        /// rejected.
        /// </summary>
        [BindProperty(SupportsGet = true)]

        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Fixed at 10 because it is not bound, so a request cannot change the page size.
        /// </summary>
        public int PageSize { get; set; } = 10;



        public int TotalRecords { get; set; }

        public int TotalPages { get; set; }

        public async Task<IActionResult> OnGetAsync()

        {

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");


            if (companyId == null)

                return RedirectToPage("/Login");

            bool canView = await _permissionService.HasPermission(HttpContext, "PATIENT_VIEW");
            if (!canView)

                return RedirectToPage("/AccessDenied");


            // Blank input becomes null, which makes the "@Search IS NULL" branch true and lists
            // all patients of the company.
            Search = Search?.Trim();

            if (string.IsNullOrWhiteSpace(Search))
                Search = null;

            if (PageNumber < 1)
                PageNumber = 1;

            using var con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));


            // This WHERE clause must match the one in the page query, or TotalPages will not agree
            // with the rows actually returned. The LEFT JOIN keeps patients without an insurer,
            // and joining on CompanyId too keeps other companies' customer names out of matches.
            // The final condition matches text that spans the name columns joined by spaces.
            var countSql = @"
            SELECT COUNT(*)
            FROM Patients P

            LEFT JOIN Customers C
                ON C.CustomerId = P.CustomerId
                AND C.CompanyId = P.CompanyId

            WHERE P.CompanyId = @CompanyId

            AND
            (
                @Search IS NULL
                OR
                P.PatientCode LIKE '%' + @Search + '%'

                OR P.FirstName LIKE '%' + @Search + '%'

                OR P.MiddleName LIKE '%' + @Search + '%'

                OR P.LastName LIKE '%' + @Search + '%'

                OR P.MobileNo LIKE '%' + @Search + '%'

                OR P.NRIC LIKE '%' + @Search + '%'

                OR P.PassportNo LIKE '%' + @Search + '%'

                OR C.CustomerName LIKE '%' + @Search + '%'

                OR
                LTRIM(RTRIM(
                    COALESCE(P.FirstName, '') + ' ' +
                    COALESCE(P.MiddleName, '') + ' ' +
                    COALESCE(P.LastName, '')
                )) LIKE '%' + @Search + '%'
            )";





            TotalRecords =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new { CompanyId = companyId.Value, Search });





            // Rounds up: 23 records at 10 per page gives 2.3, so 3 pages. The zero case is kept
            // apart so an empty result reports 0 pages.
            TotalPages =
                TotalRecords == 0
                    ? 0
                    : (int)Math.Ceiling(
                        TotalRecords / (double)PageSize);



            // Pulls a too-high page back to the last one: asking for page 5 of 3 shows page 3.
            if (TotalPages > 0 && PageNumber > TotalPages)
                PageNumber = TotalPages;



            // With no results, page 1 gives offset 0 and an empty list.
            if (TotalPages == 0)
                PageNumber = 1;



            // Page 3 at size 10 skips 20 rows. The query's OFFSET/FETCH needs its ORDER BY to be
            // stable.
            int offset =
                (PageNumber - 1) * PageSize;



            // DATEDIFF(YEAR) counts only calendar-year boundaries, so one year is taken off when
            // this year's birthday is still ahead. Someone turning 30 later this year gets 30 - 1
            // = 29. A missing date of birth gives an age of 0.
            var sql = @"
            SELECT

                P.PatientId,

                P.PatientCode,

                P.FirstName,

                P.MiddleName,

                P.LastName,

                P.Gender,

                P.DateOfBirth,

                CASE
                    WHEN P.DateOfBirth IS NULL THEN 0

                    ELSE
                        DATEDIFF(
                            YEAR,
                            P.DateOfBirth,
                            CAST(GETDATE() AS DATE)
                        )
                        -
                        CASE
                            WHEN DATEADD(
                                YEAR,
                                DATEDIFF(
                                    YEAR,
                                    P.DateOfBirth,
                                    CAST(GETDATE() AS DATE)
                                ),
                                P.DateOfBirth
                            ) > CAST(GETDATE() AS DATE)
                            THEN 1
                            ELSE 0
                        END
                END AS Age,

                P.MobileNo,

                C.CustomerName,

                P.IsActive

            FROM Patients P

            LEFT JOIN Customers C
                ON C.CustomerId = P.CustomerId
                AND C.CompanyId = P.CompanyId

            WHERE P.CompanyId = @CompanyId

            AND
            (
                @Search IS NULL

                OR P.PatientCode LIKE '%' + @Search + '%'

                OR P.FirstName LIKE '%' + @Search + '%'

                OR P.MiddleName LIKE '%' + @Search + '%'

                OR P.LastName LIKE '%' + @Search + '%'

                OR P.MobileNo LIKE '%' + @Search + '%'

                OR P.NRIC LIKE '%' + @Search + '%'

                OR P.PassportNo LIKE '%' + @Search + '%'

                OR C.CustomerName LIKE '%' + @Search + '%'

                OR
                LTRIM(RTRIM(
                    COALESCE(P.FirstName, '') + ' ' +
                    COALESCE(P.MiddleName, '') + ' ' +
                    COALESCE(P.LastName, '')
                )) LIKE '%' + @Search + '%'
            )

            ORDER BY P.PatientId DESC

            OFFSET @Offset ROWS

            FETCH NEXT @PageSize ROWS ONLY;";



            // Offset and PageSize feed OFFSET/FETCH. Search is passed even when null, which the
            // filter treats as "no search".
            var data =
                await con.QueryAsync<PatientListModel>(
                    sql,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search,
                        Offset = offset,
                        PageSize
                    });

            Patients = data.ToList();

            return Page();
        }



        /// <summary>
        /// Filled by Dapper from the page query's column names and aliases. CustomerName is null
        /// when the patient has no matching customer of this company.
        /// </summary>
        public class PatientListModel
        {

            public long PatientId { get; set; }



            public string PatientCode { get; set; } = "";



            public string FirstName { get; set; } = "";



            public string? MiddleName { get; set; }



            public string LastName { get; set; } = "";



            public string Gender { get; set; } = "";



            public DateTime DateOfBirth { get; set; }



            /// <summary>
            /// Computed by the query, not stored. It is 0 both for a missing date of birth and for
            /// a patient under one year old.
            /// </summary>
            public int Age { get; set; }



            public string MobileNo { get; set; } = "";



            public string? CustomerName { get; set; }



            public bool IsActive { get; set; }

        }

    }

}
