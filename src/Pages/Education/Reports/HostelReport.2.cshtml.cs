/*
 * Builds a filterable hostel-assignment report. On each GET, query-string values bind into the
 * filter properties, LoadFilters fills the dropdown lists, and BuildReport composes one EF Core
 * query over assignments joined to their student, building, floor and room. That one filtered
 * query feeds every summary count and sum and the row projection, so the summary figures describe
 * exactly the rows shown. Each count, sum and list runs as its own database query. BuildReport
 * reads none of the dropdown lists, so it does not depend on LoadFilters running first.
 */
using TalriVan.Models.Education;
using TalriVan.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Pages.Education.Reports;

public class HostelReportModel : PageModel
{
    private readonly advdbContext _context;

    public HostelReportModel(advdbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Bound from the query string on GET. This is compared with StudentProfile.CustomerId, not
    /// StudentProfileId, which matches the customer ids used as values in the Students list.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public long? StudentId { get; set; }

    [BindProperty(SupportsGet = true)]
    public long? BuildingCustomerId { get; set; }

    [BindProperty(SupportsGet = true)]
    public long? FloorCustomerId { get; set; }

    [BindProperty(SupportsGet = true)]
    public long? RoomItemId { get; set; }

    /// <summary>
    /// An empty or whitespace value applies no status filter; any other value must equal the stored
    /// status exactly.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Status { get; set; }

    /// <summary>
    /// Keeps assignments whose EffectiveFrom is on or after this value.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public DateTime? FromDate { get; set; }

    /// <summary>
    /// Keeps assignments whose EffectiveTo is on or before this value, so open-ended assignments
    /// with no EffectiveTo drop out while this is set.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public DateTime? ToDate { get; set; }

    /// <summary>
    /// Matched case-insensitively as a substring of the student name, room specification or bed
    /// number.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }


    // FILTER LISTS
    public List<SelectListItem> Students { get; set; } = new();
    public List<SelectListItem> Buildings { get; set; } = new();
    public List<SelectListItem> Floors { get; set; } = new();
    public List<SelectListItem> Rooms { get; set; } = new();
    public List<HostelReportRow> ReportRows { get; set; } = new();


    // SUMMARY
    public int TotalAssignments { get; set; }
    public int ActiveAssignments { get; set; }
    public int UniqueStudents { get; set; }
    public decimal TotalMonthlyFee { get; set; }
    public decimal ActiveMonthlyFee { get; set; }
    public int InactiveAssignments { get; set; }

    public async Task OnGetAsync()
    {
        await LoadFilters();
        BuildReport();
    }

    private async Task LoadFilters()
    {
        // Treats a null IsDeleted as not deleted but requires IsActive to be exactly true.
        // BuildReport, by contrast, also accepts a null IsActive. Profiles without a CustomerId
        // are removed in memory after loading.
        var students = await _context.StudentProfiles
            .Include(x => x.Customer)
            .Where(x => x.IsDeleted != true && x.IsActive == true)
            .ToListAsync();

        Students = students
            .Where(x => x.CustomerId.HasValue)
            .OrderBy(x => x.Customer.FullName)
            .Select(x => new SelectListItem
            {
                Value = x.CustomerId.Value.ToString(),
                Text = x.Customer.FullName ?? "-"
            })
            .ToList();

        // Offers only buildings referenced by at least one assignment, with duplicates collapsed.
        // No deleted or active check is made here, so a building used only by deleted assignments
        // still appears.
        var buildings = await _context.Hostelassignments
            .Include(x => x.Building)
            .Where(x => x.BuildingCustomerId != null)
            .Select(x => x.Building)
            .Distinct()
            .OrderBy(x => x.FullName)
            .ToListAsync();

        Buildings = buildings
            .Select(x => new SelectListItem
            {
                Value = x.CustomerId.ToString(),
                Text = x.FullName
            })
            .ToList();

        // Built the same way as the building list, from floors referenced by assignments.
        var floors = await _context.Hostelassignments
            .Include(x => x.Floor)
            .Where(x => x.FloorCustomerId != null)
            .Select(x => x.Floor)
            .Distinct()
            .OrderBy(x => x.FullName)
            .ToListAsync();

        Floors = floors
            .Select(x => new SelectListItem
            {
                Value = x.CustomerId.ToString(),
                Text = x.FullName
            })
            .ToList();

        // Rooms come from occupancy items rather than assignments. Their display text falls back
        // from Specification to FullItemCode to "-".
        var rooms = await _context.Hosteloccupancyitems
            .Include(x => x.RoomItem)
            .Where(x => x.RoomItemId != null)
            .Select(x => x.RoomItem)
            .Distinct()
            .OrderBy(x => x.Specification)
            .ToListAsync();

        Rooms = rooms
            .Select(x => new SelectListItem
            {
                Value = x.ItemId.ToString(),
                Text = x.Specification ?? x.FullItemCode ?? "-"
            })
            .ToList();
    }

    private void BuildReport()
    {
        // Base scope: the assignment and each related student, building, floor and room must not
        // be flagged deleted or inactive, with null flags counted as not deleted and active. The
        // status must be null, ACTIVE or INACTIVE.
        var query = _context.Hostelassignments
            .Include(x => x.StudentProfile)
                .ThenInclude(x => x.Customer)
            .Include(x => x.Building)
            .Include(x => x.Floor)
            .Include(x => x.RoomItem)
            .Where(x =>
                (x.IsDeleted == null || x.IsDeleted == false) &&
                ((x.StudentProfile.IsDeleted == null ||
                  x.StudentProfile.IsDeleted == false) &&
                  (x.StudentProfile.IsActive == null ||
                  x.StudentProfile.IsActive == true)) &&
                ((x.Building.IsDeleted == null || x.Building.IsDeleted == false) &&
                  (x.Building.IsActive == null || x.Building.IsActive == true)) &&
                ((x.Floor.IsDeleted == null || x.Floor.IsDeleted == false) &&
                  (x.Floor.IsActive == null || x.Floor.IsActive == true)) &&
                ((x.RoomItem.IsDeleted == null || x.RoomItem.IsDeleted == false) &&
                  (x.RoomItem.IsActive == null || x.RoomItem.IsActive == true)) &&
                (x.Status == null || x.Status == "ACTIVE" || x.Status == "INACTIVE"));

        // ---------------- FILTERS ----------------

        if (StudentId.HasValue)
        {
            // Each optional filter narrows the same query, so the filters combine with AND.
            query = query.Where(x =>
                x.StudentProfile.CustomerId == StudentId);
        }

        if (BuildingCustomerId.HasValue)
        {
            query = query.Where(x =>
                x.BuildingCustomerId == BuildingCustomerId);
        }

        if (FloorCustomerId.HasValue)
        {
            query = query.Where(x =>
                x.FloorCustomerId == FloorCustomerId);
        }

        if (RoomItemId.HasValue)
        {
            query = query.Where(x =>
                x.RoomItemId == RoomItemId);
        }

        if (!string.IsNullOrWhiteSpace(Status))
        {
            query = query.Where(x =>
                x.Status == Status);
        }

        if (FromDate.HasValue)
        {
            query = query.Where(x =>
                x.EffectiveFrom >= FromDate.Value);
        }

        if (ToDate.HasValue)
        {
            query = query.Where(x =>
                x.EffectiveTo <= ToDate.Value);
        }

        if (!string.IsNullOrWhiteSpace(Search))
        {
            // Both the term and the columns are lowercased so matching ignores case; for example,
            // "b-1" matches bed "B-12".
            var s = Search.ToLower();

            query = query.Where(x =>
                x.StudentProfile.Customer.FullName.ToLower().Contains(s) ||
                x.RoomItem.Specification.ToLower().Contains(s) ||
                x.BedNo.ToLower().Contains(s));
        }

        // ---------------- SUMMARY ----------------

        TotalAssignments = query.Count();

        // ACTIVE and INACTIVE are counted separately. Because null statuses pass the base scope,
        // Total can exceed their sum: 5 rows with 3 ACTIVE, 1 INACTIVE and 1 null give 5, 3 and 1.
        ActiveAssignments = query.Count(x =>
            x.Status == "ACTIVE");
            
        InactiveAssignments = query.Count(x =>
                 x.Status == "INACTIVE");

        // Counts distinct student profiles, so a student holding two assignments counts once.
        UniqueStudents = query
            .Select(x => x.StudentProfileId)
            .Distinct()
            .Count();

        TotalMonthlyFee = query.Sum(x => x.MonthlyFee);

        // Same filtered scope as TotalMonthlyFee, restricted to ACTIVE rows.
        ActiveMonthlyFee = query
            .Where(x => x.Status == "ACTIVE")
            .Sum(x => x.MonthlyFee);

        // ---------------- REPORT ROWS ----------------

        ReportRows = query
            .OrderBy(x => x.EffectiveFrom)
            .Select(x => new HostelReportRow
            {
                AssignmentId =
                    x.HostelAssignmentId,

                AdmissionNo =
                    x.StudentProfile.AdmissionNo,

                StudentName =
                    x.StudentProfile.Customer.FullName,

                BuildingName =
                    x.Building.FullName,

                FloorName =
                    x.Floor.FullName,

                RoomName =
                    x.RoomItem.Specification,

                BedNo =
                    x.BedNo,

                MonthlyFee =
                    x.MonthlyFee,

                EffectiveFrom =
                    x.EffectiveFrom,

                EffectiveTo =
                    x.EffectiveTo,

                Status =
                    x.Status,

                Remarks =
                    x.Remarks
            })
            .ToList();
    }

    /// <summary>
    /// Flat row for display, projected in BuildReport from the filtered query in ascending
    /// EffectiveFrom order. Names come from the related entities' FullName or Specification.
    /// </summary>
    public class HostelReportRow
    {
        public long AssignmentId { get; set; }

        public string AdmissionNo { get; set; } = null!;

        public string StudentName { get; set; } = null!;

        public string? BuildingName { get; set; }

        public string? FloorName { get; set; }

        public string? RoomName { get; set; }

        public string? BedNo { get; set; }

        public decimal MonthlyFee { get; set; }

        public DateTime EffectiveFrom { get; set; }

        /// <summary>
        /// Null when the assignment has no end date.
        /// </summary>
        public DateTime? EffectiveTo { get; set; }

        public string? Status { get; set; }

        public string? Remarks { get; set; }
    }
}
