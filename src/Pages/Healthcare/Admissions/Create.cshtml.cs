/*
 * Creates a hospital inpatient admission for the company held in the session. A GET checks the
 * session and the ADMISSION_CREATE permission, fills the dropdown lists and sets default form
 * values. Three JSON handlers return prefill data for a patient, the doctors of a department and
 * the free beds of a room. A POST trims and validates the bound input, checks each selected id
 * against the same company's data, then in one transaction rechecks that neither the patient nor
 * the bed is in an active admission, allocates the next ADM number, and inserts the admission plus
 * a medical record. After commit it tries to raise an admission invoice, and a billing failure
 * only changes the TempData message.
 */
using TalriVan.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Healthcare.Admissions
{
   /// <summary>
   /// Each data method opens its own SqlConnection from the "B2BDB" connection string, so the
   /// loaders share no connection or transaction with each other or with the POST.
   /// </summary>
   public class CreateModel : PageModel
   {
      private readonly IConfiguration _config;
      private readonly PermissionService _permissionService;

      /// <summary>
      /// Used only after the admission transaction has committed, so invoicing runs outside that
      /// transaction.
      /// </summary>
      private readonly InvoiceService _invoiceService;

      /// <summary>
      /// Bound from the posted form on POST only; on GET it keeps the defaults set in OnGetAsync.
      /// </summary>
      [BindProperty]
      public AdmissionInputModel Admission { get; set; } = new AdmissionInputModel();

      /// <summary>
      /// These option lists are not posted back, so they are empty on POST until ReloadDropdowns
      /// refills them, and every Page() return from a POST must reload them first.
      /// </summary>
      public List<SelectListItem> Patients { get; set; } = new();
      public List<SelectListItem> Customers { get; set; } = new();
      public List<SelectListItem> Departments { get; set; } = new();
      public List<SelectListItem> Doctors { get; set; } = new();
      public List<SelectListItem> Wards { get; set; } = new();
      public List<SelectListItem> Rooms { get; set; } = new();
      public List<SelectListItem> Beds { get; set; } = new();

      public CreateModel(
          IConfiguration config,
          PermissionService permissionService,
          InvoiceService invoiceService)
      {
         _config = config;
         _permissionService = permissionService;
         _invoiceService = invoiceService;
      }

      /// <summary>
      /// Checks access before touching the database, then fills the lists and the defaults for a
      /// new admission.
      /// </summary>
      public async Task<IActionResult> OnGetAsync()
      {
         var companyId =
             HttpContext.Session.GetInt32("CompanyId");

         // A missing company id means there is no usable session, so the user goes to login rather
         // than seeing an empty form.
         if (companyId == null)
            return RedirectToPage("/Login");

         var canAccess =
             await _permissionService.HasPermission(
                 HttpContext,
                 "ADMISSION_CREATE");

         if (!canAccess)
            return RedirectToPage("/AccessDenied");

         // The loaders run one after another, each with its own connection; none of them filters
         // by anything but the company.
         await LoadPatients(companyId.Value);
         await LoadCustomers(companyId.Value);
         await LoadDepartments(companyId.Value);
         await LoadRooms(companyId.Value);

         // Doctors and beds depend on a chosen department and room, which OnGetDoctorsAsync and
         // OnGetBedsAsync serve per selection, so both lists start empty here.
         Doctors = new List<SelectListItem>();
         Beds = new List<SelectListItem>();

         Admission.AdmissionDate = DateTime.Today;
         Admission.AdmissionTime = DateTime.Now.TimeOfDay;
         // The POST overwrites Status with "Admitted" whatever the form sends, so this default
         // only shows on the page.
         Admission.Status = "Admitted";
         Admission.Priority = "Normal";
         Admission.AdmissionType = "Elective";

         return Page();
      }

      /// <summary>
      /// Value is cast to text because SelectListItem.Value is a string; LastName is wrapped in
      /// ISNULL so a missing last name leaves the code and first name in the label, and the list
      /// shows the highest patient codes first.
      /// </summary>
      private async Task LoadPatients(long companyId)
      {
         using SqlConnection con = new SqlConnection(
             _config.GetConnectionString("B2BDB"));

         var data = await con.QueryAsync<SelectListItem>(@"
            SELECT
                CAST(PatientId AS NVARCHAR(20)) AS Value,
                PatientCode + ' - ' +
                FirstName + ' ' +
                ISNULL(LastName, '') AS Text
            FROM Patients
            WHERE CompanyId = @CompanyId
              AND IsActive = 1
            ORDER BY PatientCode desc",
             new { CompanyId = companyId });

         Patients = data.ToList();
      }

      /// <summary>
      /// Only customers whose type is COMPANY appear, and Status and CustomerType are compared
      /// upper-cased with NULL mapped to empty, so "active" and "Active" both pass while a NULL
      /// status never does.
      /// </summary>
      private async Task LoadCustomers(long companyId)
      {
         using SqlConnection con = new SqlConnection(
             _config.GetConnectionString("B2BDB"));

         var data = await con.QueryAsync<SelectListItem>(@"
        SELECT
            CAST(C.CustomerId AS NVARCHAR(20)) AS Value,
            C.CustomerName AS Text
        FROM Customers C
        WHERE C.CompanyId = @CompanyId
          AND UPPER(ISNULL(C.Status, '')) = 'ACTIVE'
          AND C.IsDeleted = 0
          AND UPPER(ISNULL(C.CustomerType, '')) = 'COMPANY'
        ORDER BY C.CustomerName",
             new { CompanyId = companyId });

         Customers = data.ToList();
      }

      /// <summary>
      /// Departments are Items under the category named 'Department'; the ItemId returned here is
      /// what the form posts as DepartmentId and what the POST checks against the same join.
      /// </summary>
      private async Task LoadDepartments(long companyId)
      {
         using SqlConnection con = new SqlConnection(
             _config.GetConnectionString("B2BDB"));

         var data = await con.QueryAsync<SelectListItem>(@"
            SELECT
                CAST(I.ItemId AS NVARCHAR(20)) AS Value,
                I.ItemName AS Text
            FROM Items I
            INNER JOIN Categories C
                ON I.CategoryId = C.CategoryId
            WHERE I.CompanyId = @CompanyId
              AND C.CategoryName = 'Department'
              AND I.IsActive = 1
            ORDER BY I.ItemName",
               new { CompanyId = companyId });

         Departments = data.ToList();
      }

      /// <summary>
      /// Called only from ReloadDropdowns; with no department it returns every active doctor of the
      /// company, otherwise only that department's doctors.
      /// </summary>
      private async Task LoadDoctors(long companyId, long? departmentId = null)
      {
         using SqlConnection con = new SqlConnection(
             _config.GetConnectionString("B2BDB"));

         var sql = @"
            SELECT
                CAST(DoctorId AS NVARCHAR(20)) AS Value,
                DoctorName AS Text
            FROM Doctors
            WHERE CompanyId = @CompanyId
              AND IsActive = 1";

         // The department filter is appended only when a value exists; DepartmentId is still
         // passed as a parameter in both cases and is simply unused when the clause is absent.
         if (departmentId.HasValue)
         {
            sql += @"
              AND DepartmentId = @DepartmentId";
         }

         sql += @"
            ORDER BY DoctorName";

         var items = await con.QueryAsync<SelectListItem>(sql, new
         {
            CompanyId = companyId,
            DepartmentId = departmentId
         });

         Doctors = items.ToList();
      }

      /// <summary>
      /// Rooms are Categories whose name starts with "Room" in any casing; a room's CategoryId is
      /// then the CategoryId that its bed Items carry, which LoadBeds and the POST rely on.
      /// </summary>
      private async Task LoadRooms(long companyId)
      {
         using SqlConnection con = new SqlConnection(
             _config.GetConnectionString("B2BDB"));

         var data = await con.QueryAsync<SelectListItem>(@"
            SELECT
                CAST(CategoryId AS NVARCHAR(20)) AS Value,
                CategoryName AS Text
            FROM Categories
            WHERE CompanyId = @CompanyId
              AND UPPER(CategoryName) LIKE UPPER('Room%')
              AND IsActive = 1
            ORDER BY CategoryName",
          new { CompanyId = companyId });

         Rooms = data.ToList();
      }

      /// <summary>
      /// With no room selected it returns an empty list without querying, so a failed POST that
      /// lacked a room shows no beds.
      /// </summary>
      private async Task LoadBeds(long companyId, long? roomId)
      {
         using SqlConnection con = new SqlConnection(
             _config.GetConnectionString("B2BDB"));

         if (!roomId.HasValue)
         {
            Beds = new List<SelectListItem>();
            return;
         }

         // A bed counts as occupied while any admission of the same company points at it with
         // Admitted or Active in either listed casing; OnGetBedsAsync and the locked POST checks
         // use the same status list, so all of them must change together.
         var data = await con.QueryAsync<SelectListItem>(@"
        SELECT
            CAST(I.ItemId AS NVARCHAR(20)) AS Value,
            I.ItemName AS Text
        FROM Items I
        WHERE I.CompanyId = @CompanyId
          AND I.CategoryId = @RoomId
          AND I.IsActive = 1
          AND I.IsDeleted = 0

          -- EXCLUDE BEDS CURRENTLY ASSIGNED
          AND NOT EXISTS
          (
              SELECT 1
              FROM PatientAdmissions PA
              WHERE PA.CompanyId = I.CompanyId
                AND PA.BedId = I.ItemId
                AND PA.Status IN
                (
                    'Admitted',
                    'ADMITTED',
                    'Active',
                    'ACTIVE'
                )
          )

        ORDER BY I.ItemName;
    ",
           new
           {
              CompanyId = companyId,
              RoomId = roomId.Value
           });

         // A bed that the posted form selected but that is now occupied is left out, so after an
         // "already occupied" error the previous choice no longer appears.
         Beds = data.ToList();
      }
      /// <summary>
      /// Returns JSON null when there is no session or when no active patient with that id exists
      /// in the session's company, so callers must handle a null body.
      /// </summary>
      public async Task<JsonResult> OnGetPatientAsync(long patientId)
      {
         var companyId =
             HttpContext.Session.GetInt32("CompanyId");

         if (companyId == null)
            return new JsonResult(null);

         using SqlConnection con = new SqlConnection(
             _config.GetConnectionString("B2BDB"));

         // The LEFT JOIN keeps patients with no linked customer, and OUTER APPLY keeps patients
         // with no matching appointment, with the appointment columns then NULL. The subquery
         // takes non-cancelled appointments dated today or later and sorts newest first, so with
         // appointments today and next week it picks next week's one. Called without a type
         // argument, Dapper returns a dynamic row.
         var patient = await con.QueryFirstOrDefaultAsync(@"
        SELECT TOP 1

            P.Gender,

            P.DateOfBirth,

            P.MobileNo,

            P.CustomerId,

            P.PolicyNumber,

            P.EmergencyContactName,

            P.EmergencyRelationship,

            P.EmergencyMobile,

            C.CustomerName,
C.CustomerType,

            A.DepartmentId AS AppointmentDepartmentId,

            A.DoctorId AS AppointmentDoctorId,

            A.AppointmentDate,

            A.AppointmentTime

        FROM Patients P

        LEFT JOIN Customers C
            ON C.CustomerId = P.CustomerId
           AND C.CompanyId = P.CompanyId

        OUTER APPLY
        (
            SELECT TOP 1
                AP.DepartmentId,
                AP.DoctorId,
                AP.AppointmentDate,
                AP.AppointmentTime

            FROM Appointments AP

            WHERE AP.CompanyId = P.CompanyId
              AND AP.PatientId = P.PatientId

              -- Do not use cancelled appointments
              AND ISNULL(AP.Status, '') NOT IN
                  ('Cancelled', 'Canceled')

              -- Prefer current/future appointments
              AND AP.AppointmentDate >= CAST(GETDATE() AS date)

            ORDER BY
                AP.AppointmentDate DESC,
                AP.AppointmentTime DESC,
                AP.AppointmentId DESC

        ) A

        WHERE P.PatientId = @PatientId
          AND P.CompanyId = @CompanyId
          AND P.IsActive = 1
    ",
             new
             {
                PatientId = patientId,
                CompanyId = companyId
             });

         // No row means the patient is missing, inactive or belongs to another company.
         if (patient == null)
            return new JsonResult(null);

         // A CustomerType of "Individual" in any casing marks self pay: customerId becomes null,
         // the name becomes "Self Pay" and the policy number is blanked. Any other type, including
         // NULL when no customer is linked, passes the stored values through with isSelfPay false.
         // Dates become yyyy-MM-dd strings and a NULL date becomes an empty string; the
         // appointment time uses the value's default string form.
         return new JsonResult(new
         {
            gender =
                patient.Gender,

            dob =
                patient.DateOfBirth == null
                    ? ""
                    : Convert.ToDateTime(
                        patient.DateOfBirth
                    ).ToString("yyyy-MM-dd"),

            mobile =
                patient.MobileNo,

            isSelfPay =
                string.Equals(patient.CustomerType, "Individual", StringComparison.OrdinalIgnoreCase),

            customerId =
                string.Equals(patient.CustomerType, "Individual", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : patient.CustomerId,

            customerName =
                string.Equals(patient.CustomerType, "Individual", StringComparison.OrdinalIgnoreCase)
                    ? "Self Pay"
                    : patient.CustomerName,

            policyNo =
                string.Equals(patient.CustomerType, "Individual", StringComparison.OrdinalIgnoreCase)
                    ? ""
                    : patient.PolicyNumber,

            attenderName =
                patient.EmergencyContactName,

            attenderMobile =
                patient.EmergencyMobile,

            relationship =
                patient.EmergencyRelationship,

            departmentId =
                patient.AppointmentDepartmentId,

            doctorId =
                patient.AppointmentDoctorId,

            appointmentDate =
                patient.AppointmentDate == null
                    ? ""
                    : Convert.ToDateTime(
                        patient.AppointmentDate
                    ).ToString("yyyy-MM-dd"),

            appointmentTime =
                patient.AppointmentTime == null
                    ? ""
                    : patient.AppointmentTime.ToString()
         });
      }
      /// <summary>
      /// Returns an empty JSON array, not null, when there is no session, and an empty array too
      /// when the department has no active doctors.
      /// </summary>
      public async Task<JsonResult> OnGetDoctorsAsync(long departmentId)
      {
         var companyId =
             HttpContext.Session.GetInt32("CompanyId");

         if (companyId == null)
            return new JsonResult(new List<object>());

         using SqlConnection con = new SqlConnection(
             _config.GetConnectionString("B2BDB"));

         // The filters match the POST's doctor check, so any doctor listed here passes that check
         // for the same department.
         var data = await con.QueryAsync(@"
            SELECT
                DoctorId,
                DoctorName
            FROM Doctors
            WHERE CompanyId = @CompanyId
              AND DepartmentId = @DepartmentId
              AND IsActive = 1
            ORDER BY DoctorName",
          new
          {
             CompanyId = companyId.Value,
             DepartmentId = departmentId
          });

         return new JsonResult(data);
      }

      /// <summary>
      /// Serves the free beds of one room; its filter repeats LoadBeds, so what the form shows
      /// after a room change matches what a failed POST redisplays.
      /// </summary>
      public async Task<JsonResult> OnGetBedsAsync(long roomId)
      {
         var companyId =
             HttpContext.Session.GetInt32("CompanyId");

         if (companyId == null)
            return new JsonResult(new List<object>());

         using SqlConnection con = new SqlConnection(
             _config.GetConnectionString("B2BDB"));

         var data = await con.QueryAsync(@"
        SELECT
            I.ItemId,
            I.ItemName
        FROM Items I
        WHERE I.CompanyId = @CompanyId
          AND I.CategoryId = @RoomId
          AND I.IsActive = 1
          AND I.IsDeleted = 0

          -- EXCLUDE OCCUPIED BEDS
          AND NOT EXISTS
          (
              SELECT 1
              FROM PatientAdmissions PA
              WHERE PA.CompanyId = I.CompanyId
                AND PA.BedId = I.ItemId
                AND PA.Status IN
                (
                    'Admitted',
                    'ADMITTED',
                    'Active',
                    'ACTIVE'
                )
          )

        ORDER BY I.ItemName;
    ",
           new
           {
              CompanyId = companyId.Value,
              RoomId = roomId
           });

         // The result is a point-in-time view: a bed listed here can be taken before submit, which
         // the locked check inside the POST transaction catches.
         return new JsonResult(data);
      }
      /// <summary>
      /// The order is permission check, annotation validation, trimming and field rules, database
      /// lookups, then a transaction for the occupancy checks and inserts, then invoicing after
      /// commit.
      /// </summary>
      public async Task<IActionResult> OnPostAsync()
      {
         var companyId = HttpContext.Session.GetInt32("CompanyId");
         // UserId may be absent; it is then stored as a NULL CreatedBy and passed to invoicing as
         // 0.
         var userId = HttpContext.Session.GetInt32("UserId");

         if (companyId == null)
            return RedirectToPage("/Login");

         var canAccess = await _permissionService.HasPermission(HttpContext, "ADMISSION_CREATE");
         if (!canAccess) return RedirectToPage("/AccessDenied");

         // This first check covers only data annotations and binding errors, so required ids are
         // known to be present before the lookups below use them.
         if (!ModelState.IsValid)
         {
            await ReloadDropdowns(companyId.Value);
            return Page();
         }

         // Text is trimmed before the length rules, so the limits apply to trimmed text and
         // surrounding spaces are never stored.
         Admission.AdmissionType = Admission.AdmissionType?.Trim();
         Admission.Priority = Admission.Priority?.Trim();
         // Status is always forced to "Admitted" whatever was posted.
         Admission.Status = "Admitted";
         Admission.PolicyNo = Admission.PolicyNo?.Trim();
         Admission.AttenderName = Admission.AttenderName?.Trim();
         Admission.AttenderMobile = Admission.AttenderMobile?.Trim();
         Admission.Relationship = Admission.Relationship?.Trim();

         Admission.AdmissionReason = Admission.AdmissionReason?.Trim();
         Admission.InitialDiagnosis = Admission.InitialDiagnosis?.Trim();
         Admission.Notes = Admission.Notes?.Trim();

         var today = DateTime.Today;

         // Compared against the server's local date, not the user's.
         if (Admission.AdmissionDate.Date < today)
         {
            ModelState.AddModelError(
                "Admission.AdmissionDate",
                "Admission date cannot be in the past.");
         }

         // Only same-day admissions get the time rule: at 10:30 server time, 10:15 is rejected and
         // 10:45 accepted; any later date accepts any time.
         if (Admission.AdmissionDate.Date == today)
         {
            var currentTime = DateTime.Now.TimeOfDay;

            if (Admission.AdmissionTime <= currentTime)
            {
               ModelState.AddModelError(
                   "Admission.AdmissionTime",
                   "Admission time must be later than the current time.");
            }
         }

         // Types are matched ignoring case but stored as typed, so "emergency" passes and is saved
         // in lower case.
         string[] allowedTypes =
         {
    "Emergency",
    "Elective",
    "Referral",
    "Transfer"
};

         if (string.IsNullOrWhiteSpace(Admission.AdmissionType) ||
             !allowedTypes.Contains(
                 Admission.AdmissionType,
                 StringComparer.OrdinalIgnoreCase))
         {
            ModelState.AddModelError(
                "Admission.AdmissionType",
                "Please select a valid admission type.");
         }

         // Priority follows the same rule: case-insensitive match against the list, stored exactly
         // as trimmed.
         string[] allowedPriorities =
         {
         "Normal",
         "Urgent",
         "Emergency"
     };

         if (string.IsNullOrWhiteSpace(Admission.Priority) ||
             !allowedPriorities.Contains(
                 Admission.Priority,
                 StringComparer.OrdinalIgnoreCase))
         {
            ModelState.AddModelError(
                "Admission.Priority",
                "Please select a valid priority.");
         }

         // Rechecked after trimming with a 500-character limit; the else branch keeps one error
         // per field.
         if (string.IsNullOrWhiteSpace(Admission.AdmissionReason))
         {
            ModelState.AddModelError(
                "Admission.AdmissionReason",
                "Admission reason is required.");
         }
         else if (Admission.AdmissionReason.Length > 500)
         {
            ModelState.AddModelError(
                "Admission.AdmissionReason",
                "Admission reason cannot exceed 500 characters.");
         }

         // Optional texts are checked only when present, each with its own limit (500, 500, 50 and
         // 20 characters for diagnosis, notes, attender name and relationship).
         if (!string.IsNullOrWhiteSpace(Admission.InitialDiagnosis) &&
             Admission.InitialDiagnosis.Length > 500)
         {
            ModelState.AddModelError(
                "Admission.InitialDiagnosis",
                "Initial diagnosis cannot exceed 500 characters.");
         }

         if (!string.IsNullOrWhiteSpace(Admission.Notes) &&
             Admission.Notes.Length > 500)
         {
            ModelState.AddModelError(
                "Admission.Notes",
                "Notes cannot exceed 500 characters.");
         }

         if (!string.IsNullOrWhiteSpace(Admission.AttenderName) &&
             Admission.AttenderName.Length > 50)
         {
            ModelState.AddModelError(
                "Admission.AttenderName",
                "Attender name cannot exceed 50 characters.");
         }

         if (!string.IsNullOrWhiteSpace(Admission.Relationship) &&
             Admission.Relationship.Length > 20)
         {
            ModelState.AddModelError(
                "Admission.Relationship",
                "Relationship cannot exceed 20 characters.");
         }

         // Spaces, hyphens and plus signs are removed only for the check and the stored value
         // keeps its formatting; "+1 555-0100-22" becomes "1555010022", ten digits, so it passes
         // the 8 to 20 digit rule.
         if (!string.IsNullOrWhiteSpace(Admission.AttenderMobile))
         {
            var sanitizedMobile =
                Admission.AttenderMobile
                    .Replace(" ", "")
                    .Replace("-", "")
                    .Replace("+", "");

            if (!sanitizedMobile.All(char.IsDigit) ||
                sanitizedMobile.Length < 8 ||
                sanitizedMobile.Length > 20)
            {
               ModelState.AddModelError(
                   "Admission.AttenderMobile",
                   "Enter a valid mobile number.");
            }
         }

         // A discharge on the admission day itself is allowed; only an earlier date is rejected.
         if (Admission.ExpectedDischargeDate.HasValue)
         {
            if (Admission.ExpectedDischargeDate.Value.Date <
                Admission.AdmissionDate.Date)
            {
               ModelState.AddModelError(
                   "Admission.ExpectedDischargeDate",
                   "Expected discharge date cannot be before admission date.");
            }
         }

         using SqlConnection con = new SqlConnection(
                _config.GetConnectionString("B2BDB"));

         // Opened explicitly because BeginTransaction needs an open connection; the lookups before
         // it reuse the same connection.
         await con.OpenAsync();

         // The lookups run even when earlier rules failed, so all errors are collected and shown
         // at once; every one is scoped to the session's company.
         var patientExists = await con.ExecuteScalarAsync<int>(@"
                SELECT COUNT(1)
                FROM Patients
                WHERE PatientId = @PatientId
                  AND CompanyId = @CompanyId
                  AND IsActive = 1",
             new
             {
                PatientId = Admission.PatientId,
                CompanyId = companyId.Value
             });

         if (patientExists == 0)
         {
            ModelState.AddModelError(
                "Admission.PatientId",
                "Selected patient is invalid or inactive.");
         }

         // Stricter than LoadDepartments: the Department category itself must also be active.
         var departmentExists = await con.ExecuteScalarAsync<int>(@"
                SELECT COUNT(1)
                FROM Items I
                INNER JOIN Categories C
                    ON I.CategoryId = C.CategoryId
                WHERE I.ItemId = @DepartmentId
                  AND I.CompanyId = @CompanyId
                  AND I.IsActive = 1
                  AND C.CategoryName = 'Department'
                  AND C.IsActive = 1",
             new
             {
                DepartmentId = Admission.DepartmentId,
                CompanyId = companyId.Value
             });

         if (departmentExists == 0)
         {
            ModelState.AddModelError(
                "Admission.DepartmentId",
                "Selected department is invalid or inactive.");
         }

         // The doctor must belong to the posted department, so a valid doctor paired with another
         // department is rejected.
         var doctorExists = await con.ExecuteScalarAsync<int>(@"
                SELECT COUNT(1)
                FROM Doctors
                WHERE DoctorId = @DoctorId
                  AND CompanyId = @CompanyId
                  AND DepartmentId = @DepartmentId
                  AND IsActive = 1",
             new
             {
                DoctorId = Admission.DoctorId,
                DepartmentId = Admission.DepartmentId,
                CompanyId = companyId.Value
             });

         if (doctorExists == 0)
         {
            ModelState.AddModelError(
                "Admission.DoctorId",
                "Selected doctor is invalid, inactive, or does not belong to the selected department.");
         }

         // An insurer is optional; once chosen it must exist with Status 'ACTIVE', and a policy
         // number becomes mandatory.
         if (Admission.CustomerId.HasValue)
         {
            var customerExists = await con.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM Customers
                    WHERE CustomerId = @CustomerId
                      AND CompanyId = @CompanyId
                      AND Status = 'ACTIVE'",
                new
                {
                   CustomerId = Admission.CustomerId,
                   CompanyId = companyId.Value
                });

            if (customerExists == 0)
            {
               ModelState.AddModelError(
                   "Admission.CustomerId",
                   "Selected insurance company is invalid or inactive.");
            }

            if (string.IsNullOrWhiteSpace(Admission.PolicyNo))
            {
               ModelState.AddModelError(
                   "Admission.PolicyNo",
                   "Policy number is required when insurance company is selected.");
            }
         }

         // The 50-character limit on the policy number applies whether or not an insurer was
         // chosen.
         if (!string.IsNullOrWhiteSpace(Admission.PolicyNo) &&
             Admission.PolicyNo.Length > 50)
         {
            ModelState.AddModelError(
                 "Admission.PolicyNo",
                 "Policy number cannot exceed 50 characters.");
         }

         // Uses the same room rule as LoadRooms: an active category of this company whose name
         // starts with "Room".
         var roomExists = await con.ExecuteScalarAsync<int>(@"
                SELECT COUNT(1)
                FROM Categories
                WHERE CategoryId = @RoomId
                  AND CompanyId = @CompanyId
                  AND IsActive = 1
                  AND UPPER(CategoryName) LIKE UPPER('Room%')",
             new
             {
                RoomId = Admission.RoomId,
                CompanyId = companyId.Value
             });

         if (roomExists == 0)
         {
            ModelState.AddModelError(
                "Admission.RoomId",
                "Selected room is invalid or inactive.");
         }

         // The bed must be an active item in the chosen room; whether it is occupied is checked
         // later, under lock, inside the transaction.
         var bedExists = await con.ExecuteScalarAsync<int>(@"
                SELECT COUNT(1)
                FROM Items
                WHERE ItemId = @BedId
                  AND CompanyId = @CompanyId
                  AND CategoryId = @RoomId
                  AND IsActive = 1",
             new
             {
                BedId = Admission.BedId,
                RoomId = Admission.RoomId,
                CompanyId = companyId.Value
             });

         if (bedExists == 0)
         {
            ModelState.AddModelError(
                "Admission.BedId",
                "Selected bed is invalid, inactive, or does not belong to the selected room.");
         }

         // Covers every rule and lookup above; nothing has been written yet, so returning here
         // leaves no partial data.
         if (!ModelState.IsValid)
         {
            await ReloadDropdowns(companyId.Value);
            return Page();
         }

         // The occupancy checks, number allocation and both inserts share this transaction so they
         // commit or roll back together.
         using var tran = con.BeginTransaction();

         try
         {
            // UPDLOCK with HOLDLOCK keeps range locks on the matching rows until commit or
            // rollback, so two concurrent posts for the same patient cannot both read zero and
            // both insert.
            var activeAdmission = await con.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM PatientAdmissions WITH (UPDLOCK, HOLDLOCK)
                    WHERE CompanyId = @CompanyId
                      AND PatientId = @PatientId
                      AND Status IN
                          ('Admitted',
                           'ADMITTED',
                           'Active',
                           'ACTIVE')",
                new
                {
                   CompanyId = companyId.Value,
                   PatientId = Admission.PatientId
                }, tran);

            // The dropdowns are reloaded and the transaction rolled back before the page returns,
            // which frees the locks taken so far.
            if (activeAdmission > 0)
            {
               ModelState.AddModelError(
                   "Admission.PatientId",
                   "This patient already has an active admission.");

               await ReloadDropdowns(companyId.Value);

               tran.Rollback();

               return Page();
            }

            // The same locking applies to the bed, so two posts for one bed are serialised and the
            // second sees the first's admission.
            var bedOccupied = await con.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM PatientAdmissions WITH (UPDLOCK, HOLDLOCK)
                    WHERE CompanyId = @CompanyId
                      AND BedId = @BedId
                      AND Status IN
                          ('Admitted',
                           'ADMITTED',
                           'Active',
                           'ACTIVE')",
                new
                {
                   CompanyId = companyId.Value,
                   BedId = Admission.BedId
                }, tran);

            if (bedOccupied > 0)
            {
               ModelState.AddModelError(
                   "Admission.BedId",
                   "Selected bed is already occupied.");

               await ReloadDropdowns(companyId.Value);

               tran.Rollback();

               return Page();
            }

            // MAX works on the text, which orders correctly because numbers are zero-padded to six
            // digits; the lock stops a concurrent post from taking the same number before this one
            // inserts.
            var last = await con.ExecuteScalarAsync<string>(@"
                    SELECT MAX(PatientAdmissionNo)
                    FROM PatientAdmissions WITH (UPDLOCK, HOLDLOCK)
                    WHERE CompanyId = @CompanyId
                      AND PatientAdmissionNo LIKE 'ADM%'",
                new { CompanyId = companyId.Value }, tran);

            int nextNo = 1;

            // With last "ADM000041" the suffix parses to 41 and nextNo becomes 42; with no earlier
            // number, or a suffix that does not parse, nextNo stays 1.
            if (!string.IsNullOrWhiteSpace(last))
            {
               // Replace removes every "ADM" in the string, not only the prefix.
               var numberPart = last.Replace("ADM", "");

               if (int.TryParse(numberPart, out int parsed))
               {
                  nextNo = parsed + 1;
               }
            }

            string admissionNo = "ADM" + nextNo.ToString("000000");

            // Steps upward until a number unused in this company is found; if parsing fell back to
            // 1 while ADM000001 to ADM000003 exist, the loop ends at ADM000004.
            while (true)
            {
               var exists = await con.ExecuteScalarAsync<int>(@"
                SELECT COUNT(1)
                FROM PatientAdmissions
                WHERE CompanyId = @CompanyId
                  AND PatientAdmissionNo = @AdmissionNo",
                   new
                   {
                      CompanyId = companyId.Value,
                      AdmissionNo = admissionNo
                   }, tran);

               if (exists == 0)
                  break;

               nextNo++;
               admissionNo = "ADM" + nextNo.ToString("000000");
            }

            // OUTPUT INSERTED returns the new PatientAdmissionId as the scalar result, which links
            // the medical record and the invoice; CreatedAt uses the server's local SYSDATETIME.
            var patientAdmissionId = await con.ExecuteScalarAsync<long>(@"
INSERT INTO PatientAdmissions
(
    CompanyId,
    PatientAdmissionNo,
    PatientId,
    DepartmentId,
    DoctorId,
    CustomerId,
    PolicyNo,
    AttenderName,
    AttenderMobile,
    Relationship,
    AdmissionDate,
    AdmissionTime,
    AdmissionType,
    Priority,
    RoomId,
    BedId,
    ExpectedDischargeDate,
    AdmissionReason,
    InitialDiagnosis,
    Notes,
    Status,
    CreatedBy,
    CreatedAt
)
OUTPUT INSERTED.PatientAdmissionId
VALUES
(
    @CompanyId,
    @AdmissionNo,
    @PatientId,
    @DepartmentId,
    @DoctorId,
    @CustomerId,
    @PolicyNo,
    @AttenderName,
    @AttenderMobile,
    @Relationship,
    @AdmissionDate,
    @AdmissionTime,
    @AdmissionType,
    @Priority,
    @RoomId,
    @BedId,
    @ExpectedDischargeDate,
    @AdmissionReason,
    @InitialDiagnosis,
    @Notes,
    @Status,
    @CreatedBy,
    SYSDATETIME()
);
",
                new
                {
                   CompanyId = companyId.Value,
                   AdmissionNo = admissionNo,
                   PatientId = Admission.PatientId,
                   DepartmentId = Admission.DepartmentId,
                   DoctorId = Admission.DoctorId,
                   CustomerId = Admission.CustomerId,
                   PolicyNo = Admission.PolicyNo,
                   AttenderName = Admission.AttenderName,
                   AttenderMobile = Admission.AttenderMobile,
                   Relationship = Admission.Relationship,
                   AdmissionDate = Admission.AdmissionDate.Date,
                   AdmissionTime = Admission.AdmissionTime,
                   AdmissionType = Admission.AdmissionType,
                   Priority = Admission.Priority,
                   RoomId = Admission.RoomId,
                   BedId = Admission.BedId,
                   ExpectedDischargeDate = Admission.ExpectedDischargeDate,
                   AdmissionReason = Admission.AdmissionReason,
                   InitialDiagnosis = Admission.InitialDiagnosis,
                   Notes = Admission.Notes,
                   Status = "Admitted",
                   CreatedBy = userId
                }, tran);

            // The title carries the generated number, e.g. "Hospital Admission - ADM000042"; the
            // description lists number, type and priority on separate lines.
            var medicalTitle = $"Hospital Admission - {admissionNo}";

            var medicalRemarks =
                $"Admission No: {admissionNo}\n" +
                $"Admission Type: {Admission.AdmissionType}\n" +
                $"Priority: {Admission.Priority}";

            if (!string.IsNullOrWhiteSpace(Admission.AdmissionReason))
               medicalRemarks += $"\nAdmission Reason: {Admission.AdmissionReason}";

            if (!string.IsNullOrWhiteSpace(Admission.Notes))
               medicalRemarks += $"\nNotes: {Admission.Notes}";

            // The record ties to the new admission, leaves the consultation, prescription and
            // discharge ids NULL, and stamps CreatedAt with SYSUTCDATETIME.
            await con.ExecuteAsync(@"
INSERT INTO MedicalRecords
(
    CompanyId,
    PatientId,
    PatientAdmissionId,
    ConsultationId,
    PrescriptionId,
    DischargeId,
    DoctorId,
    RecordDate,
    RecordTime,
    RecordType,
    Title,
    Description,
    Diagnosis,
    Treatment,
    Advice,
    CreatedBy,
    CreatedAt
)
VALUES
(
    @CompanyId,
    @PatientId,
    @PatientAdmissionId,
    NULL,
    NULL,
    NULL,
    @DoctorId,
    @RecordDate,
    @RecordTime,
    @RecordType,
    @Title,
    @Description,
    @Diagnosis,
    NULL,
    NULL,
    @CreatedBy,
    SYSUTCDATETIME()
);
",
                new
                {
                   CompanyId = companyId.Value,
                   PatientId = Admission.PatientId,
                   PatientAdmissionId = patientAdmissionId,
                   DoctorId = Admission.DoctorId,
                   RecordDate = Admission.AdmissionDate.Date,
                   RecordTime = Admission.AdmissionTime,
                   RecordType = "Admission",
                   Title = medicalTitle,
                   Description = medicalRemarks,
                   Diagnosis = Admission.InitialDiagnosis,
                   CreatedBy = userId
                }, tran);

            // Committing before billing means nothing after this point can undo the admission or
            // its medical record.
            tran.Commit();

            // These flags and the warning decide which TempData message follows; each billing
            // outcome below sets them.
            var invoiceGenerated = false;
            var billingSkipped = false;
            string? billingWarning = null;

            try
            {
               // Billing queries run on the same open connection but without the committed
               // transaction. The customer link is read from the patient record, not from the
               // insurer chosen on the form.
               var patientCustomerId =
                   await con.ExecuteScalarAsync<long?>(@"
            SELECT CustomerId
            FROM Patients
            WHERE PatientId = @PatientId
              AND CompanyId = @CompanyId
              AND IsActive = 1
            ",
                       new
                       {
                          PatientId = Admission.PatientId,
                          CompanyId = companyId.Value
                       });

               // A patient with no linked customer gets no invoice; the admission still stands and
               // the user sees this warning.
               if (patientCustomerId == null)
               {
                  billingSkipped = true;

                  billingWarning =
                      "Admission created successfully, but invoice was not generated because the patient is not linked to a Customer.";
               }
               else
               {
                  // The billing item is the lowest-id active, undeleted item whose name is
                  // ADMISSION in any casing.
                  var admissionItem =
                      await con.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT TOP 1
                    ItemId,
                    ItemName,
                    DefaultPrice
                FROM Items
                WHERE CompanyId = @CompanyId
                  AND IsActive = 1
                  AND IsDeleted = 0
                  AND UPPER(ItemName) = 'ADMISSION'
                ORDER BY ItemId
                ",
                          new
                          {
                             CompanyId = companyId.Value
                          });

                  if (admissionItem == null)
                  {
                     billingSkipped = true;

                     billingWarning =
                         "Admission created successfully, but invoice was not generated because the 'Hospital Admission' billing item was not found.";
                  }
                  else
                  {
                     // A NULL price becomes 0, so a missing price and a zero or negative price all
                     // skip invoicing.
                     decimal admissionFee =
                         Convert.ToDecimal(admissionItem.DefaultPrice ?? 0);

                     if (admissionFee <= 0)
                     {
                        billingSkipped = true;

                        billingWarning =
                            "Admission created successfully, but invoice was not generated because the Hospital Admission item has no valid price.";
                     }
                     else
                     {
                        // PatientId is non-null here because of its Required check; the invoice is
                        // one unit at the item's default price, and a missing user id is sent as
                        // 0.
                        await _invoiceService.GenerateHealthcareInvoiceAsync(
                            companyId.Value,
                            patientId: Admission.PatientId!.Value,
                            patientAdmissionId: patientAdmissionId,
                            itemId: (long)admissionItem.ItemId,
                            quantity: 1,
                            unitPrice: admissionFee,
                            userId: userId.GetValueOrDefault()
                        );

                        invoiceGenerated = true;
                     }
                  }
               }
            }
            catch (Exception invoiceEx)
            {
               // Any exception from the billing queries or the invoice service becomes a warning
               // that includes its message, so the user is still redirected.
               billingSkipped = true;

               billingWarning =
                   "Admission was created successfully, but invoice generation failed: " +
                   invoiceEx.Message;
            }

            // Success is used when an invoice was raised; a skipped or failed invoice shows as a
            // warning, falling back to a generic text that names the admission number.
            if (invoiceGenerated)
            {
               TempData["Success"] =
                   $"Admission {admissionNo} created successfully and invoice generated.";
            }
            else if (billingSkipped)
            {
               TempData["Warning"] =
                   billingWarning ??
                   $"Admission {admissionNo} created successfully, but invoice was not generated.";
            }
            else
            {
               TempData["Success"] =
                   $"Admission {admissionNo} created successfully.";
            }
            // Redirecting after a successful post keeps a browser refresh from submitting the
            // admission again.
            return RedirectToPage("Index");
         }
         catch
         {
            // The rollback is wrapped because the transaction may already be committed or rolled
            // back when this runs; the original exception is rethrown either way.
            try { tran.Rollback(); } catch { }
            throw;
         }
      }

      /// <summary>
      /// Unlike the GET, this also loads doctors for the posted department and beds for the posted
      /// room, so the redisplayed form keeps options for those selections.
      /// </summary>
      private async Task ReloadDropdowns(long companyId)
      {
         await LoadPatients(companyId);
         await LoadCustomers(companyId);
         await LoadDepartments(companyId);
         await LoadRooms(companyId);
         await LoadDoctors(companyId, Admission.DepartmentId);
         await LoadBeds(companyId, Admission.RoomId);
      }

      /// <summary>
      /// Form fields bound on POST; the Required attributes drive the first ModelState check, and
      /// the handler adds the remaining rules.
      /// </summary>
      public class AdmissionInputModel
      {
         public string? AdmissionNo { get; set; }

         /// <summary>
         /// The id is nullable so that a form posted without a choice fails Required instead of
         /// binding as 0.
         /// </summary>
         [Required(ErrorMessage = "Patient is required.")]
         public long? PatientId { get; set; }

         [Required(ErrorMessage = "Department is required.")]
         public long? DepartmentId { get; set; }

         [Required(ErrorMessage = "Doctor is required.")]
         public long? DoctorId { get; set; }

         /// <summary>
         /// Optional; when set, the POST requires an active customer and a policy number.
         /// </summary>
         public long? CustomerId { get; set; }

         public string? PolicyNo { get; set; }

         public string? AttenderName { get; set; }

         public string? AttenderMobile { get; set; }

         public string? Relationship { get; set; }

         [Required(ErrorMessage = "Admission date is required.")]
         public DateTime AdmissionDate { get; set; }

         [Required(ErrorMessage = "Admission time is required.")]
         public TimeSpan AdmissionTime { get; set; }

         public string? AdmissionType { get; set; }

         public string? Priority { get; set; }

         /// <summary>
         /// RoomId is a Categories id and BedId an Items id in that category, matching the dropdown
         /// sources.
         /// </summary>
         [Required(ErrorMessage = "Room is required.")]
         public long? RoomId { get; set; }

         [Required(ErrorMessage = "Bed is required.")]
         public long? BedId { get; set; }

         public DateTime? ExpectedDischargeDate { get; set; }

         /// <summary>
         /// Required here and again after trimming in the POST, which also enforces 500 characters.
         /// </summary>
         [Required(ErrorMessage = "Admission reason is required.")]
         public string AdmissionReason { get; set; } = default!;

         public string? InitialDiagnosis { get; set; }

         public string? Notes { get; set; }

         /// <summary>
         /// Ignored on POST, where the handler always sets "Admitted".
         /// </summary>
         public string? Status { get; set; }
      }
   }
}
