/*
 * Loads one patient of the signed-in company into an edit form and saves the changed fields back
 * with Dapper over SQL Server. A GET fills the insurer and country dropdowns, reads the patient
 * scoped by the session's company and, when the patient has no country, falls back to the
 * company's own country. A POST reloads the dropdowns first, runs attribute validation, then
 * custom checks in a fixed order, stopping at the first failure. The checks are date of birth,
 * email and phone formats, country, insurer and duplicate patient, and only then does the UPDATE
 * run. A separate GET handler returns a country's dialling code as JSON for the form's scripts.
 */
using System;

using System.Collections.Generic;

using System.ComponentModel.DataAnnotations;

using System.Data;

using System.Linq;

using System.Text.RegularExpressions;

using System.Threading.Tasks;



using Dapper;

using Microsoft.AspNetCore.Http;

using Microsoft.AspNetCore.Mvc;

using Microsoft.AspNetCore.Mvc.Rendering;

using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Configuration;

using TalriVan.Services;





namespace TalriVan.Pages.Healthcare.Patients

{

    /// <summary>
    /// Each handler opens its own SqlConnection from the configured connection string, so the page
    /// model holds no connection or data between requests.
    /// </summary>
    public class EditModel : PageModel

    {

        private readonly IConfiguration _config;

        private readonly PermissionService _permissionService;



        public EditModel(IConfiguration config, PermissionService permissionService)

        {

            _config = config;

            _permissionService = permissionService;

        }



        /// <summary>
        /// Bound only on POST, since BindProperty lacks SupportsGet. On GET it is replaced by the
        /// database row.
        /// </summary>
        [BindProperty]

        public PatientInputModel Patient { get; set; } =

            new PatientInputModel();



        /// <summary>
        /// Neither list is bound from the form, so every handler that can return Page() has to fill
        /// both again before rendering.
        /// </summary>
        public List<SelectListItem> Customers { get; set; } = new();
        public List<SelectListItem> Countries { get; set; } = new();


        /// <summary>
        /// The id comes from the route or query string. The query filters on CompanyId as well as
        /// PatientId, so an id that belongs to another company gives 404 rather than that company's
        /// data.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long id)

        {

            var companyId = HttpContext.Session.GetInt32("CompanyId");



            if (companyId == null)

                return RedirectToPage("/Login");



            bool canEdit = await _permissionService

                .HasPermission(HttpContext, "PATIENT_EDIT");



            if (!canEdit)

                return RedirectToPage("/AccessDenied");



            // The patient id is passed so the dropdown can keep this patient's own self-pay
            // customer. This runs before the patient is loaded, so a non-existent id simply
            // matches no self-pay row.
            await LoadCustomers(companyId.Value, id);

            await LoadCountries();



            using var con = new SqlConnection(

                _config.GetConnectionString("B2BDB"));



            // Column names match PatientInputModel property names, which is how Dapper maps them.
            // No row gives null, handled next.
            Patient =

                await con.QueryFirstOrDefaultAsync<PatientInputModel>(@"



SELECT



PatientId,

PatientCode,

Title,

FirstName,

MiddleName,

LastName,

Gender,

DateOfBirth,

BloodGroup,

MaritalStatus,

MobileNo,

AlternateMobile,

Email,

AddressLine1,

City,

State,

Country,

PostalCode,

EmergencyContactName,

EmergencyRelationship,

EmergencyMobile,

CustomerId,

PolicyNumber,

MemberId,

HeightCm,

WeightKg,

Allergies,

MedicalNotes,

IsActive



FROM Patients



WHERE PatientId=@PatientId

AND CompanyId=@CompanyId",

                new

                {

                    PatientId = id,

                    CompanyId = companyId.Value

                });



            if (Patient == null)

                return NotFound();



            // Only fills a blank country. The value comes trimmed from Companies and is applied
            // only if non-blank, so a company without a country leaves the field empty.
            if (string.IsNullOrWhiteSpace(Patient.Country))

            {

                var companyCountryCode = await GetCompanyCountryCode(companyId.Value);



                if (!string.IsNullOrWhiteSpace(companyCountryCode))

                {

                    Patient.Country = companyCountryCode;

                }

            }



            return Page();

        }



        /// <summary>
        /// UserId is required here but not on GET because it becomes ModifiedBy in the UPDATE.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()

        {

            var companyId = HttpContext.Session.GetInt32("CompanyId");

            var userId = HttpContext.Session.GetInt32("UserId");



            if (companyId == null || userId == null)

                return RedirectToPage("/Login");



            bool canEdit = await _permissionService

                .HasPermission(HttpContext, "PATIENT_EDIT");



            if (!canEdit)

                return RedirectToPage("/AccessDenied");



            // Loaded before any check because every failure path below returns Page(), which needs
            // both dropdowns filled.
            await LoadCustomers(companyId.Value, Patient.PatientId);
            await LoadCountries();

            // Attribute rules (Required, StringLength, RegularExpression, Range) are checked
            // first. The manual checks below each return on their first failure, so at most one of
            // those errors shows at a time.
            if (!ModelState.IsValid)

                return Page();


            if (Patient.DateOfBirth.HasValue)
            {
                // Compares dates only, so today is rejected as well as any future day.
                if (Patient.DateOfBirth.Value.Date >= DateTime.Today)
                {
                    ModelState.AddModelError(
                        "Patient.DateOfBirth",
                        "Date of Birth must be a past date.");

                    return Page();
                }
            }

            if (!string.IsNullOrWhiteSpace(Patient.Email))
            {
                var emailRegex = new Regex(
                    @"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$",
                    RegexOptions.IgnoreCase);

                if (!emailRegex.IsMatch(Patient.Email))
                {
                    ModelState.AddModelError(
                        "Patient.Email", "Enter valid email address.");

                    return Page();
                }
            }

            // Digits only, 6 to 20 of them. A leading "+" or spaces, as in "+60 12345", fail. A
            // blank value skips the check.
            if (!string.IsNullOrWhiteSpace(Patient.MobileNo) &&
                !Regex.IsMatch(Patient.MobileNo, @"^[0-9]{6,20}$"))
            {
                ModelState.AddModelError("Patient.MobileNo",
                    "Mobile Number must contain numbers only.");

                return Page();
            }

            if (!string.IsNullOrWhiteSpace(Patient.AlternateMobile) &&
                !Regex.IsMatch(Patient.AlternateMobile, @"^[0-9]{6,20}$"))
            {
                ModelState.AddModelError("Patient.AlternateMobile",
                    "Alternate Mobile must contain numbers only.");

                return Page();
            }

            // Here the accepted length is 6 to 15 digits.
            if (!string.IsNullOrWhiteSpace(Patient.EmergencyMobile) &&
                !Regex.IsMatch(Patient.EmergencyMobile, @"^[0-9]{6,15}$"))
            {
                ModelState.AddModelError("Patient.EmergencyMobile",
                    "Emergency Mobile must contain numbers only.");

                return Page();
            }


            if (string.IsNullOrWhiteSpace(Patient.Country))
            {
                ModelState.AddModelError(
                    "Patient.Country",
                    "Country is required.");

                return Page();
            }


            // This one connection serves the three lookups and the UPDATE. Dapper opens it as each
            // call needs.
            using var con =

                new SqlConnection(_config.GetConnectionString("B2BDB"));



            // The country must be a code present in Countries and marked active, the same set
            // LoadCountries offers, so a value posted outside the dropdown is refused.
            var validCountry =

                await con.ExecuteScalarAsync<int>(@"



SELECT COUNT(*)

FROM Countries

WHERE CountryCode=@Country
AND IsActive=1",

                    new { Country = Patient.Country });



            if (validCountry == 0)

            {

                ModelState.AddModelError(

                    "Patient.Country",

                    "Please select a valid country."

                );



                return Page();

            }





            // An insurer is optional. When given, it must be an active customer of the same
            // company, which stops a posted id from linking another company's customer.
            if (Patient.CustomerId.HasValue)

            {

                var customerExists =

                    await con.ExecuteScalarAsync<int>(@"



SELECT COUNT(*)

FROM Customers

WHERE CustomerId=@CustomerId

AND CompanyId=@CompanyId

AND Status='Active'",

                        new

                        {

                            CustomerId = Patient.CustomerId,

                            CompanyId = companyId.Value

                        });



                if (customerExists == 0)

                {

                    ModelState.AddModelError(

                        "Patient.CustomerId",

                        "Invalid insurance company.");



                    return Page();

                }

            }



            // A duplicate has the same first name, last name, date of birth and mobile within the
            // company, not counting this patient. Two patients without a mobile count as the same
            // mobile; a null DateOfBirth never compares equal in SQL.
            var duplicate =

                await con.ExecuteScalarAsync<int>(@"



SELECT COUNT(*)

FROM Patients

WHERE CompanyId=@CompanyId

AND FirstName=@FirstName

AND LastName=@LastName

AND DateOfBirth=@DateOfBirth

AND (MobileNo=@MobileNo OR (MobileNo IS NULL AND @MobileNo IS NULL))

AND PatientId<>@PatientId",

                    new

                    {

                        CompanyId = companyId.Value,

                        Patient.PatientId,

                        Patient.FirstName,

                        Patient.LastName,

                        Patient.DateOfBirth,

                        Patient.MobileNo

                    });



            // Any count above zero blocks the save. The empty key puts the error in the page-level
            // summary rather than beside a field.
            if (duplicate > 0)

            {

                ModelState.AddModelError("",

                    "Patient already exists.");



                return Page();

            }



            // PatientCode and CompanyId are not in the SET list, so they keep their stored values.
            // The WHERE on both ids limits the update to this company's row. ModifiedAt comes from
            // the database server's clock.
            await con.ExecuteAsync(@"



UPDATE Patients

SET

Title=@Title,
FirstName=@FirstName,
MiddleName=@MiddleName,
LastName=@LastName,
Gender=@Gender,
DateOfBirth=@DateOfBirth,
BloodGroup=@BloodGroup,
MaritalStatus=@MaritalStatus,
MobileNo=@MobileNo,
AlternateMobile=@AlternateMobile,
Email=@Email,
AddressLine1=@AddressLine1,
City=@City,
State=@State,
Country=@Country,
PostalCode=@PostalCode,
EmergencyContactName=@EmergencyContactName,
EmergencyRelationship=@EmergencyRelationship,
EmergencyMobile=@EmergencyMobile,
CustomerId=@CustomerId,
PolicyNumber=@PolicyNumber,
MemberId=@MemberId,
HeightCm=@HeightCm,
WeightKg=@WeightKg,
Allergies=@Allergies,
MedicalNotes=@MedicalNotes,
IsActive=@IsActive,
ModifiedBy=@ModifiedBy,
ModifiedAt=SYSDATETIME()



WHERE PatientId=@PatientId
AND CompanyId=@CompanyId",

                new

                {

                    CompanyId = companyId.Value,
                    Patient.PatientId,

                    Patient.Title,
                    Patient.FirstName,
                    Patient.MiddleName,
                    Patient.LastName,
                    Patient.Gender,
                    Patient.DateOfBirth,
                    Patient.BloodGroup,
                    Patient.MaritalStatus,
                    Patient.MobileNo,
                    Patient.AlternateMobile,
                    Patient.Email,
                    Patient.AddressLine1,
                    Patient.City,
                    Patient.State,
                    Patient.Country,
                    Patient.PostalCode,
                    Patient.EmergencyContactName,
                    Patient.EmergencyRelationship,
                    Patient.EmergencyMobile,
                    Patient.CustomerId,
                    Patient.PolicyNumber,
                    Patient.MemberId,
                    Patient.HeightCm,
                    Patient.WeightKg,
                    Patient.Allergies,
                    Patient.MedicalNotes,
                    Patient.IsActive,
                    ModifiedBy = userId.Value

                });



            // TempData keeps the message across the redirect below.
            TempData["Success"] =

                "Patient updated successfully.";



            // Redirecting after a successful POST means refreshing the next page won't resubmit
            // the form.
            return RedirectToPage("Index");

        }



        /// <summary>
        /// Fills the insurer list with the company's active customers, leaving out Individual
        /// (self-pay) customers other than the patient's own, which is shown as "Self Pay" as on
        /// the create page. CustomerId is cast to text because SelectListItem.Value is a string.
        /// </summary>
        private async Task LoadCustomers(long companyId, long patientId)

        {

            // The subquery yields NULL when the patient id matches no row of this company, so then
            // only non-Individual customers are listed. ISNULL makes a customer with no type count
            // as non-Individual.
            using var con =

                new SqlConnection(_config.GetConnectionString("B2BDB"));



            var data =

                await con.QueryAsync<SelectListItem>(@"
        SELECT
            CAST(CustomerId AS NVARCHAR(20)) AS Value,
            CASE WHEN ISNULL(CustomerType, '') = 'Individual' THEN N'Self Pay — Patient' ELSE CustomerName END AS Text
        FROM Customers
        WHERE CompanyId = @CompanyId
          AND Status = 'ACTIVE'

          -- Self-Pay patients are stored as Individual customers.
          -- Do NOT show them as Insurance Companies; only this patient's own, as Self Pay.
          AND (ISNULL(CustomerType, '') <> 'Individual'
               OR CustomerId = (SELECT CustomerId FROM Patients WHERE PatientId = @PatientId AND CompanyId = @CompanyId))

        ORDER BY CustomerName",

                    new { CompanyId = companyId, PatientId = patientId });

            Customers = data.ToList();

        }


        /// <summary>
        /// Codes go in Value and names in Text, ordered by name. Only active countries appear,
        /// matching the check in OnPostAsync.
        /// </summary>
        private async Task LoadCountries()

        {

            using var con =
                new SqlConnection(_config.GetConnectionString("B2BDB"));

            var data =

                await con.QueryAsync<SelectListItem>(@"



SELECT

CountryCode AS Value,

CountryName AS Text

FROM Countries

WHERE IsActive=1

ORDER BY CountryName");



            Countries = data.ToList();

        }


        /// <summary>
        /// Returns null when the company row is missing or its Country is NULL. Otherwise the
        /// stored value comes with surrounding spaces trimmed.
        /// </summary>
        private async Task<string?> GetCompanyCountryCode(long companyId)
        {
            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));

            return
                await con.ExecuteScalarAsync<string?>(@"



SELECT LTRIM(RTRIM(Country))

FROM Companies

WHERE CompanyId=@CompanyId",

                new { CompanyId = companyId });
        }


        /// <summary>
        /// A named handler, reached by a GET with handler=CountryPhoneCode. Blank, unknown or
        /// inactive codes all return an empty phoneCode rather than an error, so callers always get
        /// the same JSON shape.
        /// </summary>
        public async Task<IActionResult> OnGetCountryPhoneCodeAsync(string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode))
            {
                return new JsonResult(new { phoneCode = "" });
            }

            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));

            var phoneCode =
                await con.ExecuteScalarAsync<string?>(@"



SELECT PhoneCode

FROM Countries

WHERE CountryCode=@CountryCode

AND IsActive=1",

                    new
                    {
                        CountryCode = countryCode.Trim()
                    });

            return new JsonResult(new
            {
                phoneCode = phoneCode ?? ""
            });
        }

        /// <summary>
        /// Serves both as the Dapper target for the GET query and as the form model bound on POST,
        /// so its property names must stay equal to the Patients column names.
        /// </summary>
        public class PatientInputModel
        {
            /// <summary>
            /// Posted back with the form. It selects the row to update, is left out of the
            /// duplicate check, and picks the self-pay customer in LoadCustomers.
            /// </summary>
            public long PatientId { get; set; }
            /// <summary>
            /// Read on GET for display only. The UPDATE never writes it.
            /// </summary>
            public string? PatientCode { get; set; }

            public string? Title { get; set; }
            [Required(ErrorMessage = "First Name is required.")]
            [StringLength(50, ErrorMessage = "First Name cannot exceed 50 characters.")]
            public string FirstName { get; set; } = "";
            [StringLength(50, ErrorMessage = "Middle Name cannot exceed 50 characters.")]
            public string? MiddleName { get; set; }

            [Required(ErrorMessage = "Last Name is required.")]
            [StringLength(50, ErrorMessage = "Last Name cannot exceed 50 characters.")]
            public string LastName { get; set; } = "";
            [Required(ErrorMessage = "Please select Gender.")]
            public string? Gender { get; set; }

            /// <summary>
            /// Nullable so that an empty field binds as null and fails Required, instead of
            /// silently becoming DateTime.MinValue.
            /// </summary>
            [Required(ErrorMessage = "Date of Birth is required.")]
            [DataType(DataType.Date)]
            public DateTime? DateOfBirth { get; set; }

            public string? BloodGroup { get; set; }
            [Required(ErrorMessage = "Please select Marital Status.")]
            public string? MaritalStatus { get; set; }

            /// <summary>
            /// Optional. When present, both the length and the pattern must hold, so "12345" fails
            /// on length and "12-3456" on the pattern.
            /// </summary>
            [StringLength(20, MinimumLength = 6,
     ErrorMessage = "Mobile Number must contain 6 to 20 digits.")]
            [RegularExpression(@"^[0-9]{6,20}$",
                ErrorMessage = "Mobile Number must contain numbers only.")]
            public string? MobileNo { get; set; }
            [StringLength(20, MinimumLength = 6, ErrorMessage = "Alternate Mobile must contain 6 to 20 digits.")]
            [RegularExpression(@"^[0-9]{6,20}$", ErrorMessage = "Alternate Mobile must contain numbers only.")]
            public string? AlternateMobile { get; set; }
            [StringLength(100, ErrorMessage = "Email cannot exceed 100 characters.")]
            public string? Email { get; set; }
            [StringLength(100, ErrorMessage = "Address cannot exceed 100 characters.")]
            public string? AddressLine1 { get; set; }




            [StringLength(50, ErrorMessage = "City cannot exceed 50 characters.")]
            public string? City { get; set; }

            [StringLength(50, ErrorMessage = "State cannot exceed 50 characters.")]
            public string? State { get; set; }

            /// <summary>
            /// Holds a country code from the Countries table, not a name, and must match an active
            /// CountryCode to save.
            /// </summary>
            [Required(ErrorMessage = "Country is required.")]
            [StringLength(100)]
            public string? Country { get; set; }
            [Required(ErrorMessage = "Postal Code is required.")]
            [StringLength(20)]
            public string? PostalCode { get; set; }

            [StringLength(50, ErrorMessage = "Contact Name cannot exceed 50 characters.")]
            public string? EmergencyContactName { get; set; }

            [StringLength(20, ErrorMessage = "Relationship cannot exceed 20 characters.")]
            public string? EmergencyRelationship { get; set; }

            [StringLength(20, MinimumLength = 6,
     ErrorMessage = "Emergency Mobile must contain 6 to 20 digits.")]
            [RegularExpression(@"^[0-9]{6,20}$",
                ErrorMessage = "Emergency Mobile must contain numbers only.")]
            public string? EmergencyMobile { get; set; }
            /// <summary>
            /// Null means no insurer, which skips the customer check and stores NULL.
            /// </summary>
            public long? CustomerId { get; set; }
            [StringLength(50, ErrorMessage = "Policy Number cannot exceed 50 characters.")]
            public string? PolicyNumber { get; set; }
            [StringLength(50, ErrorMessage = "Member ID cannot exceed 50 characters.")]
            public string? MemberId { get; set; }
            /// <summary>
            /// Range ignores null, so height and weight can be left empty. When given, 30–250 cm
            /// and 1–500 kg include both ends.
            /// </summary>
            [Range(30, 250, ErrorMessage = "Height must be between 30 and 250 cm.")]
            public decimal? HeightCm { get; set; }
            [Range(1, 500, ErrorMessage = "Weight must be between 1 and 500 kg.")]
            public decimal? WeightKg { get; set; }
            [StringLength(100)]
            public string? Allergies { get; set; }
            [StringLength(500, ErrorMessage = "Medical Notes cannot exceed 500 characters.")]
            public string? MedicalNotes { get; set; }
            /// <summary>
            /// Defaults to true when a freshly constructed model is used. On GET the stored value
            /// replaces it.
            /// </summary>
            public bool IsActive { get; set; } = true;

        }

    }

}
