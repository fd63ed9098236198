/*
 * Serves the page that adds a section to a class within a business period for the company held in
 * session. GET checks the SECTIONS_MANAGE permission and fills the business-period and class
 * dropdowns. A period id passed in the query string narrows the class list to that period. POST
 * repeats the permission check, reads the company and user ids from session, and validates and
 * trims the bound fields. It then uses one connection to confirm the class is active in the chosen
 * period, reject a same-name section, draw a code from a database sequence and insert the row.
 * Every path that redisplays the page reloads both dropdowns first, because they are not posted
 * back.
 */
using System.Threading.Tasks;
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education.Sections
{
    /// <summary>
    /// Bound properties carry form values between the Razor view and the handlers; the two list
    /// properties are rebuilt on the server for each render.
    /// </summary>
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Supplies the connection string; the POST handler and each loader open their own
        /// SqlConnection from it.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Checked with the SECTIONS_MANAGE key at the start of both handlers, before any session
        /// or database work.
        /// </summary>
        private readonly PermissionService _permissionService;

        public CreateModel(
            IConfiguration configuration,
            PermissionService permissionService)
        {
            _configuration = configuration;
            _permissionService = permissionService;
        }

        // ==========================================
        // Business Period Dropdown
        // ==========================================
        public List<SelectListItem> BusinessPeriods { get; set; } = new List<SelectListItem>();
        /// <summary>
        /// Holds only the classes of the selected business period and stays empty until a period id
        /// is known (see LoadClasses).
        /// </summary>
        public List<SelectListItem> Classes { get; set; } = new List<SelectListItem>();

        // ==========================================
        // Razor -> POST Binding
        // ==========================================
        [BindProperty(SupportsGet = true)]
        public long? BusinessPeriodId { get; set; }

    	/// <summary>
    	/// Nullable so an unselected dropdown binds as null, which the POST validation reports as a
    	/// missing class.
    	/// </summary>
    	[BindProperty]
    	public long? ClassId { get; set; }
    	[BindProperty]
    	public string SectionName { get; set; } = "";
    	[BindProperty]
    	public int? Capacity { get; set; }
    	/// <summary>
    	/// Starts at 1, the lowest value the POST range check (1 to 999) accepts.
    	/// </summary>
    	[BindProperty]
    	public int DisplayOrder { get; set; } = 1;
    	/// <summary>
    	/// Defaults to Active for a new section; the posted value is stored as it arrives.
    	/// </summary>
    	[BindProperty]
    	public string Status { get; set; } = "Active";
    	[BindProperty]
    	public string? Remarks { get; set; }

        // ==========================================
        // GET
        // ==========================================
        public async Task<IActionResult> OnGetAsync()
        {
            // The POST handler repeats this check because a form can be posted without first
            // loading this page.
            var hasAccess =
                await _permissionService.HasPermission(
                    HttpContext,
                    "SECTIONS_MANAGE");

            if (!hasAccess)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Periods always load; classes load only when BusinessPeriodId came in the query
            // string (SupportsGet), otherwise the class list stays empty.
            await LoadBusinessPeriods();
            await LoadClasses();


            return Page();
        }

        // ==========================================
        // POST
        // ==========================================
        public async Task<IActionResult> OnPostAsync()
        {
            var hasAccess =
                await _permissionService.HasPermission(
                    HttpContext,
                    "SECTIONS_MANAGE");

            if (!hasAccess)
            {
                return RedirectToPage("/AccessDenied");
            }

            // ==========================================
            // Session
            // ==========================================
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            // Both ids are needed: CompanyId scopes every query and UserId becomes CreatedBy on
            // insert.
            var userId =
                HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
            {
                return RedirectToPage("/Login");
            }


			// ==========================================
			// VALIDATION
			// ==========================================
			if (BusinessPeriodId == null || BusinessPeriodId <= 0)
			{
			    // Errors are collected rather than returned one at a time, so the user sees every
			    // failing field in a single redisplay.
			    ModelState.AddModelError(
			        "BusinessPeriodId",
			        "Please select Business Period.");
			}

			if (ClassId == null || ClassId <= 0)
			{
			    ModelState.AddModelError(
			        "ClassId",
			        "Please select Class.");
			}

			// Length is tested before the trim below, so leading or trailing spaces count toward
			// the 50-character limit; a value of only spaces fails as required.
			if (string.IsNullOrWhiteSpace(SectionName))
			{
			    ModelState.AddModelError(
			        "SectionName",
			        "Section Name is required.");
			}
			else if (SectionName.Length > 50)
			{
			    ModelState.AddModelError(
			        "SectionName",
			        "Section Name cannot exceed 50 characters.");
			}

			// The pattern is false for null, so an empty Capacity passes and is stored as NULL;
			// for example -1 and 100 fail, while 0 and 99 pass.
			if (Capacity is < 0 or > 99)
			{
			    ModelState.AddModelError(
			        "Capacity",
			        "Capacity must be between 0 and 99.");
			}

			// Inclusive range: 1 and 999 pass, 0 and 1000 fail.
			if (DisplayOrder < 1 || DisplayOrder > 999)
			{
			    ModelState.AddModelError(
			        "DisplayOrder",
			        "Display Order must be between 1 and 999.");
			}


			// ==========================================
			// NORMALIZE FIELDS
			// ==========================================
			SectionName =
			    (SectionName ?? "").Trim();

			// Blank remarks become NULL. Other remarks are trimmed before the 100-character check,
			// so 102 characters with one space at each end pass as 100.
			Remarks =
			    string.IsNullOrWhiteSpace(Remarks)
			        ? null
			        : Remarks.Trim();

			
			// ==========================================
			// REMARK VALIDATION
			// ==========================================
			if (!string.IsNullOrEmpty(Remarks)
			    && Remarks.Length > 100)
			{
			    ModelState.AddModelError(
			        "Remarks",
			        "Remarks cannot exceed 100 characters.");
			}


			// ==========================================
			// RETURN IF VALIDATION FAILED
			// ==========================================
			if (!ModelState.IsValid)
			{
			    // The dropdowns are not part of the post, so they must be rebuilt before redisplay
			    // or the view would render empty lists; LoadClasses uses the posted
			    // BusinessPeriodId.
			    await LoadBusinessPeriods();
			    await LoadClasses();

			    return Page();
			}



            // Serves the class check, the duplicate check, code generation and the insert; Dapper
            // opens a closed connection for each call. The code is the next Seq_SectionCode value
            // padded to eight digits: 42 becomes '00000000' + '42', whose right eight characters
            // give SEC-00000042.
            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString(
                        "B2BDB"));


            // ==========================================
            // CLASS BELONGS TO PERIOD CHECK
            // ==========================================
            var classExists =
                await con.ExecuteScalarAsync<int>(@"SELECT COUNT(1)
                  FROM Classes
                  WHERE CompanyId = @CompanyId
                    AND ClassId = @ClassId
                    AND BusinessPeriodId = @BusinessPeriodId
                    AND Status = 'Active'",
                new
                {
                    CompanyId = companyId.Value,
                    ClassId = ClassId.Value,
                    BusinessPeriodId = BusinessPeriodId.Value
                });

            // A count of zero covers three cases: a class in another company, one in another
            // period, or one that is not Active. An example is a posted ClassId changed in the
            // browser to one the dropdown did not offer.
            if (classExists == 0)
            {
                ModelState.AddModelError(
                    "ClassId",
                    "Selected Class does not belong to the selected Business Period.");

                await LoadBusinessPeriods();
                await LoadClasses();

                return Page();
            }



            // ==========================================
            // DUPLICATE CHECK
            // ==========================================
            var existingCount =
                await con.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(*)
                  FROM Sections
                  WHERE CompanyId = @CompanyId
                    AND BusinessPeriodId = @BusinessPeriodId
                    AND ClassId = @ClassId
                    AND LOWER(LTRIM(RTRIM(SectionName))) =
                        LOWER(LTRIM(RTRIM(@SectionName)))",
                    new
                    {
                        CompanyId = companyId.Value,
                        BusinessPeriodId = BusinessPeriodId.Value,
                        ClassId = ClassId.Value,
                        SectionName = SectionName
                    });

            // Names are trimmed and lowercased on both sides, so ' A' matches an existing 'a' in
            // the same company, period and class; the same name may still exist under another
            // class.
            if (existingCount > 0)
            {
                ModelState.AddModelError(
                    "SectionName",
                    "Section already exists.");

                await LoadBusinessPeriods();
                await LoadClasses();

                return Page();
            }

            // ==========================================
            // GENERATE SEC CODE
            // ==========================================
            var sectionCode =
                await con.ExecuteScalarAsync<string>(@"SELECT 'SEC-' +
                  RIGHT(
                      '00000000' +
                      CAST(
                          NEXT VALUE FOR Seq_SectionCode
                          AS VARCHAR(8)
                      ),
                      8
                  )");




            // ==========================================
            // INSERT
            // ==========================================
            await con.ExecuteAsync(
                @"INSERT INTO Sections
                (
                    CompanyId,
                    BusinessPeriodId,
                    ClassId,
                    SectionCode,
                    SectionName,
                    DisplayOrder,
                    Capacity,
                    Status,
                    Remarks,
                    CreatedBy,
                    CreatedAt
                )
                VALUES
                (
                    @CompanyId,
                    @BusinessPeriodId,
                    @ClassId,
                    @SectionCode,
                    @SectionName,
                    @DisplayOrder,
                    @Capacity,
                    @Status,
                    @Remarks,
                    @CreatedBy,
                    SYSUTCDATETIME()
                )",
                new
                {
                    CompanyId = companyId.Value,
                    BusinessPeriodId = BusinessPeriodId.Value,
                    ClassId = ClassId.Value,
                    SectionCode = sectionCode,
                    SectionName = SectionName,
                    DisplayOrder = DisplayOrder,
                    Capacity = Capacity,
                    Status = Status,
                    Remarks = Remarks,
                    CreatedBy = userId.Value
                });


            // TempData survives the redirect, so Index can show the message once.
            TempData["Success"] = "Section created successfully.";

            return RedirectToPage("Index");
        }

        // ==========================================
        // LOAD BUSINESS PERIODS
        // ==========================================
        private async Task LoadBusinessPeriods()
        {
            // The value is passed as read, so a missing session entry becomes a NULL parameter and
            // the equality filter returns no rows.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString(
                        "B2BDB"));

            // Ids are cast to text because SelectListItem.Value is a string; Dapper maps the Value
            // and Text aliases onto its properties. The newest periods by StartDate come first.
            var list =
                await con.QueryAsync<SelectListItem>(@"SELECT
                      CAST(BusinessPeriodId AS VARCHAR) AS Value,
                      PeriodName AS Text
                  FROM BusinessPeriods
                  WHERE CompanyId = @CompanyId
                    AND Status = 'Active'
                  ORDER BY StartDate DESC",
            
                    new
                    {
                        CompanyId = companyId
                    });

            BusinessPeriods =
                list.ToList();
        }

        private async Task LoadClasses()
        {
            // Reset first so the list is empty, not stale, when no period is selected.
            Classes = new List<SelectListItem>();

            if (BusinessPeriodId == null)
                return;

            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString(
                        "B2BDB"));

            // Lists active classes of the chosen company and period, ordered by DisplayOrder and
            // then name, using the same conditions the POST class check applies.
            var classes =
                await con.QueryAsync<SelectListItem>(
                    @"SELECT
                      CAST(ClassId AS VARCHAR) AS Value,
                      ClassName AS Text
                  FROM Classes
                  WHERE CompanyId = @CompanyId
                    AND BusinessPeriodId = @BusinessPeriodId
                    AND Status = 'Active'
                  ORDER BY DisplayOrder, ClassName",
                    new
                    {
                        CompanyId = companyId,
                        BusinessPeriodId = BusinessPeriodId.Value
                    });

            Classes =
                classes.ToList();
        }


    }
}
