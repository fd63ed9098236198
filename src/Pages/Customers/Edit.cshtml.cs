/*
 * Loads one customer for editing and saves the changes back to the Customers table, with every
 * read and write scoped to the CompanyId held in session. OnGet checks the CUSTOMERS_MANAGE
 * permission and fetches the row with the creator and updater names. It then splits the stored
 * phone into a dialing code and a local number, and fills the country lists through LoadCountries.
 * OnPost trims and validates the posted fields, then runs the duplicate checks and the UPDATE
 * inside one transaction, joining the phone parts back together before writing. OnGetCurrency is a
 * separate JSON handler that looks up the currency for a country code.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using TalriVan.Models;
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace TalriVan.Pages.Customers
{
    public class EditModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Options for the country drop-down, rebuilt by LoadCountries from the active rows of
        /// Countries, ordered by name.
        /// </summary>
        public List<SelectListItem> Countries { get; set; } = new();
        /// <summary>
        /// Maps each country code to its phone dialing code; a null PhoneCode is stored as an empty
        /// string.
        /// </summary>
        public Dictionary<string, string> PhoneCodes { get; set; } = new();

        /// <summary>
        /// Receives the posted form fields in OnPost; in OnGet it is replaced by the database row.
        /// </summary>
        [BindProperty]
        public Customer Customer { get; set; } = new Customer();

        /// <summary>
        /// Filled in OnGet by splitting the stored phone, and posted back with the form.
        /// </summary>
        [BindProperty]
        public string PhoneCountryCode { get; set; } = "";

        public EditModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Read on each access; every handler opens its own SqlConnection with it and disposes that
        /// connection when the handler ends.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB");

        public async Task<IActionResult> OnGet(long id)
        {
            // The permission check runs before the session check, so a caller without
            // CUSTOMERS_MANAGE goes to AccessDenied even when no company is in session.
            bool hasPermission = await _permissionService.HasPermission(HttpContext, "CUSTOMERS_MANAGE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            using var conn = new SqlConnection(Connection);

            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (!companyId.HasValue)
                return RedirectToPage("/Login");

            // Matching on both CustomerId and CompanyId means an id from another company returns
            // no row and leads to the redirect below. The LEFT JOINs keep the customer when
            // CreatedBy or UpdatedBy has no matching user, leaving that name null.
            Customer =
                conn.QueryFirstOrDefault<Customer>(@"SELECT 
                    c.CustomerId,
                    c.CustomerCode,
                    c.CustomerName,
                    c.CustomerType,
                    c.ContactPerson,
                    c.UEN,
                    c.Email,
                    c.Phone,
                    c.BillingAddress,
                    c.ShippingAddress,
                    c.City,
                    c.Country,
                    c.PostalCode,
                    c.Currency,
                    c.PaymentTerms,
                    c.CreditLimit,
                    c.Status,
                    c.CreatedAt,
                    c.CreatedBy,
                    c.UpdatedAt,
                    c.UpdatedBy,
                    u1.FullName AS CreatedByName,
                    u2.FullName AS UpdatedByName
                  FROM Customers c
                  LEFT JOIN Users u1 ON c.CreatedBy = u1.UserId
                  LEFT JOIN Users u2 ON c.UpdatedBy = u2.UserId
                  WHERE c.CustomerId = @Id
                  AND c.CompanyId = @CompanyId", new { Id = id, CompanyId = companyId });

            if (Customer == null)
                return RedirectToPage("/Customers/Index");

            // Rows with a null or empty type show as "Company" in the form.
            if (string.IsNullOrEmpty(Customer.CustomerType))
            {
                Customer.CustomerType = "Company";
            }

            LoadCountries(conn);

            // Splits only at the first space: "65 91234567" gives code "65" and phone "91234567",
            // while "91234567" with no space is left whole and PhoneCountryCode stays "".
            if (!string.IsNullOrWhiteSpace(Customer.Phone))
            {
                var parts = Customer.Phone.Split(' ', 2);

                if (parts.Length == 2)
                {
                    PhoneCountryCode = parts[0];
                    Customer.Phone = parts[1];
                }
            }

            return Page();
        }

        private void LoadCountries(SqlConnection conn)
        {
            // Dapper maps the three selected columns into the tuple fields.
            var data = conn.Query<(string CountryCode, string CountryName, string PhoneCode)>(
                @"SELECT CountryCode, CountryName, PhoneCode
                  FROM Countries
                  WHERE IsActive = 1
                  ORDER BY CountryName");

            Countries = new List<SelectListItem>();
            PhoneCodes.Clear();

            foreach (var row in data)
            {
                Countries.Add(new SelectListItem
                {
                    Value = row.CountryCode,
                    Text = row.CountryName
                });

                // The indexer overwrites rather than throws, so a repeated country code keeps the
                // phone code of the last row.
                PhoneCodes[row.CountryCode] = row.PhoneCode ?? "";
            }
        }
        /// <summary>
        /// Returns JSON of the form { currency }, with null when no active currency row matches the
        /// code; if several rows match, ExecuteScalar takes the first column of the first row.
        /// </summary>
        public async Task<IActionResult> OnGetCurrency(string country)
        {
            bool hasPermission = await _permissionService.HasPermission(HttpContext, "CUSTOMERS_VIEW");
            if (!hasPermission)
                return new JsonResult(new { error = "Access Denied" });

            using var conn = new SqlConnection(Connection);

            var currency = conn.ExecuteScalar<string>(@"SELECT CurrencyCode
                  FROM Currencies
                  WHERE CountryCode = @country
                  AND IsActive = 1", new { country });

            return new JsonResult(new { currency });
        }

        public async Task<IActionResult> OnPost()
        {
            bool hasPermission = await _permissionService.HasPermission(HttpContext, "CUSTOMERS_MANAGE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }

            // Trimming happens before validation, so the email and phone patterns and the
            // duplicate checks see the trimmed values; a null field stays null.
            Customer.CustomerName = Customer.CustomerName?.Trim();
            Customer.ContactPerson = Customer.ContactPerson?.Trim();
            Customer.Email = Customer.Email?.Trim();
            Customer.Phone = Customer.Phone?.Trim();
            Customer.City = Customer.City?.Trim();
            Customer.UEN = Customer.UEN?.Trim();

            using var conn = new SqlConnection(Connection);
            int? companyId = HttpContext.Session.GetInt32("CompanyId");
            int? userId = HttpContext.Session.GetInt32("UserId");
            if (!companyId.HasValue || !userId.HasValue)
                return RedirectToPage("/Login");

            // Credit Limit validation
            if (Customer.CreditLimit.HasValue)
            {
                if (Customer.CreditLimit.Value < 0)
                {
                    ModelState.AddModelError("Customer.CreditLimit",
                        "Credit Limit cannot be negative.");
                }

                if (Customer.CreditLimit.Value > 999999999.99M)
                {
                    ModelState.AddModelError("Customer.CreditLimit",
                        "Credit Limit cannot exceed 999999999.99.");
                }
            }
            if (!ModelState.IsValid)
            {
                // Countries and PhoneCodes are not bound from the form, so they are reloaded on
                // every path that returns Page().
                LoadCountries(conn);
                return Page();
            }

            // Read current status from DB (source of truth)
            var currentStatus = conn.ExecuteScalar<string>(
                @"SELECT Status
                  FROM Customers
                  WHERE CustomerId = @CustomerId
                  AND CompanyId = @CompanyId",
                new { CustomerId = Customer.CustomerId, CompanyId = companyId });

            // Inactive customers cannot be edited
            if (string.Equals(currentStatus, "INACTIVE", StringComparison.OrdinalIgnoreCase))
            {
                // This runs on the posted value before the normalization below, so only the exact
                // string "ACTIVE" lets a stored inactive customer through, and that save
                // reactivates it.
                if (Customer.Status != "ACTIVE")
                {
                    ModelState.AddModelError("", "Inactive customers cannot be edited. Activate customer first.");
                    LoadCountries(conn);
                    return Page();
                }
            }

            // Normalize status value
            if (string.IsNullOrEmpty(Customer.Status))
            {
                Customer.Status = "INACTIVE";
            }
            else
            {
                Customer.Status = Customer.Status.Trim().ToUpper();
            }

            // Email validation
            if (!string.IsNullOrWhiteSpace(Customer.Email))
            {
                var emailPattern = @"^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$";

                if (!System.Text.RegularExpressions.Regex.IsMatch(
                        Customer.Email.Trim(),
                        emailPattern))
                {
                    ModelState.AddModelError("", "Invalid email address.");
                    LoadCountries(conn);
                    return Page();
                }
            }

            // Phone validation
            if (!string.IsNullOrWhiteSpace(Customer.Phone) &&
                !System.Text.RegularExpressions.Regex.IsMatch(
                    Customer.Phone,
                    @"^[0-9]{6,15}$"))
            {
                ModelState.AddModelError("Customer.Phone",
                    "Phone number must contain digits only.");

                LoadCountries(conn);
                return Page();
            }

            // The connection must be open before BeginTransaction; the earlier Dapper calls opened
            // and closed it on their own.
            conn.Open();

            using var trans = conn.BeginTransaction();

            // Duplicate check - CustomerName
            var nameExists = conn.ExecuteScalar<int>(@"SELECT COUNT(1)
      FROM Customers
      WHERE LOWER(LTRIM(RTRIM(CustomerName))) =
            LOWER(LTRIM(RTRIM(@CustomerName)))
      AND CompanyId = @CompanyId
      AND CustomerId <> @CustomerId
      AND IsDeleted = 0", new
            {
                Customer.CustomerName,
                CompanyId = companyId.Value,
                Customer.CustomerId
            }, trans);

            if (nameExists > 0)
            {
                // Each early return after BeginTransaction rolls back first, ending the
                // transaction before the page is re-rendered.
                trans.Rollback();
                ModelState.AddModelError("", "Customer name already exists for this company.");
                LoadCountries(conn);
                return Page();
            }

            // Duplicate check - Email
            if (!string.IsNullOrWhiteSpace(Customer.Email))
            {
                // Runs only when an email was given, so any number of customers may have no email.
                var emailExists = conn.ExecuteScalar<int>(@"SELECT COUNT(1)
      FROM Customers
      WHERE LOWER(LTRIM(RTRIM(Email))) =
            LOWER(LTRIM(RTRIM(@Email)))
      AND CompanyId = @CompanyId
      AND CustomerId <> @CustomerId
      AND IsDeleted = 0", new
                {
                    Customer.Email,
                    CompanyId = companyId.Value,
                    Customer.CustomerId
                }, trans);

                if (emailExists > 0)
                {
                    trans.Rollback();
                    ModelState.AddModelError("Customer.Email", "Email already exists");
                    LoadCountries(conn);
                    return Page();
                }
            }

            // Joins the parts split in OnGet back together: "65" and "91234567" give "65
            // 91234567"; with no code the result is "91234567", and with no number it is just
            // "65".
            string fullPhone = (PhoneCountryCode + " " + Customer.Phone).Trim();

            // CustomerCode, CreatedAt and CreatedBy are not in the SET list, so they keep their
            // stored values; UpdatedAt comes from the database clock in UTC.
            string sql = @"UPDATE Customers
                SET CustomerName = @CustomerName,
                    CustomerType = @CustomerType,
                    ContactPerson = @ContactPerson,
                    UEN = @UEN,
                    Email = @Email,
                    Phone = @Phone,
                    BillingAddress = @BillingAddress,
                    ShippingAddress = @ShippingAddress,
                    City = @City,
                    Country = @Country,
                    PostalCode = @PostalCode,
                    Currency = @Currency,
                    PaymentTerms = @PaymentTerms,
                    CreditLimit = @CreditLimit,
                    Status = @Status,
                    UpdatedAt = SYSUTCDATETIME(),
                    UpdatedBy = @UserId
                WHERE CustomerId = @CustomerId
                AND CompanyId = @CompanyId";

            try
            {
                conn.Execute(sql, new
                {
                    Customer.CustomerId,
                    Customer.CustomerName,
                    Customer.CustomerType,
                    Customer.ContactPerson,
                    Customer.UEN,
                    Customer.Email,
                    Phone = fullPhone,
                    Customer.BillingAddress,
                    Customer.ShippingAddress,
                    Customer.City,
                    Customer.Country,
                    Customer.PostalCode,
                    Customer.Currency,
                    Customer.PaymentTerms,
                    Customer.CreditLimit,
                    Customer.Status,
                    CompanyId = companyId,
                    UserId = userId
                }, trans);

                trans.Commit();
            }
            catch
            {
                // A failing UPDATE is rolled back and the exception is rethrown unchanged.
                trans.Rollback();
                throw;
            }

            // After a successful save the user returns to the customer list.
            return RedirectToPage("/Customers/Index");
        }
    }
}
