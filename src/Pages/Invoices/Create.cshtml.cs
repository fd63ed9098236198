/*
 * Turns a company's order into an invoice on POST, while GET requests are sent back to the order's
 * details page. The POST handler checks the ORDERS_EDIT permission, reads the company and user ids
 * from claims, and confirms the order belongs to that company. If an invoice already exists for
 * the order, it redirects to that invoice. Otherwise it asks the invoice service to generate one,
 * writes an audit entry, and redirects to the new invoice's details.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;


namespace TalriVan.Pages.Invoices
{
    public class CreateModel : PageModel
    {
        private readonly InvoiceService _service;
        private readonly IConfiguration _config;
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;

        public CreateModel(InvoiceService service, IConfiguration config, LoggingService logger, PermissionService permissionService)
        {
            _service = service;
            _config = config;
            _logger = logger;
            _permissionService = permissionService;
        }

        public IActionResult OnGet(long orderId) => RedirectToPage("/Orders/Details", new { id = orderId });

        public async Task<IActionResult> OnPost(long orderId)
        {
            var hasPermission = await _permissionService.HasPermission(HttpContext, "ORDERS_EDIT");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }
            // The connection is never opened explicitly, so Dapper opens and closes it around each
            // query below.
            var connStr = _config.GetConnectionString("B2BDB");

            using var con = new SqlConnection(connStr);

            var companyClaim = User.FindFirst("CompanyId");
            var userClaim = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier);

            if (companyClaim is null || userClaim is null)
            {
                return RedirectToPage("/Login");
            }

            // long.Parse throws on a non-numeric claim value, and nothing here catches it.
            long companyId = long.Parse(companyClaim.Value);
            long userId = long.Parse(userClaim.Value);

            // Order validation
            var exists = await con.ExecuteScalarAsync<int>(
                @"SELECT COUNT(1)
                  FROM OrderHeaders
                  WHERE OrderId = @OrderId
                  AND CompanyId = @CompanyId",
                new { OrderId = orderId, CompanyId = companyId });

            // A zero count covers both a missing order and an order owned by another company, and
            // both go to the order list.
            if (exists == 0)
                return RedirectToPage("/Orders/Index");

            // Existing invoice check
            var existingInvoiceId = await con.ExecuteScalarAsync<long?>(
                @"SELECT InvoiceId
                  FROM InvoiceHeaders
                  WHERE OrderId = @OrderId
                  AND CompanyId = @CompanyId",
                new { OrderId = orderId, CompanyId = companyId });

            // Reusing the existing invoice keeps repeated posts from creating a second invoice for
            // the same order.
            if (existingInvoiceId.HasValue)
                return RedirectToPage("Details", new { id = existingInvoiceId });

            // Create invoice
            var invoiceId = await _service.GenerateInvoiceFromOrder(companyId, orderId);

            // The service signals failure with a zero id, and in that case no audit entry is
            // written.
            if (invoiceId == 0)
                return RedirectToPage("/Orders/Index");

            await _logger.LogAudit(
           companyId,
           userId,
           "CREATE",
           "INVOICE",
           invoiceId,
           $"Invoice generated from OrderId {orderId}");

            return RedirectToPage("Details", new { id = invoiceId });
        }
    }
}
