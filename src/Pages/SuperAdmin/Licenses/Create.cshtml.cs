/*
 * Issues a standalone license, either for a company already in the database or for a customer
 * typed in by hand. GET and POST both load the company list, leaving out the company of the
 * current user when that user is a system admin. POST normalizes and checks the duration, then
 * takes customer details from the chosen company or requires a name and phone. It then calls
 * LicenseService and converts the returned start and end dates from UTC into the session's time
 * zone for display. Validation failures and service exceptions go into ModelState, and the same
 * page is shown again.
 */
using System.Security.Claims;
using System.Text;
using TalriVan.Data;
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Pages.SuperAdmin.Licenses
{
    public class CreateModel : PageModel
    {
        private readonly ApplicationDbContext _context;
        private readonly LicenseService _licenseService;

        /// <summary>
        /// Not bound from the form, so it is reloaded on every request to refill the company
        /// picker.
        /// </summary>
        public List<Company> Companies { get; set; } = new();

        [BindProperty]
        public bool UseExistingCompany { get; set; }

        [BindProperty]
        public long? CompanyId { get; set; }

        [BindProperty]
        public string? CustomerName { get; set; }

        [BindProperty]
        public string? CustomerPhone { get; set; }

        [BindProperty]
        public string? CustomerEmail { get; set; }

        /// <summary>
        /// After normalization only THREE_MONTH and YEARLY pass validation.
        /// </summary>
        [BindProperty]
        public string LicenseDuration { get; set; } = "THREE_MONTH";

        /// <summary>
        /// These output fields are filled only after a successful creation, and LicenseCreated
        /// tells the page to show them.
        /// </summary>
        public string GeneratedLicenseKey { get; set; } = "";
        public bool LicenseCreated { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string CreatedDuration { get; set; } = "";
        public string CreatedCustomerName { get; set; } = "";
        public string CreatedCustomerPhone { get; set; } = "";
        public string CreatedCustomerEmail { get; set; } = "";

        public CreateModel(
            ApplicationDbContext context,
            LicenseService licenseService)
        {
            _context = context;
            _licenseService = licenseService;
        }

        public async Task OnGetAsync()
        {
            await LoadCompaniesAsync();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // Loaded first so the list is present on every Page() return, including validation and
            // exception paths.
            await LoadCompaniesAsync();

            // A posted " yearly " becomes "YEARLY", while null becomes "" and fails the check
            // below.
            LicenseDuration = (LicenseDuration ?? "").Trim().ToUpperInvariant();
            if (LicenseDuration != "THREE_MONTH" && LicenseDuration != "YEARLY")
            {
                ModelState.AddModelError("LicenseDuration", "Please select 3 Months or 1 Year.");
            }

            if (UseExistingCompany)
            {
                if (!CompanyId.HasValue || CompanyId.Value <= 0)
                {
                    ModelState.AddModelError("CompanyId", "Please select a company.");
                }
                else
                {
                    // This is null unless the current user is a system admin, and in that case the
                    // self-company check is skipped.
                    var superAdminCompanyId = await GetCurrentSuperAdminCompanyIdAsync();
                    if (superAdminCompanyId.HasValue && CompanyId.Value == superAdminCompanyId.Value)
                    {
                        ModelState.AddModelError("CompanyId", "You cannot create an installation license for the Super Admin company.");
                    }
                    else
                    {
                        var company = await _context.Companies
                            .AsNoTracking()
                            .FirstOrDefaultAsync(x => x.CompanyId == CompanyId.Value);

                        if (company == null)
                        {
                            ModelState.AddModelError("CompanyId", "Selected company was not found.");
                        }
                        else
                        {
                            // Posted customer fields are overwritten with the company record.
                            // Phone and email are not required on this path and may be null.
                            CustomerName = company.CompanyName;
                            CustomerPhone = company.Phone;
                            CustomerEmail = company.Email;
                        }
                    }
                }
            }
            else
            {
                // Clears any posted selection so that a manual customer is never sent with a
                // company id.
                CompanyId = null;

                if (string.IsNullOrWhiteSpace(CustomerName))
                {
                    ModelState.AddModelError("CustomerName", "Customer Name is required.");
                }

                if (string.IsNullOrWhiteSpace(CustomerPhone))
                {
                    ModelState.AddModelError("CustomerPhone", "Phone Number is required.");
                }
            }

            // Every error above is gathered before this point, so the user sees them all at once.
            if (!ModelState.IsValid) return Page();

            try
            {
                var result = await _licenseService.CreateStandaloneLicenseAsync(
                    LicenseDuration,
                    CompanyId,
                    CustomerName,
                    CustomerPhone,
                    CustomerEmail);

                GeneratedLicenseKey = result.LicenseKey;

                var tz = GetLoginTimeZone();
                // Stored dates are treated as UTC whatever their Kind. SpecifyKind keeps
                // ConvertTimeFromUtc from rejecting a Local value. For example, 22:00 UTC in a
                // UTC+5 zone shows as 03:00 the next day.
                StartDate = result.License.StartDate == null
                    ? null
                    : TimeZoneInfo.ConvertTimeFromUtc(
                        DateTime.SpecifyKind(result.License.StartDate.Value, DateTimeKind.Utc),
                        tz);

                EndDate = result.License.EndDate == null
                    ? null
                    : TimeZoneInfo.ConvertTimeFromUtc(
                        DateTime.SpecifyKind(result.License.EndDate.Value, DateTimeKind.Utc),
                        tz);

                // Validation already limited the value to two options, so anything other than
                // THREE_MONTH here is YEARLY.
                CreatedDuration = LicenseDuration == "THREE_MONTH" ? "3 Months" : "1 Year";
                CreatedCustomerName = CustomerName ?? "";
                CreatedCustomerPhone = CustomerPhone ?? "";
                CreatedCustomerEmail = CustomerEmail ?? "";
                LicenseCreated = true;

                return Page();
            }
            catch (Exception ex)
            {
                // GetBaseException reaches the innermost exception, so a wrapped database error
                // shows its own message instead of the wrapper's.
                var root = ex.GetBaseException().Message;
                ModelState.AddModelError("", "Unable to create license: " + root);
                return Page();
            }
        }

        /// <summary>
        /// Ordered by name for display, and not tracked because the entities are only read.
        /// </summary>
        private async Task LoadCompaniesAsync()
        {
            var superAdminCompanyId = await GetCurrentSuperAdminCompanyIdAsync();

            var query = _context.Companies
                .AsNoTracking()
                .AsQueryable();

            if (superAdminCompanyId.HasValue)
                query = query.Where(x => x.CompanyId != superAdminCompanyId.Value);

            Companies = await query
                .OrderBy(x => x.CompanyName)
                .ToListAsync();
        }

        /// <summary>
        /// Finds the current user by email claim, falling back to the identity name. It returns
        /// that user's company id only when IsSystemAdmin equals 1, and null in every other case.
        /// </summary>
        private async Task<long?> GetCurrentSuperAdminCompanyIdAsync()
        {
            var email = User.FindFirstValue(ClaimTypes.Email);
            if (string.IsNullOrWhiteSpace(email)) email = User.Identity?.Name;
            if (string.IsNullOrWhiteSpace(email)) return null;

            email = email.Trim();

            var currentUser = await _context.Users
                .AsNoTracking()
                .Where(x => x.Email == email)
                .Select(x => new { x.CompanyId, x.IsSystemAdmin })
                .FirstOrDefaultAsync();

            if (currentUser == null || currentUser.IsSystemAdmin != 1) return null;

            return currentUser.CompanyId;
        }

        /// <summary>
        /// Gets the session login timezone, falling back to UTC.
        /// </summary>
        private TimeZoneInfo GetLoginTimeZone()
        {
            var tzId = HttpContext.Session.GetString("TimeZoneId");
            if (string.IsNullOrWhiteSpace(tzId))
                return TimeZoneInfo.Utc;
            // An unknown or invalid id throws, and the catch falls back to UTC instead of failing
            // the request.
            try { return TimeZoneInfo.FindSystemTimeZoneById(tzId); }
            catch { return TimeZoneInfo.Utc; }
        }
    }
}
