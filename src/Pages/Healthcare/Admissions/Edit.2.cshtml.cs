/*
 * Edits a hospital admission. GET loads the admission by id, or throws if none is found, and fills
 * the dropdown lists for patient, customer, department, doctor, room and bed. POST saves the
 * posted admission and its diagnoses in one SQL transaction and then redirects to the list page.
 * Only Admission and Diagnoses are bound from the form, so loadLists must rebuild the lists
 * whenever the page is shown again.
 */
using Dapper;
using TalriVan.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TalriVan.Pages.Healthcare.Admissions
{
    [Authorize]
    public partial class EditModel : PageModel
    {


        /// <summary>
        /// Builds a dropdown entry from a FieldValue, with FieldValueId as the value and LinkValue
        /// as the shown text.
        /// </summary>
        private static LinkItem toLinkItem(FieldValue value)
        {
            return new LinkItem
            {
                Value = value.FieldValueId,
                Text = value.LinkValue
            };
        }
        [BindProperty]
        public AdmissionInputModel Admission { get; set; } = new();

        [BindProperty]
        public List<AdmissionDiagnosisInputModel> Diagnoses { get; set; } = new();
        /// <summary>
        /// These lists carry no BindProperty, so on a POST they stay empty until loadLists fills
        /// them.
        /// </summary>
        public List<LinkItem> Patients { get; set; } = new();

        public List<LinkItem> Customers { get; set; } = new();

        public List<LinkItem> Departments { get; set; } = new();

        public List<LinkItem> Doctors { get; set; } = new();

        public List<LinkItem> Rooms { get; set; } = new();

        public List<LinkItem> Beds { get; set; } = new();

        public void OnGet(long id)
        {
            string connectionString = DbContext.GetConnectionString();
            AppUtility utility = new AppUtility(connectionString);

            // A missing admission throws instead of showing an empty form.
            Admission = utility.GetAdmissionById(id)
                ?? throw new Exception("Admission not found.");

            // Must run after Admission is set, because loadLists reads its ids.
            loadLists(connectionString);
        }

        private void loadLists(string connectionString)
        {

            Patients = getItemsById(Admission.PatientId);

            // A null CustomerId is passed as 0.
            Customers = getItemsById(
                Admission.CustomerId ?? 0);

            Departments = getItemsById(
                Admission.DepartmentId);
            long departmentId = 0;

            using (var conn = new Microsoft.Data.SqlClient.SqlConnection(connectionString))
            {
                conn.Open();

                // QueryFirstOrDefault<long> gives 0 when no doctor row matches, so the doctor and
                // room lists are then read for department 0.
                departmentId =
                    conn.QueryFirstOrDefault<long>(@"
            SELECT DepartmentId
            FROM Doctors
            WHERE DoctorId = @DoctorId",
                        new { DoctorId = Admission.DoctorId });
            }

            DoctorViewModel model = DbContext
                .Read<DoctorViewModel>(departmentId);

            Doctors =
             model != null && model.Doctors != null
                 ? model.Doctors.Select(toLinkItem).ToList()
                 : new List<LinkItem>();

            // Rooms are keyed by the same department as the doctors, cast to int for this read.
            RoomsViewModel lModel =
                DbContext.Read<RoomsViewModel>((int)departmentId);

            Rooms =
                lModel != null && lModel.Rooms != null
                    ? lModel.Rooms
                        .Select(toLinkItem)
                        .ToList()
                    : new List<LinkItem>();
            // Beds follow the admission's saved room, and a null RoomId is read as 0.
            BedsViewModel bModel =
      DbContext.Read<BedsViewModel>(Admission.RoomId ?? 0);

            Beds =
                bModel != null && bModel.Beds != null
                    ? bModel.Beds
                        .Select(toLinkItem)
                        .ToList()
                    : new List<LinkItem>();
        }

        public IActionResult OnPost()
        {
            // On invalid input the form is shown again, so the lists are reloaded first because
            // they were not posted back.
            if (!ModelState.IsValid)
            {
                loadLists(DbContext.GetConnectionString());
                return Page();
            }

            string connectionString =
                DbContext.GetConnectionString();

            using (var conn =
                new Microsoft.Data.SqlClient.SqlConnection(connectionString))
            {
                conn.Open();

                using (var transaction =
                    conn.BeginTransaction())
                {
                    try
                    {
                        // The admission and its diagnoses share one connection and transaction, so
                        // they are saved together or not at all.
                        AppUtility.UpdateAdmission(
                            conn,
                            transaction,
                            Admission,
                            Diagnoses);

                        transaction.Commit();
                    }
                    catch
                    {
                        // Rolls back any partial writes, then rethrows the original exception.
                        transaction.Rollback();
                        throw;
                    }
                }
            }

            return RedirectToPage(
                "/Healthcare/Admissions/List");
        }
    }
}
