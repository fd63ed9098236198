/*
 * Lists the current company's RFQs that are not marked deleted. After an RFQ_VIEW check it takes
 * the company id from the CompanyId claim. One Dapper query then joins each RFQ to its customer's
 * name and fills RFQRow by column name.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using TalriVan.Services;

namespace TalriVan.Pages.RFQ
{
    /// <summary>The company's RFQs, newest first, each linking to its Details page.</summary>
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public IndexModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public List<RFQRow> RFQs { get; set; } = new();

        public async Task<IActionResult> OnGet()
        {
            if (!await _permissionService.HasPermission(HttpContext, "RFQ_VIEW"))
                return RedirectToPage("/AccessDenied");

            // A missing claim gives company 0, and a claim that is not a number makes long.Parse
            // throw.
            var companyId = long.Parse(User.FindFirst("CompanyId")?.Value ?? "0");
            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));
            // IsDeleted = 0 leaves out deleted RFQs, and the inner join leaves out any RFQ whose
            // customer row is missing.
            RFQs = (await con.QueryAsync<RFQRow>(@"
SELECT r.RFQId, r.RFQNumber, r.RFQDate, r.ExpectedDeliveryDate, r.Status, c.CustomerName
FROM RFQ r
JOIN Customers c ON r.CustomerId = c.CustomerId
WHERE r.CompanyId = @CompanyId AND r.IsDeleted = 0
ORDER BY r.RFQId DESC", new { CompanyId = companyId })).ToList();
            return Page();
        }

        public class RFQRow
        {
            public long RFQId { get; set; }
            public string RFQNumber { get; set; } = "";
            public DateTime RFQDate { get; set; }
            /// <summary>
            /// Nullable, so an RFQ without an expected delivery date still maps without error.
            /// </summary>
            public DateTime? ExpectedDeliveryDate { get; set; }
            public string Status { get; set; } = "";
            public string CustomerName { get; set; } = "";
        }
    }
}
