/*
 * Lists the quotes of the signed-in user's company. After a QUOTES_VIEW check it reads the company
 * id from the CompanyId claim. It then runs one Dapper query that joins each quote to its
 * customer's name and maps the rows into QuoteRow by column name for the page.
 */
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using TalriVan.Services;

namespace TalriVan.Pages.Quotes
{
    /// <summary>The company's quotes, newest first, each linking to its Details page.</summary>
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public IndexModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public List<QuoteRow> Quotes { get; set; } = new();

        public async Task<IActionResult> OnGet()
        {
            if (!await _permissionService.HasPermission(HttpContext, "QUOTES_VIEW"))
                return RedirectToPage("/AccessDenied");

            // A missing claim becomes 0, which matches only a company whose id is 0; a claim that
            // is not a number makes long.Parse throw.
            var companyId = long.Parse(User.FindFirst("CompanyId")?.Value ?? "0");
            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));
            // The inner join drops any quote whose customer row is missing, and ORDER BY QuoteId
            // DESC puts the highest id first.
            Quotes = (await con.QueryAsync<QuoteRow>(@"
SELECT q.QuoteId, q.QuoteNumber, q.QuoteDate, q.ExpiryDate, q.Status, q.Currency, q.GrandTotal, c.CustomerName
FROM QuoteHeaders q
JOIN Customers c ON q.CustomerId = c.CustomerId
WHERE q.CompanyId = @CompanyId
ORDER BY q.QuoteId DESC", new { CompanyId = companyId })).ToList();
            return Page();
        }

        /// <summary>
        /// Dapper fills these properties by matching their names to the SELECT columns; Currency is
        /// the only text declared nullable.
        /// </summary>
        public class QuoteRow
        {
            public long QuoteId { get; set; }
            public string QuoteNumber { get; set; } = "";
            public DateTime QuoteDate { get; set; }
            public DateTime ExpiryDate { get; set; }
            public string Status { get; set; } = "";
            public string? Currency { get; set; }
            public decimal GrandTotal { get; set; }
            public string CustomerName { get; set; } = "";
        }
    }
}
