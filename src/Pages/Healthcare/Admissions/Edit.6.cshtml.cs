/*
 * Loads one admission row by id into the page's bound properties, lets the form edit them, and
 * writes every field back to the same row. The GET handler copies the row's columns onto the
 * properties and fills the source and type lists used by the form. The POST handler checks
 * validation, then runs one UPDATE stamped with the server's UTC time and the current user, and
 * redirects to the admission list. Both handlers pass InstanceCode to the connection factory and
 * the repository.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Healthcare.Admissions;

[Authorize]
public class EditModel : PageModel
{
    private readonly SqlConnectionFactory _db;
    public EditModel(SqlConnectionFactory db) => _db = db;

    /// <summary>
    /// This is a plain field, not a bound property, so posted form values never change it. It keeps
    /// its initial value unless code assigns it.
    /// </summary>
    public string InstanceCode = "";

    /// <summary>
    /// There is no Required rule on this value. If no row has this id, the UPDATE changes nothing
    /// and the redirect still happens.
    /// </summary>
    [BindProperty] public int AdmissionId { get; set; }

    [BindProperty, Required(ErrorMessage = "Select a patient")]
    public int? PatientId { get; set; }

    [BindProperty, Required(ErrorMessage = "Select a doctor")]
    public int? DoctorId { get; set; }

    [BindProperty]
    public int? RoomId { get; set; }

    [BindProperty]
    public int? BedId { get; set; }

    [BindProperty]
    public int? NewAdmissionSourceId { get; set; }

    [BindProperty, Required(ErrorMessage = "Select admission type")]
    public int? AdmissionTypeId { get; set; }

    [BindProperty, Required(ErrorMessage = "Provide chief complaint")]
    public string ChiefComplaint { get; set; } = "";

    [BindProperty]
    public string? ClinicalNotes { get; set; }

    [BindProperty]
    public string? AdmissionNotes { get; set; }

    [BindProperty]
    public bool IsAutoRevival { get; set; }

    [BindProperty]
    public bool IsAdmitted { get; set; }

    [BindProperty]
    public DateTime? AdmissionDate { get; set; }

    /// <summary>
    /// These lists are not bound, so they are empty on a post until reloaded. That is why the
    /// invalid-post branch fetches them again before re-rendering.
    /// </summary>
    public List<AdmissionSourceModel> AdmissionSources { get; set; } = new();
    public List<AdmissionTypeModel> AdmissionTypes { get; set; } = new();

    public async Task OnGetAsync(int id)
    {
        using var conn = await _db.CreateOpenConnectionAsync(InstanceCode);
        
        var a = await conn.QueryFirstOrDefaultAsync<dynamic>(
            "SELECT * FROM dbo.Admissions WHERE AdmissionId = @Id", new { Id = id });

        // If no row matches, the properties keep their defaults and the form renders empty.
        if (a != null)
        {
            AdmissionId = id;
            PatientId = a.PatientId;
            DoctorId = a.DoctorId;
            RoomId = a.RoomId;
            BedId = a.BedId;
            NewAdmissionSourceId = a.NewAdmissionSourceId;
            AdmissionTypeId = a.AdmissionTypeId;
            ChiefComplaint = a.ChiefComplaint;
            ClinicalNotes = a.ClinicalNotes;
            AdmissionNotes = a.AdmissionNotes;
            // A database NULL arrives as a null object, and Convert.ToBoolean turns that into
            // false.
            IsAutoRevival = Convert.ToBoolean((object)a.IsAutoRevival);
            IsAdmitted = Convert.ToBoolean((object)a.IsAdmitted);
            // The null check keeps a missing date as null. Convert.ToDateTime would turn null into
            // DateTime.MinValue.
            AdmissionDate = (object)a.AdmissionDate is null ? (DateTime?)null : Convert.ToDateTime((object)a.AdmissionDate);
        }

        var repo = new AdmissionRepository(_db);
        AdmissionSources = (await repo.GetAdmissionSourcesAsync(InstanceCode)).ToList();
        AdmissionTypes = (await repo.GetAdmissionTypesAsync(InstanceCode)).ToList();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // The Required rules on the nullable ints fail when the field is left empty.
        if (!ModelState.IsValid)
        {
            var repo = new AdmissionRepository(_db);
            AdmissionSources = (await repo.GetAdmissionSourcesAsync(InstanceCode)).ToList();
            AdmissionTypes = (await repo.GetAdmissionTypesAsync(InstanceCode)).ToList();
            return Page();
        }

        using var conn = await _db.CreateOpenConnectionAsync(InstanceCode);
        // The name falls back to "System" when the identity has no name.
        var currentUser = User.Identity?.Name ?? "System";

        // Every column is overwritten from the posted values. A field the form does not post is
        // therefore written as null or false.
        await conn.ExecuteAsync(
            @"UPDATE dbo.Admissions
              SET PatientId = @PatientId, DoctorId = @DoctorId, RoomId = @RoomId, BedId = @BedId,
                  NewAdmissionSourceId = @NewAdmissionSourceId, AdmissionTypeId = @AdmissionTypeId,
                  ChiefComplaint = @ChiefComplaint, ClinicalNotes = @ClinicalNotes, AdmissionNotes = @AdmissionNotes,
                  IsAutoRevival = @IsAutoRevival, IsAdmitted = @IsAdmitted, AdmissionDate = @AdmissionDate,
                  LastModifiedDate = SYSUTCDATETIME(), LastModifiedBy = @LastModifiedBy
              WHERE AdmissionId = @AdmissionId",
            new
            {
                AdmissionId, PatientId, DoctorId, RoomId, BedId, NewAdmissionSourceId, AdmissionTypeId,
                ChiefComplaint, ClinicalNotes, AdmissionNotes, IsAutoRevival, IsAdmitted, AdmissionDate,
                LastModifiedBy = currentUser
            });

        return RedirectToPage("/Healthcare/AdmissionList/Index");
    }
}
