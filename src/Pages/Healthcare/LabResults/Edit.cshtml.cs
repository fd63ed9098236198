/*
 * Razor Page model that edits one laboratory result row belonging to the caller's company, reading
 * and writing SQL Server through Dapper. A GET loads the row and fills the patient, admission,
 * test and doctor dropdowns. A separate JSON handler returns a patient's admissions for the
 * admission picker. The POST validates the form, re-reads the stored row, checks the referenced
 * patient, test and doctor against the database, rejects a clashing result and then updates the
 * row. Every query is filtered by the company id from GetCompanyId, and each path that re-renders
 * the page first calls LoadDropdownsAsync because the option lists are not posted back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Healthcare.LabResults
{
    public class EditModel : PageModel
    {
        /// <summary>
        /// Supplies the B2BDB connection string; each handler reads it and throws
        /// InvalidOperationException when it is blank, so a missing setting surfaces as an error
        /// rather than an empty page.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        /// <summary>
        /// Checked for LABRESULT_EDIT in both the GET and POST handlers, after the company check,
        /// so a caller with no company is sent to login before any permission lookup.
        /// </summary>
        private readonly PermissionService _permissionService;

        /// <summary>
        /// These lists are built per request by LoadDropdownsAsync and are not model-bound, so a
        /// POST that returns Page() would render them empty unless they are reloaded first.
        /// </summary>
        public List<SelectListItem> PatientOptions { get; set; } = new List<SelectListItem>();
        public List<SelectListItem> AdmissionOptions { get; set; } = new List<SelectListItem>();
        public List<SelectListItem> ItemOptions { get; set; } = new List<SelectListItem>();
        public List<SelectListItem> DoctorOptions { get; set; } = new List<SelectListItem>();

        /// <summary>
        /// Bound from the form on POST; on GET it is replaced by the row read from the database.
        /// </summary>
        [BindProperty]
        public LabResultModel LabResult { get; set; } = new LabResultModel();

        public EditModel(
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            PermissionService permissionService)
        {
            _configuration = configuration;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Guard order is company, then permission, then id, so even an invalid id needs a
        /// logged-in, permitted user before it gets a 404.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long id)
        {
            long companyId = GetCompanyId();

            if (companyId <= 0)
                return RedirectToPage("/Login");

            bool canEdit = await _permissionService.HasPermission(HttpContext, "LABRESULT_EDIT");

            if (!canEdit)
                return RedirectToPage("/AccessDenied");

            if (id <= 0)
                return NotFound();

            string connStr = _configuration.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connStr))
                throw new InvalidOperationException("B2BDB connection string was not found.");

            using var con = new SqlConnection(connStr);
            await con.OpenAsync();

            const string sql = @"
SELECT
    lr.LabResultId,
    lr.CompanyId,
    lr.PatientId,
    lr.PatientAdmissionId,
    lr.ItemId,
    lr.DoctorId,
    lr.ResultDate,
    lr.ResultTime,
    lr.ResultValue,
    lr.Unit,
    lr.ResultStatus

FROM LabResults lr

WHERE
    lr.LabResultId = @LabResultId
    AND lr.CompanyId = @CompanyId;
";

            // Filtering by CompanyId as well as LabResultId makes a row owned by another company
            // indistinguishable from a missing one; both give 404.
            var result = await con.QueryFirstOrDefaultAsync<LabResultModel>(sql, new
            {
                LabResultId = id,
                CompanyId = companyId
            });

            if (result == null)
                return NotFound();

            LabResult = result;

            // A stored null or blank status is shown as Pending, the same default the POST
            // applies, so the status field is never empty on first render.
            if (string.IsNullOrWhiteSpace(LabResult.ResultStatus))
                LabResult.ResultStatus = "Pending";

            // Reuses the open connection; the stored patient decides which admissions are listed,
            // and the stored admission decides which one is selected.
            await LoadDropdownsAsync(
                con,
                companyId,
                LabResult.PatientId,
                LabResult.PatientAdmissionId
            );

            return Page();
        }

        /// <summary>
        /// Named handler, reached by Razor Pages convention with handler=Admissions, that returns
        /// an array of { id, text } objects for the admission picker. Every rejected case yields an
        /// empty array instead of an error status, so the client can always bind the response.
        /// </summary>
        public async Task<JsonResult> OnGetAdmissionsAsync(long patientId)
        {
            long companyId = GetCompanyId();

            if (companyId <= 0 || patientId <= 0)
                return new JsonResult(new List<object>());

            string connStr = _configuration.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connStr))
                throw new InvalidOperationException("B2B connection string was not found.");

            using var con = new SqlConnection(connStr);
            await con.OpenAsync();

            const string patientCheckSql = @"
SELECT COUNT(1)
FROM Patients
WHERE
    PatientId = @PatientId
    AND CompanyId = @CompanyId;
";

            // Confirms the patient belongs to the caller's company before listing admissions;
            // unlike the POST check, it does not require the patient to be active.
            int patientExists = await con.ExecuteScalarAsync<int>(
                patientCheckSql,
                new
                {
                    PatientId = patientId,
                    CompanyId = companyId
                }
            );

            if (patientExists == 0)
                return new JsonResult(new List<object>());

            // Name parts are joined with single spaces only when present and then trimmed, so
            // FirstName Ann with no middle or last name gives Ann. The newest admissions come
            // first.
            const string sql = @"
SELECT
    pa.PatientAdmissionId,
    pa.PatientAdmissionNo,
    p.PatientCode,

    LTRIM(RTRIM(
        ISNULL(p.FirstName, '') +
        CASE
            WHEN ISNULL(p.MiddleName, '') <> ''
                THEN ' ' + p.MiddleName
            ELSE ''
        END +
        CASE
            WHEN ISNULL(p.LastName, '') <> ''
                THEN ' ' + p.LastName
            ELSE ''
        END
    )) AS PatientName

FROM PatientAdmissions pa

INNER JOIN Patients p
    ON p.PatientId = pa.PatientId
    AND p.CompanyId = pa.CompanyId

WHERE
    pa.CompanyId = @CompanyId
    AND pa.PatientId = @PatientId

ORDER BY
    pa.AdmissionDate DESC,
    pa.PatientAdmissionId DESC;
";

            var rows = await con.QueryAsync(sql, new
            {
                CompanyId = companyId,
                PatientId = patientId
            });

            // Builds the label from the dynamic row: admission A1, code P7 and name Ann Lee give
            // 'A1 - P7 - Ann Lee'. A null column becomes an empty segment, and its dashes stay in
            // place.
            var result = rows.Select(x => new
            {
                id = x.PatientAdmissionId,
                text =
                    $"{x.PatientAdmissionNo} - " +
                    $"{x.PatientCode} - " +
                    $"{x.PatientName}"
            }).ToList();

            return new JsonResult(result);
        }

        /// <summary>
        /// Validation runs in two stages. Form checks that need no database run first and all add
        /// to ModelState together. Database checks then run one at a time, and each returns the
        /// page on its first failure. Only when all of them pass is the row updated and the user
        /// redirected.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            long companyId = GetCompanyId();

            if (companyId <= 0)
                return RedirectToPage("/Login");

            bool canEdit = await _permissionService.HasPermission(HttpContext, "LABRESULT_EDIT");

            if (!canEdit)
                return RedirectToPage("/AccessDenied");

            // A missing or zero id from the form cannot identify a row, so the request ends before
            // any field validation.
            if (LabResult.LabResultId <= 0)
                return NotFound();

            // Required fields
            if (LabResult.ItemId <= 0)
                ModelState.AddModelError("LabResult.ItemId", "Please select a laboratory test.");

            if (LabResult.DoctorId <= 0)
                ModelState.AddModelError("LabResult.DoctorId", "Please select a doctor.");

            // Trimming before the length test means surrounding spaces don't count toward the
            // 500-character limit, and the trimmed text is what gets stored.
            LabResult.ResultValue = LabResult.ResultValue?.Trim();

            if (string.IsNullOrWhiteSpace(LabResult.ResultValue))
            {
                ModelState.AddModelError("LabResult.ResultValue", "Please enter the laboratory result.");
            }
            else if (LabResult.ResultValue.Length > 500)
            {
                ModelState.AddModelError(
                    "LabResult.ResultValue",
                    "Laboratory result cannot exceed 500 characters."
                );
            }

            // A blank unit becomes null rather than an empty string; the 100-character limit
            // applies after trimming.
            LabResult.Unit = string.IsNullOrWhiteSpace(LabResult.Unit)
                ? null
                : LabResult.Unit.Trim();

            if (!string.IsNullOrWhiteSpace(LabResult.Unit) && LabResult.Unit.Length > 100)
            {
                ModelState.AddModelError("LabResult.Unit", "Unit cannot exceed 100 characters.");
            }

            // A blank status defaults to Pending; any other value is trimmed and then matched
            // against the allowed list.
            LabResult.ResultStatus = string.IsNullOrWhiteSpace(LabResult.ResultStatus)
                ? "Pending"
                : LabResult.ResultStatus.Trim();

            string[] allowedStatuses =
            {
                "Pending",
                "Collected",
                "Processing",
                "Completed",
                "Cancelled"
            };

            if (string.IsNullOrWhiteSpace(LabResult.ResultStatus))
                LabResult.ResultStatus = "Pending";

            // Matching ignores case, and the else branch rewrites the value with the list's own
            // spelling, so ' completed ' is stored as Completed, while 'Done' is rejected.
            if (!allowedStatuses.Contains(
                    LabResult.ResultStatus,
                    StringComparer.OrdinalIgnoreCase
                ))
            {
                ModelState.AddModelError("LabResult.ResultStatus", "Invalid laboratory result status.");
            }
            else
            {
                LabResult.ResultStatus = allowedStatuses.First(x =>
                    x.Equals(LabResult.ResultStatus, StringComparison.OrdinalIgnoreCase)
                );
            }

            // default(DateTime) is the value left when no date was posted, so it is treated as
            // missing.
            if (LabResult.ResultDate == default)
            {
                ModelState.AddModelError(
                    "LabResult.ResultDate",
                    "Please select a result date."
                );
            }

            // Restricts the time of day to 00:00:00 up to, but not including, 24:00:00; a posted
            // 1.01:00:00 (25 hours) or a negative span is rejected.
            if (LabResult.ResultTime < TimeSpan.Zero || LabResult.ResultTime >= TimeSpan.FromDays(1))
            {
                ModelState.AddModelError(
                    "LabResult.ResultTime",
                    "Please enter a valid result time."
                );
            }

            string connStr = _configuration.GetConnectionString("B2BDB");

            if (string.IsNullOrWhiteSpace(connStr))
                throw new InvalidOperationException("B2BDB connection string was not found.");

            // The connection is opened before the ModelState test because the local
            // ReloadPageDropdowns captures it, and every failing path below needs it to rebuild
            // the lists.
            using var con = new SqlConnection(connStr);
            await con.OpenAsync();

            // Captures con, companyId and the current LabResult. A non-positive PatientId is
            // passed as null, so only the placeholder admission option is built. Before the stored
            // row is read this uses the posted patient; afterwards it uses the stored one.
            async Task ReloadPageDropdowns()
            {
                await LoadDropdownsAsync(
                    con,
                    companyId,
                    LabResult.PatientId <= 0 ? null : LabResult.PatientId,
                    LabResult.PatientAdmissionId
                );
            }

            if (!ModelState.IsValid)
            {
                await ReloadPageDropdowns();
                return Page();
            }

            const string existingSql = @"
SELECT
    LabResultId,
    CompanyId,
    PatientId,
    PatientAdmissionId,
    ItemId,
    DoctorId,
    ResultDate,
    ResultTime,
    ResultValue,
    Unit,
    ResultStatus

FROM LabResults

WHERE
    LabResultId = @LabResultId
    AND CompanyId = @CompanyId;
";

            // Re-reads the row under the caller's company; a row deleted, or owned by another
            // company, since the form was shown ends in 404.
            var existing = await con.QueryFirstOrDefaultAsync<LabResultModel>(
                existingSql,
                new
                {
                    LabResultId = LabResult.LabResultId,
                    CompanyId = companyId
                }
            );

            if (existing == null)
                return NotFound();

            // Patient / Admission are intentionally not editable here.
            // Keep the original record values for safety.
            LabResult.PatientId = existing.PatientId;
            LabResult.PatientAdmissionId = existing.PatientAdmissionId;

            const string patientCheckSql = @"
SELECT COUNT(1)
FROM Patients
WHERE
    PatientId = @PatientId
    AND CompanyId = @CompanyId
    AND IsActive = 1;
";

            // The stored patient must still be active, so an inactive patient blocks saving even
            // though the patient itself is not changed here.
            int patientExists = await con.ExecuteScalarAsync<int>(
                patientCheckSql,
                new
                {
                    PatientId = LabResult.PatientId,
                    CompanyId = companyId
                }
            );

            if (patientExists == 0)
            {
                ModelState.AddModelError(
                    "LabResult.PatientId",
                    "Selected patient was not found or is inactive."
                );

                await ReloadPageDropdowns();
                return Page();
            }

            // Uses the same filter as the test dropdown: the item must be active, not deleted, and
            // either typed LABTEST in any letter case or in an active category whose name contains
            // Laboratory. The item's unit of measure is also read for the stored unit.
            const string itemCheckSql = @"
SELECT
    i.ItemId,
    i.UnitOfMeasure

FROM Items i

WHERE
    i.ItemId = @ItemId
    AND i.CompanyId = @CompanyId
    AND i.IsActive = 1
    AND i.IsDeleted = 0

    AND
    (
        UPPER(ISNULL(i.ItemType, '')) = 'LABTEST'

        OR

        i.CategoryId IN
        (
            SELECT CategoryId
            FROM Categories
            WHERE
                CompanyId = @CompanyId
                AND IsActive = 1
                AND CategoryName LIKE '%Laboratory%'
        )
    );
";

            var item = await con.QueryFirstOrDefaultAsync<ItemValidationModel>(
                itemCheckSql,
                new
                {
                    ItemId = LabResult.ItemId,
                    CompanyId = companyId
                }
            );

            if (item == null)
            {
                ModelState.AddModelError(
                    "LabResult.ItemId",
                    "Selected laboratory test was not found, inactive, or is not a laboratory test."
                );

                await ReloadPageDropdowns();
                return Page();
            }

            const string doctorCheckSql = @"
SELECT COUNT(1)
FROM Doctors
WHERE
    DoctorId = @DoctorId
    AND CompanyId = @CompanyId
    AND IsActive = 1;
";

            // Only active doctors in the company pass, the same set offered in the doctor
            // dropdown.
            int doctorExists = await con.ExecuteScalarAsync<int>(
                doctorCheckSql,
                new
                {
                    DoctorId = LabResult.DoctorId,
                    CompanyId = companyId
                }
            );

            if (doctorExists == 0)
            {
                ModelState.AddModelError(
                    "LabResult.DoctorId",
                    "Selected doctor was not found or is inactive."
                );

                await ReloadPageDropdowns();
                return Page();
            }

            // A clash is another row, neither this one nor cancelled, with the same patient, test,
            // doctor, date and time. The date is compared without its time part because
            // ResultDate.Date is sent.
            const string duplicateSql = @"
SELECT COUNT(1)
FROM LabResults

WHERE
    CompanyId = @CompanyId

    AND PatientId = @PatientId

    AND ItemId = @ItemId

    AND DoctorId = @DoctorId

    AND ResultDate = @ResultDate

    AND ResultTime = @ResultTime

    AND LabResultId <> @LabResultId

    AND ISNULL(ResultStatus, '') <> 'Cancelled';
";

            int duplicateCount = await con.ExecuteScalarAsync<int>(
                duplicateSql,
                new
                {
                    CompanyId = companyId,
                    PatientId = LabResult.PatientId,
                    ItemId = LabResult.ItemId,
                    DoctorId = LabResult.DoctorId,
                    ResultDate = LabResult.ResultDate.Date,
                    ResultTime = LabResult.ResultTime,
                    LabResultId = LabResult.LabResultId
                }
            );

            if (duplicateCount > 0)
            {
                // Added under an empty key so it shows as a form-level message rather than against
                // one field.
                ModelState.AddModelError(
                    string.Empty,
                    "Another laboratory result already exists for this patient, test, doctor, date and time."
                );

                await ReloadPageDropdowns();
                return Page();
            }

            // The test's own unit takes precedence, and the typed unit is kept only when the test
            // has none. For a test with unit mg/dL and a typed g, mg/dL is stored.
            string unit = item.UnitOfMeasure?.Trim();

            if (string.IsNullOrWhiteSpace(unit))
                unit = LabResult.Unit;

            // Patient and admission are not in the SET list, so they stay as stored regardless of
            // what was posted.
            const string updateSql = @"
UPDATE LabResults
SET
    
    ItemId = @ItemId,

    DoctorId = @DoctorId,

    ResultDate = @ResultDate,

    ResultTime = @ResultTime,

    ResultValue = @ResultValue,

    Unit = @Unit,

    ResultStatus = @ResultStatus

WHERE
    LabResultId = @LabResultId
    AND CompanyId = @CompanyId;
";

            int rows = await con.ExecuteAsync(
                updateSql,
                new
                {
                    LabResultId = LabResult.LabResultId,
                    CompanyId = companyId,
                    PatientId = LabResult.PatientId,
                    PatientAdmissionId = LabResult.PatientAdmissionId,
                    ItemId = LabResult.ItemId,
                    DoctorId = LabResult.DoctorId,
                    ResultDate = LabResult.ResultDate.Date,
                    ResultTime = LabResult.ResultTime,
                    ResultValue = LabResult.ResultValue,
                    Unit = unit,
                    ResultStatus = LabResult.ResultStatus
                }
            );

            // Zero rows means the row disappeared between the read and the update.
            if (rows == 0)
                return NotFound();

            // TempData survives the redirect, so Index can show the message after this
            // post-redirect-get.
            TempData["SuccessMessage"] = "Lab result updated successfully.";

            return RedirectToPage("./Index");
        }

        /// <summary>
        /// Fills all four option lists on the given open connection. patientId decides whether
        /// admissions are queried and, together with selectedAdmissionId, which admission is marked
        /// selected. The test and doctor selections come straight from LabResult, so LabResult must
        /// already hold the values to show.
        /// </summary>
        private async Task LoadDropdownsAsync(
            SqlConnection con,
            long companyId,
            long? patientId,
            long? selectedAdmissionId)
        {
            // Label is 'code - first middle last', with the dash only when a code exists; all
            // patients of the company are listed, active or not.
            const string patientSql = @"
SELECT
    p.PatientId AS Value,

    LTRIM(RTRIM(
        ISNULL(p.PatientCode, '') +

        CASE
            WHEN ISNULL(p.PatientCode, '') <> ''
                THEN ' - '
            ELSE ''
        END +

        ISNULL(p.FirstName, '') +

        CASE
            WHEN ISNULL(p.MiddleName, '') <> ''
                THEN ' ' + p.MiddleName
            ELSE ''
        END +

        CASE
            WHEN ISNULL(p.LastName, '') <> ''
                THEN ' ' + p.LastName
            ELSE ''
        END
    )) AS Text

FROM Patients p

WHERE
    p.CompanyId = @CompanyId

ORDER BY
    p.FirstName,
    p.LastName;
";

            var patients = await con.QueryAsync<SelectOption>(
                patientSql,
                new { CompanyId = companyId }
            );

            PatientOptions = new List<SelectListItem>
            {
                new SelectListItem
                {
                    Value = "",
                    Text = "-- Select Patient --"
                }
            };

            PatientOptions.AddRange(
                patients.Select(x => new SelectListItem
                {
                    Value = x.Value.ToString(),
                    Text = x.Text ?? "",
                    Selected = patientId.HasValue && x.Value == patientId.Value
                })
            );

            // Load admissions for selected patient only
            AdmissionOptions = new List<SelectListItem>
            {
                new SelectListItem
                {
                    Value = "",
                    Text = "-- Outpatient / No Admission --"
                }
            };

            // Without a positive patient, only the outpatient placeholder is offered.
            if (patientId.HasValue && patientId.Value > 0)
            {
                // Same label idea as the JSON handler, except the middle name is left out and each
                // separator appears only when its segment is present.
                const string admissionSql = @"
SELECT
    pa.PatientAdmissionId AS Value,

    LTRIM(RTRIM(
        ISNULL(pa.PatientAdmissionNo, '') +

        CASE
            WHEN ISNULL(pa.PatientAdmissionNo, '') <> ''
                THEN ' - '
            ELSE ''
        END +

        ISNULL(p.PatientCode, '') +

        CASE
            WHEN ISNULL(p.PatientCode, '') <> ''
                THEN ' - '
            ELSE ''
        END +

        ISNULL(p.FirstName, '') +

        CASE
            WHEN ISNULL(p.LastName, '') <> ''
                THEN ' ' + p.LastName
            ELSE ''
        END
    )) AS Text

FROM PatientAdmissions pa

INNER JOIN Patients p
    ON p.PatientId = pa.PatientId
    AND p.CompanyId = pa.CompanyId

WHERE
    pa.CompanyId = @CompanyId
    AND pa.PatientId = @PatientId

ORDER BY
    pa.AdmissionDate DESC,
    pa.PatientAdmissionId DESC;
";

                var admissions = await con.QueryAsync<SelectOption>(
                    admissionSql,
                    new
                    {
                        CompanyId = companyId,
                        PatientId = patientId.Value
                    }
                );

                AdmissionOptions.AddRange(
                    admissions.Select(x => new SelectListItem
                    {
                        Value = x.Value.ToString(),
                        Text = x.Text ?? "",
                        Selected = selectedAdmissionId.HasValue && x.Value == selectedAdmissionId.Value
                    })
                );
            }

            // The unit is shown in brackets when one is set; SKU L1, name Glucose and unit mg/dL
            // give 'L1 - Glucose (mg/dL)'.
            const string itemSql = @"
SELECT
    i.ItemId AS Value,

    LTRIM(RTRIM(
        ISNULL(i.SKU, '') +

        CASE
            WHEN ISNULL(i.SKU, '') <> ''
                THEN ' - '
            ELSE ''
        END +

        ISNULL(i.ItemName, '') +

        CASE
            WHEN ISNULL(i.UnitOfMeasure, '') <> ''
                THEN ' (' + i.UnitOfMeasure + ')'
            ELSE ''
        END
    )) AS Text

FROM Items i

WHERE
    i.CompanyId = @CompanyId

    AND i.IsActive = 1

    AND i.IsDeleted = 0

    AND
    (
        UPPER(ISNULL(i.ItemType, '')) = 'LABTEST'

        OR

        i.CategoryId IN
        (
            SELECT CategoryId
            FROM Categories
            WHERE
                CompanyId = @CompanyId
                AND IsActive = 1
                AND CategoryName LIKE '%Laboratory%'
        )
    )

ORDER BY
    i.ItemName;
";

            var items = await con.QueryAsync<SelectOption>(
                itemSql,
                new { CompanyId = companyId }
            );

            ItemOptions = new List<SelectListItem>
            {
                new SelectListItem
                {
                    Value = "",
                    Text = "-- Select Laboratory Test --"
                }
            };

            ItemOptions.AddRange(
                items.Select(x => new SelectListItem
                {
                    Value = x.Value.ToString(),
                    Text = x.Text ?? "",
                    Selected = x.Value == LabResult.ItemId
                })
            );

            const string doctorSql = @"
SELECT
    d.DoctorId AS Value,

    d.DoctorName AS Text

FROM Doctors d

WHERE
    d.CompanyId = @CompanyId
    AND d.IsActive = 1

ORDER BY
    d.DoctorName;
";

            var doctors = await con.QueryAsync<SelectOption>(
                doctorSql,
                new { CompanyId = companyId }
            );

            // The doctor label is the name alone, and a row with a null name shows as empty text.
            DoctorOptions.AddRange(
                doctors.Select(x => new SelectListItem
                {
                    Value = x.Value.ToString(),
                    Text = x.Text ?? "",
                    Selected = x.Value == LabResult.DoctorId
                })
            );
        }

        /// <summary>
        /// The session value wins over the claim, and 0 means no company, which sends the page
        /// handlers to login. With no session value and a CompanyId claim of '12' the result is 12,
        /// while a claim of 'abc' or '-3' gives 0.
        /// </summary>
        private long GetCompanyId()
        {
            int? sessionCompanyId = HttpContext.Session.GetInt32("CompanyId");

            if (sessionCompanyId.HasValue && sessionCompanyId.Value > 0)
                return sessionCompanyId.Value;

            var claim = User.FindFirst("CompanyId")?.Value;

            if (long.TryParse(claim, out long companyId) && companyId > 0)
                return companyId;

            return 0;
        }

        /// <summary>
        /// Shared shape for the bound form and the Dapper reads; columns map by property name, and
        /// PatientAdmissionId is nullable so a result can exist without an admission.
        /// </summary>
        public class LabResultModel
        {
            public long LabResultId { get; set; }

            public long CompanyId { get; set; }

            public long PatientId { get; set; }

            public long? PatientAdmissionId { get; set; }

            public long ItemId { get; set; }

            public long DoctorId { get; set; }

            public DateTime ResultDate { get; set; }

            public TimeSpan ResultTime { get; set; }

            public string ResultValue { get; set; }

            public string Unit { get; set; }

            public string ResultStatus { get; set; }
        }

        /// <summary>
        /// Receives rows aliased as Value and Text from the dropdown queries.
        /// </summary>
        private class SelectOption
        {
            public long Value { get; set; }

            public string Text { get; set; }
        }

        /// <summary>
        /// Holds only what the POST needs from the item check: whether the item exists, and its
        /// unit.
        /// </summary>
        private class ItemValidationModel
        {
            public long ItemId { get; set; }

            public string UnitOfMeasure { get; set; }
        }
    }
}
