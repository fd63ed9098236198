/*
 * Backs the order-creation page for the signed-in user's company, and scopes every query to the
 * CompanyId claim. GET checks the ORDERS_CREATE permission, then loads active customers, the
 * user's full name as salesperson, the company currency and the local time. A separate GET handler
 * returns one customer's addresses, terms and currency as JSON. POST re-checks the permission,
 * reloads the customer list and currency, and validates the form. It then looks up the current tax
 * rate, draws an order number from a sequence, inserts the order header, writes an audit entry and
 * redirects to Details.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Linq;

namespace TalriVan.Pages.Orders
{
    public class CreateModel : PageModel
    {
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Filled by both OnGet and OnPost; OnPost also uses it to confirm the posted CustomerId is
        /// an active customer of this company.
        /// </summary>
        public List<CustomerVM> Customers { get; set; } = new();
        private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

        public CreateModel(Microsoft.Extensions.Configuration.IConfiguration config,
            LoggingService logger,
            PermissionService permissionService)
        {
            _config = config;
            _logger = logger;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Although bound, OnPost overwrites it from GetCurrency before the insert, so a posted
        /// value is never stored.
        /// </summary>
        [BindProperty]
        public string Currency { get; set; } = "";
        /// <summary>
        /// Not bound; it is only set in OnGet, from the session time zone.
        /// </summary>
        public DateTime CurrentLocalDateTime { get; set; }
        [BindProperty]
        public long CustomerId { get; set; }
        [BindProperty]
        public DateTime? DeliveryDate { get; set; } = DateTime.Today.AddDays(7);
        [BindProperty]
        [Range(0, 999999999.99,
         ErrorMessage = "Delivery Amount must be between 0 and 999999999.99.")]
        public decimal DeliveryAmount { get; set; }
        [BindProperty]
        [StringLength(50,
            ErrorMessage = "Customer PO cannot exceed 50 characters.")]
        public string? CustomerPO { get; set; }
        [BindProperty]
        [StringLength(500,
            ErrorMessage = "Notes cannot exceed 500 characters.")]
        public string? Notes { get; set; }
        [BindProperty]
        public string DeliveryTerms { get; set; }
        [BindProperty]
        public string PaymentTerms { get; set; }
        [BindProperty]
        public string ShippingAddress { get; set; }
        [BindProperty]
        public string SalesPerson { get; set; }

        private string Connection => _config.GetConnectionString("B2BDB");
        /// <summary>
        /// Parsed on every access; a missing claim throws a NullReferenceException and a
        /// non-numeric value throws a FormatException.
        /// </summary>
        private long CompanyId => long.Parse(User.FindFirst("CompanyId")!.Value);

        private long UserId => long.Parse(User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")!.Value);


        public async Task<IActionResult> OnGet()
        {

            bool canCreate = await _permissionService
                .HasPermission(HttpContext, "ORDERS_CREATE");

            if (!canCreate)
                return RedirectToPage("/AccessDenied");
            using var con = new SqlConnection(Connection);
            // A missing TimeZoneId falls back to "UTC"; an id the host does not know makes
            // FindSystemTimeZoneById throw.
            var sgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(
                    HttpContext.Session.GetString("TimeZoneId") ?? "UTC");
            CurrentLocalDateTime = TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.UtcNow, sgTimeZone);
            DateTime now = DateTime.UtcNow.Date;
            DeliveryDate = now.AddDays(7);
            var customers = await con.QueryAsync<CustomerVM>(@"
SELECT CustomerId, CustomerName
FROM Customers
WHERE CompanyId = @CompanyId
AND Status = 'ACTIVE'
ORDER BY CustomerName",
                new { CompanyId });

            Customers = customers.ToList();
            // Yields null when no matching user row exists, which leaves SalesPerson null.
            var userFullName = await con.ExecuteScalarAsync<string>(@"
SELECT FullName
FROM Users
WHERE UserId = @UserId
AND CompanyId = @CompanyId",
                 new { UserId, CompanyId });

            SalesPerson = userFullName;

            Currency = await GetCurrency(con);

            return Page();
        }

        /// <summary>
        /// Returns a JSON null when the customer is missing, inactive or in another company; the
        /// dynamic row exposes columns by name.
        /// </summary>
        public async Task<IActionResult> OnGetCustomerDetails(long customerId)
        {
            using var con = new SqlConnection(Connection);

            var customer = await con.QueryFirstOrDefaultAsync(@"
SELECT 
ShippingAddress,
PaymentTerms,
Currency,
BillingAddress
FROM Customers
WHERE CustomerId = @customerId
AND CompanyId = @CompanyId
AND Status = 'ACTIVE'",
                new { customerId, CompanyId });

            if (customer == null)
                return new JsonResult(null);

            return new JsonResult(new
            {
                shippingAddress = customer.ShippingAddress,
                paymentTerms = customer.PaymentTerms,
                currency = customer.Currency,
                billingAddress = customer.BillingAddress
            });
        }

        public async Task<IActionResult> OnPost()
        {
            using var con = new SqlConnection(Connection);
            bool canCreate = await _permissionService
               .HasPermission(HttpContext, "ORDERS_CREATE");

            if (!canCreate)
                return RedirectToPage("/AccessDenied");

            // Loaded before validation so that returning Page() on errors still has the dropdown
            // data and the membership check has a list.
            var customers = await con.QueryAsync<CustomerVM>(@"
SELECT CustomerId, CustomerName
FROM Customers
WHERE CompanyId = @CompanyId
AND Status = 'ACTIVE'
ORDER BY CustomerName",
                    new { CompanyId });

            Customers = customers.ToList();

            Currency = await GetCurrency(con);

            // Zero is the default when no customer was posted.
            if (CustomerId == 0)
            {
                ModelState.AddModelError("", "Customer is required.");
            }
            else if (!Customers.Any(c => c.CustomerId == CustomerId))
            {
                ModelState.AddModelError("", "Customer not found.");
            }

            if (DeliveryDate.HasValue)
            {
                // Compared against the UTC date; a null DeliveryDate skips this check and is
                // stored as null.
                if (DeliveryDate.Value.Date < DateTime.UtcNow.Date)
                {
                    ModelState.AddModelError("DeliveryDate",
                        "Delivery date cannot be in the past.");
                }
            }
            if (DeliveryAmount > 999999999.99m)
            {
                ModelState.AddModelError("DeliveryAmount",
                        "Delivery Amount cannot exceed 999999999.99.");
            }

            // Round to two places differs from the value only when extra digits exist: 10.125
            // rounds to 10.12, which differs, so it errors; 10.10 passes.
            if (decimal.Round(DeliveryAmount, 2) != DeliveryAmount)
            {
                ModelState.AddModelError("DeliveryAmount",
                        "Delivery Amount can have a maximum of 2 decimal places.");
            }

            // Covers both the data-annotation errors and the checks above; the page re-renders
            // with the reloaded Customers and Currency.
            if (!ModelState.IsValid)
                return Page();

            // Picks the most recently started active tax whose validity window contains the
            // current UTC time for the company's country; no match gives 0.
            var taxPercent = await con.ExecuteScalarAsync<decimal?>(@"
SELECT TOP 1 t.TaxPercent
FROM Companies c
JOIN Countries co ON co.CountryCode = c.Country
JOIN Taxes t ON t.CountryCode = co.CountryCode
WHERE c.CompanyId = @CompanyId
AND t.IsActive = 1
AND SYSUTCDATETIME() >= t.StartDate
AND (t.EndDate IS NULL OR SYSUTCDATETIME() <= t.EndDate)
ORDER BY t.StartDate DESC",
            new { CompanyId }
             ) ?? 0;

            // A value drawn from a SQL Server sequence is not given back if the insert below
            // fails.
            int next = await con.ExecuteScalarAsync<int>(
               "SELECT NEXT VALUE FOR Seq_ORDER");

            // Pads to nine digits, so 42 becomes ORD-000000042.
            string orderNumber = "ORD-" + next.ToString("000000000");

            // OUTPUT INSERTED.OrderId returns the new key as the scalar result; Status is fixed to
            // NEW, and CreatedAt comes from the database clock while OrderDate comes from the
            // application's.
            var orderId = await con.ExecuteScalarAsync<long>(@"
INSERT INTO OrderHeaders
(
OrderNumber,
CustomerId,
CompanyId,
OrderDate,
ExpectedDeliveryDate,
DeliveryAmount,
Currency,
CustomerPO,
ShippingAddress,
SalesPerson,
Notes,
DeliveryTerms,
PaymentTerms,
Status,
TaxPercent,
CreatedAt
)

OUTPUT INSERTED.OrderId

VALUES
(
@OrderNumber,
@CustomerId,
@CompanyId,
@OrderDate,
@DeliveryDate,
@DeliveryAmount,
@Currency,
@CustomerPO,
@ShippingAddress,
@SalesPerson,
@Notes,
@DeliveryTerms,
@PaymentTerms,
'NEW',
@TaxPercent,
SYSUTCDATETIME()
)",
new
{
    OrderNumber = orderNumber,
    CustomerId,
    CompanyId,
    OrderDate = DateTime.UtcNow,
    DeliveryDate,
    DeliveryAmount,
    Currency,
    CustomerPO,
    ShippingAddress,
    SalesPerson,
    Notes,
    DeliveryTerms,
    PaymentTerms,
    TaxPercent = taxPercent
});
            // Runs only after the insert returns, so the entry carries the real order id and
            // number.
            await _logger.LogAudit(
           CompanyId,
           UserId,
           "CREATE",
           "ORDER",
           orderId,
           $"Order '{orderNumber}' created");
            return RedirectToPage("Details", new { id = orderId });
        }

        /// <summary>
        /// Reads the currency code of the company's country; when there is no row it falls back to
        /// "SGD", and with several rows ExecuteScalar takes the first.
        /// </summary>
        private async Task<string> GetCurrency(SqlConnection con)
        {
            var currency = await con.ExecuteScalarAsync<string>(@"
SELECT c.CurrencyCode
FROM Currencies c
JOIN Companies co ON c.CountryCode = co.Country
WHERE co.CompanyId = @CompanyId",
                new { CompanyId });

            return currency ?? "SGD";
        }

    }

    /// <summary>
    /// Row shape for the customer list queries; Dapper maps the CustomerId and CustomerName columns
    /// to these properties by name.
    /// </summary>
    public class CustomerVM
    {
        public long CustomerId { get; set; }
        public string CustomerName { get; set; } = "";
    }
}
