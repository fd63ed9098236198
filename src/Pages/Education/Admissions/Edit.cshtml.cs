/*
 * Backs the page that edits one student admission record. Each handler first checks the
 * ADMISSIONS_EDIT permission, then reads CompanyId from the session and limits every Admissions
 * query and update to that company. OnGetAsync loads the record, its five document paths and the
 * dropdown lists. OnPostAsync trims and validates the bound Admission and its uploads; on errors
 * it reloads the dropdowns and shows the form again, otherwise it saves any new files and updates
 * the row. SaveFileAsync stores forward-slash paths in the five *Url columns, which
 * OnGetDocumentAsync and DeleteDocumentAsync map back onto the same App_Data root.
 */
using System.Text.RegularExpressions;
using TalriVan.Data;
using TalriVan.Models.Education;
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Data;

namespace TalriVan.Pages.Education.Admissions
{
    /// <summary>
    /// Razor Pages model for the edit form. State is kept per request: the bound Admission and
    /// upload properties feed validation and the UPDATE, while the lists and URLs are filled only
    /// to render the page.
    /// </summary>
    public class EditModel : PageModel
    {
        /// <summary>
        /// Source of the connection string that every handler and LoadDropdowns use to open their
        /// own SqlConnection.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Consulted at the start of every handler with the "ADMISSIONS_EDIT" key before any
        /// session or database work is done.
        /// </summary>
        private readonly PermissionService _permissionService;

        public EditModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Bound from the posted form in OnPostAsync and replaced by the database row in
        /// OnGetAsync. Its BusinessPeriodId and ClassId also filter the class and section lists in
        /// LoadDropdowns.
        /// </summary>
        [BindProperty]
        public Admission Admission { get; set; } = new();

        /// <summary>
        /// Optional replacement upload for the birth certificate. When it is null or empty, the
        /// stored path is kept unchanged.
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
        /// Stored document paths that OnGetAsync reads for display. They are not bound, so they are
        /// empty after a failed POST re-renders the page.
        /// </summary>
        public string? BirthCertificateUrl { get; set; }
        public string? TransferCertificateUrl { get; set; }
        public string? PhotoUrl { get; set; }
        public string? AadhaarUrl { get; set; }
        public string? PassportUrl { get; set; }

        /// <summary>
        /// Option lists built by LoadDropdowns. They are not posted back, so every path that
        /// returns Page() must call LoadDropdowns first.
        /// </summary>
        public List<SelectListItem> BusinessPeriods { get; set; } = new();
        public List<SelectListItem> Classes { get; set; } = new();
        public List<SelectListItem> Sections { get; set; } = new();
        public List<SelectListItem> Countries { get; set; } = new();

        /// <summary>
        /// Dialling code of the session company's country, or "" when no active country matches
        /// (see LoadDropdowns).
        /// </summary>
        public string PhoneCode { get; set; } = "";
        /// <summary>
        /// Reads the "B2BDB" connection string on each access; the null-forgiving operator means a
        /// missing entry only shows up when SqlConnection is constructed.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB")!;
        /// <summary>
        /// Loads admission id for editing. Order matters: permission, then session company, then
        /// data. A record that is missing or owned by another company sends the user back to Index
        /// instead of showing an error.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long id)
        {
            // The permission check runs before the session check, so a user lacking the permission
            // goes to AccessDenied even when the session has expired.
            if (!await _permissionService.HasPermission(
                HttpContext,
                "ADMISSIONS_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }
            // CompanyId comes from the session, not the request, so a posted or queried id can
            // never widen the company scope.
            var companyId = HttpContext.Session.GetInt32("CompanyId");
            if (!companyId.HasValue)
            {
                return RedirectToPage("/Login");
            }

            using var con = new SqlConnection(Connection);

            // The CompanyId filter makes an id from another company behave exactly like a
            // nonexistent id: the query returns null.
            Admission = await con.QueryFirstOrDefaultAsync<Admission>(
                @"SELECT *
              FROM Admissions
              WHERE AdmissionId = @AdmissionId
                AND CompanyId = @CompanyId",
                new
                {
                    AdmissionId = id,
                    CompanyId = companyId.Value
                });

            // Reached both for an unknown id and for an id that belongs to a different company.
            if (Admission == null)
            {
                return RedirectToPage("Index");
            }

            // Reads the five document path columns separately into the *Url properties. The record
            // was found just above, so documentRow is normally non-null, and the null check below
            // only guards the assignments.
            var documentRow = await con.QueryFirstOrDefaultAsync(
                @"SELECT
              BirthCertificateUrl,
              TransferCertificateUrl,
              PhotoUrl,
              AadhaarUrl,
              PassportUrl
          FROM Admissions
          WHERE AdmissionId = @AdmissionId
            AND CompanyId = @CompanyId",
                new
                {
                    AdmissionId = id,
                    CompanyId = companyId.Value
                });

            if (documentRow != null)
            {
                BirthCertificateUrl = documentRow.BirthCertificateUrl;
                TransferCertificateUrl = documentRow.TransferCertificateUrl;
                PhotoUrl = documentRow.PhotoUrl;
                AadhaarUrl = documentRow.AadhaarUrl;
                PassportUrl = documentRow.PassportUrl;
            }

            // Must run after Admission is assigned, because the class and section lists are
            // filtered by the loaded BusinessPeriodId and ClassId.
            await LoadDropdowns(companyId.Value);

            return Page();
        }
        /// <summary>
        /// Saves the edited admission. Steps are ordered: normalise, validate fields, validate
        /// uploads, stop on errors, confirm ownership, write files, update. As a result, a rejected
        /// form never writes files to disk or changes the row.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            if (!await _permissionService.HasPermission(
                HttpContext,
                "ADMISSIONS_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyId = HttpContext.Session.GetInt32("CompanyId");
            if (!companyId.HasValue)
            {
                return RedirectToPage("/Login");
            }

            // GetValueOrDefault gives 0 when the session holds no UserId; that 0 is then written
            // to UpdatedBy.
            var userId =
                HttpContext.Session.GetInt32("UserId").GetValueOrDefault();

            // Opened here because the business-period check and the ownership query below both use
            // it.
            using var con = new SqlConnection(Connection);

            // Trimming happens before validation, so the required, regex and length checks all see
            // the trimmed value; for example, "  Asha " is stored and measured as "Asha".
            Admission.FirstName =
                Admission.FirstName?.Trim();

            Admission.LastName =
                Admission.LastName?.Trim();

            Admission.StudentMobile =
                Admission.StudentMobile?.Trim();

            Admission.StudentEmail =
                Admission.StudentEmail?.Trim()
                    .ToLower();

            Admission.FatherMobile =
                Admission.FatherMobile?.Trim();

            Admission.FatherEmail =
                Admission.FatherEmail?.Trim()
                    .ToLower();

            Admission.MotherMobile =
                Admission.MotherMobile?.Trim();

            Admission.MotherEmail =
                Admission.MotherEmail?.Trim()
                    .ToLower();

            Admission.GuardianMobile =
                Admission.GuardianMobile?.Trim();

            Admission.GuardianEmail =
                Admission.GuardianEmail?.Trim()
                    .ToLower();

            // Whitespace-only names were already trimmed to "", so they fail here as missing.
            if (string.IsNullOrWhiteSpace(
                Admission.FirstName))
            {
                ModelState.AddModelError(
                    "Admission.FirstName",
                    "First Name is required");
            }

            if (string.IsNullOrWhiteSpace(
                Admission.Gender))
            {
                ModelState.AddModelError(
                    "Admission.Gender",
                    "Gender is required");
            }

            // Only the date part is compared, so today's date is accepted and only tomorrow or
            // later is rejected. A null date of birth is allowed.
            if (Admission.DateOfBirth.HasValue)
            {
                if (Admission.DateOfBirth.Value.Date >
                    DateTime.Today)
                {
                    ModelState.AddModelError(
                        "Admission.DateOfBirth",
                        "Date of Birth cannot be a future date");
                }
            }

            // The student number is required; the father, mother and guardian numbers are optional
            // and are checked by ValidateOptionalMobile.
            if (string.IsNullOrWhiteSpace(
                Admission.StudentMobile))
            {
                ModelState.AddModelError(
                    "Admission.StudentMobile",
                    "Mobile Number is required");
            }
            else if (
                !Regex.IsMatch(
                    Admission.StudentMobile,
                    @"^[0-9]{6,15}$"))
            {
                // The pattern allows only 6 to 15 ASCII digits: "9876543210" passes, while
                // "+919876543210" and "98765 43210" fail because of the plus sign and the space.
                ModelState.AddModelError(
                    "Admission.StudentMobile",
                    "Mobile Number must contain 6 to 15 digits");
            }

            // The student email is required; the parent and guardian emails are optional and go
            // through ValidateOptionalEmail with the same pattern.
            if (string.IsNullOrWhiteSpace(
                Admission.StudentEmail))
            {
                ModelState.AddModelError(
                    "Admission.StudentEmail",
                    "Email is required");
            }
            else
            {
                var emailPattern =
                    @"^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$";

                if (!Regex.IsMatch(
                        Admission.StudentEmail,
                        emailPattern))
                {
                    ModelState.AddModelError(
                        "Admission.StudentEmail",
                        "Enter valid email address");
                }
            }

            // Each optional number is checked only when non-blank, and its errors are keyed to its
            // own field so the form can show them next to that input.
            ValidateOptionalMobile(
                Admission.FatherMobile,
                "Admission.FatherMobile",
                "Father Mobile");

            ValidateOptionalMobile(
                Admission.MotherMobile,
                "Admission.MotherMobile",
                "Mother Mobile");

            ValidateOptionalMobile(
                Admission.GuardianMobile,
                "Admission.GuardianMobile",
                "Guardian Mobile");

            ValidateOptionalEmail(
                Admission.FatherEmail,
                "Admission.FatherEmail",
                "Father Email");

            ValidateOptionalEmail(
                Admission.MotherEmail,
                "Admission.MotherEmail",
                "Mother Email");

            ValidateOptionalEmail(
                Admission.GuardianEmail,
                "Admission.GuardianEmail",
                "Guardian Email");

            // The length limits below run on the stored values (trimmed where trimmed above). Null
            // or empty values skip the check, and each limit applies to only one field. A required
            // field that is empty gets only the required error, because "" is never longer than
            // 50.
            if (
            !string.IsNullOrEmpty(
                Admission.FirstName)
            &&
            Admission.FirstName.Length
                > 50)
            {
                ModelState.AddModelError(
                    "Admission.FirstName",
                    "First Name cannot exceed 50 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.LastName)
                &&
                Admission.LastName.Length
                    > 50)
            {
                ModelState.AddModelError(
                    "Admission.LastName",
                    "Last Name cannot exceed 50 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.StudentEmail)
                &&
                Admission.StudentEmail.Length
                    > 100)
            {
                ModelState.AddModelError(
                    "Admission.StudentEmail",
                    "Email cannot exceed 100 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.FatherName)
                &&
                Admission.FatherName.Length
                    > 50)
            {
                ModelState.AddModelError(
                    "Admission.FatherName",
                    "Father Name cannot exceed 50 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.FatherOccupation)
                &&
                Admission.FatherOccupation.Length
                    > 20)
            {
                ModelState.AddModelError(
                    "Admission.FatherOccupation",
                    "Father Occupation cannot exceed 20 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.MotherName)
                &&
                Admission.MotherName.Length
                    > 50)
            {
                ModelState.AddModelError(
                    "Admission.MotherName",
                    "Mother Name cannot exceed 50 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.MotherOccupation)
                &&
                Admission.MotherOccupation.Length
                    > 20)
            {
                ModelState.AddModelError(
                    "Admission.MotherOccupation",
                    "Mother Occupation cannot exceed 20 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.GuardianRelationship)
                &&
                Admission.GuardianRelationship.Length
                    > 20)
            {
                ModelState.AddModelError(
                    "Admission.GuardianRelationship",
                    "Guardian Relationship cannot exceed 20 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.GuardianOccupation)
                &&
                Admission.GuardianOccupation.Length
                    > 20)
            {
                ModelState.AddModelError(
                    "Admission.GuardianOccupation",
                    "Guardian Occupation cannot exceed 20 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.GuardianName)
                &&
                Admission.GuardianName.Length
                    > 50)
            {
                ModelState.AddModelError(
                    "Admission.GuardianName",
                    "Guardian Name cannot exceed 50 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.AddressLine1)
                &&
                Admission.AddressLine1.Length
                    > 100)
            {
                ModelState.AddModelError(
                    "Admission.AddressLine1",
                    "Address Line 1 cannot exceed 100 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.AddressLine2)
                &&
                Admission.AddressLine2.Length
                    > 100)
            {
                ModelState.AddModelError(
                    "Admission.AddressLine2",
                    "Address Line 2 cannot exceed 100 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.City)
                &&
                Admission.City.Length
                    > 50)
            {
                ModelState.AddModelError(
                    "Admission.City",
                    "City cannot exceed 50 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.State)
                &&
                Admission.State.Length
                    > 50)
            {
                ModelState.AddModelError(
                    "Admission.State",
                    "State cannot exceed 50 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.PostalCode)
                &&
                Admission.PostalCode.Length
                    > 20)
            {
                ModelState.AddModelError(
                    "Admission.PostalCode",
                    "Postal Code cannot exceed 20 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.PreviousSchoolName)
                &&
                Admission.PreviousSchoolName.Length
                    > 100)
            {
                ModelState.AddModelError(
                    "Admission.PreviousSchoolName",
                    "Previous School Name cannot exceed 100 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.PreviousSchoolBoard)
                &&
                Admission.PreviousSchoolBoard.Length
                    > 50)
            {
                ModelState.AddModelError(
                    "Admission.PreviousSchoolBoard",
                    "Previous School Board cannot exceed 50 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.PreviousSchoolAddress)
                &&
                Admission.PreviousSchoolAddress.Length
                    > 100)
            {
                ModelState.AddModelError(
                    "Admission.PreviousSchoolAddress",
                    "Previous School Address cannot exceed 100 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.PreviousClass)
                &&
                Admission.PreviousClass.Length
                    > 20)
            {
                ModelState.AddModelError(
                    "Admission.PreviousClass",
                    "Previous Class cannot exceed 20 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.TransferCertificateNo)
                &&
                Admission.TransferCertificateNo.Length
                    > 50)
            {
                ModelState.AddModelError(
                    "Admission.TransferCertificateNo",
                    "Transfer Certificate No cannot exceed 50 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.ReasonForLeaving)
                &&
                Admission.ReasonForLeaving.Length
                    > 100)
            {
                ModelState.AddModelError(
                    "Admission.ReasonForLeaving",
                    "Reason For Leaving cannot exceed 100 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.Allergies)
                &&
                Admission.Allergies.Length
                    > 100)
            {
                ModelState.AddModelError(
                    "Admission.Allergies",
                    "Allergies cannot exceed 100 characters.");
            }

            if (
            !string.IsNullOrEmpty(
                Admission.MedicalConditions)
            &&
            Admission.MedicalConditions.Length
                > 100)
            {
                ModelState.AddModelError(
                    "Admission.MedicalConditions",
                    "Medical Conditions cannot exceed 100 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.DoctorName)
                &&
                Admission.DoctorName.Length
                    > 50)
            {
                ModelState.AddModelError(
                    "Admission.DoctorName",
                    "Doctor Name cannot exceed 50 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.EmergencyContactName)
                &&
                Admission.EmergencyContactName.Length
                    > 50)
            {
                ModelState.AddModelError(
                    "Admission.EmergencyContactName",
                    "Emergency Contact Name cannot exceed 50 characters.");
            }

            if (
                !string.IsNullOrEmpty(
                    Admission.Remarks)
                &&
                Admission.Remarks.Length
                    > 500)
            {
                ModelState.AddModelError(
                    "Admission.Remarks",
                    "Remarks cannot exceed 500 characters.");
            }

            // This phone is validated as bound, without the trim applied to the other numbers, so
            // it must be bare digits as submitted. A blank value is allowed.
            if (!string.IsNullOrWhiteSpace(
                Admission.EmergencyContactPhone)
                &&
                !Regex.IsMatch(
                    Admission.EmergencyContactPhone,
                    @"^[0-9]{6,15}$"))
            {
                ModelState.AddModelError(
                    "Admission.EmergencyContactPhone",
                    "Emergency Contact Phone must contain 6 to 15 digits");
            }

            // A count of 0 covers both a period id that matches no row and one that belongs to
            // another company, so either is reported as not selected.
            if (await con.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM BusinessPeriods WHERE BusinessPeriodId = @BusinessPeriodId AND CompanyId = @CompanyId",
                    new { Admission.BusinessPeriodId, CompanyId = companyId.Value }) == 0)
            {
                ModelState.AddModelError(
                    "Admission.BusinessPeriodId",
                    "Please select Business Period.");
            }

            // Each ValidateUpload call applies the same type and size rules that SaveFileAsync
            // enforces. Because of this, the exceptions in SaveFileAsync are not reached for files
            // that pass here.
            ValidateUpload(BirthCertificateFile, "BirthCertificateFile", "BirthCertificate");
            ValidateUpload(TransferCertificateFile, "TransferCertificateFile", "TransferCertificate");
            ValidateUpload(PhotoFile, "PhotoFile", "Photo");
            ValidateUpload(AadhaarFile, "AadhaarFile", "Aadhaar");
            ValidateUpload(PassportFile, "PassportFile", "Passport");

            // ModelState also holds any errors the model binder recorded while binding Admission,
            // so this return covers those errors as well as the checks above.
            if (!ModelState.IsValid)
            {
                await LoadDropdowns(companyId.Value);
                return Page();
            }

            // Tenant ownership check prevents another company's admission id from being updated.
            // Existing document paths are retained unless a new file is uploaded.
            var existingRow =
                        await con.QueryFirstOrDefaultAsync(
                    @"SELECT
          *
      FROM Admissions
      WHERE AdmissionId = @AdmissionId
        AND CompanyId = @CompanyId",
                    new
                    {
                        AdmissionId =
                            Admission.AdmissionId,

                        CompanyId =
                            companyId.Value
                    });

            // A posted AdmissionId that is missing or owned by another company stops here, before
            // any file is written.
            if (existingRow == null)
            {
                return RedirectToPage("Index");
            }

            // Overwrites whatever the form posted for these two values with session-derived
            // values, so the client cannot choose the company or the editor.
            Admission.CompanyId = companyId.Value;
            Admission.UpdatedBy = userId;

            // The cast turns the dynamic column value into a nullable string. An admission with no
            // stored document therefore starts from null.
            var birthCertificateUrl =
                (string?)existingRow.BirthCertificateUrl;

            // A new upload replaces only this document's path; every other document keeps its
            // stored path.
            if (BirthCertificateFile != null
                && BirthCertificateFile.Length > 0)
            {
                // The folder uses the stored AdmissionNo from the database row, not a posted
                // value, so files land under the record's own admission number.
                birthCertificateUrl =
                    await SaveFileAsync(
                        BirthCertificateFile,
                        companyId.Value,
                        existingRow.AdmissionNo,
                        "BirthCertificate");
            }

            var transferCertificateUrl =
                (string?)existingRow.TransferCertificateUrl;

            if (TransferCertificateFile != null
                && TransferCertificateFile.Length > 0)
            {
                transferCertificateUrl =
                    await SaveFileAsync(
                        TransferCertificateFile,
                        companyId.Value,
                        existingRow.AdmissionNo,
                        "TransferCertificate");
            }

            var photoUrl =
                (string?)existingRow.PhotoUrl;

            if (PhotoFile != null
                && PhotoFile.Length > 0)
            {
                photoUrl =
                    await SaveFileAsync(
                        PhotoFile,
                        companyId.Value,
                        existingRow.AdmissionNo,
                        "Photo");
            }

            var aadhaarUrl =
                (string?)existingRow.AadhaarUrl;

            if (AadhaarFile != null
                && AadhaarFile.Length > 0)
            {
                aadhaarUrl =
                    await SaveFileAsync(
                        AadhaarFile,
                        companyId.Value,
                        existingRow.AdmissionNo,
                        "Aadhaar");
            }

            var passportUrl =
                (string?)existingRow.PassportUrl;

            if (PassportFile != null
                && PassportFile.Length > 0)
            {
                passportUrl =
                    await SaveFileAsync(
                        PassportFile,
                        companyId.Value,
                        existingRow.AdmissionNo,
                        "Passport");
            }

            // Both the SET list and the WHERE clause use parameters; the WHERE repeats the
            // CompanyId filter, so the UPDATE itself is also limited to the session company.
            var sql = @"
UPDATE Admissions
SET
    AdmissionDate = @AdmissionDate,
    BusinessPeriodId = @BusinessPeriodId,
    ClassId = @ClassId,
    SectionId = @SectionId,
    RollNo = @RollNo,

    FirstName = @FirstName,
    MiddleName = @MiddleName,
    LastName = @LastName,
    Gender = @Gender,
    DateOfBirth = @DateOfBirth,
    BloodGroup = @BloodGroup,
    Nationality = @Nationality,
    Religion = @Religion,
    Caste = @Caste,
    StudentMobile = @StudentMobile,
    StudentEmail = @StudentEmail,
    AadhaarNo = @AadhaarNo,
    BirthCertificateNo = @BirthCertificateNo,

    FatherName = @FatherName,
    FatherMobile = @FatherMobile,
    FatherEmail = @FatherEmail,
    FatherOccupation = @FatherOccupation,

    MotherName = @MotherName,
    MotherMobile = @MotherMobile,
    MotherEmail = @MotherEmail,
    MotherOccupation = @MotherOccupation,

    GuardianName = @GuardianName,
    GuardianMobile = @GuardianMobile,
    GuardianRelationship = @GuardianRelationship,
    GuardianEmail = @GuardianEmail,
    GuardianOccupation = @GuardianOccupation,

    AddressLine1 = @AddressLine1,
    AddressLine2 = @AddressLine2,
    City = @City,
    State = @State,
    Country = @Country,
    PostalCode = @PostalCode,

    PreviousSchoolName = @PreviousSchoolName,
    PreviousSchoolAddress = @PreviousSchoolAddress,
    PreviousSchoolBoard = @PreviousSchoolBoard,
    PreviousClass = @PreviousClass,
    TransferCertificateNo = @TransferCertificateNo,
    ReasonForLeaving = @ReasonForLeaving,

    Allergies = @Allergies,
    MedicalConditions = @MedicalConditions,
    DoctorName = @DoctorName,
    DoctorPhone = @DoctorPhone,
    EmergencyContactName = @EmergencyContactName,
    EmergencyContactPhone = @EmergencyContactPhone,

    PhotoUrl = @PhotoUrl,
BirthCertificateUrl = @BirthCertificateUrl,
TransferCertificateUrl = @TransferCertificateUrl,
AadhaarUrl = @AadhaarUrl,
PassportUrl = @PassportUrl,

Remarks = @Remarks,

    UpdatedBy = @UpdatedBy,
    UpdatedAt = SYSUTCDATETIME()

WHERE AdmissionId = @AdmissionId
  AND CompanyId = @CompanyId;";

            // Builds parameters from the public properties of Admission; the Add calls below
            // supply the chosen document paths and the session-derived ids used in the SET and
            // WHERE clauses.
            var parameters = new DynamicParameters(Admission);
            parameters.Add(
                "BirthCertificateUrl",
                birthCertificateUrl);

            parameters.Add(
                "TransferCertificateUrl",
                transferCertificateUrl);

            parameters.Add(
                "PhotoUrl",
                photoUrl);

            parameters.Add(
                "AadhaarUrl",
                aadhaarUrl);

            parameters.Add(
                "PassportUrl",
                passportUrl);
            // AdmissionId comes from the posted Admission, which was confirmed above to belong to
            // this company.
            parameters.Add(
                "AdmissionId",
                Admission.AdmissionId);

            parameters.Add(
                "CompanyId",
                companyId.Value);

            parameters.Add(
                "UpdatedBy",
                userId);

            // The affected row count is not checked; the ownership query above already confirmed
            // that the row exists.
            await con.ExecuteAsync(
                sql,
                parameters);

            // Set before the redirect so the Index page can read it on the next request.
            TempData["Success"] =
                "Admission updated successfully.";

            return RedirectToPage("Index");
        }

        /// <summary>
        /// Sends one document of an admission of the session company. The documents are kept
        /// under App_Data, outside wwwroot, so this handler is the only way to them.
        /// </summary>
        public async Task<IActionResult> OnGetDocumentAsync(long id, string column)
        {
            // The same permission and session checks as the other handlers guard file downloads.
            if (!await _permissionService.HasPermission(
                HttpContext,
                "ADMISSIONS_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue)
            {
                return RedirectToPage("/Login");
            }

            // Only these five names may reach the SQL text below.
            if (column is not ("BirthCertificateUrl" or "TransferCertificateUrl"
                or "PhotoUrl" or "AadhaarUrl" or "PassportUrl"))
            {
                return NotFound();
            }

            // Opened only after the column name has passed the allow-list, because that name is
            // interpolated into the SQL text.
            using var con = new SqlConnection(Connection);

            // Returns null both when no row matches the id and company and when the column is
            // NULL, and both cases lead to 404 below.
            var fileUrl = await con.ExecuteScalarAsync<string?>(
                $@"
SELECT {column}
FROM Admissions
WHERE AdmissionId = @AdmissionId
  AND CompanyId = @CompanyId;",
                new
                {
                    AdmissionId = id,
                    CompanyId = companyId.Value
                });

            // NotFound is returned for an empty path, so a missing document looks the same as an
            // unknown admission.
            if (string.IsNullOrWhiteSpace(fileUrl))
            {
                return NotFound();
            }

            // Normalised to end with exactly one separator so that the StartsWith test below
            // compares against a whole directory name.
            var documentsRoot =
                Path.GetFullPath(
                    Path.Combine(
                        Directory.GetCurrentDirectory(),
                        "App_Data"))
                    .TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;

            // The leading "/" is trimmed so Path.Combine keeps documentsRoot, and GetFullPath
            // resolves any ".." before the containment test.
            var physicalPath =
                Path.GetFullPath(
                    Path.Combine(
                        documentsRoot,
                        fileUrl.TrimStart('/')
                            .Replace('/', Path.DirectorySeparatorChar)));

            // Paths that resolve outside App_Data and files no longer on disk both give 404.
            if (!physicalPath.StartsWith(
                    documentsRoot,
                    StringComparison.OrdinalIgnoreCase)
                || !System.IO.File.Exists(physicalPath))
            {
                return NotFound();
            }

            // The content type is chosen from the file extension, for example ".png" gives
            // "image/png"; an unknown extension leaves contentType null.
            new FileExtensionContentTypeProvider()
                .TryGetContentType(physicalPath, out var contentType);

            // PhysicalFile needs an absolute path, which GetFullPath above guarantees.
            return PhysicalFile(
                physicalPath,
                contentType ?? "application/octet-stream");
        }

        /// <summary>
        /// Razor Pages routes handler=DeleteBirthCertificate here; each of the five delete handlers
        /// passes its own fixed column name to DeleteDocumentAsync.
        /// </summary>
        public async Task<IActionResult>
       OnPostDeleteBirthCertificateAsync(long id)
        {
            return await DeleteDocumentAsync(
                id,
                "BirthCertificateUrl");
        }
        public async Task<IActionResult>
        OnPostDeleteTransferCertificateAsync(long id)
        {
            return await DeleteDocumentAsync(
                id,
                "TransferCertificateUrl");
        }

        public async Task<IActionResult>
            OnPostDeletePhotoAsync(long id)
        {
            return await DeleteDocumentAsync(
                id,
                "PhotoUrl");
        }

        public async Task<IActionResult>
            OnPostDeleteAadhaarAsync(long id)
        {
            return await DeleteDocumentAsync(
                id,
                "AadhaarUrl");
        }

        public async Task<IActionResult>
            OnPostDeletePassportAsync(long id)
        {
            return await DeleteDocumentAsync(
                id,
                "PassportUrl");
        }

        /// <summary>
        /// Removes one stored document: checks access, reads the current path, deletes the file if
        /// it resolves under App_Data, then sets the column to NULL. A file that cannot be deleted
        /// does not stop the column from being cleared.
        /// </summary>
        private async Task<IActionResult> DeleteDocumentAsync(long admissionId, string columnName)
        {
            if (!await _permissionService.HasPermission(
                HttpContext,
                "ADMISSIONS_EDIT"))
            {
                return RedirectToPage("/AccessDenied");
            }

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue)
            {
                return RedirectToPage("/Login");
            }

            using var con = new SqlConnection(Connection);

            // Only a name in this set is interpolated into the SELECT and UPDATE text below;
            // anything else returns to Index without touching the database.
            var allowedColumns = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase)
            {
                "BirthCertificateUrl",
                "TransferCertificateUrl",
                "PhotoUrl",
                "AadhaarUrl",
                "PassportUrl"
            };

            if (!allowedColumns.Contains(columnName))
            {
                return RedirectToPage("Index");
            }

            // Selects the column under its own name, so the dynamic row exposes it as a property
            // with that name, which the branches below read.
            var fetchSql = $@"
SELECT
    AdmissionNo,
    {columnName}
FROM Admissions
WHERE AdmissionId = @AdmissionId
  AND CompanyId = @CompanyId;";

            // Returns null for an unknown id or one owned by another company; both go back to
            // Index.
            var row = await con.QueryFirstOrDefaultAsync(
                fetchSql,
                new
                {
                    AdmissionId = admissionId,
                    CompanyId = companyId.Value
                });

            if (row == null)
            {
                return RedirectToPage("Index");
            }

            // These comparisons are case-sensitive while the allow-list is not; the five handlers
            // above pass the exact names, so one branch always matches for them.
            string? fileUrl = null;

            if (columnName == "BirthCertificateUrl")
            {
                fileUrl = row.BirthCertificateUrl;
            }
            else if (columnName == "TransferCertificateUrl")
            {
                fileUrl = row.TransferCertificateUrl;
            }
            else if (columnName == "PhotoUrl")
            {
                fileUrl = row.PhotoUrl;
            }
            else if (columnName == "AadhaarUrl")
            {
                fileUrl = row.AadhaarUrl;
            }
            else if (columnName == "PassportUrl")
            {
                fileUrl = row.PassportUrl;
            }

            // A NULL or blank column skips the file step and goes straight to clearing the column.
            if (!string.IsNullOrWhiteSpace(fileUrl))
            {
                try
                {
                    // The leading slash must go because Path.Combine drops documentsRoot when its
                    // second argument is rooted. "/uploads/admissions/3/A1/Photo_x.pdf" becomes
                    // "uploads\admissions\3\A1\Photo_x.pdf" on Windows.
                    var relativePath =
                        fileUrl.TrimStart('/')
                            .Replace('/', Path.DirectorySeparatorChar);

                    var documentsRoot =
                        Path.Combine(
                            Directory.GetCurrentDirectory(),
                            "App_Data");

                    var physicalPath =
                        Path.GetFullPath(
                            Path.Combine(
                                documentsRoot,
                                relativePath));

                    // The trailing separator stops a sibling folder such as "App_Data2" from
                    // passing the prefix test. GetFullPath above has already collapsed any ".."
                    // segments, so only a file under App_Data can be deleted.
                    var safeRoot =
                        Path.GetFullPath(documentsRoot)
                            .TrimEnd(
                                Path.DirectorySeparatorChar)
                        + Path.DirectorySeparatorChar;

                    if (
                        physicalPath.StartsWith(
                            safeRoot,
                            StringComparison.OrdinalIgnoreCase)
                        &&
                        System.IO.File.Exists(physicalPath))
                    {
                        System.IO.File.Delete(
                            physicalPath);
                    }
                }
                catch
                {
                    // If a stored path is missing or invalid, continue clearing the DB column.
                }
            }

            // The column name was checked against allowedColumns, so only one of the five document
            // columns can be set to NULL here. The WHERE repeats the company filter.
            var updateSql = $@"
UPDATE Admissions
SET
    {columnName} = NULL,
    UpdatedBy = @UpdatedBy,
    UpdatedAt = SYSUTCDATETIME()
WHERE AdmissionId = @AdmissionId
  AND CompanyId = @CompanyId;";

            // UpdatedBy falls back to 0 when the session has no UserId, just as in OnPostAsync.
            await con.ExecuteAsync(
                updateSql,
                new
                {
                    AdmissionId = admissionId,
                    CompanyId = companyId.Value,
                    UpdatedBy =
                        HttpContext.Session.GetInt32("UserId").GetValueOrDefault()
                });

            // The message is set even when no file existed on disk, because the column is still
            // cleared.
            TempData["Success"] =
                "Document deleted successfully.";

            // Returns to this same page for the same admission, so the cleared document no longer
            // appears.
            return RedirectToPage(
                "Edit",
                new { id = admissionId });
        }

        /// <summary>
        /// Adds an error for an upload that SaveFileAsync would reject. No file gives no error.
        /// </summary>
        private void ValidateUpload(IFormFile? file, string field, string documentType)
        {
            // Absent or zero-length uploads mean "keep the current file", so they are not errors.
            if (file == null || file.Length == 0)
            {
                return;
            }

            // Lower-casing lets "scan.PDF" match ".pdf"; a name without an extension gives "" and
            // is rejected.
            var extension = Path.GetExtension(file.FileName).ToLowerInvariant();

            // Only one error is added per file: a bad type is reported and the size is not
            // checked.
            if (!new[] { ".pdf", ".jpg", ".jpeg", ".png" }.Contains(extension))
            {
                ModelState.AddModelError(field, "Invalid file type for " + documentType + ". Only PDF, JPG, JPEG or PNG files are allowed.");
            }
            else if (file.Length > 5 * 1024 * 1024)
            {
                // 5 * 1024 * 1024 is 5,242,880 bytes; a file of exactly that size passes.
                ModelState.AddModelError(field, documentType + " cannot exceed 5 MB.");
            }
        }

        /// <summary>
        /// Validates a number only when one was entered. It uses the same 6-to-15-digit pattern as
        /// the student mobile, and builds its message from displayName.
        /// </summary>
        private void ValidateOptionalMobile(
            string? value,
            string field,
            string displayName)
        {
            // Null, empty and whitespace-only values are accepted as "not given".
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (!Regex.IsMatch(
                    value,
                    @"^[0-9]{6,15}$"))
            {
                ModelState.AddModelError(
                    field,
                    displayName +
                    " must contain 6 to 15 digits");
            }
        }

        /// <summary>
        /// Validates an email only when one was entered, using the same pattern as the required
        /// student email.
        /// </summary>
        private void ValidateOptionalEmail(
            string? value,
            string field,
            string displayName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var emailPattern =
                @"^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$";

            if (!Regex.IsMatch(
                    value,
                    emailPattern))
            {
                // The display name is lower-cased into the message, so "Father Email" gives "Enter
                // valid father email".
                ModelState.AddModelError(
                    field,
                    "Enter valid " +
                    displayName.ToLower());
            }
        }

        /// <summary>
        /// Fills PhoneCode and the four option lists for the form. It opens its own connection, and
        /// it reads Admission.BusinessPeriodId and Admission.ClassId, so classes and sections
        /// follow the period and class currently on the model.
        /// </summary>
        private async Task LoadDropdowns(int companyId)
        {
            using var con = new SqlConnection(Connection);

            // Matches the company's Country text against either the country name or the country
            // code after trimming spaces on both sides, and considers only active countries.
            var phoneCode =
                await con.ExecuteScalarAsync<string?>(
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
                    new { CompanyId = companyId });

            // Falls back to "" so the page never receives a null phone code.
            PhoneCode = phoneCode ?? "";

            // Lists only active periods, with the current one first, then the most recent start
            // date, then the name.
            var periods = await con.QueryAsync<SelectListItem>(
                @"SELECT
                      BusinessPeriodId AS Value,
                      PeriodName AS Text
                  FROM BusinessPeriods
                  WHERE CompanyId = @CompanyId
                    AND Status = 'Active'
                  ORDER BY
                      IsCurrent DESC,
                      StartDate DESC,
                      PeriodName",
                new { CompanyId = companyId });
            BusinessPeriods = periods.ToList();

            // Shows only the classes of the selected period; with no matching period the list is
            // empty.
            var classes = await con.QueryAsync<SelectListItem>(
                @"SELECT
                      ClassId AS Value,
                      ClassName AS Text
                  FROM Classes
                  WHERE CompanyId = @CompanyId
                    AND BusinessPeriodId = @BusinessPeriodId
                    AND Status = 'Active'
                  ORDER BY DisplayOrder, ClassName",
                new
                {
                    CompanyId = companyId,
                    Admission.BusinessPeriodId
                });
            Classes = classes.ToList();

            // Filtered by both period and class, so changing either one changes which sections
            // appear.
            var sections = await con.QueryAsync<SelectListItem>(
                @"SELECT
                      SectionId AS Value,
                      SectionName AS Text
                  FROM Sections
                  WHERE CompanyId = @CompanyId
                    AND BusinessPeriodId = @BusinessPeriodId
                    AND ClassId = @ClassId
                    AND Status = 'Active'
                  ORDER BY DisplayOrder, SectionName",
                new
                {
                    CompanyId = companyId,
                    Admission.BusinessPeriodId,
                    Admission.ClassId
                });
            Sections = sections.ToList();

            // Uses the country name as both text and value, so the selected option binds the name
            // into Admission.Country.
            var countries = await con.QueryAsync<SelectListItem>(
                @"SELECT
                      CountryName AS Text,
                      CountryName AS Value
                  FROM Countries
                  WHERE IsActive = 1
                  ORDER BY CountryName");
            Countries = countries.ToList();
        }

        /// <summary>
        /// Writes one upload under App_Data/uploads/admissions/{companyId}/{admission number},
        /// outside wwwroot, and returns its path. A null or empty file gives null.
        /// </summary>
        private async Task<string?> SaveFileAsync(
            IFormFile file,
            long companyId,
            string admissionNo,
            string documentType)
        {
            // Returns null for a missing or empty file; callers in this class only call it for
            // non-empty files.
            if (file == null || file.Length == 0)
            {
                return null;
            }

            var allowedExtensions = new[]
            {
                ".pdf",
                ".jpg",
                ".jpeg",
                ".png"
            };

            var extension =
                Path.GetExtension(file.FileName)
                    .ToLowerInvariant();

            // Same rules as ValidateUpload; an exception here would mean a file reached this
            // method without passing that check.
            if (!allowedExtensions.Contains(extension))
            {
                throw new InvalidOperationException(
                    "Invalid file type for " +
                    documentType +
                    ". Only PDF, JPG, JPEG or PNG files are allowed.");
            }

            // Same 5,242,880-byte limit as ValidateUpload.
            if (file.Length > 5 * 1024 * 1024)
            {
                throw new InvalidOperationException(
                    documentType +
                    " cannot exceed 5 MB.");
            }

            // Removes every character except letters, digits, underscore and hyphen, so an
            // admission number cannot add path segments: "A-12/7" becomes "A-127".
            var safeAdmissionNo =
                Regex.Replace(
                    admissionNo,
                    @"[^A-Za-z0-9_-]",
                    "");

            // Files are grouped per company and then per cleaned admission number, under the same
            // App_Data root that the document and delete handlers resolve against.
            var folderPath = Path.Combine(
                Directory.GetCurrentDirectory(),
                "App_Data",
                "uploads",
                "admissions",
                companyId.ToString(),
                safeAdmissionNo);

            // Creates the whole folder chain when it is missing and does nothing when it exists.
            Directory.CreateDirectory(folderPath);

            // The "N" format gives 32 hex digits without hyphens, as in "Photo_<32 hex
            // digits>.png"; the random part keeps a new upload from overwriting an earlier one of
            // the same type.
            var fileName =
                $"{documentType}_{Guid.NewGuid():N}{extension}";

            var filePath = Path.Combine(
                folderPath,
                fileName);

            // FileMode.Create creates the file or truncates an existing one; the stream is
            // disposed asynchronously when the method returns.
            await using var stream =
                new FileStream(
                    filePath,
                    FileMode.Create);

            await file.CopyToAsync(stream);

            // This is a forward-slash path relative to App_Data. OnGetDocumentAsync and
            // DeleteDocumentAsync map it back onto App_Data, so all three must keep the same root.
            return
                $"/uploads/admissions/{companyId}/{safeAdmissionNo}/{fileName}";
        }
    }
}
