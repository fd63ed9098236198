/*
 * Lists one company's prescriptions as a searchable, date- and status-filtered, paged table. A GET
 * request first needs a CompanyId in session and then the PRESCRIPTION_VIEW permission; otherwise
 * it redirects. It then trims the filters, counts matching rows, clamps the requested page to the
 * page count, and fetches that page of rows. Both queries share the same joins and WHERE clause,
 * so the total and the rows agree. StartRecord and EndRecord read PageNumber and TotalRecords, so
 * they are meaningful only after OnGetAsync has set them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

using Dapper;

using TalriVan.Services;

namespace TalriVan.Pages.Healthcare.Prescription
{
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string that both queries run on.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Starts empty and is replaced with the current page's rows once both queries succeed.
        /// </summary>
        public List<PrescriptionListModel> Prescriptions { get; set; } = new();

        /// <summary>
        /// Bound from the query string on GET and clamped in OnGetAsync to the range 1..TotalPages
        /// before it is used for the offset.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound, so it stays 10 and drives TotalPages, the row offset and the FETCH size
        /// alike.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Blank or whitespace input becomes null, which turns the search filter off in both
        /// queries.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        /// <summary>
        /// Only the date part is compared; any time of day in the value is ignored by the CAST to
        /// date.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? PrescriptionDate { get; set; }

        /// <summary>
        /// After trimming, this must equal PR.Status exactly; null means any status.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Status { get; set; }

        // TOTAL COUNT

        public int TotalRecords { get; set; }

        // TOTAL PAGES

        public int TotalPages { get; set; }

        // START RECORD

        public int StartRecord
        {
            get
            {
                // Page 3 of 25 records with size 10 gives (3-1)*10+1 = 21; with no records it is 0
                // rather than 1.
                return TotalRecords == 0
                    ? 0
                    : ((PageNumber - 1) * PageSize) + 1;
            }
        }

        // END RECORD

        public int EndRecord
        {
            get
            {
                // Page 3 of 25 gives min(30, 25) = 25; with no records PageNumber is clamped to 1,
                // so this gives min(10, 0) = 0.
                return Math.Min(
                    PageNumber * PageSize,
                    TotalRecords
                );
            }
        }

        public async Task<IActionResult> OnGetAsync()
        {
            // Every join and filter below is scoped to this company id.
            var companyId =
                HttpContext.Session.GetInt32(
                    "CompanyId"
                );

            if (companyId == null)
            {
                // A missing session value is treated as not logged in, and no query runs.
                return RedirectToPage("/Login");
            }

            // Checked only after the session check, so HasPermission is only reached with a
            // company in session.
            bool canView =
                await _permissionService.HasPermission(
                    HttpContext,
                    "PRESCRIPTION_VIEW"
                );

            if (!canView)
            {
                return RedirectToPage(
                    "/AccessDenied"
                );
            }

            // NORMALIZE

            Search =
                string.IsNullOrWhiteSpace(Search)
                ? null
                : Search.Trim();

            // Normalizing here means the SQL's '' branch is never reached from this page, but a
            // null passes through unchanged.
            Status =
                string.IsNullOrWhiteSpace(Status)
                ? null
                : Status.Trim();

            var connectionString =
                _config.GetConnectionString(
                    "B2BDB"
                );

            // One connection serves both queries and is disposed when the method returns.
            using var con =
                new SqlConnection(
                    connectionString
                );

            await con.OpenAsync();

            // COUNT SQL

            var countSql =
            @"
SELECT COUNT(*)

FROM Prescriptions PR

INNER JOIN Patients P
    ON PR.PatientId = P.PatientId
    AND P.CompanyId = PR.CompanyId

LEFT JOIN PatientAdmissions A
    ON PR.PatientAdmissionId = A.PatientAdmissionId
    AND A.CompanyId = PR.CompanyId

INNER JOIN Doctors D
    ON PR.DoctorId = D.DoctorId
    AND D.CompanyId = PR.CompanyId


WHERE
    PR.CompanyId = @CompanyId

    AND
    (
        @Search IS NULL
        OR @Search = ''

        OR PR.PrescriptionNo LIKE '%' + @Search + '%'

        OR P.PatientCode LIKE '%' + @Search + '%'

        OR P.FirstName LIKE '%' + @Search + '%'

        OR P.MiddleName LIKE '%' + @Search + '%'

        OR P.LastName LIKE '%' + @Search + '%'

        OR LTRIM(RTRIM(
            ISNULL(P.FirstName, '') +
            CASE
                WHEN NULLIF(
                    LTRIM(RTRIM(P.MiddleName)),
                    ''
                ) IS NOT NULL
                THEN ' ' + LTRIM(RTRIM(P.MiddleName))
                ELSE ''
            END +
            CASE
                WHEN NULLIF(
                    LTRIM(RTRIM(P.LastName)),
                    ''
                ) IS NOT NULL
                THEN ' ' + LTRIM(RTRIM(P.LastName))
                ELSE ''
            END
        )) LIKE '%' + @Search + '%'

        OR D.DoctorName LIKE '%' + @Search + '%'

        OR PR.Diagnosis LIKE '%' + @Search + '%'

        OR A.PatientAdmissionNo LIKE '%' + @Search + '%'
    )

    AND
    (
        @PrescriptionDate IS NULL

        OR CAST(PR.PrescriptionDate AS date)
            = CAST(@PrescriptionDate AS date)
    )

    AND
    (
        @Status IS NULL

        OR @Status = ''

        OR PR.Status = @Status
    )

";

            // INNER JOINs drop prescriptions whose patient or doctor is not in the same company,
            // so such rows are neither counted nor listed; the LEFT JOIN keeps prescriptions
            // without an admission.
            TotalRecords =
                await con.ExecuteScalarAsync<int>(
                    countSql,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search,
                        PrescriptionDate,
                        Status
                    }
                );

            // TOTAL PAGES

            TotalPages =
                Math.Max(
                    1,
                    (int)Math.Ceiling(
                        TotalRecords /
                        (double)PageSize
                    )
                );

            // FIX INVALID PAGE

            if (PageNumber < 1)
            {
                // Without this, a page of 0 or below would give a negative offset, which SQL
                // Server's OFFSET rejects.
                PageNumber = 1;
            }

            // TotalPages is at least 1, so this always leaves a valid page. For example, 25
            // records give ceil(2.5) = 3 pages, and a requested page 7 becomes 3; with zero
            // records, page 1 is shown empty.
            if (PageNumber > TotalPages)
            {
                PageNumber = TotalPages;
            }

            // Page 3 skips (3-1)*10 = 20 rows.
            int offset =
                (PageNumber - 1) * PageSize;

            // DATA SQL

            var dataSql =
            @"
SELECT

    PR.PrescriptionId,

    PR.PrescriptionNo,

    PR.PrescriptionDate,

    PR.PrescriptionTime,

    PR.PatientId,

    P.PatientCode,

    LTRIM(RTRIM(
        ISNULL(P.FirstName, '') +
        CASE
            WHEN NULLIF(
                LTRIM(RTRIM(P.MiddleName)),
                ''
            ) IS NOT NULL
            THEN ' ' + LTRIM(RTRIM(P.MiddleName))
            ELSE ''
        END +
        CASE
            WHEN NULLIF(
                LTRIM(RTRIM(P.LastName)),
                ''
            ) IS NOT NULL
            THEN ' ' + LTRIM(RTRIM(P.LastName))
            ELSE ''
        END
    )) AS PatientName,

    PR.PatientAdmissionId,

    A.PatientAdmissionNo AS AdmissionNo,

    PR.DoctorId,

    D.DoctorName,

    PR.Diagnosis,

    PR.Status

FROM Prescriptions PR

INNER JOIN Patients P
    ON PR.PatientId = P.PatientId
    AND P.CompanyId = PR.CompanyId

LEFT JOIN PatientAdmissions A
    ON PR.PatientAdmissionId = A.PatientAdmissionId
    AND A.CompanyId = PR.CompanyId

INNER JOIN Doctors D
    ON PR.DoctorId = D.DoctorId
    AND D.CompanyId = PR.CompanyId


WHERE
    PR.CompanyId = @CompanyId

    AND
    (
        @Search IS NULL
        OR @Search = ''

        OR PR.PrescriptionNo LIKE '%' + @Search + '%'

        OR P.PatientCode LIKE '%' + @Search + '%'

        OR P.FirstName LIKE '%' + @Search + '%'

        OR P.MiddleName LIKE '%' + @Search + '%'

        OR P.LastName LIKE '%' + @Search + '%'

        OR LTRIM(RTRIM(
            ISNULL(P.FirstName, '') +
            CASE
                WHEN NULLIF(
                    LTRIM(RTRIM(P.MiddleName)),
                    ''
                ) IS NOT NULL
                THEN ' ' + LTRIM(RTRIM(P.MiddleName))
                ELSE ''
            END +
            CASE
                WHEN NULLIF(
                    LTRIM(RTRIM(P.LastName)),
                    ''
                ) IS NOT NULL
                THEN ' ' + LTRIM(RTRIM(P.LastName))
                ELSE ''
            END
        )) LIKE '%' + @Search + '%'

        OR D.DoctorName LIKE '%' + @Search + '%'

        OR PR.Diagnosis LIKE '%' + @Search + '%'

        OR A.PatientAdmissionNo LIKE '%' + @Search + '%'
    )

    AND
    (
        @PrescriptionDate IS NULL

        OR CAST(PR.PrescriptionDate AS date)
            = CAST(@PrescriptionDate AS date)
    )

    AND
    (
        @Status IS NULL

        OR @Status = ''

        OR PR.Status = @Status
    )


ORDER BY

    PR.PrescriptionDate DESC,

    PR.PrescriptionTime DESC,

    PR.PrescriptionId DESC

OFFSET @Offset ROWS

FETCH NEXT @PageSize ROWS ONLY;
";

            // Rows come newest first by date and time, with PrescriptionId descending as the
            // tie-break so page boundaries stay stable between requests. Dapper maps columns to
            // properties by name, which is why the SQL aliases PatientName and AdmissionNo. The
            // search also matches the composed "First Middle Last" name, so a query spanning two
            // name parts can match.
            Prescriptions =
                (await con.QueryAsync<PrescriptionListModel>(
                    dataSql,
                    new
                    {
                        CompanyId = companyId.Value,
                        Search,
                        PrescriptionDate,
                        Status,
                        Offset = offset,
                        PageSize
                    }
                ))
                .ToList();

            // Renders the page with Prescriptions and the paging properties filled in.
            return Page();
        }

        /// <summary>
        /// One row of the list, filled from the data query's column names; its nullable members
        /// follow the nullable columns.
        /// </summary>
        public class PrescriptionListModel
        {
            public long PrescriptionId { get; set; }

            public string PrescriptionNo { get; set; } = "";

            public DateTime PrescriptionDate { get; set; }

            /// <summary>
            /// Holds the separate time-of-day column, which is used with PrescriptionDate for
            /// ordering.
            /// </summary>
            public TimeSpan PrescriptionTime { get; set; }

            public long PatientId { get; set; }

            public string PatientCode { get; set; } = "";

            public string PatientName { get; set; } = "";

            /// <summary>
            /// Null when the prescription has no admission; the LEFT JOIN then also leaves
            /// AdmissionNo null.
            /// </summary>
            public long? PatientAdmissionId { get; set; }

            public string? AdmissionNo { get; set; }

            public long DoctorId { get; set; }

            public string DoctorName { get; set; } = "";

            /// <summary>
            /// May be null; the search's LIKE on a null diagnosis simply does not match.
            /// </summary>
            public string? Diagnosis { get; set; }

            public string Status { get; set; } = "";
        }
    }
}
