/*
 * A Razor page model lets a user with the STAFF_EDIT permission view, create and update a staff
 * profile for the company held in session, and attach or remove six kinds of uploaded documents.
 * GET either loads an existing Staff row by id or prepares a blank profile for a user who has no
 * staff row yet, and both paths fill the country list and phone code through LoadDropdownsAsync.
 * POST gathers every field, range and upload error in ModelState, then inserts or updates the row,
 * and only afterwards writes files through SaveDocumentsAsync, SaveFileAsync and
 * UpdateDocumentUrlAsync, because the upload folder and the URL update need the row's StaffNo and
 * StaffId. Every Staff and Users lookup and update is scoped by the session CompanyId, so rows of
 * another company behave as not found. The delete handler maps a document key to its column,
 * removes the file under the web root and nulls that column.
 */
using System.Text.RegularExpressions;
using Dapper;
using TalriVan.Models.Education;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Staffs;

/// <summary>
/// Each request gets its own instance, and the helper methods read the handler's Staff and upload
/// properties, so Staff.StaffId and Staff.StaffNo must be set before SaveDocumentsAsync or
/// UpdateDocumentUrlAsync runs.
/// </summary>
public class EditModel : PageModel
{
    /// <summary>
    /// Supplies the B2BDB connection string; each handler opens one connection and passes it to the
    /// helpers it calls.
    /// </summary>
    private readonly IConfiguration _config;
    private readonly PermissionService _permissionService;
    /// <summary>
    /// Its WebRootPath is the root under which uploads are written by SaveFileAsync and removed by
    /// the delete handler.
    /// </summary>
    private readonly IWebHostEnvironment _environment;

    /// <summary>
    /// Bound from the form on POST; on GET it is replaced by the stored row or a new default
    /// profile. The delete handler reads Staff.StaffId from this binding as well.
    /// </summary>
    [BindProperty]
    public Staff Staff { get; set; } = new();
    /// <summary>
    /// Text and Value are both the country name, so the Country saved from the form is a name, not
    /// a code.
    /// </summary>
    public List<SelectListItem> Countries { get; set; } = new();
    /// <summary>
    /// Stays an empty string when the company's country matches no active Countries row.
    /// </summary>
    public string PhoneCode { get; set; } = "";

    public EditModel(
    IConfiguration config,
    PermissionService permissionService,
    IWebHostEnvironment environment)
    {
        _config = config;
        _permissionService = permissionService;
        _environment = environment;
    }

    // ========================================
    // FILE UPLOADS
    // ========================================

    [BindProperty] public IFormFile? PhotoFile { get; set; }
    /// <summary>
    /// Every upload is optional; a null or zero-length file is skipped by validation and by
    /// SaveDocumentsAsync, leaving its column unchanged.
    /// </summary>
    [BindProperty] public IFormFile? AadhaarFile { get; set; }
    [BindProperty] public IFormFile? PassportFile { get; set; }
    [BindProperty] public IFormFile? QualificationCertificateFile { get; set; }
    [BindProperty] public IFormFile? ExperienceCertificateFile { get; set; }
    [BindProperty] public IFormFile? BankDocumentFile { get; set; }
    /// <summary>
    /// With id, edits that staff row; with only userId, starts a profile for that user. id wins
    /// when both are given, and with neither the result is 404.
    /// </summary>
    public async Task<IActionResult>
    OnGetAsync(long? id, long? userId)
    {
        // Permission is checked before the session, so a user without STAFF_EDIT is sent to
        // AccessDenied even when not logged in to a company.
        var allowed =
            await _permissionService
                .HasPermission(
                    HttpContext,
                    "STAFF_EDIT");

        if (!allowed)
            return RedirectToPage("/AccessDenied");

        // This company scopes every Staff and Users query below; no value in session sends the
        // user to Login.
        var companyId =
            HttpContext.Session
                       .GetInt32(
                           "CompanyId");

        if (!companyId.HasValue)
            return RedirectToPage("/Login");

        using var con =
            new SqlConnection(
                _config.GetConnectionString(
                    "B2BDB"));

        await con.OpenAsync();

        // ========================================
        // EXISTING STAFF
        // ========================================

        if (id.HasValue)
        {
            var existing =
                await con.QueryFirstOrDefaultAsync<Staff>(
                """

                SELECT *
                FROM Staff
                WHERE StaffId = @StaffId
                  AND CompanyId = @CompanyId
                """,
                new
                {
                    StaffId = id.Value,
                    CompanyId = companyId.Value
                });

            Staff = existing!;

            // QueryFirstOrDefaultAsync gives null when no row has this id within the session
            // company, and that null becomes a 404.
            if (Staff == null)
                return NotFound();

            // Staff is assigned before this call because LoadDropdownsAsync fills Country only
            // when the loaded row has none.
            await LoadDropdownsAsync(
                con,
                companyId.Value);

            return Page();
        }

        // ========================================
        // NEW STAFF FROM USER
        // ========================================

        if (userId.HasValue)
        {
            // Confirms the user belongs to the session company before a profile is prepared for
            // it.
            var exists =
                await con.ExecuteScalarAsync<long?>(
                """

                SELECT TOP 1 UserId
                FROM Users
                WHERE UserId = @UserId
                  AND CompanyId = @CompanyId
                """,
                new
                {
                    UserId = userId.Value,
                    CompanyId = companyId.Value
                });

            if (exists is null)
                return NotFound();

            // If a profile already exists for this user, the request is redirected to edit it, so
            // the create form is not shown again for the same user.
            var alreadyCreated =
                await con.ExecuteScalarAsync<long?>(
                """

                SELECT TOP 1 StaffId
                FROM Staff
                WHERE UserId = @UserId
                  AND CompanyId = @CompanyId
                """,
                new
                {
                    UserId = userId.Value,
                    CompanyId = companyId.Value
                });

            if (alreadyCreated.HasValue)
            {
                return RedirectToPage(
                    "Edit",
                    new
                    {
                        id =
                            alreadyCreated.Value
                    });
            }

            // ========================================
            // NEW STAFF PAGE
            // ========================================

            Staff = new Staff
            {
                CompanyId =
                    companyId.Value,

                UserId =
                    userId.Value,

                JoiningDate =
                    DateTime.Today,

                Status =
                    "Active"
            };

            // StaffId is not set on this new profile; OnPostAsync takes the create path when the
            // posted StaffId is 0.
            await LoadDropdownsAsync(
                con,
                companyId.Value);

            return Page();
        }

        // Neither id nor userId was supplied.
        return NotFound();
    }
    /// <summary>
    /// Called on every path that returns Page(), including failed POSTs, because Countries and
    /// PhoneCode are not posted back and would otherwise render empty.
    /// </summary>
    private async Task LoadDropdownsAsync(
        SqlConnection con,
        long companyId)
    {
        var countries =
            await con.QueryAsync<SelectListItem>(
            """

            SELECT
                CountryName AS Text,
                CountryName AS Value
            FROM Countries
            WHERE IsActive = 1
            ORDER BY CountryName
            """);

        Countries = countries.ToList();

        // The company's Country may hold a country name or a code, so trimmed values are matched
        // against both. For example, a company Country of " XY " matches a row whose trimmed
        // CountryCode is "XY" and returns that row's CountryName.
        var defaultCountry =
            await con.ExecuteScalarAsync<string?>(
            """

            SELECT TOP 1 co.CountryName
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
              AND co.IsActive = 1
            """,
            new
            {
                CompanyId = companyId
            });

        // A Country already posted or stored is kept. When nothing matches, defaultCountry is null
        // and Country stays blank.
        if (string.IsNullOrWhiteSpace(
                Staff.Country))
        {
            Staff.Country = defaultCountry;
        }

        // Same join as above, returning the phone code of the company's country instead of its
        // name.
        var phoneCode =
            await con.ExecuteScalarAsync<string?>(
            """

            SELECT TOP 1 co.PhoneCode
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
              AND co.IsActive = 1
            """,
            new
            {
                CompanyId = companyId
            });

        PhoneCode = phoneCode ?? "";
    }

    /// <summary>
    /// Every validation error is collected before the database is touched; if any exist, the form
    /// is redisplayed with dropdowns reloaded and nothing is written.
    /// </summary>
    public async Task<IActionResult>
    OnPostAsync()
    {
        // The error messages below spell out these same numbers, so a change here needs the
        // matching message changed too.
        const int maxExperienceYears = 98;
        const decimal maxSalary =
            999999.99m;

        var allowed =
            await _permissionService
                .HasPermission(
                    HttpContext,
                    "STAFF_EDIT");

        if (!allowed)
            return RedirectToPage("/AccessDenied");

        var companyId =
            HttpContext.Session
                       .GetInt32(
                           "CompanyId");

        // Recorded as CreatedBy or UpdatedBy; both session values are required before any check
        // runs.
        var currentUserId =
            HttpContext.Session
                       .GetInt32(
                           "UserId");

        if (!companyId.HasValue ||
            !currentUserId.HasValue)
        {
            return RedirectToPage("/Login");
        }

        // Only adds an error and carries on, so all other fields are still checked in the same
        // request.
        if (!Staff.JoiningDate.HasValue)
        {
            ModelState.AddModelError(
                "Staff.JoiningDate",
                "Joining Date is required.");
        }

        // Trimming runs before the length check, so "  AB12  " is measured and stored as "AB12" (4
        // characters).
        if (!string.IsNullOrWhiteSpace(
                Staff.EmployeeCode))
        {
            Staff.EmployeeCode =
                Staff.EmployeeCode.Trim();
        }

        // Apart from EmployeeCode and Country, text fields are measured and saved as posted,
        // surrounding spaces included.
        if (!string.IsNullOrWhiteSpace(
        Staff.Country))
        {
            Staff.Country =
                Staff.Country.Trim();
        }

        // Each limit below lets a null or empty value pass and fails only when the length is
        // strictly greater than the limit.
        if (!string.IsNullOrEmpty(
                Staff.EmployeeCode) &&
            Staff.EmployeeCode.Length > 10)
        {
            ModelState.AddModelError(
                "Staff.EmployeeCode",
                "Employee Code cannot exceed 10 characters.");
        }

        if (!string.IsNullOrEmpty(
                Staff.AddressLine1) &&
            Staff.AddressLine1.Length > 100)
        {
            ModelState.AddModelError(
                "Staff.AddressLine1",
                "Address Line 1 cannot exceed 100 characters.");
        }

        if (!string.IsNullOrEmpty(
                Staff.AddressLine2) &&
            Staff.AddressLine2.Length > 100)
        {
            ModelState.AddModelError(
                "Staff.AddressLine2",
                "Address Line 2 cannot exceed 100 characters.");
        }

        if (!string.IsNullOrEmpty(
                Staff.City) &&
            Staff.City.Length > 50)
        {
            ModelState.AddModelError(
                "Staff.City",
                "City cannot exceed 50 characters.");
        }

        if (!string.IsNullOrEmpty(
                Staff.State) &&
            Staff.State.Length > 50)
        {
            ModelState.AddModelError(
                "Staff.State",
                "State cannot exceed 50 characters.");
        }

        if (!string.IsNullOrEmpty(
                Staff.PostalCode) &&
            Staff.PostalCode.Length > 20)
        {
            ModelState.AddModelError(
                "Staff.PostalCode",
                "Postal Code cannot exceed 20 characters.");
        }

        if (!string.IsNullOrEmpty(
                Staff.EmergencyContactName) &&
            Staff.EmergencyContactName.Length > 50)
        {
            ModelState.AddModelError(
                "Staff.EmergencyContactName",
                "Emergency Contact Name cannot exceed 50 characters.");
        }

        if (!string.IsNullOrEmpty(
                Staff.Qualification) &&
            Staff.Qualification.Length > 20)
        {
            ModelState.AddModelError(
                "Staff.Qualification",
                "Qualification cannot exceed 20 characters.");
        }

        // Both bounds are inclusive: 0 and 98 pass, 99 fails. If the property is nullable, a null
        // compares false on both sides and passes.
        if (Staff.ExperienceYears < 0 ||
            Staff.ExperienceYears > maxExperienceYears)
        {
            ModelState.AddModelError(
                "Staff.ExperienceYears",
                "Experience Years must be between 0 and 98.");
        }

        // 999999.99 passes and 1000000.00 fails; negative salaries are rejected.
        if (Staff.Salary < 0 ||
            Staff.Salary > maxSalary)
        {
            ModelState.AddModelError(
                "Staff.Salary",
                "Salary must be between 0 and 999999.99.");
        }

        if (!string.IsNullOrEmpty(
                Staff.BankName) &&
            Staff.BankName.Length > 50)
        {
            ModelState.AddModelError(
                "Staff.BankName",
                "Bank Name cannot exceed 50 characters.");
        }

        // The checks SaveFileAsync throws on, made here so that no row or file is written first.
        foreach (var (doc, f) in new[] { ("Photo", PhotoFile), ("Aadhaar", AadhaarFile), ("Passport", PassportFile),
            ("QualificationCertificate", QualificationCertificateFile), ("ExperienceCertificate", ExperienceCertificateFile), ("BankDocument", BankDocumentFile) })
        {
            // The error key is the bound property name, such as "PhotoFile", so the page can show
            // it beside that input. The size check comes first, so an oversized file with a wrong
            // extension reports only the size.
            if (f == null || f.Length == 0) continue;
            // 5 * 1024 * 1024 = 5,242,880 bytes; a file of exactly that size passes. The extension
            // test uses only the lower-cased file name, so "SCAN.PDF" passes.
            if (f.Length > 5 * 1024 * 1024) ModelState.AddModelError(doc + "File", $"{doc} file cannot exceed 5 MB.");
            else if (!new[] { ".pdf", ".jpg", ".jpeg", ".png" }.Contains(Path.GetExtension(f.FileName).ToLowerInvariant()))
                ModelState.AddModelError(doc + "File", $"{doc} supports only PDF, JPG, JPEG and PNG files.");
        }

        // Opened before the ModelState check because the invalid path still needs it to reload the
        // dropdowns.
        using var con =
            new SqlConnection(
                _config.GetConnectionString(
                    "B2BDB"));

        await con.OpenAsync();

        if (!ModelState.IsValid)
        {
            await LoadDropdownsAsync(con, companyId.Value);
            return Page();
        }

        // ========================================
        // CREATE
        // ========================================

        if (Staff.StaffId == 0)
        {
            // The posted UserId is checked again against the session company, since on POST it
            // comes from the form rather than from the GET lookup.
            var exists =
                await con.ExecuteScalarAsync<long?>(
                """

                SELECT TOP 1 UserId
                FROM Users
                WHERE UserId = @UserId
                  AND CompanyId = @CompanyId
                """,
                new
                {
                    UserId = Staff.UserId,
                    CompanyId = companyId.Value
                });

            if (exists is null)
            {
                ModelState.AddModelError(
                    "",
                    "Invalid user selected.");

                await LoadDropdownsAsync(
                    con,
                    companyId.Value);

                return Page();
            }

            // A profile for this user may have been created after the form was shown; the request
            // then redirects to that profile and the posted data is not saved.
            var existingStaffId =
                await con.ExecuteScalarAsync<long?>(
                """

                SELECT TOP 1 StaffId
                FROM Staff
                WHERE UserId = @UserId
                  AND CompanyId = @CompanyId
                """,
                new
                {
                    UserId = Staff.UserId,
                    CompanyId = companyId.Value
                });

            if (existingStaffId.HasValue)
            {
                return RedirectToPage(
                    "Edit",
                    new
                    {
                        id =
                            existingStaffId.Value
                    });
            }

            // Takes the next Seq_StaffNo value and left-pads it to 9 digits: 42 gives '000000000'
            // + '42' = '00000000042', RIGHT 9 keeps '000000042', so StaffNo becomes
            // 'STF_000000042'. A value drawn here is not returned to the sequence if the insert
            // fails.
            Staff.StaffNo =
                await con.ExecuteScalarAsync<string>(
                """

                SELECT CONCAT(
                    'STF_',
                    RIGHT(
                        '000000000' +
                        CAST(
                            NEXT VALUE FOR Seq_StaffNo
                            AS VARCHAR(9)
                        ),
                        9
                    )
                )
                """);

            // Document columns start as NULL because files are saved only after this insert
            // supplies the StaffId that UpdateDocumentUrlAsync matches on. OUTPUT INSERTED.StaffId
            // returns the new key, and CreatedAt is the server's UTC time.
            var newStaffId =
                await con.ExecuteScalarAsync<long>(
                """

                INSERT INTO Staff
                (
                    CompanyId,
                    UserId,
                    StaffNo,
                    JoiningDate,
                    EmployeeCode,
                    Status,

                    DateOfBirth,
                    Gender,
                    BloodGroup,
                    MaritalStatus,

                    AddressLine1,
                    AddressLine2,
                    City,
                    State,
                    Country,
                    PostalCode,
                EmergencyContactName,
                EmergencyContactPhone,

                    Qualification,
                    ExperienceYears,
                    Salary,

                    BankName,
                    AccountNumber,
                    IFSC,

                    PhotoPath,
                    AadhaarUrl,
                    PassportUrl,
                    QualificationCertificateUrl,
                    ExperienceCertificateUrl,
                    BankDocumentUrl,

                    CreatedBy,
                    CreatedAt
                )
                OUTPUT INSERTED.StaffId
                VALUES
                (
                    @CompanyId,
                    @UserId,
                    @StaffNo,
                    @JoiningDate,
                    @EmployeeCode,
                    @Status,

                    @DateOfBirth,
                    @Gender,
                    @BloodGroup,
                    @MaritalStatus,

                    @AddressLine1,
                    @AddressLine2,
                    @City,
                    @State,
                    @Country,
                    @PostalCode,
                @EmergencyContactName,
                @EmergencyContactPhone,
                    @Qualification,
                    @ExperienceYears,
                    @Salary,

                    @BankName,
                    @AccountNumber,
                    @IFSC,

                    NULL,
                    NULL,
                    NULL,
                    NULL,
                    NULL,
                    NULL,

                    @CreatedBy,
                    SYSUTCDATETIME()
                )
                """,
                new
                {
                    CompanyId = companyId.Value,
                    Staff.UserId,
                    Staff.StaffNo,
                    Staff.JoiningDate,
                    Staff.EmployeeCode,
                    Staff.Status,

                    Staff.DateOfBirth,
                    Staff.Gender,
                    Staff.BloodGroup,
                    Staff.MaritalStatus,

                    Staff.AddressLine1,
                    Staff.AddressLine2,
                    Staff.City,
                    Staff.State,
                    Staff.Country,
                    Staff.PostalCode,
                    Staff.EmergencyContactName,
                    Staff.EmergencyContactPhone,

                    Staff.Qualification,
                    Staff.ExperienceYears,
                    Staff.Salary,

                    Staff.BankName,
                    Staff.AccountNumber,
                    Staff.IFSC,

                    CreatedBy =
                        currentUserId.Value
                });

            // Must be set before SaveDocumentsAsync, which returns at once when StaffId <= 0 and
            // updates rows by StaffId.
            Staff.StaffId = newStaffId;

            await SaveDocumentsAsync(
                con,
                companyId.Value,
                currentUserId.Value);

            // TempData survives the redirect, so the message appears on the following GET;
            // redirecting to the new id makes a browser refresh reload the page instead of posting
            // again.
            TempData["Success"] =
                "Staff profile created successfully.";

            return RedirectToPage(
                "Edit",
                new
                {
                    id = newStaffId
                });
        }

        // ========================================
        // UPDATE
        // ========================================

        var staffIdInCompany =
            await con.ExecuteScalarAsync<long?>(
            """

            SELECT StaffId
            FROM Staff
            WHERE StaffId = @StaffId
              AND CompanyId = @CompanyId
            """,
            new
            {
                Staff.StaffId,
                CompanyId = companyId.Value
            });

        // The posted StaffId must belong to the session company; otherwise the request returns 404
        // before anything is written.
        if (staffIdInCompany is null)
            return NotFound();

        // CompanyId, UserId, StaffNo and the document columns are not in this SET, so they keep
        // their stored values; new uploads are applied separately afterwards.
        await con.ExecuteAsync(
        """

        UPDATE Staff
        SET
            JoiningDate = @JoiningDate,
            EmployeeCode = @EmployeeCode,
            Status = @Status,

            DateOfBirth = @DateOfBirth,
            Gender = @Gender,
            BloodGroup = @BloodGroup,
            MaritalStatus = @MaritalStatus,

            AddressLine1 = @AddressLine1,
            AddressLine2 = @AddressLine2,
            City = @City,
            State = @State,
            Country = @Country,
            PostalCode = @PostalCode,
        EmergencyContactName = @EmergencyContactName,
        EmergencyContactPhone = @EmergencyContactPhone,
            Qualification = @Qualification,
            ExperienceYears = @ExperienceYears,
            Salary = @Salary,

            BankName = @BankName,
            AccountNumber = @AccountNumber,
            IFSC = @IFSC,

            UpdatedBy = @UpdatedBy,
            UpdatedAt = SYSUTCDATETIME()

        WHERE StaffId = @StaffId
          AND CompanyId = @CompanyId
        """,
        new
        {
            Staff.StaffId,

            Staff.JoiningDate,
            Staff.EmployeeCode,
            Staff.Status,

            Staff.DateOfBirth,
            Staff.Gender,
            Staff.BloodGroup,
            Staff.MaritalStatus,

            Staff.AddressLine1,
            Staff.AddressLine2,
            Staff.City,
            Staff.State,
            Staff.Country,
            Staff.PostalCode,
            Staff.EmergencyContactName,
            Staff.EmergencyContactPhone,

            Staff.Qualification,
            Staff.ExperienceYears,
            Staff.Salary,

            Staff.BankName,
            Staff.AccountNumber,
            Staff.IFSC,

            CompanyId =
                companyId.Value,

            UpdatedBy =
                currentUserId.Value
        });
        // The row is not reloaded on this path, so Staff.StaffNo is whatever the form posted, and
        // it names the upload folder.
        await SaveDocumentsAsync(
    con,
    companyId.Value,
    currentUserId.Value);

        TempData["Success"] =
            "Staff profile saved successfully.";

        return RedirectToPage(
            "Edit",
            new
            {
                id =
                    Staff.StaffId
            });
    }

    // ========================================
    // DOCUMENT UPLOAD HELPERS
    // ========================================

    private async Task SaveDocumentsAsync(
        SqlConnection con,
        long companyId,
        long currentUserId)
    {
        // Each non-empty upload is written to disk, then its URL is stored with its own UPDATE, in
        // order from Photo to BankDocument. No transaction wraps these steps, so an exception part
        // way leaves earlier files saved and recorded.
        if (Staff.StaffId <= 0)
            return;

        // A new upload replaces the stored URL; the file the old URL pointed to is not deleted
        // here.
        if (PhotoFile != null &&
            PhotoFile.Length > 0)
        {
            var photo =
                await SaveFileAsync(
                    PhotoFile,
                    companyId,
                    Staff.StaffNo,
                    "Photo");

            await UpdateDocumentUrlAsync(
                con,
                "PhotoPath",
                photo);
        }

        if (AadhaarFile != null &&
            AadhaarFile.Length > 0)
        {
            var aadhaar =
                await SaveFileAsync(
                    AadhaarFile,
                    companyId,
                    Staff.StaffNo,
                    "Aadhaar");

            await UpdateDocumentUrlAsync(
                con,
                "AadhaarUrl",
                aadhaar);
        }

        if (PassportFile != null &&
            PassportFile.Length > 0)
        {
            var passport =
                await SaveFileAsync(
                    PassportFile,
                    companyId,
                    Staff.StaffNo,
                    "Passport");

            await UpdateDocumentUrlAsync(
                con,
                "PassportUrl",
                passport);
        }

        if (QualificationCertificateFile != null &&
            QualificationCertificateFile.Length > 0)
        {
            var degree =
                await SaveFileAsync(
                    QualificationCertificateFile,
                    companyId,
                    Staff.StaffNo,
                    "QualificationCertificate");

            await UpdateDocumentUrlAsync(
                con,
                "QualificationCertificateUrl",
                degree);
        }

        if (ExperienceCertificateFile != null &&
            ExperienceCertificateFile.Length > 0)
        {
            var experience =
                await SaveFileAsync(
                    ExperienceCertificateFile,
                    companyId,
                    Staff.StaffNo,
                    "ExperienceCertificate");

            await UpdateDocumentUrlAsync(
                con,
                "ExperienceCertificateUrl",
                experience);
        }

        if (BankDocumentFile != null &&
            BankDocumentFile.Length > 0)
        {
            var bank =
                await SaveFileAsync(
                    BankDocumentFile,
                    companyId,
                    Staff.StaffNo,
                    "BankDocument");

            await UpdateDocumentUrlAsync(
                con,
                "BankDocumentUrl",
                bank);
        }
    }

    /// <summary>
    /// The column name goes into the SQL text because a column cannot be a query parameter; the
    /// only callers pass fixed column names from SaveDocumentsAsync.
    /// </summary>
    private async Task UpdateDocumentUrlAsync(
        SqlConnection con,
        string columnName,
        string url)
    {
        var sql =
        $"""

        UPDATE Staff
        SET {columnName} = @Url
        WHERE StaffId = @StaffId
          AND CompanyId = @CompanyId
        """;

        // Read from session rather than passed in; if it is null, the CompanyId = NULL comparison
        // matches no row and nothing is updated.
        var companyId =
            HttpContext.Session
                       .GetInt32(
                           "CompanyId");

        await con.ExecuteAsync(
            sql,
            new
            {
                Url = url,
                Staff.StaffId,
                CompanyId = companyId
            });
    }

    /// <summary>
    /// Repeats the size and extension checks OnPostAsync already makes, but throws
    /// InvalidOperationException instead of adding a ModelState error. Returns a URL relative to
    /// the web root.
    /// </summary>
    private async Task<string>
    SaveFileAsync(
        IFormFile file,
        long companyId,
        string staffNo,
        string documentType)
    {
        // Same 5,242,880-byte limit as the validation loop in OnPostAsync; change both together.
        const long maxFileSize =
            5 * 1024 * 1024; // 5 MB

        if (file.Length > maxFileSize)
        {
            throw new InvalidOperationException(
                $"{documentType} file cannot exceed 5 MB.");
        }

        var extension =
            Path.GetExtension(
                file.FileName)
               .ToLowerInvariant();

        string[] allowedExtensions =
        {
        ".pdf",
        ".jpg",
        ".jpeg",
        ".png"
    };

        if (!allowedExtensions.Contains(
                extension))
        {
            throw new InvalidOperationException(
                $"{documentType} supports only PDF, JPG, JPEG and PNG files.");
        }

        // Company folder

        var safeStaffNo =
            Regex.Replace(
                staffNo ?? "STAFF",
                @"[^a-zA-Z0-9_-]",
                "");

        // A null staffNo falls back to "STAFF", and every character other than ASCII letters,
        // digits, underscore and hyphen is removed, so "STF_000000042" is unchanged while "A/B 1"
        // becomes "AB1". Files land in uploads/staff/{companyId}/{staffNo}.
        var relativeDirectory =
            Path.Combine(
                "uploads",
                "staff",
                companyId.ToString(),
                safeStaffNo);

        var physicalDirectory =
            Path.Combine(
                _environment.WebRootPath,
                relativeDirectory);

        // Creates any missing parent folders and does nothing when the folder already exists.
        Directory.CreateDirectory(
            physicalDirectory);

        // Final unique filename

        var fileName =
            $"{documentType}_{Guid.NewGuid():N}{extension}";

        // The name is the document type, a 32-hex-digit GUID without hyphens and the validated
        // extension, so repeated uploads do not overwrite each other and the client's file name is
        // never used on disk.
        var physicalPath =
            Path.Combine(
                physicalDirectory,
                fileName);

        // FileMode.Create replaces any file at this path; await using closes the stream when the
        // method returns, after the copy.
        await using var stream =
            new FileStream(
                physicalPath,
                FileMode.Create);

        // The returned URL, such as /uploads/staff/7/STF_000000042/Photo_{guid}.png, has
        // backslashes replaced by forward slashes whatever the OS separator; the delete handler
        // maps it back to a disk path.
        await file.CopyToAsync(stream);

        // Return relative URL

        return "/" +
               relativeDirectory
                   .Replace("\\", "/") +
               "/" +
               fileName;
    }
    /// <summary>
    /// Reached through the DeleteDocument handler of a form post; the staff id comes from the bound
    /// Staff, and documentType must be one of the same six keys SaveFileAsync uses as document
    /// types.
    /// </summary>
    public async Task<IActionResult>
OnPostDeleteDocumentAsync(
    string documentType)
    {
        var allowed =
            await _permissionService
                .HasPermission(
                    HttpContext,
                    "STAFF_EDIT");

        if (!allowed)
            return RedirectToPage("/AccessDenied");

        var companyId =
            HttpContext.Session
                       .GetInt32("CompanyId");

        if (!companyId.HasValue)
            return RedirectToPage("/Login");

        // An unsaved profile has no stored documents to delete.
        if (Staff.StaffId <= 0)
            return NotFound();

        using var con =
            new SqlConnection(
                _config.GetConnectionString("B2BDB"));

        await con.OpenAsync();

        // Map UI key -> DB column

        var columnName =
            documentType switch
            {
                "Photo"
                    => "PhotoPath",

                "Aadhaar"
                    => "AadhaarUrl",

                "Passport"
                    => "PassportUrl",

                "QualificationCertificate"
                    => "QualificationCertificateUrl",

                "ExperienceCertificate"
                    => "ExperienceCertificateUrl",

                "BankDocument"
                    => "BankDocumentUrl",

                _ => null
            };

        // Unknown keys map to null and get a 400 before any SQL runs, so only these six column
        // names reach the interpolated queries below.
        if (columnName == null)
            return BadRequest();

        // Get stored relative URL

        var fileUrl =
            await con.ExecuteScalarAsync<string?>(
                $"""

                SELECT {columnName}
                FROM Staff
                WHERE StaffId = @StaffId
                  AND CompanyId = @CompanyId
                """,
                new
                {
                    Staff.StaffId,
                    CompanyId = companyId.Value
                });

        // A null scalar means either no stored URL or no row in this company; both redirect back
        // without a message.
        if (string.IsNullOrWhiteSpace(fileUrl))
        {
            return RedirectToPage(
                "Edit",
                new
                {
                    id = Staff.StaffId
                });
        }

        // ----------------------------------
        // Delete physical file
        // ----------------------------------

        try
        {
            // Reverses the URL built by SaveFileAsync: "/uploads/staff/7/X/Photo_a.png" loses its
            // leading slash and, on Windows, becomes "uploads\staff\7\X\Photo_a.png", which is
            // then joined under the web root.
            var physicalPath =
                fileUrl
                    .TrimStart('/')
                    .Replace(
                        "/",
                        Path.DirectorySeparatorChar.ToString());

            var fullPath =
                Path.Combine(
                    _environment.WebRootPath,
                    physicalPath);

            // Any exception while deleting is swallowed, so the column below is cleared even when
            // the file could not be removed.
            if (System.IO.File.Exists(fullPath))
            {
                System.IO.File.Delete(fullPath);
            }
        }
        catch
        {
            // Continue even if file already missing
        }

        // ----------------------------------
        // Clear DB URL
        // ----------------------------------

        await con.ExecuteAsync(
            $"""

            UPDATE Staff
            SET {columnName} = NULL,
                UpdatedBy = @UpdatedBy,
                UpdatedAt = SYSUTCDATETIME()
            WHERE StaffId = @StaffId
              AND CompanyId = @CompanyId
            """,
            new
            {
                Staff.StaffId,
                CompanyId = companyId.Value,
                UpdatedBy =
                    HttpContext.Session.GetInt32("UserId")
            });

        // The column is cleared and UpdatedBy and UpdatedAt are set whether or not a file was
        // found on disk; UpdatedBy comes straight from session and may be null.
        TempData["Success"] =
            $"{documentType} document deleted successfully.";

        return RedirectToPage(
            "Edit",
            new
            {
                id = Staff.StaffId
            });
    }
}
