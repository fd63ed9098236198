/*
 * Lists a company's patient admissions that are not yet discharged, one page at a time. The list
 * can be narrowed by optional search text, admission date and department. OnGetAsync first needs a
 * CompanyId in the session and the DISCHARGE_VIEW permission. It then loads the department
 * dropdown and runs a count query and a paged query, both with the same filter parameters.
 * TotalRecords and PageSize feed TotalPages for the pager.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Data;

namespace TalriVan.Pages.Healthcare.Discharge
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;

        private readonly PermissionService _permissionService;

        public List<AdmissionViewModel> Admissions { get; set; } = new();

        public List<SelectListItem> Departments { get; set; } = new();


        /// <summary>
        /// Bound from the query string; OnGetAsync raises values below 1 to 1, but a number past
        /// the last page is kept and simply returns no rows.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        public int PageSize { get; set; } = 10;


        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? AdmissionDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? DepartmentId { get; set; }
        public int TotalRecords { get; set; }

        /// <summary>
        /// Rounds up so a partial last page counts: 23 records at 10 per page gives 2.3, so 3
        /// pages; 0 records gives 0 pages.
        /// </summary>
        public int TotalPages
        {
            get
            {
                return (int)Math.Ceiling(
                    (double)TotalRecords / PageSize);
            }
        }

        public async Task<IActionResult> OnGetAsync()
        {
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // The session is checked before the permission lookup, so a visitor with no CompanyId
            // goes to login rather than to the access-denied page.
            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }


            bool canView =
                await _permissionService.HasPermission(
                    HttpContext,
                    "DISCHARGE_VIEW");

            if (!canView)
            {
                return RedirectToPage("/AccessDenied");
            }


            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            // Departments are the Items rows in the category named Department. ItemId is cast to
            // text because SelectListItem.Value is a string, and Dapper fills Value and Text by
            // matching these column aliases.
            string departmentSql = @"
SELECT
CAST(ItemId AS NVARCHAR(20)) AS Value,
ItemName AS Text
FROM Items
WHERE CategoryId IN
(
    SELECT CategoryId
    FROM Categories
    WHERE CategoryName='Department'
)
ORDER BY ItemName
";

            var departments =
                await con.QueryAsync<SelectListItem>(departmentSql);

            Departments = departments.ToList();

            // Uses the same company, status and filter conditions as the paged query below, so the
            // two must be edited together. An empty search string, like null, matches every row.
            string countSql = @"

SELECT COUNT(*)
FROM PatientAdmissions A
INNER JOIN Patients P
    ON A.PatientId = P.PatientId
INNER JOIN Doctors D
    ON A.DoctorId = D.DoctorId
WHERE
A.CompanyId = @CompanyId
AND A.Status <> 'Discharged'
AND
(
    @Search IS NULL
    OR @Search = ''
    OR A.PatientAdmissionNo LIKE '%' + @Search + '%'
    OR P.PatientCode LIKE '%' + @Search + '%'
    OR P.FirstName LIKE '%' + @Search + '%'
    OR P.LastName LIKE '%' + @Search + '%'
    OR D.DoctorName LIKE '%' + @Search + '%'
)
AND
(
    @AdmissionDate IS NULL
    OR A.AdmissionDate = @AdmissionDate
)
AND
(
    @DepartmentId IS NULL
    OR A.DepartmentId = @DepartmentId
)

";

            // The count does not depend on PageNumber, so it can run before the page number is
            // adjusted.
            TotalRecords =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search,
                        AdmissionDate,
                        DepartmentId
                    });

            if (PageNumber < 1)
            {
                PageNumber = 1;
            }

            // Rows skipped before this page: page 3 at 10 per page skips (3 - 1) * 10 = 20 rows.
            int offset =
                (PageNumber - 1) * PageSize;

            // Room and bed use LEFT JOINs, so an admission with no room or bed still appears with
            // null RoomNo and BedNo. The room name comes from Categories and the bed name from
            // Items. SQL Server needs the ORDER BY for OFFSET/FETCH, and date then time puts the
            // newest admissions first.
            string sql = @"

SELECT
A.PatientAdmissionId AS AdmissionId,
A.PatientAdmissionNo AS AdmissionNo,
A.AdmissionDate,
A.AdmissionTime,
A.AdmissionType,
A.Status,
P.PatientCode,
P.FirstName + ' ' + ISNULL(P.LastName,'') AS PatientName,
D.DoctorName,
DP.ItemName AS DepartmentName,
RM.CategoryName AS RoomNo,
BD.ItemName AS BedNo
FROM PatientAdmissions A
INNER JOIN Patients P
    ON A.PatientId = P.PatientId
INNER JOIN Doctors D
    ON A.DoctorId = D.DoctorId
INNER JOIN Items DP
    ON A.DepartmentId = DP.ItemId
LEFT JOIN Categories RM
    ON A.RoomId = RM.CategoryId
LEFT JOIN Items BD
    ON A.BedId = BD.ItemId
WHERE
A.CompanyId = @CompanyId
AND A.Status <> 'Discharged'
AND
(
    @Search IS NULL
    OR @Search = ''
    OR A.PatientAdmissionNo LIKE '%' + @Search + '%'
    OR P.PatientCode LIKE '%' + @Search + '%'
    OR P.FirstName LIKE '%' + @Search + '%'
    OR P.LastName LIKE '%' + @Search + '%'
    OR D.DoctorName LIKE '%' + @Search + '%'
)
AND
(
    @AdmissionDate IS NULL
    OR A.AdmissionDate = @AdmissionDate
)
AND
(
    @DepartmentId IS NULL
    OR A.DepartmentId = @DepartmentId
)

ORDER BY
A.AdmissionDate DESC,
A.AdmissionTime DESC
OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY

";

            var data =
                await con.QueryAsync<AdmissionViewModel>(
                    sql,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search,
                        AdmissionDate,
                        DepartmentId,
                        Offset = offset,
                        PageSize
                    });

            Admissions = data.ToList();

            return Page();

        }

        /// <summary>
        /// Dapper fills these properties by matching the column aliases in the paged query, so a
        /// renamed alias leaves its property at its default.
        /// </summary>
        public class AdmissionViewModel
        {
            public long AdmissionId { get; set; }


            public string AdmissionNo { get; set; } = "";

            public DateTime AdmissionDate { get; set; }

            public TimeSpan AdmissionTime { get; set; }
            public string? AdmissionType { get; set; }
           public string? PatientCode { get; set; }

            /// <summary>
            /// Built in SQL as first name, a space, then ISNULL(LastName, ''), so a null last name
            /// gives the first name followed by a trailing space.
            /// </summary>
            public string? PatientName { get; set; }

            public string? DoctorName { get; set; }

            public string DepartmentName { get; set; }

            public string? RoomNo { get; set; }

            public string? BedNo { get; set; }

            public string Status { get; set; }

        }
    }
}
