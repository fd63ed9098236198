/*
 * Razor Pages model for editing one admission record in dbo.Admissions with raw ADO.NET commands.
 * A GET fills the select lists, then copies the matching row's columns into Input. A POST first
 * checks model-binding validation and, if it fails, refills the select lists and shows the form
 * again with the posted values. Otherwise it overwrites every editable column of that row with
 * Input and redirects to Index with a message in TempData. Each handler opens its own short-lived
 * SqlConnection from the configured connection string, so no connection is shared between
 * requests.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace TalriVan.Pages.Education.Admissions;

public partial class EditModel : PageModel
{
    private readonly IConfiguration _config;
    /// <summary>
    /// The configuration comes from dependency injection and is kept only so _cs can read the
    /// connection string on demand.
    /// </summary>
    public EditModel(IConfiguration config) => _config = config;
    /// <summary>
    /// The string is read again on every access. The ! only silences the nullable warning; if
    /// "DefaultConnection" is absent, no value is supplied here and the failure shows up later,
    /// when the connection is used.
    /// </summary>
    private string _cs => _config.GetConnectionString("DefaultConnection")!;

    /// <summary>
    /// Without SupportsGet, model binding fills Input only on POST. On GET it stays a fresh
    /// instance until OnGetAsync copies the row into it.
    /// </summary>
    [BindProperty] public AdmissionVM Input { get; set; } = new();
    /// <summary>
    /// The three option lists are not bound, so they are empty on every new request. Each path that
    /// renders the page must call LoadDropdownsAsync first.
    /// </summary>
    public List<SelectListItem> Students { get; set; } = new();
    public List<SelectListItem> Programs { get; set; } = new();
    public List<SelectListItem> Terms    { get; set; } = new();

    public async Task OnGetAsync(long id)
    {
        // The options are loaded before the row, on a separate connection. They are loaded even
        // when no row matches, so the form can still render its select lists.
        await LoadDropdownsAsync();

        using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // Soft-deleted rows are excluded. For such a row or an unknown id, ReadAsync returns
        // false, Input keeps its default values and the page still renders, with no not-found
        // result.
        using var cmd = new SqlCommand("SELECT * FROM dbo.Admissions WHERE Id=@id AND IsDeleted=0", cn);
        cmd.Parameters.AddWithValue("@id", id);
        using var r = await cmd.ExecuteReaderAsync();
        // Only the first row is read. Id is the key used in the WHERE clause, so at most one row
        // is expected.
        if (await r.ReadAsync())
        {
            // Id, StudentId, ProgramId, TermId and AdmissionType are read without an IsDBNull
            // check, so this code requires those columns to be non-null. A NULL in any of them
            // makes the typed getter throw.
            Input.Id                = r.GetInt64(r.GetOrdinal("Id"));
            // Key columns are read as 64-bit integers and stored as text, the type
            // SelectListItem.Value uses. For example, a StudentId of 42 becomes "42".
            Input.StudentId         = r.GetInt64(r.GetOrdinal("StudentId")).ToString();
            Input.ProgramId         = r.GetInt64(r.GetOrdinal("ProgramId")).ToString();
            Input.TermId            = r.GetInt64(r.GetOrdinal("TermId")).ToString();
            Input.AdmissionType     = r.GetString(r.GetOrdinal("AdmissionType"));
            // For each nullable column, IsDBNull is checked before the typed getter, because
            // SqlDataReader getters throw on a database NULL. GetOrdinal throws if SELECT * does
            // not return a column by that name.
            Input.Category          = r.IsDBNull(r.GetOrdinal("Category")) ? null : r.GetString(r.GetOrdinal("Category"));
            Input.AdmissionNumber   = r.IsDBNull(r.GetOrdinal("AdmissionNumber")) ? null : r.GetString(r.GetOrdinal("AdmissionNumber"));
            Input.AdmissionApplicationNumber = r.IsDBNull(r.GetOrdinal("AdmissionApplicationNumber")) ? null : r.GetString(r.GetOrdinal("AdmissionApplicationNumber"));
            Input.CollegeAllocatedNumber = r.IsDBNull(r.GetOrdinal("CollegeAllocatedNumber")) ? null : r.GetString(r.GetOrdinal("CollegeAllocatedNumber"));
            Input.AdmissionStatusLookupId = r.IsDBNull(r.GetOrdinal("AdmissionStatusLookupId")) ? null : r.GetInt64(r.GetOrdinal("AdmissionStatusLookupId")).ToString();
            Input.AdmissionOfferStatusLookupId = r.IsDBNull(r.GetOrdinal("AdmissionOfferStatusLookupId")) ? null : r.GetInt64(r.GetOrdinal("AdmissionOfferStatusLookupId")).ToString();
            Input.OfferLetterIssueDate  = r.IsDBNull(r.GetOrdinal("OfferLetterIssueDate")) ? null : r.GetDateTime(r.GetOrdinal("OfferLetterIssueDate"));
            Input.OfferLetterValidUntil = r.IsDBNull(r.GetOrdinal("OfferLetterValidUntil")) ? null : r.GetDateTime(r.GetOrdinal("OfferLetterValidUntil"));
            Input.ConfirmationAt        = r.IsDBNull(r.GetOrdinal("ConfirmationAt")) ? null : r.GetDateTime(r.GetOrdinal("ConfirmationAt"));
            Input.ApplicationDate       = r.IsDBNull(r.GetOrdinal("ApplicationDate")) ? null : r.GetDateTime(r.GetOrdinal("ApplicationDate"));
            Input.AdmissionDate         = r.IsDBNull(r.GetOrdinal("AdmissionDate")) ? null : r.GetDateTime(r.GetOrdinal("AdmissionDate"));
            Input.JoiningDate           = r.IsDBNull(r.GetOrdinal("JoiningDate")) ? null : r.GetDateTime(r.GetOrdinal("JoiningDate"));
            Input.ExitDate              = r.IsDBNull(r.GetOrdinal("ExitDate")) ? null : r.GetDateTime(r.GetOrdinal("ExitDate"));
            // GetBoolean, GetDateTime, GetInt32 and GetDecimal require the column's SQL type to
            // match exactly. A column of a different type makes the getter throw
            // InvalidCastException rather than convert.
            Input.ExitDegreeAwarded     = r.IsDBNull(r.GetOrdinal("ExitDegreeAwarded")) ? null : r.GetBoolean(r.GetOrdinal("ExitDegreeAwarded"));
            Input.ExitDegreeDate        = r.IsDBNull(r.GetOrdinal("ExitDegreeDate")) ? null : r.GetDateTime(r.GetOrdinal("ExitDegreeDate"));
            Input.ExitDegreeNumber      = r.IsDBNull(r.GetOrdinal("ExitDegreeNumber")) ? null : r.GetString(r.GetOrdinal("ExitDegreeNumber"));
            Input.QuotaMetaLookupId     = r.IsDBNull(r.GetOrdinal("QuotaMetaLookupId")) ? null : r.GetInt64(r.GetOrdinal("QuotaMetaLookupId")).ToString();
            Input.ApplicationChannelLookupId = r.IsDBNull(r.GetOrdinal("ApplicationChannelLookupId")) ? null : r.GetInt64(r.GetOrdinal("ApplicationChannelLookupId")).ToString();
            Input.AcademicYear          = r.IsDBNull(r.GetOrdinal("AcademicYear")) ? null : r.GetString(r.GetOrdinal("AcademicYear"));
            Input.BatchPatternId        = r.IsDBNull(r.GetOrdinal("BatchPatternId")) ? null : r.GetInt64(r.GetOrdinal("BatchPatternId")).ToString();
            Input.Section               = r.IsDBNull(r.GetOrdinal("Section")) ? null : r.GetString(r.GetOrdinal("Section"));
            Input.RollNumber            = r.IsDBNull(r.GetOrdinal("RollNumber")) ? null : r.GetString(r.GetOrdinal("RollNumber"));
            Input.LegacyRegNo           = r.IsDBNull(r.GetOrdinal("LegacyRegNo")) ? null : r.GetString(r.GetOrdinal("LegacyRegNo"));
            Input.ABCID                 = r.IsDBNull(r.GetOrdinal("ABCID")) ? null : r.GetString(r.GetOrdinal("ABCID"));
            Input.IdVerificationNumber  = r.IsDBNull(r.GetOrdinal("IdVerificationNumber")) ? null : r.GetString(r.GetOrdinal("IdVerificationNumber"));
            Input.IdVerificationDocLookupId = r.IsDBNull(r.GetOrdinal("IdVerificationDocLookupId")) ? null : r.GetInt64(r.GetOrdinal("IdVerificationDocLookupId")).ToString();
            Input.FirstSemesterCreditsPlanned = r.IsDBNull(r.GetOrdinal("FirstSemesterCreditsPlanned")) ? null : r.GetInt32(r.GetOrdinal("FirstSemesterCreditsPlanned"));
            Input.ExemptionsGranted     = r.IsDBNull(r.GetOrdinal("ExemptionsGranted")) ? null : r.GetString(r.GetOrdinal("ExemptionsGranted"));
            Input.HostelAllocated       = r.IsDBNull(r.GetOrdinal("HostelAllocated")) ? null : r.GetBoolean(r.GetOrdinal("HostelAllocated"));
            Input.TransportOpted        = r.IsDBNull(r.GetOrdinal("TransportOpted")) ? null : r.GetBoolean(r.GetOrdinal("TransportOpted"));
            Input.AcademicFeeExpected   = r.IsDBNull(r.GetOrdinal("AcademicFeeExpected")) ? null : r.GetDecimal(r.GetOrdinal("AcademicFeeExpected"));
            Input.ScholarshipProvider   = r.IsDBNull(r.GetOrdinal("ScholarshipProvider")) ? null : r.GetString(r.GetOrdinal("ScholarshipProvider"));
            Input.ScholarshipAmount     = r.IsDBNull(r.GetOrdinal("ScholarshipAmount")) ? null : r.GetDecimal(r.GetOrdinal("ScholarshipAmount"));
            Input.ParentGuardianId      = r.IsDBNull(r.GetOrdinal("ParentGuardianId")) ? null : r.GetInt64(r.GetOrdinal("ParentGuardianId")).ToString();
            Input.EmergencyContact      = r.IsDBNull(r.GetOrdinal("EmergencyContact")) ? null : r.GetString(r.GetOrdinal("EmergencyContact"));
            Input.TransferCertificateNumber = r.IsDBNull(r.GetOrdinal("TransferCertificateNumber")) ? null : r.GetString(r.GetOrdinal("TransferCertificateNumber"));
            Input.TransferCertificateDate    = r.IsDBNull(r.GetOrdinal("TransferCertificateDate")) ? null : r.GetDateTime(r.GetOrdinal("TransferCertificateDate"));
            Input.PreviousCollegeName   = r.IsDBNull(r.GetOrdinal("PreviousCollegeName")) ? null : r.GetString(r.GetOrdinal("PreviousCollegeName"));
            Input.PreviousUniversity    = r.IsDBNull(r.GetOrdinal("PreviousUniversity")) ? null : r.GetString(r.GetOrdinal("PreviousUniversity"));
            Input.PreviousProgramName   = r.IsDBNull(r.GetOrdinal("PreviousProgramName")) ? null : r.GetString(r.GetOrdinal("PreviousProgramName"));
            Input.PreviousCGPA          = r.IsDBNull(r.GetOrdinal("PreviousCGPA")) ? null : r.GetDecimal(r.GetOrdinal("PreviousCGPA"));
            Input.PreviousPercentage    = r.IsDBNull(r.GetOrdinal("PreviousPercentage")) ? null : r.GetDecimal(r.GetOrdinal("PreviousPercentage"));
        }
    }

    /// <summary>
    /// id comes from the route or query string, not from Input.Id. The row that gets updated is
    /// therefore whichever one the request URL names.
    /// </summary>
    public async Task<IActionResult> OnPostAsync(long id)
    {
        // When validation fails, the page is shown again with the user's posted Input. The select
        // lists must be reloaded here because they are not posted back.
        if (!ModelState.IsValid) { await LoadDropdownsAsync(); return Page(); }

        using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();
        // Every listed column is overwritten in a single statement. A null field in Input
        // therefore clears the stored value instead of leaving it unchanged.
        using var cmd = new SqlCommand(@"
            UPDATE dbo.Admissions SET
                StudentId=@studentId, ProgramId=@programId, TermId=@termId,
                AdmissionType=@type, Category=@cat,
                AdmissionNumber=@adm, AdmissionApplicationNumber=@appNum,
                CollegeAllocatedNumber=@allNum,
                AdmissionStatusLookupId=@admStatus, AdmissionOfferStatusLookupId=@offerStatus,
                OfferLetterIssueDate=@olIssue, OfferLetterValidUntil=@olValid,
                ConfirmationAt=@conf,
                ApplicationDate=@appDate, AdmissionDate=@admDate,
                JoiningDate=@joinDate, ExitDate=@exitDate,
                ExitDegreeAwarded=@exitDeg, ExitDegreeDate=@exitDegDate,
                ExitDegreeNumber=@exitDegNo, QuotaMetaLookupId=@quota,
                ApplicationChannelLookupId=@appChannel,
                AcademicYear=@ay, BatchPatternId=@batch, Section=@sec,
                RollNumber=@roll, LegacyRegNo=@legacy, ABCID=@abc,
                IdVerificationNumber=@idNum, IdVerificationDocLookupId=@idDoc,
                FirstSemesterCreditsPlanned=@credits, ExemptionsGranted=@exempt,
                HostelAllocated=@hostel, TransportOpted=@transport,
                AcademicFeeExpected=@fee,
                ScholarshipProvider=@schProv, ScholarshipAmount=@schAmt,
                ParentGuardianId=@parent, EmergencyContact=@emerg,
                TransferCertificateNumber=@tcNum, TransferCertificateDate=@tcDate,
                PreviousCollegeName=@prevCol, PreviousUniversity=@prevUni,
                PreviousProgramName=@prevProg, PreviousCGPA=@prevCGPA, PreviousPercentage=@prevPct,
                UpdatedAt=SYSUTCDATETIME()
            WHERE Id=@id AND IsDeleted=0;", cn);

        cmd.Parameters.AddWithValue("@id", id);
        // A parameter whose Value is null is treated by ADO.NET as not supplied, and the command
        // fails. So each null field is replaced with DBNull.Value, which SQL Server receives as
        // NULL.
        cmd.Parameters.AddWithValue("@studentId", (object?)Input.StudentId ?? DBNull.Value);
        // AddWithValue infers the SQL type from the CLR type. The string ids are sent as nvarchar,
        // and SQL Server converts them to the column type: "42" converts to 42, while non-numeric
        // text fails when the statement executes.
        cmd.Parameters.AddWithValue("@programId", (object?)Input.ProgramId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@termId", (object?)Input.TermId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@type", (object?)Input.AdmissionType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cat", (object?)Input.Category ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@adm", (object?)Input.AdmissionNumber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@appNum", (object?)Input.AdmissionApplicationNumber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@allNum", (object?)Input.CollegeAllocatedNumber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@admStatus", (object?)Input.AdmissionStatusLookupId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@offerStatus", (object?)Input.AdmissionOfferStatusLookupId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@olIssue", (object?)Input.OfferLetterIssueDate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@olValid", (object?)Input.OfferLetterValidUntil ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@conf", (object?)Input.ConfirmationAt ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@appDate", (object?)Input.ApplicationDate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@admDate", (object?)Input.AdmissionDate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@joinDate", (object?)Input.JoiningDate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@exitDate", (object?)Input.ExitDate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@exitDeg", (object?)Input.ExitDegreeAwarded ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@exitDegDate", (object?)Input.ExitDegreeDate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@exitDegNo", (object?)Input.ExitDegreeNumber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@quota", (object?)Input.QuotaMetaLookupId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@appChannel", (object?)Input.ApplicationChannelLookupId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ay", (object?)Input.AcademicYear ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@batch", (object?)Input.BatchPatternId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sec", (object?)Input.Section ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@roll", (object?)Input.RollNumber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@legacy", (object?)Input.LegacyRegNo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@abc", (object?)Input.ABCID ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@idNum", (object?)Input.IdVerificationNumber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@idDoc", (object?)Input.IdVerificationDocLookupId ?? DBNull.Value);
        // Nullable value types box to their underlying value when they have one and to null when
        // empty. A blank credits field therefore takes the ?? branch and becomes DBNull.Value.
        cmd.Parameters.AddWithValue("@credits", (object?)Input.FirstSemesterCreditsPlanned ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@exempt", (object?)Input.ExemptionsGranted ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@hostel", (object?)Input.HostelAllocated ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@transport", (object?)Input.TransportOpted ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@fee", (object?)Input.AcademicFeeExpected ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@schProv", (object?)Input.ScholarshipProvider ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@schAmt", (object?)Input.ScholarshipAmount ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@parent", (object?)Input.ParentGuardianId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@emerg", (object?)Input.EmergencyContact ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tcNum", (object?)Input.TransferCertificateNumber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tcDate", (object?)Input.TransferCertificateDate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@prevCol", (object?)Input.PreviousCollegeName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@prevUni", (object?)Input.PreviousUniversity ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@prevProg", (object?)Input.PreviousProgramName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@prevCGPA", (object?)Input.PreviousCGPA ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@prevPct", (object?)Input.PreviousPercentage ?? DBNull.Value);
        // The affected-row count is not read. The same message and redirect follow whether one row
        // or none changed.
        await cmd.ExecuteNonQueryAsync();

        // TempData keeps the message until it is read in a later request, and the redirect below
        // starts that request.
        TempData["success"] = "Admission updated.";
        // The page name is relative, so it resolves to the Index page in the same
        // Education/Admissions folder. Redirecting after the POST means a browser refresh reloads
        // Index instead of posting the form again.
        return RedirectToPage("Index");
    }

    /// <summary>
    /// Refills all three option lists on one connection opened for this call. The calls are awaited
    /// one after another because a single SqlConnection cannot run commands concurrently.
    /// </summary>
    private async Task LoadDropdownsAsync()
    {
        using var cn = new SqlConnection(_cs);
        await cn.OpenAsync();

        // Each student's label joins FullName with StudentCode in parentheses: "A" and "S1" give
        // "A (S1)". Under SQL Server's default setting, a NULL in either column makes the whole
        // label NULL.
        Students = await GetDropdown(cn, "SELECT Id, FullName + ' ('+StudentCode+')' AS T FROM dbo.Students WHERE IsDeleted=0 ORDER BY FullName");
        Programs = await GetDropdown(cn, "SELECT Id, Name AS T FROM dbo.Programs WHERE IsDeleted=0 ORDER BY Name");
        // Terms are listed newest first, by StartDate descending. Programs and students are sorted
        // alphabetically by name.
        Terms    = await GetDropdown(cn, "SELECT Id, Name AS T FROM dbo.AcademicTerms WHERE IsDeleted=0 ORDER BY StartDate DESC");
    }
}
