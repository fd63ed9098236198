/*
 * Lists the students of the session company one page at a time, with an optional text search.
 * After the STUDENTS_VIEW permission and session checks, one WHERE fragment is built and shared by
 * a count query and a page query. The count sets TotalRecords and TotalPages, which are used to
 * clamp PageNumber. The clamped value then gives the OFFSET for the page query.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Students
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public List<StudentVM> Students { get; set; } = new();

        /// <summary>
        /// Read from the query string on GET, so search and page survive paging links.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string Search { get; set; } = "";

        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound, so every page holds at most 10 rows.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public IndexModel(IConfiguration config,PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }
        public int TotalRecords { get; set; }
        public int TotalPages { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            if (!await _permissionService.HasPermission(HttpContext,"STUDENTS_VIEW"))
            {
                return RedirectToPage("/AccessDenied");
            }
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            using var con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

            string where = @"
WHERE st.CompanyId = @CompanyId";

            // Each of the five columns is matched with LIKE against the text wrapped in %, so "12"
            // matches "A123". Any % or _ the user types also act as LIKE wildcards. The parameter
            // is always sent, but it is only referenced when this branch adds it.
            if (!string.IsNullOrWhiteSpace(Search))
            {
                where += @"
AND
(
      st.StudentNo LIKE @Search
   OR a.AdmissionNo LIKE @Search
   OR a.FirstName LIKE @Search
   OR a.LastName LIKE @Search
   OR st.RollNo LIKE @Search
)";
            }
            var countSql = @"
SELECT COUNT(*)
FROM Students st
INNER JOIN Admissions a
    ON st.AdmissionId = a.AdmissionId
" + where;

            TotalRecords =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search = "%" + Search + "%"
                    });

            // For example, 23 records with 10 per page gives ceil(2.3) = 3 pages.
            TotalPages =
                (int)Math.Ceiling(
                    (double)TotalRecords / PageSize);

            // With no records this keeps TotalPages at 1, so the clamps below leave PageNumber at
            // 1 and the offset at 0.
            if (TotalPages == 0)
                TotalPages = 1;

            // For example, PageNumber 7 with 3 pages becomes 3; then 0 or a negative value becomes
            // 1.
            if (PageNumber > TotalPages)
                PageNumber = TotalPages;

            if (PageNumber < 1)
                PageNumber = 1;
            // The LEFT JOIN keeps students without a section, giving SectionName NULL. Newest
            // StudentNo comes first, compared as text because of the column's type.
            string sql = @"
SELECT

st.StudentId,

st.StudentNo,

a.AdmissionNo,

a.FirstName,

a.LastName,

c.ClassName,

s.SectionName,

st.RollNo,

st.Status

FROM Students st

INNER JOIN Admissions a
ON st.AdmissionId = a.AdmissionId

INNER JOIN Classes c
ON st.ClassId = c.ClassId

LEFT JOIN Sections s
ON st.SectionId = s.SectionId

" + where + @"

ORDER BY

st.StudentNo desc

OFFSET @Offset ROWS

FETCH NEXT @PageSize ROWS ONLY";

            // Page 3 gives an offset of (3 - 1) * 10 = 20, so rows 21 to 30 are returned.
            Students = (
                await con.QueryAsync<StudentVM>(
                    sql,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search = "%" + Search + "%",
                        Offset = (PageNumber - 1) * PageSize,
                        PageSize = PageSize
                    })
            ).ToList();

            return Page();
        }
    }

    public class StudentVM
    {
        public long StudentId { get; set; }

        public string StudentNo { get; set; } = "";
        public string AdmissionNo { get; set; } = "";

        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";

        /// <summary>
        /// Trim removes the trailing space when LastName is empty, for example "Ana " becomes
        /// "Ana".
        /// </summary>
        public string FullName =>
            (FirstName + " " + LastName).Trim();

        public string ClassName { get; set; } = "";

        /// <summary>
        /// Stays null for students with no section, because of the LEFT JOIN.
        /// </summary>
        public string SectionName { get; set; }

        public string RollNo { get; set; }

        public string Status { get; set; } = "";
    }
}
