/*
 * Razor page model for booking a healthcare appointment, with every query scoped to the
 * organisation id held in session (0 when absent). A GET fills three dropdown lists: departments,
 * doctors and patients. A POST stamps the bound appointment with financial year, owner,
 * organisation and referrer values from session, then saves it through one stored-procedure call
 * inside a transaction and redirects on success. Two named GET handlers return JSON: one patient's
 * contact details, and the doctors of one department. Each path that redisplays the page reloads
 * all three lists first, because they are not posted back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

using TalriVan.Models.Healthcare;

using ClosedXML.Excel;
using Dapper;

using Microsoft.EntityFrameworkCore.Storage;
using System.Runtime;

using CommonExtensions = TalriVan.Facility.Extensions.CommonFunction;
namespace TalriVan.Pages.Healthcare.Patients.Appointments
{
    /// <summary>
    /// Each handler opens its own short-lived SqlConnection from the shared connection string, so
    /// no connection state is kept between requests.
    /// </summary>
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Built by LoadDepartments on each request that renders the page; not model-bound, so a
        /// POST arrives with it empty.
        /// </summary>
        public List<SelectListItem> Departments { get; set; } = new();

        public List<SelectListItem> Doctors { get; set; } = new();

        public List<SelectListItem> Patients { get; set; } = new();

        /// <summary>
        /// Filled from the form on POST only, because BindProperty does not bind GET requests
        /// unless SupportsGet is set.
        /// </summary>
        [BindProperty]
        public CIMSAppointment Appointment { get; set; } = new();

        public string? ErrorMessage { get; set; }

        public string? SuccessMessage { get; set; }

        public async Task OnGetAsync()
        {
            var OrgId = HttpContext.Session.GetInt32("OrgId") ?? 0;
            // Copies the organisation id into a second session key, so a missing OrgId is stored
            // there as 0 too.
            HttpContext.Session.SetInt32("BOrgId", OrgId);

            // Only the form's initial value; OnPostAsync sends "Scheduled" to the procedure
            // whatever status is posted.
            Appointment.Status = "Scheduled";

            await LoadDepartments(OrgId);
            await LoadDoctors(OrgId);
            await LoadPatients(OrgId);
        }

        public async Task<IActionResult> OnPostAsync()
        {
            var OrgId = HttpContext.Session.GetInt32("OrgId") ?? 0;
            var OwnerId = HttpContext.Session.GetInt32("OwnerSeqNo") ?? 0;

            // The owner name from session is saved as the appointment's M_ReferBy.
            var Mode = HttpContext.Session.GetString("OwnerName");

            // int.Parse runs outside the try block below, so a non-numeric year string throws out
            // of the handler instead of showing ErrorMessage.
            Appointment.F_YearId =
                int.Parse(
                    CommonExtensions.GetFinancialYear(
                        DateTime.Today));

            Appointment.F_OwnerId = OwnerId;

            Appointment.F_OrgId = OrgId;

            Appointment.M_ReferBy = Mode;

            // ModelState is computed during binding, before this handler runs, so the
            // session-derived values assigned above do not change whether it is valid.
            if (!ModelState.IsValid)
            {
                ErrorMessage = "Please fill all required fields.";

                await LoadDepartments(OrgId);
                await LoadDoctors(OrgId);
                await LoadPatients(OrgId);

                return Page();
            }

            try
            {
                CommonExtensions.ResetSqlReturnValue();
                await using var SqlConn = new SqlConnection(CommonExtensions.CS);

                await SqlConn.OpenAsync();

                // If ExecuteAsync throws, the transaction is disposed uncommitted and rolled back
                // before the catch block runs.
                await using var transaction = await SqlConn.BeginTransactionAsync();
                var parameters = new DynamicParameters();

                parameters.Add("@F_IpBilling", 0);
                parameters.Add("@T_Appointment", Appointment.F_Id);
                parameters.Add("@F_YearId", Appointment.F_YearId);
                parameters.Add("@F_OrgId", Appointment.F_OrgId);
                parameters.Add("@F_OwnerId", Appointment.F_OwnerId);
                parameters.Add("@T_InvoiceDetails", 0);
                parameters.Add("@F_IpOpType", 0);
                parameters.Add("@F_IpOpId",0);
                parameters.Add("@AppointmentNo", Appointment.AppointmentNo);

                // An unset date (DateTime.MinValue, year 1) is replaced with today's date at
                // midnight.
                parameters.Add("@AppointmentDate", Appointment.AppointmentDate == default? DateTime.Today: Appointment.AppointmentDate);

                parameters.Add("@PatientId",  Appointment.PatientId);
                parameters.Add("@DepartmentId", Appointment.DepartmentId);
                parameters.Add("@DoctorId", Appointment.DoctorId);
                parameters.Add("@AppointmentTime", Appointment.AppointmentTime);
                parameters.Add("@AppointmentType", Appointment.AppointmentType);
                parameters.Add("@VisitType", Appointment.VisitType);
                parameters.Add("@Reason", Appointment.Reason);
                parameters.Add("@Symptoms", Appointment.Symptoms);
                parameters.Add("@Notes", Appointment.Notes);
                // The status is fixed here, not read from the bound Appointment.Status.
                parameters.Add("@AppointmentStatus", "Scheduled");
                parameters.Add("@M_ReferBy", Appointment.M_ReferBy);

                parameters.Add("@F_Status", 1);
                parameters.Add("@F_CreatedBy", OwnerId);
                // Creation and modification times both come from separate DateTime.Now calls in
                // the same request. F_ModifyBy is 0, so a new row has no modifier.
                parameters.Add("@F_CreatedDate", DateTime.Now);
                parameters.Add("@F_ModifyBy", 0);
                parameters.Add("@F_ModifyDate", DateTime.Now);
                parameters.Add("@F_DelStatus", 0);

                parameters.Add("@RETURN_VALUE", 0, direction: System.Data.ParameterDirection.Output);

                await SqlConn.ExecuteAsync("Pro_CIMS_Appointment", parameters, transaction, commandType: System.Data.CommandType.StoredProcedure);
                await transaction.CommitAsync();
                SuccessMessage = "Appointment saved successfully.";
                    // Post-redirect-get: a refresh after success does not resubmit the form. The
                    // generic /Redirect page receives module, target and Status=S.
                    return Redirect(
                $"/Redirect?ModuleName=Healthcare&RedirectTo=Patient/Appointments&Status=S");


            }
            catch (Exception ex)
            {
                // Falls through here on a connection, procedure or commit failure. The exception
                // text is shown on the redisplayed page with the lists reloaded.
                ErrorMessage = "Error saving appointment: " + ex.Message;

                await LoadDepartments(OrgId);
                await LoadDoctors(OrgId);
                await LoadPatients(OrgId);

                return Page();
            }
        }

        /// <summary>
        /// Named handler reached with handler=Patient. It matches only a non-deleted patient of the
        /// session's organisation, so an id from another organisation gets 404 rather than data.
        /// </summary>
        public async Task<IActionResult> OnGetPatientAsync(int patientId)
        {
            var OrgId = HttpContext.Session.GetInt32("OrgId") ?? 0;

            var parameters = new
            {
                F_Id = patientId,
                F_OrgId = OrgId
            };

            await using var conn = new SqlConnection(CommonExtensions.CS);

            var patient = await conn.QueryFirstOrDefaultAsync<dynamic>(@"
            SELECT
                 F_Gender AS Gender
                ,F_DOB AS DOB
                ,F_MobileNo AS MobileNo
                ,M_PhoneCode AS PhoneCode

            FROM T_CIMS_Patient

            WHERE F_Id=@F_Id
                AND F_OrgId=@F_OrgId
                AND F_DelStatus=0
        ", parameters);

            if(patient==null)
            {
                return NotFound();
            }


            // A null DOB stays null through the null-conditional call. A present one becomes e.g.
            // "1990-04-07", the format an HTML date input accepts.
            return new JsonResult(new
            {
                gender=patient.Gender,

                dob=patient.DOB?.ToString(
                        "yyyy-MM-dd"
                    ),

                phoneCode=patient.PhoneCode,

                mobile=patient.MobileNo
            });
        }

        /// <summary>
        /// Named handler reached with handler=Doctors. ISNULL lets rows with a null delete flag or
        /// null status count as live and active, so this list can include doctors that LoadDoctors'
        /// exact comparisons leave out. No match returns an empty JSON array.
        /// </summary>
        public async Task<IActionResult> OnGetDoctorsAsync(int departmentId)
        {
            var OrgId = HttpContext.Session
                            .GetInt32("OrgId") ?? 0;

            await using var conn =
                new SqlConnection(CommonExtensions.CS);

            var doctors = await conn.QueryAsync<dynamic>(@"
        SELECT
             F_Id AS DoctorId
            ,M_DocName AS DoctorName

        FROM M_CIMS_Doctor

        WHERE F_OrgId=@F_OrgId
          AND M_DepartmentId=@DepartmentId
          AND ISNULL(F_DelStatus,0)=0
          AND ISNULL(F_Status,1)=1

        ORDER BY M_DocName
    ",
            new
            {
                F_OrgId = OrgId,
                DepartmentId = departmentId
            });

            // Rows are serialised with the SQL aliases as property names, DoctorId and DoctorName.
            return new JsonResult(doctors);
        }       

        /// <summary>
        /// Replaces Departments with active, non-deleted departments of the organisation, ordered
        /// by name. Each option's value is the department id as text.
        /// </summary>
        private async Task LoadDepartments(int OrgId)
        {
            await using var conn = new SqlConnection(CommonExtensions.CS);

            var departments = await conn.QueryAsync<dynamic>(@"
                SELECT
                     F_Id
                    ,M_Department

                FROM M_CIMS_Department

                WHERE F_OrgId=@F_OrgId
                    AND F_DelStatus=0
                    AND F_Status=1

                ORDER BY M_Department
            ", new { F_OrgId = OrgId });

            Departments = departments
                .Select(x => new SelectListItem
                {
                    Value = x.F_Id.ToString(),
                    Text = x.M_Department
                })
                .ToList();
        }

        /// <summary>
        /// Loads every active doctor of the organisation, not filtered by department.
        /// </summary>
        private async Task LoadDoctors(int OrgId)
        {
            await using var conn = new SqlConnection(CommonExtensions.CS);

            var doctors = await conn.QueryAsync<dynamic>(@"
                SELECT
                     F_Id
                    ,M_DocName

                FROM M_CIMS_Doctor

                WHERE F_OrgId=@F_OrgId
                    AND F_DelStatus=0
                    AND F_Status=1

                ORDER BY M_DocName
            ", new { F_OrgId = OrgId });

            Doctors = doctors
                .Select(x => new SelectListItem
                {
                    Value = x.F_Id.ToString(),
                    Text = x.M_DocName
                })
                .ToList();
        }

        /// <summary>
        /// Each label is prefix, "-", patient number, " - ", display name. Prefix "UH", number 15
        /// and display name D give "UH-15 - D". A null prefix leaves a leading "-".
        /// </summary>
        private async Task LoadPatients(int OrgId)
        {
            await using var conn = new SqlConnection(CommonExtensions.CS);

            var patients = await conn.QueryAsync<dynamic>(@"
                SELECT
                     F_Id
                    ,((ISNULL(P.M_UHIDPrefix,'') +'-')) 
                    + CAST(ISNULL(P.F_PatientNo, '') AS NVARCHAR) + ' - ' +  ISNULL(P.M_DisplayName,'') AS M_PatientName
                
                FROM T_CIMS_Patient P 
                
                   
                WHERE F_OrgId=@F_OrgId
                    AND F_DelStatus=0
                    AND F_Status=1

                ORDER BY M_PatientName
            ", new { F_OrgId = OrgId });

            // The options are ordered by the full composed label, so they sort as text by prefix
            // first, not by number or name.
            Patients = patients
                .Select(x => new SelectListItem
                {
                    Value = x.F_Id.ToString(),
                    Text = x.M_PatientName
                })
                .ToList();
        }
    }
}
