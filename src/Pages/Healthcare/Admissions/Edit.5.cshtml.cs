/*
 * Razor page for creating and editing inpatient admissions. Both handlers and the dropdown loader
 * share one rule for hospital scoping: a PlatformAdmin sees every hospital, and any other user is
 * limited to their own. A GET loads an existing admission into Input when an id is given. A POST
 * first checks that the chosen patient, department and doctor exist within scope. It then either
 * updates the admission row or, inside one transaction, inserts the admission with its optional
 * bed occupancy, first room charge and IP queue token. On success it redirects to the index page,
 * and on failure it redisplays the form.
 */
using System.ComponentModel.DataAnnotations;
using TalriVan.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Configuration;
using Dapper;

namespace TalriVan.Pages.Healthcare.Admissions;

/// <summary>
/// Access needs the HospitalOrAdmin policy and passes through the RequireModule check for "IPD".
/// </summary>
[Authorize(Policy = "HospitalOrAdmin"), RequireModule("IPD")]
public class EditModel : PageModel
{
    private readonly DapperContext _db;
    private readonly IHmsAccountingService _acct;
    private readonly AuthService _auth;
    private readonly IConfiguration _cfg;

    public EditModel(DapperContext db, IHmsAccountingService acct, AuthService auth, IConfiguration cfg)
    { _db = db; _acct = acct; _auth = auth; _cfg = cfg; }

    private int? HospitalId => User.IsInRole("PlatformAdmin") ? null : User.GetHospitalId();
    /// <summary>
    /// On POST this reflects the bound AdmissionId, so after commit it still tells an update apart
    /// from a new admission when the success message is picked.
    /// </summary>
    public bool IsEdit => Input.AdmissionId.HasValue;

    [BindProperty] public InputModel Input { get; set; } = new();
    public List<SelectListItem> Patients { get; set; } = new();
    public List<SelectListItem> Departments { get; set; } = new();
    public List<SelectListItem> Doctors { get; set; } = new();
    public List<SelectListItem> InsuranceCompanies { get; set; } = new();
    public List<SelectListItem> PaymentModes { get; set; } = new();
    public List<SelectListItem> Wards { get; set; } = new();

    public class InputModel
    {
        public int? AdmissionId { get; set; }
        [Required] public int PatientId { get; set; }
        [Required] public int DepartmentId { get; set; }
        public int? DoctorId { get; set; }
        /// <summary>
        /// Defaults to the server's local time when the form leaves the date unset.
        /// </summary>
        public DateTime AdmissionDate { get; set; } = DateTime.Now;
        public string? ChiefComplaint { get; set; }
        public string? ProvisionalDiagnosis { get; set; }
        public string AdmissionType { get; set; } = "Normal";
        public int PaymentModeId { get; set; }
        public int? InsuranceCompanyId { get; set; }
        public string? PolicyNumber { get; set; }
        public string? PolicyHolderName { get; set; }
        /// <summary>
        /// Read only when a new admission is created; edits never load or change the bed.
        /// </summary>
        public int? SelectedBedId { get; set; }
        public string? AdmissionNotes { get; set; }
    }

    public async Task OnGetAsync(int? id)
    {
        // Lists are loaded before the record so the form can render even when the id matches
        // nothing.
        await LoadDropdownsAsync();

        if (id.HasValue)
        {
            // The hospital filter makes an admission from another hospital look the same as a
            // missing one, so Input stays at its defaults and the page behaves as a create.
            var r = await _db.CreateConnection().QueryFirstOrDefaultAsync(@"SELECT * FROM dbo.Admissions WHERE Id=@id AND (@hid IS NULL OR HospitalId=@hid)", new { id, hid = HospitalId });
            if (r != null)
            {
                Input = new InputModel
                {
                    AdmissionId = (int)r.Id,
                    PatientId = (int)r.PatientId,
                    DepartmentId = (int)r.DepartmentId,
                    DoctorId = (int?)(r.DoctorId),
                    AdmissionDate = (DateTime)r.AdmissionDate,
                    ChiefComplaint = (string?)(r.ChiefComplaint),
                    ProvisionalDiagnosis = (string?)(r.ProvisionalDiagnosis),
                    AdmissionType = (string)r.AdmissionType,
                    PaymentModeId = (int)r.PaymentModeId,
                    InsuranceCompanyId = (int?)(r.InsuranceCompanyId),
                    PolicyNumber = (string?)(r.PolicyNumber),
                    PolicyHolderName = (string?)(r.PolicyHolderName),
                    AdmissionNotes = (string?)(r.AdmissionNotes),
                };
            }
        }
        else
        {
            // Pre-select a ward from query
            var wardId = Request.Query["wardId"].FirstOrDefault();
            // The ward is passed to the view through ViewData only in create mode; an edit ignores
            // wardId.
            if (!string.IsNullOrEmpty(wardId)) ViewData["PreselectedWard"] = wardId;
        }
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // The select lists are not posted back, so every path that returns Page() must reload them
        // first.
        if (!ModelState.IsValid) { await LoadDropdownsAsync(); return Page(); }

        // Writes need a concrete hospital. When HospitalId is null (PlatformAdmin), the current
        // user's HospitalId from AuthService is used instead, and it may also be null.
        var hid = HospitalId ?? _auth.GetCurrentUser(HttpContext)?.HospitalId;
        using var conn = _db.CreateConnection();
        conn.Open();

        // Returns 1 only when the patient and department both exist in scope, and the doctor is
        // either omitted or also in scope. With a null HospitalId, an id from any hospital passes.
        var refsInScope = await conn.ExecuteScalarAsync<int>(@"SELECT CASE WHEN
                EXISTS (SELECT 1 FROM dbo.Patients WHERE Id=@pid AND (@hid IS NULL OR HospitalId=@hid))
                AND EXISTS (SELECT 1 FROM dbo.Departments WHERE Id=@did AND (@hid IS NULL OR HospitalId=@hid))
                AND (@doc IS NULL OR EXISTS (SELECT 1 FROM dbo.Doctors WHERE Id=@doc AND (@hid IS NULL OR HospitalId=@hid)))
            THEN 1 ELSE 0 END",
            new { pid = Input.PatientId, did = Input.DepartmentId, doc = Input.DoctorId, hid = HospitalId });
        if (refsInScope == 0)
        {
            ModelState.AddModelError(string.Empty, "The selected patient, department or doctor was not found.");
            await LoadDropdownsAsync();
            return Page();
        }

        // The transaction starts after the scope check, so that check runs outside it. Every later
        // command passes tx so all writes commit or roll back together.
        using var tx = conn.BeginTransaction();
        try
        {
            if (Input.AdmissionId.HasValue)
            {
                await conn.ExecuteAsync(@"UPDATE dbo.Admissions SET PatientId=@pid, DepartmentId=@did, DoctorId=@doc, AdmissionDate=@dt,
                    ChiefComplaint=@cc, ProvisionalDiagnosis=@pd, AdmissionType=@at, PaymentModeId=@pm, InsuranceCompanyId=@ici,
                    PolicyNumber=@pno, PolicyHolderName=@ph, AdmissionNotes=@an WHERE Id=@id AND (@hid IS NULL OR HospitalId=@hid)",
                    new { id = Input.AdmissionId.Value, pid = Input.PatientId, did = Input.DepartmentId, doc = Input.DoctorId,
                        dt = Input.AdmissionDate, cc = Input.ChiefComplaint, pd = Input.ProvisionalDiagnosis,
                        at = Input.AdmissionType, pm = Input.PaymentModeId, ici = Input.InsuranceCompanyId,
                        pno = Input.PolicyNumber, ph = Input.PolicyHolderName, an = Input.AdmissionNotes, hid = HospitalId }, tx);
            }
            else
            {
                // A missing setting row gives null, which counts as disabled.
                var epcRaw = await conn.QueryFirstOrDefaultAsync<string>(
                    @"SELECT SettingValue FROM dbo.GeneralSettings WHERE HospitalId=@h AND SettingKey='EnablePatientCategory'",
                    new { h = hid }, tx);
                // Only "true" in any letter case or "1" enables the category; for example, "TRUE"
                // enables it and "yes" does not.
                var epc = string.Equals(epcRaw, "true", StringComparison.OrdinalIgnoreCase) || epcRaw == "1";
                var patientCategory = epc ? await conn.QueryFirstOrDefaultAsync<string>(
                    @"SELECT PatientCategory FROM dbo.Patients WHERE Id=@id", new { id = Input.PatientId }, tx) : null;

                // OUTPUT INSERTED.Id returns the new key. The bed update, occupancy row, room
                // charge and queue token all link to it.
                var admissionId = await conn.QuerySingleAsync<int>(@"
                    INSERT INTO dbo.Admissions (PatientId, DepartmentId, DoctorId, AdmissionDate, ChiefComplaint, ProvisionalDiagnosis,
                        AdmissionType, PaymentModeId, InsuranceCompanyId, PolicyNumber, PolicyHolderName, AdmissionNotes, PatientCategory, HospitalId, CreatedBy)
                    OUTPUT INSERTED.Id
                    VALUES (@pid, @did, @doc, @dt, @cc, @pd, @at, @pm, @ici, @pno, @ph, @an, @pc, @h, @cb)",
                    new { pid = Input.PatientId, did = Input.DepartmentId, doc = Input.DoctorId, dt = Input.AdmissionDate,
                        cc = Input.ChiefComplaint, pd = Input.ProvisionalDiagnosis, at = Input.AdmissionType,
                        pm = Input.PaymentModeId, ici = Input.InsuranceCompanyId, pno = Input.PolicyNumber, ph = Input.PolicyHolderName,
                        an = Input.AdmissionNotes, pc = patientCategory, h = hid, cb = User.GetUserId() }, tx);

                if (Input.SelectedBedId.HasValue)
                {
                    // The bed is accepted only if it is still 'Available' and its ward is in
                    // scope. The check is read within the transaction just before the bed is
                    // claimed.
                    var bed = await conn.QueryFirstOrDefaultAsync(@"SELECT wb.WardId, wb.RoomNumber, w.DailyRate, w.GstPercent FROM dbo.WardBeds wb
                        JOIN dbo.Wards w ON wb.WardId=w.Id WHERE wb.Id=@bid AND wb.BedStatus='Available' AND (@scope IS NULL OR w.HospitalId=@scope)",
                        new { bid = Input.SelectedBedId.Value, scope = HospitalId }, tx);
                    // When no matching bed is found, the admission is still saved without a bed,
                    // and the user gets no error.
                    if (bed != null)
                    {
                        await conn.ExecuteAsync("UPDATE dbo.WardBeds SET BedStatus='Occupied', AdmissionId=@aid WHERE Id=@bid",
                            new { aid = admissionId, bid = Input.SelectedBedId.Value }, tx);
                        // PaidBy holds the insurance company id as text only when PaymentModeId is
                        // above 1 and a company is chosen; otherwise it is "Self".
                        var paidBy = Input.PaymentModeId > 1 && Input.InsuranceCompanyId.HasValue
                            ? Input.InsuranceCompanyId.Value.ToString() : "Self";
                        // CorporateName gets the insurance company id as text whenever one is set,
                        // whatever the payment mode. Occupancy starts at the admission date.
                        await conn.ExecuteAsync(@"INSERT INTO dbo.BedOccupancy (BedId, AdmissionId, OccupiedFrom, WardId, HospitalId, PaidBy, GstPercent, CorporateName, PolicyNumber)
                            VALUES (@bid, @aid, @from, @wid, @h, @pb, @gst, @corp, @pno)",
                            new { bid = Input.SelectedBedId.Value, aid = admissionId, from = Input.AdmissionDate,
                                wid = (int)bed.WardId, h = hid, pb = paidBy, gst = (decimal?)bed.GstPercent,
                                corp = Input.InsuranceCompanyId?.ToString(), pno = Input.PolicyNumber }, tx);
                        // Books one day of room charge at admission. For example, DailyRate 2000
                        // and GstPercent 12 give GSTAmount 2000*12/100 = 240 and TotalAmount
                        // 2000*(1+0.12) = 2240.
                        await conn.ExecuteAsync(@"INSERT INTO dbo.IPTransactions (AdmissionId, TransactionDate, ItemType, ItemDescription, Quantity, Rate, Amount, GSTPercent, GSTAmount, TotalAmount, BilledBy, HospitalId)
                            VALUES (@aid, @dt, 'Room', @desc, 1, @rate, @amt, @gst, @gstAmt, @total, @u, @h)",
                            new { aid = admissionId, dt = Input.AdmissionDate, desc = $"Room - {bed.RoomNumber}",
                                rate = (decimal)bed.DailyRate, amt = (decimal)bed.DailyRate,
                                gst = (decimal?)bed.GstPercent, gstAmt = (decimal)bed.GstPercent * (decimal)bed.DailyRate / 100m,
                                total = (decimal)bed.DailyRate * (1 + (decimal)bed.GstPercent / 100m), u = User.GetUserId(), h = hid }, tx);
                    }
                }

                // Every new admission gets a 'Waiting' IP token. Its date comes from the
                // database's UTC date, not from AdmissionDate.
                await conn.ExecuteAsync(@"INSERT INTO dbo.QueueTokens (PatientId, AdmissionId, DepartmentId, TokenDate, TokenType, Status, HospitalId, CreatedBy)
                    VALUES (@pid, @aid, @did, CAST(SYSUTCDATETIME() AS date), 'IP', 'Waiting', @h, @cb)",
                    new { pid = Input.PatientId, aid = admissionId, did = Input.DepartmentId, h = hid, cb = User.GetUserId() }, tx);
            }

            // Nothing written above persists until this commit.
            tx.Commit();
        }
        catch (Exception ex)
        {
            // Rollback undoes the partial admission, bed claim and charges. Only the exception
            // message reaches the user, and the form is shown again with its lists reloaded.
            tx.Rollback();
            TempData["ErrorMessage"] = $"Error: {ex.Message}";
            await LoadDropdownsAsync();
            return Page();
        }

        TempData["SuccessMessage"] = IsEdit ? "Admission updated" : "Patient admitted successfully";
        // Redirecting after a successful POST means a browser refresh does not submit the form
        // again.
        return RedirectToPage("./Index");
    }

    private async Task LoadDropdownsAsync()
    {
        // Every list uses the same scope as the reads: the user's own hospital, or all hospitals
        // for a PlatformAdmin.
        var hid = HospitalId;
        var conn = _db.CreateConnection();
        // Patients are listed newest registration first and labelled with their PatientId code and
        // full name; the option value is the row Id.
        Patients = (await conn.QueryAsync(@"SELECT Id, PatientId, FirstName + ' ' + LastName AS Name FROM dbo.Patients WHERE (@hid IS NULL OR HospitalId=@hid) ORDER BY RegistrationDate DESC",
            new { hid })).Select(x => new SelectListItem(x.PatientId + " - " + x.Name, x.Id.ToString())).ToList();
        // Departments, doctors, insurance companies and payment modes list active rows only, while
        // wards list every row.
        Departments = (await conn.QueryAsync(@"SELECT Id, Name FROM dbo.Departments WHERE (@hid IS NULL OR HospitalId=@hid) AND IsActive=1",
            new { hid })).Select(x => new SelectListItem(x.Name, x.Id.ToString())).ToList();
        Doctors = (await conn.QueryAsync(@"SELECT Id, Name FROM dbo.Doctors WHERE (@hid IS NULL OR HospitalId=@hid) AND IsActive=1",
            new { hid })).Select(x => new SelectListItem(x.Name, x.Id.ToString())).ToList();
        // The label appends " — SchemeName" only when a scheme is present, for example "Acme —
        // Gold" or just "Acme".
        InsuranceCompanies = (await conn.QueryAsync(@"SELECT Id, Name, SchemeName FROM dbo.InsuranceCompanies WHERE (@hid IS NULL OR HospitalId=@hid) AND IsActive=1",
            new { hid })).Select(x => new SelectListItem($"{x.Name}{(string.IsNullOrEmpty((string)x.SchemeName) ? "" : " — " + x.SchemeName)}", x.Id.ToString())).ToList();
        PaymentModes = (await conn.QueryAsync(@"SELECT Id, Name FROM dbo.PaymentModes WHERE (@hid IS NULL OR HospitalId=@hid) AND IsActive=1",
            new { hid })).Select(x => new SelectListItem((string)x.Name, x.Id.ToString())).ToList();
        Wards = (await conn.QueryAsync(@"SELECT Id, Name FROM dbo.Wards WHERE (@hid IS NULL OR HospitalId=@hid)",
            new { hid })).Select(x => new SelectListItem((string)x.Name, x.Id.ToString())).ToList();
    }
}
