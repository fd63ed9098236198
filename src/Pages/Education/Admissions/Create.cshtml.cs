/*
 * Serves the page that records a new student admission. A GET fills a blank form with defaults and
 * lookup lists, and a POST validates the input, stores the uploaded documents and inserts one
 * Admissions row. Both handlers first require the ADMISSIONS_CREATE permission and a CompanyId in
 * session, and every company-owned query is scoped to that id. LoadDropdowns fills the period,
 * class, section and country lists and the phone code, and it reads Admission.BusinessPeriodId and
 * Admission.ClassId, so it must run after those are set. On POST every check only adds to
 * ModelState, and any error redraws the page with reloaded lists. Only a valid POST draws an
 * admission number from a database sequence, files the uploads under it through SaveFileAsync and
 * then runs the insert.
 */
using TalriVan.Models.Education;
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Admissions;

public class CreateModel : PageModel
{
    /// <summary>
    /// Source of the "B2BDB" connection string; each handler and LoadDropdowns opens its own
    /// SqlConnection from it rather than sharing one.
    /// </summary>
    private readonly IConfiguration _config;
    /// <summary>
    /// Queried with the ADMISSIONS_CREATE key at the top of both handlers, before any session or
    /// database work.
    /// </summary>
    private readonly PermissionService _permissionService;

    /// <summary>
    /// Bound from the form on POST only, because BindProperty without SupportsGet skips GET
    /// requests; on GET the handler fills this fresh instance with defaults instead.
    /// </summary>
    [BindProperty]
    public Admission Admission { get; set; } = new();
    /// <summary>
    /// The drop-down lists are plain, unbound properties, so they start empty on every request and
    /// LoadDropdowns must refill them before any Page() result.
    /// </summary>
    public List<SelectListItem> BusinessPeriods { get; set; } = new();
    public List<SelectListItem> Classes { get; set; } = new();
    public List<SelectListItem> Sections { get; set; } = new();
    public List<SelectListItem> Countries { get; set; } = new();
    /// <summary>
    /// Dialling code of the company's country; it stays an empty string when no active Countries
    /// row matches the company.
    /// </summary>
    public string PhoneCode { get; set; } = "";


    public CreateModel(IConfiguration config, PermissionService permissionService)
    {
        _config = config;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Optional document uploads. Each one is checked in OnPostAsync and then written to disk by
    /// SaveFileAsync, which returns null when the field was left empty.
    /// </summary>
    [BindProperty]
    public IFormFile? BirthCertificateFile { get; set; }

    [BindProperty]
    public IFormFile? TransferCertificateFile { get; set; }

    [BindProperty]
    public IFormFile? PhotoFile { get; set; }

    [BindProperty]
    public IFormFile? AadhaarFile { get; set; }

    [BindProperty]
    public IFormFile? PassportFile { get; set; }

    /// <summary>
    /// Prepares the empty form. BusinessPeriodId and ClassId are optional request values that
    /// preselect the period and class, and these in turn decide which classes and sections
    /// LoadDropdowns lists.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(
        long? BusinessPeriodId,
        long? ClassId
    )
    {
        // Permission is checked before the session, so a user without the right is sent to
        // AccessDenied even when not logged into a company.
        bool hasPermission =
            await _permissionService.HasPermission(
                HttpContext,
                "ADMISSIONS_CREATE"
            );

        if (!hasPermission)
        {
            return RedirectToPage("/AccessDenied");
        }
        
        // The company comes only from session, never from the request; without it the user is sent
        // to login.
        int? companyId = HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
        {
            return RedirectToPage("/Login");
        }
        // Defaults shown on the form. "AUTO" is a placeholder, because the real number is drawn
        // from Seq_AdmissionNo only when a POST passes validation.
        Admission.AdmissionDate = DateTime.Today;

        Admission.AdmissionNo = "AUTO";
        using SqlConnection con =
     new SqlConnection(
         _config.GetConnectionString("B2BDB")
     );
     //Load Deafault company conutry name into dropdownlist here 
        if (string.IsNullOrWhiteSpace(Admission.Country))
        {
            // Matches Companies.Country, trimmed on both sides, against either the name or the
            // code of an active Countries row, so a stored code with stray spaces still finds its
            // country. The name is kept because the country list uses names as values. A missing
            // row yields null, turned into an empty string.
            Admission.Country =
                await con.ExecuteScalarAsync<string>(
                    @"SELECT TOP 1
                  co.CountryName
              FROM Companies c
              INNER JOIN Countries co
                  ON (
                       LTRIM(RTRIM(co.CountryName))
                           = LTRIM(RTRIM(c.Country))
                       OR
                       LTRIM(RTRIM(co.CountryCode))
                           = LTRIM(RTRIM(c.Country))
                     )
              WHERE c.CompanyId = @CompanyId
                AND co.IsActive = 1",
                    new
                    {
                        CompanyId = companyId.Value
                    }
                ) ?? "";
        }
        // Same company-to-country join as the lookup above, reading PhoneCode instead of the name.
        PhoneCode =
    await con.ExecuteScalarAsync<string>(
        @"SELECT TOP 1
              co.PhoneCode
          FROM Companies c
          INNER JOIN Countries co
              ON (
                   LTRIM(RTRIM(co.CountryName))
                       = LTRIM(RTRIM(c.Country))
                   OR
                   LTRIM(RTRIM(co.CountryCode))
                       = LTRIM(RTRIM(c.Country))
                 )
          WHERE c.CompanyId = @CompanyId
            AND co.IsActive = 1",
        new
        {
            CompanyId = companyId.Value
        }
    ) ?? "";

            // An explicit period from the request wins. Otherwise the default is the company's
            // Active period, preferring one flagged IsCurrent, then the latest StartDate, then the
            // highest id as a tie-break.
            if (BusinessPeriodId.HasValue)
            {
                Admission.BusinessPeriodId =
                    BusinessPeriodId.Value;
            }
            else
            {
                Admission.BusinessPeriodId =
                    await con.ExecuteScalarAsync<long>(
                        @"SELECT TOP 1 BusinessPeriodId
                  FROM BusinessPeriods
                  WHERE CompanyId = @CompanyId
                    AND Status = 'Active'
                  ORDER BY IsCurrent DESC,
                           StartDate DESC,
                           BusinessPeriodId DESC",
                        new
                        {
                            CompanyId = companyId.Value
                        }
                    );
            }

            // Sets the class before LoadDropdowns so the section list is filtered to it.
            if (ClassId.HasValue)
            {
                Admission.ClassId =
                    ClassId.Value;
            }

            // Must follow the period and class assignments because LoadDropdowns filters classes
            // and sections by them.
            await LoadDropdowns(companyId.Value);


            return Page();
        }

 

    /// <summary>
    /// Runs every check first, collecting all errors in ModelState so the user sees them together.
    /// Only then does it save the uploads and insert the row, and success redirects to Index.
    /// </summary>
    public async Task<IActionResult> OnPostAsync()
    {
        bool hasPermission =
            await _permissionService.HasPermission(
                HttpContext,
                "ADMISSIONS_CREATE"
            );

        if (!hasPermission)
        {
            return RedirectToPage("/AccessDenied");
        }

        int? companyId = HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
        {
            return RedirectToPage("/Login");
        }
        // First name is the one required name field, and whitespace-only counts as missing. The
        // optional text fields below are length-checked only when non-empty; for example a
        // 51-character FatherName fails while an empty one passes.
        if (string.IsNullOrWhiteSpace(Admission.FirstName))
    {
        ModelState.AddModelError("Admission.FirstName", "First Name is required");
    }
    else if (Admission.FirstName.Length > 50)
    {
        ModelState.AddModelError("Admission.FirstName", "First Name cannot exceed 50 characters.");
    }

    if (!string.IsNullOrEmpty(Admission.LastName) && Admission.LastName.Length > 50)
    {
        ModelState.AddModelError("Admission.LastName", "Last Name cannot exceed 50 characters.");
    }

    if (!string.IsNullOrEmpty(Admission.StudentEmail) && Admission.StudentEmail.Length > 100)
    {
        ModelState.AddModelError("Admission.StudentEmail", "Email cannot exceed 100 characters.");
    }
    if (!string.IsNullOrEmpty(Admission.FatherName) && Admission.FatherName.Length > 50)
    {
        ModelState.AddModelError("Admission.FatherName", "Father Name cannot exceed 50 characters.");
    }

    if (!string.IsNullOrEmpty(Admission.FatherOccupation) && Admission.FatherOccupation.Length > 20)
    {
        ModelState.AddModelError("Admission.FatherOccupation", "Father Occupation cannot exceed 20 characters.");
    }
    if (!string.IsNullOrEmpty(Admission.MotherName) && Admission.MotherName.Length > 50)
    {
        ModelState.AddModelError("Admission.MotherName", "Mother Name cannot exceed 50 characters.");
    }

    if (!string.IsNullOrEmpty(Admission.MotherOccupation) && Admission.MotherOccupation.Length > 20)
    {
        ModelState.AddModelError("Admission.MotherOccupation", "Mother Occupation cannot exceed 20 characters.");
    }
    if (!string.IsNullOrEmpty(Admission.GuardianName) && Admission.GuardianName.Length > 50)
    {
        ModelState.AddModelError("Admission.GuardianName", "Guardian Name cannot exceed 50 characters.");
    }
    if (!string.IsNullOrEmpty(Admission.AddressLine1) && Admission.AddressLine1.Length > 100)
    {
        ModelState.AddModelError("Admission.AddressLine1", "Address Line 1 cannot exceed 100 characters.");
    }
    // Whitespace-only counts as no gender.
    if (string.IsNullOrWhiteSpace(Admission.Gender))
    {
        ModelState.AddModelError(
            "Admission.Gender",
            "Gender is required");
    }

   

    // Compares dates only, so a birth date of today passes and tomorrow fails; a missing date is
    // allowed.
    if (Admission.DateOfBirth != null &&
        Admission.DateOfBirth.Value.Date > DateTime.Today)
    {
        ModelState.AddModelError(
            "Admission.DateOfBirth",
            "Date of Birth cannot be a future date");
    }

    // Trimmed before checking so surrounding spaces do not fail the digit pattern; the trimmed
    // value is what gets stored.
    Admission.StudentMobile =
        Admission.StudentMobile?.Trim();

    // The pattern accepts 6 to 15 ASCII digits and nothing else: "9876543210" passes, while
    // "12345", "+9198765" and "98765 43210" fail.
    if (string.IsNullOrWhiteSpace(Admission.StudentMobile))
    {
        ModelState.AddModelError(
            "Admission.StudentMobile",
            "Mobile Number is required");
    }
    else if (!System.Text.RegularExpressions.Regex.IsMatch(
       Admission.StudentMobile,
       @"^[0-9]{6,15}$"))
    {
        ModelState.AddModelError(
            "Admission.StudentMobile",
            "Mobile Number must contain 6 to 15 digits");
    }

    Admission.StudentEmail =
        Admission.StudentEmail?
            .Trim()
            .ToLower();

    if (string.IsNullOrWhiteSpace(Admission.StudentEmail))
    {
        ModelState.AddModelError(
            "Admission.StudentEmail",
            "Email is required");
    }
    else
    {
        string emailPattern =
            @"^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$";

        if (!System.Text.RegularExpressions.Regex.IsMatch(
            Admission.StudentEmail,
            emailPattern))
        {
            ModelState.AddModelError(
                "Admission.StudentEmail",
                "Enter valid email address");
        }
    }
    if (Admission.DateOfBirth > DateTime.Today)
    {
        ModelState.AddModelError(
            "Admission.DateOfBirth",
            "Date of Birth cannot be a future date."
        );
    }
    if (!string.IsNullOrEmpty(Admission.AddressLine2) &&
        Admission.AddressLine2.Length > 100)
    {
        ModelState.AddModelError("Admission.AddressLine2", "Address Line 2 cannot exceed 100 characters.");
    }

    if (!string.IsNullOrEmpty(Admission.City) &&
        Admission.City.Length > 50)
    {
        ModelState.AddModelError("Admission.City", "City cannot exceed 50 characters.");
    }

    if (!string.IsNullOrEmpty(Admission.State) &&
        Admission.State.Length > 50)
    {
        ModelState.AddModelError("Admission.State", "State cannot exceed 50 characters.");
    }

    if (!string.IsNullOrEmpty(Admission.PostalCode) &&
        Admission.PostalCode.Length > 20)
    {
        ModelState.AddModelError("Admission.PostalCode", "Postal Code cannot exceed 20 characters.");
    }

    if (!string.IsNullOrEmpty(Admission.PreviousSchoolName) &&
        Admission.PreviousSchoolName.Length > 100)
    {
        ModelState.AddModelError("Admission.PreviousSchoolName", "Previous School Name cannot exceed 100 characters.");
    }

    if (!string.IsNullOrEmpty(Admission.PreviousSchoolBoard) &&
        Admission.PreviousSchoolBoard.Length > 50)
    {
        ModelState.AddModelError("Admission.PreviousSchoolBoard", "Previous School Board cannot exceed 50 characters.");
    }

    if (!string.IsNullOrEmpty(Admission.PreviousSchoolAddress) &&
        Admission.PreviousSchoolAddress.Length > 100)
    {
        ModelState.AddModelError("Admission.PreviousSchoolAddress", "Previous School Address cannot exceed 100 characters.");
    }
    if (!string.IsNullOrEmpty(Admission.PreviousClass) &&
        Admission.PreviousClass.Length > 20)
    {
        ModelState.AddModelError(
            "Admission.PreviousClass",
            "Previous Class cannot exceed 20 characters."
        );
    }
    if (!string.IsNullOrEmpty(Admission.TransferCertificateNo) &&
        Admission.TransferCertificateNo.Length > 50)
    {
        ModelState.AddModelError(
            "Admission.TransferCertificateNo",
            "Transfer Certificate No cannot exceed 50 characters."
        );
    }

    if (!string.IsNullOrEmpty(Admission.ReasonForLeaving) &&
        Admission.ReasonForLeaving.Length > 100)
    {
        ModelState.AddModelError(
            "Admission.ReasonForLeaving",
            "Reason for Leaving cannot exceed 100 characters."
        );
    }
    if (!string.IsNullOrEmpty(Admission.Allergies) &&
        Admission.Allergies.Length > 100)
    {
        ModelState.AddModelError(
            "Admission.Allergies",
            "Allergies cannot exceed 100 characters."
        );
    }

    if (!string.IsNullOrEmpty(Admission.MedicalConditions) &&
        Admission.MedicalConditions.Length > 100)
    {
        ModelState.AddModelError(
            "Admission.MedicalConditions",
            "Medical Conditions cannot exceed 100 characters."
        );
    }

    if (!string.IsNullOrEmpty(Admission.DoctorName) &&
        Admission.DoctorName.Length > 50)
    {
        ModelState.AddModelError(
            "Admission.DoctorName",
            "Doctor Name cannot exceed 50 characters."
        );
    }

    if (!string.IsNullOrEmpty(Admission.EmergencyContactName) &&
        Admission.EmergencyContactName.Length > 50)
    {
        ModelState.AddModelError(
            "Admission.EmergencyContactName",
            "Emergency Contact Name cannot exceed 50 characters."
        );
    }

    // Optional; when given, it must match the same 6-to-15-digit pattern as the student mobile,
    // tested on the value as posted.
    if (!string.IsNullOrEmpty(Admission.EmergencyContactPhone) &&
        !System.Text.RegularExpressions.Regex.IsMatch(
            Admission.EmergencyContactPhone,
            "^[0-9]{6,15}$"))
    {
        ModelState.AddModelError(
            "Admission.EmergencyContactPhone",
            "Emergency Contact Phone must contain 6 to 15 digits."
        );
    }
    if (!string.IsNullOrEmpty(Admission.Remarks) &&
        Admission.Remarks.Length > 500)
    {
        ModelState.AddModelError(
            "Admission.Remarks",
            "Remarks cannot exceed 500 characters."
        );
    }
    // Counts the posted period within the session's company, so a period id of another company, or
    // one that does not exist, gets the same "Please select" error.
    using (SqlConnection periodCon = new SqlConnection(_config.GetConnectionString("B2BDB")))
    {
        if (await periodCon.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM BusinessPeriods WHERE BusinessPeriodId = @BusinessPeriodId AND CompanyId = @CompanyId",
            new { Admission.BusinessPeriodId, CompanyId = companyId.Value }) == 0)
            ModelState.AddModelError("Admission.BusinessPeriodId", "Please select Business Period.");
    }
    // Applies the same extension and size limits as SaveFileAsync here, so a bad upload becomes a
    // form error instead of the exception SaveFileAsync throws after the admission number is
    // drawn.
    foreach (var (doc, f) in new[] { ("BirthCertificate", BirthCertificateFile), ("TransferCertificate", TransferCertificateFile), ("Photo", PhotoFile), ("Aadhaar", AadhaarFile), ("Passport", PassportFile) })
    {
        // Absent and zero-length uploads are skipped, matching SaveFileAsync, which returns null
        // for them.
        if (f == null || f.Length == 0) continue;
        // The type is judged by the file name's extension alone, lower-cased, so "Scan.JPG" gives
        // ".jpg" and passes.
        string ext = Path.GetExtension(f.FileName).ToLowerInvariant();
        // These are model-level errors under the empty key, not tied to one field. The limit is 5
        // * 1024 * 1024 = 5,242,880 bytes, and a file of exactly that size passes.
        if (!new[] { ".pdf", ".jpg", ".jpeg", ".png" }.Contains(ext)) ModelState.AddModelError(string.Empty, $"Invalid file type for {doc}.");
        else if (f.Length > 5 * 1024 * 1024) ModelState.AddModelError(string.Empty, $"{doc} cannot exceed 5 MB.");
    }
    // Redisplaying needs the drop-down lists again because they are not posted back; the reload
    // filters by the posted period and class.
    if (!ModelState.IsValid)
        {
            await LoadDropdowns(companyId.Value);
            return Page();
        }

        using SqlConnection con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

        // Set from session after validation, overriding anything bound from the form.
        Admission.CompanyId = companyId.Value;
        Admission.Status = "Draft";
        // Falls back to 0 when the session holds no UserId.
        Admission.CreatedBy =
            HttpContext.Session.GetInt32("UserId") ?? 0;

        // The sequence value is drawn before any file is saved, because the upload folder is named
        // after the resulting admission number.
        long admissionSequence =
            await con.ExecuteScalarAsync<long>(
                "SELECT NEXT VALUE FOR Seq_AdmissionNo;"
            );

        // D9 zero-pads to at least nine digits, so 42 becomes "ADM_000000042".
        Admission.AdmissionNo =
            $"ADM_{admissionSequence:D9}";

        // Each call returns the stored file's relative path, or null when nothing was uploaded;
        // bad files were already turned away by the earlier check.
        string birthCertificateUrl =
    await SaveFileAsync(
        BirthCertificateFile,
        companyId.Value,
        Admission.AdmissionNo,
        "BirthCertificate"
    );

        string transferCertificateUrl =
            await SaveFileAsync(
                TransferCertificateFile,
                companyId.Value,
                Admission.AdmissionNo,
                "TransferCertificate"
            );

        string photoUrl =
            await SaveFileAsync(
                PhotoFile,
                companyId.Value,
                Admission.AdmissionNo,
                "Photo"
            );

        string aadhaarUrl =
            await SaveFileAsync(
                AadhaarFile,
                companyId.Value,
                Admission.AdmissionNo,
                "Aadhaar"
            );

        string passportUrl =
            await SaveFileAsync(
                PassportFile,
                companyId.Value,
                Admission.AdmissionNo,
                "Passport"
            );

        // Keeps the model's PhotoUrl in step with the path saved just above.
        Admission.PhotoUrl = photoUrl;

        // Each flag records whether the form bound a file for that document.
        Admission.BirthCertificateSubmitted =
            BirthCertificateFile != null;

        Admission.TransferCertificateSubmitted =
            TransferCertificateFile != null;

        Admission.PhotoSubmitted =
            PhotoFile != null;

        Admission.AadhaarSubmitted =
            AadhaarFile != null;

        Admission.PassportSubmitted =
            PassportFile != null;

        // The column list and the VALUES placeholders are in the same order, so a column added to
        // one needs its placeholder in the same place in the other. Each @name must match an
        // Admission property or a parameter added below.
        string sql = @"
INSERT INTO Admissions
(
    CompanyId,
    AdmissionNo,
    AdmissionDate,
    BusinessPeriodId,
    ClassId,
    SectionId,
    RollNo,

    FirstName,
    MiddleName,
    LastName,
    Gender,
    DateOfBirth,
    BloodGroup,
    Nationality,
    Religion,
    Caste,
    StudentMobile,
    StudentEmail,
    AadhaarNo,
    BirthCertificateNo,

    FatherName,
    FatherMobile,
    FatherEmail,
    FatherOccupation,
    MotherName,
    MotherMobile,
    MotherEmail,
    MotherOccupation,
    GuardianName,
    GuardianMobile,
    GuardianRelationship,
    GuardianEmail,
    GuardianOccupation,

    AddressLine1,
    AddressLine2,
    City,
    State,
    Country,
    PostalCode,

    PreviousSchoolName,
    PreviousSchoolAddress,
    PreviousSchoolBoard,
    PreviousClass,
    TransferCertificateNo,
    ReasonForLeaving,

    Allergies,
    MedicalConditions,
    DoctorName,
    DoctorPhone,
    EmergencyContactName,
    EmergencyContactPhone,

    PhotoUrl,
BirthCertificateUrl,
TransferCertificateUrl,
AadhaarUrl,
PassportUrl,

BirthCertificateSubmitted,
TransferCertificateSubmitted,
PhotoSubmitted,
AadhaarSubmitted,
PassportSubmitted,

    Remarks,

    Status,
    CreatedBy
)
VALUES
(
    @CompanyId,
    @AdmissionNo,
    @AdmissionDate,
    @BusinessPeriodId,
    @ClassId,
    @SectionId,
    @RollNo,

    @FirstName,
    @MiddleName,
    @LastName,
    @Gender,
    @DateOfBirth,
    @BloodGroup,
    @Nationality,
    @Religion,
    @Caste,
    @StudentMobile,
    @StudentEmail,
    @AadhaarNo,
    @BirthCertificateNo,

    @FatherName,
    @FatherMobile,
    @FatherEmail,
    @FatherOccupation,
    @MotherName,
    @MotherMobile,
    @MotherEmail,
    @MotherOccupation,
    @GuardianName,
    @GuardianMobile,
    @GuardianRelationship,
    @GuardianEmail,
    @GuardianOccupation,

    @AddressLine1,
    @AddressLine2,
    @City,
    @State,
    @Country,
    @PostalCode,

    @PreviousSchoolName,
    @PreviousSchoolAddress,
    @PreviousSchoolBoard,
    @PreviousClass,
    @TransferCertificateNo,
    @ReasonForLeaving,

    @Allergies,
    @MedicalConditions,
    @DoctorName,
    @DoctorPhone,
    @EmergencyContactName,
    @EmergencyContactPhone,

   @PhotoUrl,
@BirthCertificateUrl,
@TransferCertificateUrl,
@AadhaarUrl,
@PassportUrl,

@BirthCertificateSubmitted,
@TransferCertificateSubmitted,
@PhotoSubmitted,
@AadhaarSubmitted,
@PassportSubmitted,

    @Remarks,

    @Status,
    @CreatedBy
);";

        // Admission's public properties become parameters by name; the saved file paths are then
        // added under the URL placeholder names.
        var parameters =
            new DynamicParameters(Admission);

        parameters.Add(
            "BirthCertificateUrl",
            birthCertificateUrl
        );

        parameters.Add(
            "TransferCertificateUrl",
            transferCertificateUrl
        );

        parameters.Add(
            "PhotoUrl",
            photoUrl
        );

        parameters.Add(
            "AadhaarUrl",
            aadhaarUrl
        );

        parameters.Add(
            "PassportUrl",
            passportUrl
        );

        // The insert runs only after every upload has been written to disk.
        await con.ExecuteAsync(
            sql,
            parameters
        );

        // TempData keeps the message across the redirect so the Index page can show it.
        TempData["Success"] =
            "Admission created successfully.";

        return RedirectToPage("Index");
    }

    /// <summary>
    /// Refills PhoneCode and the drop-down lists for the given company. It reads
    /// Admission.BusinessPeriodId and Admission.ClassId, so callers set those first.
    /// </summary>
    private async Task LoadDropdowns(int companyId)
    {
        using SqlConnection con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB")
            );

        PhoneCode =
            await con.ExecuteScalarAsync<string>(
                @"SELECT TOP 1
                  co.PhoneCode
              FROM Companies c
              INNER JOIN Countries co
                  ON (
                       LTRIM(RTRIM(co.CountryName))
                           = LTRIM(RTRIM(c.Country))
                       OR
                       LTRIM(RTRIM(co.CountryCode))
                           = LTRIM(RTRIM(c.Country))
                     )
              WHERE c.CompanyId = @CompanyId
                AND co.IsActive = 1",
                new
                {
                    CompanyId = companyId
                }
            ) ?? "";
        // Columns are aliased to Value and Text so Dapper maps rows straight onto SelectListItem.
        // Active periods sort current first, then newest, then by name.
        var periods =
            await con.QueryAsync<SelectListItem>(
                @"SELECT
BusinessPeriodId Value,
PeriodName Text
FROM BusinessPeriods
WHERE CompanyId=@CompanyId
AND Status='Active'
ORDER BY
    IsCurrent DESC,
    StartDate DESC,
    PeriodName",
                new { CompanyId = companyId }
            );

        this.BusinessPeriods =
            periods.ToList();

        // Lists only Active classes of the selected period, in DisplayOrder.
        var classList =
            await con.QueryAsync<SelectListItem>(
                @"SELECT
ClassId Value,
ClassName Text
FROM Classes
WHERE CompanyId=@CompanyId
AND BusinessPeriodId=@BusinessPeriodId
AND Status='Active'
ORDER BY DisplayOrder",
                new
                {
                    CompanyId = companyId,
                    BusinessPeriodId =
                        Admission.BusinessPeriodId
                }
            );

        this.Classes =
            classList.ToList();

        // Sections narrow further to the selected class as well as the period, again Active only
        // and in DisplayOrder.
        var sectionList =
            await con.QueryAsync<SelectListItem>(
                @"SELECT
SectionId Value,
SectionName Text
FROM Sections
WHERE CompanyId=@CompanyId
AND BusinessPeriodId=@BusinessPeriodId
AND ClassId=@ClassId
AND Status='Active'
ORDER BY DisplayOrder",
                new
                {
                    CompanyId = companyId,
                    BusinessPeriodId =
                        Admission.BusinessPeriodId,
                    ClassId =
                        Admission.ClassId
                }
            );

        this.Sections =
            sectionList.ToList();

        // Not company-scoped. The name serves as both text and value, which is why the GET default
        // stores CountryName in Admission.Country.
        var countryList =
    await con.QueryAsync<SelectListItem>(
        @"SELECT
          CountryName AS Text,
          CountryName AS Value
      FROM Countries
      WHERE IsActive = 1
      ORDER BY CountryName"
    );

        this.Countries =
            countryList.ToList();
    }

    /// <summary>
    /// Writes one upload under App_Data and returns its relative URL. It returns null for a missing
    /// or empty file and throws InvalidOperationException for a disallowed extension or a size over
    /// 5 MB.
    /// </summary>
    private async Task<string?> SaveFileAsync(
        IFormFile? file,
        long companyId,
        string admissionNo,
        string documentType
    )
    {
        if (file == null || file.Length == 0)
        {
            return null;
        }

        string[] allowedExtensions =
        {
            ".pdf",
            ".jpg",
            ".jpeg",
            ".png"
        };

        string extension =
            Path.GetExtension(file.FileName)
                .ToLowerInvariant();

        if (!allowedExtensions.Contains(extension))
        {
            throw new InvalidOperationException(
                $"Invalid file type for {documentType}."
            );
        }

        if (file.Length > 5 * 1024 * 1024)
        {
            throw new InvalidOperationException(
                $"{documentType} cannot exceed 5 MB."
            );
        }

        // Keeps only letters, digits, underscore and hyphen, so the admission number cannot add
        // path segments; "ADM_000000042" passes through unchanged.
        string safeAdmissionNo =
            System.Text.RegularExpressions.Regex
                .Replace(
                    admissionNo,
                    "[^A-Za-z0-9_-]",
                    ""
                );

        // Layout is current directory, App_Data, uploads, admissions, then the company id and the
        // cleaned admission number, one folder per admission.
        string folder =
            Path.Combine(
                Directory.GetCurrentDirectory(),
                "App_Data",
                "uploads",
                "admissions",
                companyId.ToString(),
                safeAdmissionNo
            );

        // Creates every missing folder on the path and does nothing when it already exists.
        Directory.CreateDirectory(folder);

        // The "N" GUID format gives 32 hex digits without hyphens, so a second upload of the same
        // document type gets a new name beside the first.
        string fileName =
            $"{documentType}_{Guid.NewGuid():N}{extension}";

        string fullPath =
            Path.Combine(folder, fileName);

        // FileMode.Create would overwrite a file of the same name, which the GUID name avoids.
        // await using disposes the stream asynchronously once the copy finishes.
        await using var stream =
            new FileStream(
                fullPath,
                FileMode.Create
            );

        await file.CopyToAsync(stream);

        // The returned path mirrors the folder layout without the App_Data segment, e.g.
        // "/uploads/admissions/7/ADM_000000042/Photo_<32 hex>.png", and is what the insert stores.
        return
            $"/uploads/admissions/{companyId}/" +
            $"{safeAdmissionNo}/{fileName}";
    }
}
