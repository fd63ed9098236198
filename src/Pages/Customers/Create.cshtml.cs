/*
 * Creates a customer record for the signed-in user's company. OnGet checks the manage permission,
 * then loads active countries into a dropdown list and a country-to-phone-code map. OnGetCurrency
 * returns a country's active currency as JSON. OnPost trims and validates the bound fields, checks
 * the company's newest subscription and customer limit, and rejects duplicate names and emails in
 * the company. It then inserts the row in a transaction and writes an audit entry. Each error that
 * redisplays the form calls OnGet first, so the country lists are refilled.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using System.Security.Claims;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Customers
{
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string; each handler builds its own SqlConnection from
        /// it instead of sharing one.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Not bound from the form, so it is empty on POST until OnGet refills it before the page
        /// is redisplayed.
        /// </summary>
        public List<SelectListItem> Countries { get; set; } = new List<SelectListItem>();
        /// <summary>
        /// Maps country code to phone code, with a null phone code stored as an empty string;
        /// ToDictionary throws if two active country rows share a code.
        /// </summary>
        public Dictionary<string, string?> PhoneCodes { get; set; } = new();

        public CreateModel(IConfiguration config, LoggingService logger , PermissionService permissionService)
        {
            _config = config;
            _logger = logger;
            _permissionService = permissionService;
            
        }

        /// <summary>
        /// These attributes run during model binding, before OnPost trims, so the length limit
        /// applies to the untrimmed posted value.
        /// </summary>
        [BindProperty]
        [Required(ErrorMessage = "Customer Name is required")]
        [StringLength(100, ErrorMessage = "Customer Name cannot exceed 100 characters")]
        public string CustomerName { get; set; } = "";

        /// <summary>
        /// Defaults to "Company", which makes UEN required in OnPost; "Individual" clears UEN
        /// before the insert.
        /// </summary>
        [BindProperty]
        public string CustomerType { get; set; } = "Company";

        [BindProperty]
        [StringLength(100, ErrorMessage = "Contact Person cannot exceed 100 characters")]
        public string? ContactPerson { get; set; }

        [BindProperty]
        [StringLength(20, ErrorMessage = "UEN cannot exceed 20 characters")]
        public string? UEN { get; set; }

        [BindProperty]
        [EmailAddress(ErrorMessage = "Enter valid email address")]
        [StringLength(100, ErrorMessage = "Email cannot exceed 100 characters")]
        public string? Email { get; set; }

        /// <summary>
        /// Not stored on its own; OnPost joins it in front of Phone with a space to build the
        /// stored phone value.
        /// </summary>
        [BindProperty]
        public string? PhoneCountryCode { get; set; }

        [BindProperty]
        [StringLength(20, ErrorMessage = "Phone cannot exceed 20 characters")]
        public string? Phone { get; set; }

        [BindProperty]
        [StringLength(200, ErrorMessage = "Billing Address cannot exceed 200 characters")]
        public string? BillingAddress { get; set; }

        [BindProperty]
        [StringLength(200, ErrorMessage = "Shipping Address cannot exceed 200 characters")]
        public string? ShippingAddress { get; set; }

        [BindProperty]
        [StringLength(50, ErrorMessage = "City cannot exceed 50 characters")]
        public string? City { get; set; }

        [BindProperty]
        public string? Country { get; set; }

        [BindProperty]
        [StringLength(20, ErrorMessage = "Postal Code cannot exceed 20 characters")]
        public string? PostalCode { get; set; }

        /// <summary>
        /// OnPost overwrites it with the currency looked up from Country, so a posted value never
        /// reaches the insert.
        /// </summary>
        [BindProperty]
        public string? Currency { get; set; }

        [BindProperty]
        public string? PaymentTerms { get; set; }

        /// <summary>
        /// A null value skips the range check and is inserted as null.
        /// </summary>
        [BindProperty]
        [Range(0, 999999999.99, ErrorMessage = "Credit Limit must be between 0 and 999999999.99.")]
        public decimal? CreditLimit { get; set; }

        /// <summary>
        /// OnPost upper-cases it, so "active" is stored as "ACTIVE"; no check limits it to a fixed
        /// set of values.
        /// </summary>
        [BindProperty]
        public string Status { get; set; } = "ACTIVE";

        public async Task<IActionResult> OnGet()
        {
            // Requires CUSTOMERS_MANAGE, the same permission as OnPost, while OnGetCurrency needs
            // only CUSTOMERS_VIEW.
            var isValid = await _permissionService.HasPermission(HttpContext, "CUSTOMERS_MANAGE");
            if (!isValid)
            {
                return RedirectToPage("/AccessDenied");
            }
            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));

            // Dapper maps the three columns by position into the value tuple, and the ORDER BY
            // sets the dropdown order.
            var countries = await con.QueryAsync<(string Code, string Name, string? PhoneCode)>(@"
                SELECT CountryCode AS Code, CountryName AS Name, PhoneCode
                FROM Countries
                WHERE IsActive = 1
                ORDER BY CountryName");

            Countries = countries.Select(c => new SelectListItem
            {
                Value = c.Code,
                Text = c.Name,
                Selected = false
            }).ToList();

            // The query result is enumerated a second time here; Dapper's default buffered query
            // holds the rows in memory, so this does not query again.
            PhoneCodes = countries.ToDictionary(c => c.Code, c => c.PhoneCode ?? "");

            return Page();
        }

        /// <summary>
        /// Reached through the "Currency" handler name. It answers with either { currency } or {
        /// error }, both with status 200, and currency is null when the country has no active
        /// currency row.
        /// </summary>
        public async Task<IActionResult> OnGetCurrency(string country)
        {
            var isValid = await _permissionService.HasPermission(HttpContext, "CUSTOMERS_VIEW");
            if (!isValid)
            {
                return new JsonResult(new { error = "Access Denied" });
            }
            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));

            var currency = await con.ExecuteScalarAsync<string>(@"
                SELECT CurrencyCode
                FROM Currencies
                WHERE CountryCode = @country
                AND IsActive = 1", new { country });

            return new JsonResult(new { currency });
        }

        
        public async Task<IActionResult> OnPost()
        {
            var isValid = await _permissionService.HasPermission(HttpContext, "CUSTOMERS_MANAGE");
            if (!isValid)
            {
                return RedirectToPage("/AccessDenied");
            }
            // The explicit checks below test these trimmed values. Email is lower-cased so the
            // stored value and the duplicate check agree.
            CustomerName = CustomerName?.Trim() ?? "";
            CustomerType = CustomerType?.Trim();
            ContactPerson = ContactPerson?.Trim();
            UEN = UEN?.Trim();
            Email = Email?.Trim().ToLower();
            Phone = Phone?.Trim();
            BillingAddress = BillingAddress?.Trim();
            ShippingAddress = ShippingAddress?.Trim();
            City = City?.Trim();
            Country = Country?.Trim();
            PostalCode = PostalCode?.Trim();
            Currency = Currency?.Trim();
            PaymentTerms = PaymentTerms?.Trim();
            // A null Status falls back to "ACTIVE", but a whitespace-only value becomes an empty
            // string.
            Status = Status?.Trim().ToUpper() ?? "ACTIVE";

            if (string.IsNullOrWhiteSpace(CustomerName))
                ModelState.AddModelError("", "Customer Name is required");

            if (string.IsNullOrWhiteSpace(CustomerType))
                ModelState.AddModelError("", "Customer Type is required");

            // The comparison is case-sensitive, so a posted "company" does not require a UEN.
            if (CustomerType == "Company" && string.IsNullOrWhiteSpace(UEN))
                ModelState.AddModelError("UEN", "UEN is required for company customers");

            if (string.IsNullOrWhiteSpace(ContactPerson))
                ModelState.AddModelError("", "Contact Person is required");

            if (string.IsNullOrWhiteSpace(Email))
            {
                ModelState.AddModelError("", "Email is required");
            }
            else
            {
                string emailPattern = @"^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$";
                if (!System.Text.RegularExpressions.Regex.IsMatch(Email.Trim(), emailPattern))
                    ModelState.AddModelError("", "Enter valid email address");
            }

            // Phone must be bare digits, so "+65 1234567" fails; the dialling prefix arrives
            // separately in PhoneCountryCode.
            if (string.IsNullOrWhiteSpace(Phone))
            {
                ModelState.AddModelError("", "Phone Number is required");
            }
            else if (!System.Text.RegularExpressions.Regex.IsMatch(Phone, @"^[0-9]{6,15}$"))
            {
                ModelState.AddModelError("", "Phone Number must contain 6 to 15 digits");
            }

            if (string.IsNullOrWhiteSpace(BillingAddress))
                ModelState.AddModelError("", "Billing Address is required");

            if (string.IsNullOrWhiteSpace(City))
                ModelState.AddModelError("", "City is required");

            if (string.IsNullOrWhiteSpace(Country))
                ModelState.AddModelError("", "Country is required");

            if (string.IsNullOrWhiteSpace(PostalCode))
                ModelState.AddModelError("", "Postal Code is required");

            if (string.IsNullOrWhiteSpace(PaymentTerms))
                ModelState.AddModelError("", "Payment Terms is required");            

            // OnGet is called only to refill Countries and PhoneCodes. Its own result is
            // discarded, and it checks the permission again.
            if (!ModelState.IsValid)
            {
                await OnGet();
                return Page();
            }

            // The connection stays closed for the queries below, which Dapper opens and closes as
            // needed.
            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));

            var companyClaim = User.FindFirst("CompanyId");
            var userClaim = User.FindFirst(ClaimTypes.NameIdentifier);

            if (companyClaim == null || userClaim == null)
                return RedirectToPage("/Login");

            // long.Parse throws if either claim value is not numeric.
            long companyId = long.Parse(companyClaim.Value);
            long userId = long.Parse(userClaim.Value);

            // Only the newest subscription by SubscriptionId is checked; an older active row is
            // ignored.
            var subscription = await con.QueryFirstOrDefaultAsync<SubscriptionInfo>(@"
            SELECT TOP 1
                cs.SubscriptionStatus AS Status,
                cs.EndDate,
                p.MaxCustomers
            FROM CompanySubscriptions cs
            JOIN SubscriptionPlans p ON cs.PlanId = p.PlanId
            WHERE cs.CompanyId = @CompanyId
            ORDER BY cs.SubscriptionId DESC", new { CompanyId = companyId });

            if (subscription == null)
            {
                ModelState.AddModelError("", "No active subscription found");
                await OnGet();
                return Page();
            }

            if (subscription.Status != "ACTIVE")
            {
                ModelState.AddModelError("", "Subscription is inactive");
                await OnGet();
                return Page();
            }

            // A null EndDate means no expiry; otherwise EndDate is compared against the current
            // UTC time.
            if (subscription.EndDate != null && subscription.EndDate.Value < DateTime.UtcNow)
            {
                ModelState.AddModelError("", "Your subscription has expired");
                await OnGet();
                return Page();
            }

            // Soft-deleted customers are not counted toward the plan limit.
            var customerCount = await con.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM Customers
                WHERE CompanyId = @CompanyId
                AND IsDeleted = 0", new { CompanyId = companyId });

            // With MaxCustomers 50 and 50 existing customers, the add is refused; a null
            // MaxCustomers means no limit.
            if (subscription.MaxCustomers != null &&
                customerCount >= subscription.MaxCustomers)
            {
                ModelState.AddModelError("",
                    $"Customer limit reached ({subscription.MaxCustomers})");

                await OnGet();
                return Page();
            }

            // Both sides are trimmed and lower-cased, so " Acme " matches an existing "acme" in
            // the same company.
            var exists = await con.ExecuteScalarAsync<int>(@"
                SELECT COUNT(1)
                FROM Customers
                WHERE LOWER(LTRIM(RTRIM(CustomerName))) =
LOWER(LTRIM(RTRIM(@CustomerName)))
                AND CompanyId = @CompanyId
                AND IsDeleted = 0",
                new { CustomerName, CompanyId = companyId });

            if (exists > 0)
            {
                ModelState.AddModelError("", "Customer already exists");
                await OnGet();
                return Page();
            }

            // Email is never empty here, because validation required it, so this check always
            // runs.
            if (!string.IsNullOrWhiteSpace(Email))
            {
                var emailExists = await con.ExecuteScalarAsync<int>(@"
        SELECT COUNT(1)
        FROM Customers
        WHERE LOWER(LTRIM(RTRIM(Email))) =
      LOWER(LTRIM(RTRIM(@Email)))
        AND CompanyId = @CompanyId
        AND IsDeleted = 0",
        new { Email, CompanyId = companyId });

                if (emailExists > 0)
                {
                    ModelState.AddModelError("Email", "Email already exists");
                    await OnGet();
                    return Page();
                }
            }
            // A country with no active currency row yields null, which is stored as the customer's
            // currency.
            var currencyCode = await con.ExecuteScalarAsync<string>(@"
                SELECT CurrencyCode
                FROM Currencies
                WHERE CountryCode = @Country
                AND IsActive = 1", new { Country });

            Currency = currencyCode;

            if (CustomerType == "Individual")
            {
                UEN = null;
            }
            // A PhoneCountryCode of "+65" and a Phone of "91234567" are stored as "+65 91234567".
            var fullPhone = string.IsNullOrWhiteSpace(PhoneCountryCode)
            ? Phone
            : (PhoneCountryCode + " " + Phone).Trim();  

            // CustomerCode pads the next sequence value to eight digits, so 42 becomes
            // "CUS-00000042". SCOPE_IDENTITY returns the identity created by this insert in the
            // same batch.
            var sql = @"
INSERT INTO Customers
(
CustomerCode,
CustomerName,
CustomerType,
CustomerCategory,
ContactPerson,
UEN,
Email,
Phone,
BillingAddress,
ShippingAddress,
City,
Country,
PostalCode,
Currency,
PaymentTerms,
CreditLimit,
Status,
CompanyId,
IsDeleted,
CreatedAt,
CreatedBy
)
VALUES
(
'CUS-' + RIGHT('00000000' + CAST(NEXT VALUE FOR SeqCustomerCode AS VARCHAR),8),
@CustomerName,
@CustomerType,
'CUSTOMER',
@ContactPerson,
@UEN,
@Email,
@Phone,
@BillingAddress,
@ShippingAddress,
@City,
@Country,
@PostalCode,
@Currency,
@PaymentTerms,
@CreditLimit,
@Status,
@CompanyId,
0,
SYSUTCDATETIME(),
@UserId
);

SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
";

            // Opened explicitly because BeginTransaction needs an open connection.
            await con.OpenAsync();

            // The transaction covers only the insert and the identity select.
            using var tran = con.BeginTransaction();

            long CustomerId;

            try
            {
                // The transaction must be passed here, because SqlClient rejects a command on a
                // connection with a pending transaction unless the command is enlisted in it.
                CustomerId = await con.ExecuteScalarAsync<long>(sql, new
                {
                    CustomerName,
                    CustomerType,
                    ContactPerson,
                    UEN,
                    Email,
                    Phone = fullPhone,
                    BillingAddress,
                    ShippingAddress,
                    City,
                    Country,
                    PostalCode,
                    Currency,
                    PaymentTerms,
                    CreditLimit,
                    Status,
                    CompanyId = companyId,
                    UserId = userId
                }, tran);

                tran.Commit();
            }
            catch
            {
                // Rolls back and rethrows, so the audit entry and redirect are skipped when the
                // insert fails.
                tran.Rollback();
                throw;
            }

            // Runs after the commit, so if logging fails the customer stays saved.
            await _logger.LogAudit(
            companyId,
            userId,
            "CREATE",
            "CUSTOMER",
            CustomerId,
            $"Customer '{CustomerName}' created"
            );

            return RedirectToPage("/Customers/Index");
        }

    }

    /// <summary>
    /// Filled by Dapper from the subscription query using the column aliases Status, EndDate and
    /// MaxCustomers.
    /// </summary>
    public class SubscriptionInfo
    {
        public string? Status { get; set; }
        public DateTime? EndDate { get; set; }
        public int? MaxCustomers { get; set; }
    }
}
