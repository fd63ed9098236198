/*
 * Prepares a printable barcode for one of the session company's non-deleted items. After the login
 * and ITEMS_VIEW checks, it reads the item's name, SKU and barcode into a private projection. It
 * uses the barcode if present, otherwise the SKU. An item that is not found returns 404, and one
 * with neither value returns 400.
 */
using System.Threading.Tasks;

using TalriVan.Services;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Items
{
    public class PrintBarcodeModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public PrintBarcodeModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        public string ItemName { get; set; } = "";
        public string SKU { get; set; } = "";
        public string BarcodeValue { get; set; } = "";

        public async Task<IActionResult> OnGetAsync(long id)
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            var hasPermission = await _permissionService.HasPermission(HttpContext, "ITEMS_VIEW");
            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));

            // Filtered by company and soft delete, so another company's item or a deleted one
            // returns 404.
            var item = await con.QueryFirstOrDefaultAsync<BarcodeItem>(@"
                SELECT ItemName, SKU, Barcode
                FROM Items
                WHERE ItemId = @ItemId
                  AND CompanyId = @CompanyId
                  AND IsDeleted = 0",
                new { ItemId = id, CompanyId = companyId.Value });

            if (item == null)
                return NotFound();

            ItemName = item.ItemName ?? "";
            SKU = item.SKU ?? "";

            // Barcode priority: Barcode first, otherwise SKU
            BarcodeValue = !string.IsNullOrWhiteSpace(item.Barcode)
                ? item.Barcode.Trim()
                : SKU;

            // Example: barcode "  " with SKU "A1" prints "A1", while a blank barcode with an empty
            // SKU gives 400.
            if (string.IsNullOrWhiteSpace(BarcodeValue))
                return BadRequest("This item has no barcode or SKU.");

            return Page();
        }

        /// <summary>
        /// The properties are nullable so NULL database columns map to null, which the code above
        /// turns into empty strings.
        /// </summary>
        private sealed class BarcodeItem
        {
            public string? ItemName { get; set; }
            public string? SKU { get; set; }
            public string? Barcode { get; set; }
        }
    }
}
