/*
 * Builds the super-admin license list, newest license id first, with each row's company name,
 * count of active activations and a status computed at request time, plus totals per status.
 * OnGetAsync runs three no-tracking queries: the licenses, the companies they reference, and
 * ACTIVE activation counts grouped by license. It then joins them in memory through dictionaries.
 * GetCurrentStatus derives the shown status from the stored status and dates, and the totals are
 * counted from that derived status.
 */
using TalriVan.Data;
using TalriVan.Models;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Pages.SuperAdmin.Licenses
{
    public class IndexModel : PageModel
    {
        private readonly ApplicationDbContext _context;

        public List<LicenseViewModel> Licenses { get; set; } = new();

        public IndexModel(ApplicationDbContext context)
        {
            _context = context;
        }

        public int TotalLicenses { get; set; }
        public int ActiveLicenses { get; set; }
        public int ExpiredLicenses { get; set; }
        public int RevokedLicenses { get; set; }

        public async Task OnGetAsync()
        {
            // Captured once so every license is judged against the same instant.
            var now = DateTime.UtcNow;

            var licenses = await _context.Licenses
                .AsNoTracking()
                .OrderByDescending(x => x.LicenseId)
                .ToListAsync();

            // Licenses without a company id are skipped, and duplicates are removed so the company
            // lookup asks for each id once.
            var companyIds = licenses
                .Where(x => x.CompanyId.HasValue)
                .Select(x => x.CompanyId!.Value)
                .Distinct()
                .ToList();

            var companies = await _context.Companies
                .AsNoTracking()
                .Where(x => companyIds.Contains(x.CompanyId))
                .ToDictionaryAsync(
                    x => x.CompanyId,
                    x => x.CompanyName);

            // Only activations whose Status is "ACTIVE" are counted, so a license with none has no
            // dictionary entry.
            var activationCounts = await _context.LicenseActivations
                .AsNoTracking()
                .Where(x => x.Status == "ACTIVE")
                .GroupBy(x => x.LicenseId)
                .Select(x => new
                {
                    LicenseId = x.Key,
                    Count = x.Count()
                })
                .ToDictionaryAsync(x => x.LicenseId, x => x.Count);

            foreach (var license in licenses)
            {
                var currentStatus = GetCurrentStatus(license, now);

                // The dash stays when the license has no company id or its company row was not
                // found.
                var companyName = "—";

                if (license.CompanyId.HasValue &&
                    companies.TryGetValue(license.CompanyId.Value, out var foundCompanyName))
                {
                    companyName = foundCompanyName;
                }

                // When the license has no entry, TryGetValue leaves activationCount at 0.
                activationCounts.TryGetValue(license.LicenseId, out var activationCount);

                // A blank customer name falls back to companyName, which may itself be the dash.
                // Null phone or email shows a dash, but an empty string stays empty.
                Licenses.Add(new LicenseViewModel
                {
                    LicenseId = license.LicenseId,
                    CompanyId = license.CompanyId,
                    CompanyName = companyName,

                    CustomerName = !string.IsNullOrWhiteSpace(license.CustomerName)
                        ? license.CustomerName
                        : companyName,

                    CustomerPhone = license.CustomerPhone ?? "—",
                    CustomerEmail = license.CustomerEmail ?? "—",

                    LicenseType = license.LicenseType,
                    PlanType = license.PlanType,

                    StartDate = license.StartDate,
                    EndDate = license.EndDate,

                    Status = currentStatus,

                    ActivationCount = activationCount,
                    MaxActivations = license.MaxActivations,

                    CreatedAt = license.CreatedAt
                });
            }

            TotalLicenses = Licenses.Count;
            // These totals use the derived status, so a license stored as ACTIVE whose EndDate has
            // passed counts as expired. SUSPENDED and NOT_STARTED rows count only toward
            // TotalLicenses.
            ActiveLicenses = Licenses.Count(x => x.Status == "ACTIVE");
            ExpiredLicenses = Licenses.Count(x => x.Status == "EXPIRED");
            RevokedLicenses = Licenses.Count(x => x.Status == "REVOKED");
        }

        /// <summary>
        /// Stored REVOKED and SUSPENDED win over the dates; any other stored value is ignored. The
        /// start check comes before the end check, and EndDate is exclusive. For example, if now
        /// equals EndDate the result is EXPIRED, and a revoked license with a future start stays
        /// REVOKED.
        /// </summary>
        private static string GetCurrentStatus(
            TalriVan.Models.License license,
            DateTime now)
        {
            if (license.Status == "REVOKED")
            {
                return "REVOKED";
            }

            if (license.Status == "SUSPENDED")
            {
                return "SUSPENDED";
            }

            if (license.StartDate.HasValue &&
                now < license.StartDate.Value)
            {
                return "NOT_STARTED";
            }

            if (license.EndDate.HasValue &&
                now >= license.EndDate.Value)
            {
                return "EXPIRED";
            }

            return "ACTIVE";
        }

        /// <summary>
        /// Flat row for display; string fields default to empty so the page never receives null for
        /// them.
        /// </summary>
        public class LicenseViewModel
        {
            public long LicenseId { get; set; }

            public long? CompanyId { get; set; }

            public string CompanyName { get; set; } = "";

            public string CustomerName { get; set; } = "";

            public string CustomerPhone { get; set; } = "";

            public string CustomerEmail { get; set; } = "";

            public string LicenseType { get; set; } = "";

            public string PlanType { get; set; } = "";

            public DateTime? StartDate { get; set; }

            public DateTime? EndDate { get; set; }

            public string Status { get; set; } = "";

            public int ActivationCount { get; set; }

            public int MaxActivations { get; set; }

            public DateTime CreatedAt { get; set; }
        }
    }
}
