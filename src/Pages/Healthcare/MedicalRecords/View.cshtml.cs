/*
 * Shows one medical record, looked up by id within the company stored in session. It uses the same
 * login redirect and MEDICAL_RECORD_VIEW check as the list page. An id that is unknown or belongs
 * to another company sends the user back to the list.
 */
using TalriVan.Services;

using Microsoft.AspNetCore.Mvc;

using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

using Dapper;

using System.Data;

namespace TalriVan.Pages.Healthcare.MedicalRecords
{
    public class ViewModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

public ViewModel(
    IConfiguration config
    ,PermissionService permissionService
) {
    _config = config;
    _permissionService = permissionService;
}

public MedicalRecordViewModel? Record { get; set; }

/// <summary>
/// id comes from route or query binding; a missing value binds as 0.
/// </summary>
public async Task<IActionResult> OnGetAsync(long id)
{
    int? companyId =
        HttpContext.Session.GetInt32("CompanyId");

    if (companyId == null)
    {
        return RedirectToPage("/Login");
    }

    bool canView =
        await _permissionService.HasPermission(
            HttpContext,
            "MEDICAL_RECORD_VIEW"
        );

    if (!canView)
    {
        return RedirectToPage("/AccessDenied");
    }

    using SqlConnection con =
        new(
            _config.GetConnectionString("B2BDB")
        );

    // The company filter in the WHERE clause and the joins means an id from another company
    // returns no row. In PatientName, MiddleName + ' ' is null when MiddleName is null, so ISNULL
    // drops it along with its space.
    string sql = @"
SELECT
    M.MedicalRecordId,

    M.CompanyId,

    M.PatientId,

    P.PatientCode,

    LTRIM(RTRIM(
        P.FirstName + ' ' +
        ISNULL(P.MiddleName + ' ', '') +
        ISNULL(P.LastName, '')
    )) AS PatientName,

    M.PatientAdmissionId,

    PA.PatientAdmissionNo AS AdmissionNo,

    M.ConsultationId,

    M.PrescriptionId,

    M.DischargeId,

    M.DoctorId,

    D.DoctorName,

    M.RecordDate,

    M.RecordTime,

    M.RecordType,

    M.Title,

    M.Description,

    M.Diagnosis,

    M.Treatment,

    M.Advice

FROM MedicalRecords M

INNER JOIN Patients P
    ON M.PatientId = P.PatientId
    AND P.CompanyId = M.CompanyId

LEFT JOIN PatientAdmissions PA
    ON M.PatientAdmissionId = PA.PatientAdmissionId
    AND PA.CompanyId = M.CompanyId

LEFT JOIN Doctors D
    ON M.DoctorId = D.DoctorId
    AND D.CompanyId = M.CompanyId

WHERE
    M.MedicalRecordId = @Id
    AND M.CompanyId = @CompanyId;
";

    var param = new
    {
        Id = id,

        CompanyId = companyId.Value
    };

    // Returns null when no row matches, which the check below turns into a redirect.
    Record =
        await con.QueryFirstOrDefaultAsync<MedicalRecordViewModel>(
            sql,
            param
        );

    // Goes back to the list instead of rendering a page with no record.
    if (Record == null)
    {
        return RedirectToPage("Index");
    }

    return Page();
}

public class MedicalRecordViewModel
{
    public long MedicalRecordId { get; set; }

    public long CompanyId { get; set; }

    public long PatientId { get; set; }

    public string PatientCode { get; set; } = "";

    public string PatientName { get; set; } = "";

    public long? PatientAdmissionId { get; set; }

    public string? AdmissionNo { get; set; }

    public long? ConsultationId { get; set; }

    public long? PrescriptionId { get; set; }

    public long? DischargeId { get; set; }

    public long? DoctorId { get; set; }

    public string? DoctorName { get; set; }

    public DateTime RecordDate { get; set; }

    public TimeSpan RecordTime { get; set; }

    public string RecordType { get; set; } = "";

    public string? Title { get; set; }

    public string? Description { get; set; }

    public string? Diagnosis { get; set; }

    public string? Treatment { get; set; }

    public string? Advice { get; set; }
}
}
}
