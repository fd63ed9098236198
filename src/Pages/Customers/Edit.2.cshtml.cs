/*
 * Backs a Razor page that edits one customer row in SQL Server. GET fills the lookup lists and
 * loads the customer together with the names of the users who created and last updated it. POST
 * runs database and in-code checks before issuing a single UPDATE, then redirects back to this
 * page with a query flag. A separate JSON handler returns the currency for a country. Each
 * handler, and LoadDropdowns, opens its own connection from the decrypted DefaultConnection
 * string, and failures are logged through IAppLogger.
 */
using TalriVan.Data;
using TalriVan.Models;
using TalriVan.Security;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Text.Json;

namespace TalriVan.Pages.Customers
{
    public class EditModel : PageModel
    {

        /// <summary>
        /// Used only to read the encrypted DefaultConnection string, which is decrypted again on
        /// every connection.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Receives the exception message from the catch blocks of both page handlers.
        /// </summary>
        private readonly IAppLogger _logger;

        public EditModel(
            IConfiguration configuration,
            IAppLogger logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// With BindProperty and no SupportsGet, this is filled from the form only on POST; on GET
        /// it is assigned from the database row.
        /// </summary>
        [BindProperty]
        public Customer Customer { get; set; } = new();

        /// <summary>
        /// One entry per row returned by LoadDropdowns, using the country name as both value and
        /// text.
        /// </summary>
        public List<SelectListItem> Countries { get; set; } = new();

        public List<SelectListItem> CustomerTypes { get; set; }
            = new();

        /// <summary>
        /// Distinct currency strings, kept in the order they first appear in the country query.
        /// </summary>
        public List<string> Currencies { get; set; } = new();

        /// <summary>
        /// Maps a country name to its phone code; a country repeated in the query keeps the last
        /// code read.
        /// </summary>
        public Dictionary<string, string> PhoneCodes { get; set; }
            = new();

        public string PhoneCountryCode { get; set; } = "";
        /// <summary>
        /// Returns NotFound when no row has this id, and redirects to Index with a TempData message
        /// when anything throws, including a failed LoadDropdowns.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long id)
{
    try
    {
            VersionService.ApplyVersion(
        ViewData
    );

        // Runs before the customer query, so a failure here skips the load and goes straight to
        // the catch block.
        await LoadDropdowns();

        using var connection =
            new SqlConnection(
             Cryptography.Decrypt(
             _configuration.GetConnectionString(
                "DefaultConnection"
             )!)
          );

        connection.Open();

        // ✅ GET CUSTOMER ONLY
        using var cmd =
            new SqlCommand(
            @"SELECT
                c.CustomerId,
                c.CustomerCode,
                c.CustomerName,
                c.CustomerType,
                c.UEN,
                c.Phone,
                c.Email,
                c.ContactPerson,
                c.BillingAddress,
                c.ShippingAddress,
                c.City,
                c.Country,
                c.PostalCode,
                c.Currency,
                c.CreditLimit,
                c.PaymentTerms,
                c.IsActive,
                c.CreatedAt,   
                c.CreatedBy,   
                c.UpdatedAt,   
                c.UpdatedBy,   
                cu.UserName AS CreatedByName,
                uu.UserName AS UpdatedByName
              FROM Customers c
              LEFT JOIN Users cu
                  ON c.CreatedBy = cu.UserId
              LEFT JOIN Users uu
                  ON c.UpdatedBy = uu.UserId
              WHERE c.CustomerId=@CustomerId",
                connection);

        // AddWithValue infers bigint from the long id, matching the cast to long when the row is
        // read.
        cmd.Parameters.AddWithValue(
            "@CustomerId",
            id);

        using var reader =
            await cmd.ExecuteReaderAsync();

       if (await reader.ReadAsync())
{
    // CreditLimit and UpdatedAt are compared with DBNull before converting, because casting DBNull
    // throws; CreatedAt is cast directly, so a NULL CreatedAt throws and ends in the redirect to
    // Index.
    Customer = new Customer
    {
        CustomerId =
            (long)reader["CustomerId"],

        CustomerCode =
            reader["CustomerCode"]?.ToString()
            ?? "",

        CustomerName =
            reader["CustomerName"]?.ToString()
            ?? "",

        CustomerType =
            reader["CustomerType"]?.ToString()
            ?? "",

        UEN =
            reader["UEN"]?.ToString(),

        Phone =
            reader["Phone"]?.ToString(),

        Email =
            reader["Email"]?.ToString(),

        ContactPerson =
            reader["ContactPerson"]?.ToString(),

        BillingAddress =
            reader["BillingAddress"]?.ToString(),

        ShippingAddress =
            reader["ShippingAddress"]?.ToString(),

        City =
            reader["City"]?.ToString(),

        Country =
            reader["Country"]?.ToString(),

        PostalCode =
            reader["PostalCode"]?.ToString(),

        Currency =
            reader["Currency"]?.ToString(),

        CreditLimit =
            reader["CreditLimit"] == DBNull.Value
                ? null
                : Convert.ToDecimal(
                    reader["CreditLimit"]),

        PaymentTerms =
            reader["PaymentTerms"]?.ToString(),

        Status =
            reader["IsActive"] != DBNull.Value &&
            Convert.ToBoolean(
                reader["IsActive"])
                ? "ACTIVE"
                : "INACTIVE",

        CreatedAt =
            (DateTime)reader["CreatedAt"],

     

        UpdatedAt =
            reader["UpdatedAt"] == DBNull.Value
                ? null
                : (DateTime)reader["UpdatedAt"],
        
        CreatedByName =
             reader["CreatedByName"]?.ToString()
             ?? "-",

        UpdatedByName =
            reader["UpdatedByName"]?.ToString()
            ?? "-",
    };
}
else
{
    // No row matched the id, so the page returns 404 instead of showing an empty form.
    return NotFound();
}

        return Page();
    }
    catch (Exception ex)
    {
        _logger.Log(
            LogLevel.ERROR,
            ActionName.CUSTOMER_EDIT,
            ex.Message,
            null);

        TempData["Error"] =
            "Failed to load customer.";

        // Uses TempData because the message has to survive the redirect to the Index page.
        return RedirectToPage("Index");
    }
}

/// <summary>
/// Named page handler for a GET with handler=Currency; it looks up the currency for the given
/// country name and returns it as JSON of the form {"currency": ...}.
/// </summary>
public async Task<IActionResult> OnGetCurrencyAsync(string country)
{
    try
    {
        using var connection =
            new SqlConnection(
                Cryptography.Decrypt(
                    _configuration.GetConnectionString(
                        "DefaultConnection")!));

        connection.Open();

        using var cmd =
            new SqlCommand(
            "SELECT Currency FROM Countries WHERE CountryName=@Country",
            connection);

        cmd.Parameters.AddWithValue(
            "@Country",
            country);

        // ExecuteScalarAsync yields null when no row matches, which the null check below turns
        // into an empty string.
        var currency =
            await cmd.ExecuteScalarAsync();

        return new JsonResult(new
        {
            currency =
                currency?.ToString()
                ?? ""
        });
    }
    catch
    {
        // Any failure, including a missing connection string, is reported as an empty currency
        // rather than an error status.
        return new JsonResult(new
        {
            currency = ""
        });
    }
}


        /// <summary>
        /// Validates the bound Customer and updates it. Some failures return Page with the form
        /// values kept, a duplicate name redirects, and success redirects with success=true.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
{
    try
    {

        // Loaded first so that every return Page below, including the one in the catch block,
        // renders with filled lists.
        await LoadDropdowns();

        using var conn =
            new SqlConnection(
                Cryptography.Decrypt(
                    _configuration.GetConnectionString(
                        "DefaultConnection")!));

        conn.Open();

        // ✅ COUNTRY VALIDATION
        using var countryCheck =
            new SqlCommand(
                @"SELECT COUNT(*)
                  FROM Countries
                  WHERE CountryName=@Country",
                conn);

        countryCheck.Parameters.AddWithValue(
            "@Country",
            Customer.Country);

        // This check counts any Countries row with that name, active or not, so it accepts more
        // names than LoadDropdowns offers.
        int countryExists =
            (int)await countryCheck.ExecuteScalarAsync();

        if (countryExists == 0)
        {
            ModelState.AddModelError(
                "",
                "Invalid country selected.");

            // Stops at the first problem; none of the field checks below run for an unknown
            // country.
            return Page();
        }

        // 🔥 COMPANY NAME DUPLICATE CHECK
        using var nameCheck =
            new SqlCommand(
                @"SELECT COUNT(*)
          FROM Customers
          WHERE CustomerName=@Name
          AND CustomerId<>@Id",
                conn);

        nameCheck.Parameters.AddWithValue(
            "@Name",
            Customer.CustomerName);

        nameCheck.Parameters.AddWithValue(
            "@Id",
            Customer.CustomerId);

        int nameExists =
            (int)await nameCheck.ExecuteScalarAsync();

        // The name must be unique among other customers; the row being edited is excluded by id.
        // Redirecting issues a fresh GET, so the stored record is shown again rather than the
        // submitted values.
        if (nameExists > 0)
        {
            // 🔥 REDIRECT WITH ERROR PARAM
            return RedirectToPage(
                new
                {
                    id = Customer.CustomerId,
                    duplicateName = true
                });
        }

        // Only errors added after this point block the update; errors already in ModelState from
        // binding are counted here and do not stop it by themselves.
        int existingErrors =
            ModelState.ErrorCount;

        // 🔥 UEN FORMAT VALIDATION
if (!string.IsNullOrWhiteSpace(Customer.UEN))
{
    var uen =
        Customer.UEN.Trim().ToUpper();

    // A UEN needs 8 or 9 letters or digits, the last being a letter. For example " 53123456k "
    // becomes "53123456K", nine characters ending in K, so it passes, while "12345678" fails
    // because it ends in a digit.
    bool validCompanyUEN =
        uen.Length >= 8 &&
        uen.Length <= 9 &&
        uen.All(char.IsLetterOrDigit) &&
        (char.IsLetter(uen[^1]));

    if (!validCompanyUEN)
    {
        ModelState.AddModelError(
            nameof(Customer.UEN),
            "Invalid UEN");
    }

    // The trimmed, upper-cased value is written back even when invalid, so the redisplayed form
    // and the duplicate check below both see the normalized value.
    Customer.UEN = uen;
}

      
        // 🔥 EMAIL FORMAT VALIDATION
if (!IsValidEmail(Customer.Email))
{
    // Email is required here, since IsValidEmail rejects null or blank input.
    ModelState.AddModelError(
        nameof(Customer.Email),
        "Invalid Email");
}

// 🔥 PHONE FORMAT VALIDATION
if (!IsValidCountry(Customer.Country))
{
    // Checked against the fixed list in IsValidCountry. The phone check runs only when this
    // passes, which also guarantees IsValidPhone receives a non-null country.
    ModelState.AddModelError(
        nameof(Customer.Country),
        "Invalid Country");
}
else if (!IsValidPhone(
    Customer.Phone,
    Customer.Country))
{
    ModelState.AddModelError(
        nameof(Customer.Phone),
        "Invalid Phone");
}


// 🔥 CREDIT LIMIT VALIDATION
if (!Customer.CreditLimit.HasValue ||
    Customer.CreditLimit < 0 ||
    Customer.CreditLimit > 999999999.99m ||
    decimal.Round(
        Customer.CreditLimit.Value,
        2) != Customer.CreditLimit.Value)
{
    // The limit is required, must lie between 0 and 999,999,999.99, and may have at most two
    // decimals. For example, 12.345 rounds to a different value and is rejected, while 12.30
    // rounds to itself and passes.
    ModelState.AddModelError(
        nameof(Customer.CreditLimit),
        "Invalid Credit Limit");
}

        // 🔥 UEN DUPLICATE CHECK
if (!string.IsNullOrWhiteSpace(Customer.UEN))
{
    // Runs on the normalized UEN and excludes the customer's own row, so resaving an unchanged UEN
    // is not a duplicate.
    using var uenCheck =
        new SqlCommand(@"
            SELECT COUNT(*)
            FROM Customers
            WHERE UEN=@UEN
            AND CustomerId <> @Id",
            conn);

    uenCheck.Parameters.AddWithValue(
        "@UEN",
        Customer.UEN);

    uenCheck.Parameters.AddWithValue(
        "@Id",
        Customer.CustomerId);

    int dup =
        (int)await uenCheck.ExecuteScalarAsync();

    if (dup > 0)
    {
        ModelState.AddModelError(
            "",
            "UEN/Registration No already exists.");

        // Returns at once with a page-level error, even when field errors were also found above.
        return Page();
    }
}

        // Any error added by the format checks above blocks the update and shows the form again.
        if (ModelState.ErrorCount > existingErrors)
        {
            return Page();
        }

        // CustomerCode, CreatedAt and CreatedBy are not touched. UpdatedAt comes from the database
        // clock in UTC, and UpdatedBy from the SQL Server session context key UserId on this
        // connection, which SESSION_CONTEXT returns as NULL when the key is unset.
        using var cmd =
            new SqlCommand(
            @"UPDATE Customers SET
                CustomerName=@Name,
                CustomerType=@Type,
                UEN=@UEN,

                ContactPerson=@Contact,
                Phone=@Phone,
                Email=@Email,

                BillingAddress=@Billing,
                ShippingAddress=@Shipping,

                City=@City,
                Country=@Country,
                PostalCode=@Postal,

                Currency=@Currency,
                CreditLimit=@Credit,
                PaymentTerms=@Payment,
                IsActive=@Active,
                UpdatedAt=GETUTCDATE(),
                UpdatedBy=CONVERT(INT, SESSION_CONTEXT(N'UserId'))
            WHERE CustomerId=@Id",
                conn);

        cmd.Parameters.AddWithValue(
            "@Id",
            Customer.CustomerId);

        cmd.Parameters.AddWithValue(
            "@Name",
            Customer.CustomerName);

        cmd.Parameters.AddWithValue(
            "@Type",
            Customer.CustomerType);

        cmd.Parameters.AddWithValue(
            "@UEN",
            Customer.UEN);

        cmd.Parameters.AddWithValue(
            "@Contact",
            Customer.ContactPerson);

        cmd.Parameters.AddWithValue(
            "@Phone",
            Customer.Phone);

        cmd.Parameters.AddWithValue(
            "@Email",
            Customer.Email);

        cmd.Parameters.AddWithValue(
            "@Billing",
            Customer.BillingAddress);

        cmd.Parameters.AddWithValue(
            "@Shipping",
            Customer.ShippingAddress);

        cmd.Parameters.AddWithValue(
            "@City",
            Customer.City);

        cmd.Parameters.AddWithValue(
            "@Country",
            Customer.Country);

        cmd.Parameters.AddWithValue(
            "@Postal",
            Customer.PostalCode);

        cmd.Parameters.AddWithValue(
            "@Currency",
            Customer.Currency);

        // Validation above ensures CreditLimit has a value by this point.
        cmd.Parameters.AddWithValue(
            "@Credit",
            Customer.CreditLimit);

        cmd.Parameters.AddWithValue(
            "@Payment",
            Customer.PaymentTerms);

        // Any status other than exactly "ACTIVE" is stored as inactive.
        cmd.Parameters.AddWithValue(
            "@Active",
            Customer.Status == "ACTIVE" ? 1 : 0);

        await cmd.ExecuteNonQueryAsync();

       // Redirecting after the update makes the page reload the saved row with a GET, so a browser
       // refresh does not resubmit the form.
       return RedirectToPage(new
{
    id = Customer.CustomerId,
    success = true
});
    }
    catch (Exception ex)
    {
        _logger.Log(
            LogLevel.ERROR,
            ActionName.CUSTOMER_EDIT,
            ex.Message,
            null);

        // The exception text goes only to the log; the user sees a generic message on the
        // redisplayed form.
        ModelState.AddModelError(
            "",
            "Failed to update customer.");

        return Page();
    }
}



        /// <summary>
        /// An empty phone is accepted, so the field is optional. Otherwise it must be all digits,
        /// at least the country's minimum length and at most 15 characters. For example, "91234567"
        /// passes for Singapore (minimum 8) but fails for Philippines (minimum 10).
        /// </summary>
        private bool IsValidPhone(
            string? phone,
            string country)
        {
            if (string.IsNullOrWhiteSpace(phone))
                return true;

            Dictionary<string, int> minLength = new()
            {
                { "Malaysia", 9 },
                { "Singapore", 8 },
                { "Indonesia", 9 },
                { "Thailand", 9 },
                { "Vietnam", 9 },
                { "Philippines", 10 },
                { "Japan", 10 },
                { "South Korea", 9 },
                { "China", 10 },
                { "India", 10 },
                { "United States", 10 },
                { "Canada", 10 },
                { "Mexico", 10 },
                { "United Kingdom", 10 },
                { "Germany", 10 },
                { "France", 9 },
                { "UAE", 9 },
                { "Saudi Arabia", 9 },
                { "Australia", 9 },
                { "Brunei", 7 },
                { "Cambodia", 8 },
                { "Laos", 8 },
                { "Myanmar", 8 }
            };

            // The lookup is an exact match on the untrimmed name, so a listed country missing from
            // this table, such as "Spain", uses a minimum of 8.
            int length =
                minLength.ContainsKey(country)
                ? minLength[country]
                : 8;

            // 🔥 ONLY NUMBERS AFTER COUNTRY CODE
            return
                phone.All(char.IsDigit) &&
                phone.Length >= length &&
                phone.Length <= 15;
        }


        /// <summary>
        /// Returns true only when the trimmed name exactly matches one of the fixed entries; the
        /// comparison is case-sensitive, and null or blank input returns false.
        /// </summary>
        private bool IsValidCountry(
        string? country)
        {
            if (string.IsNullOrWhiteSpace(country))
                return false;

            var validCountries = new[]
            {
        "Malaysia",
        "Singapore",
        "United States",
        "India",
        "United Kingdom",
        "Japan",
        "South Korea",
        "China",
        "Thailand",
        "Indonesia",
        "Philippines",
        "Vietnam",
        "Germany",
        "France",
        "Spain",
        "Italy",
        "Netherlands",
        "UAE",
        "Saudi Arabia",
        "Qatar",
        "Australia",
        "New Zealand",
        "Canada",
        "Mexico",
        "Brazil",
        "Argentina",
        "South Africa",
        "Egypt",
        "Turkey",
        "Sri Lanka",
        "Nepal",
        "Pakistan",
        "Bangladesh",
        "Hong Kong",
        "Taiwan",
        "Brunei",
        "Cambodia",
        "Laos",
        "Myanmar"
    };

            return validCountries
                .Contains(country.Trim());
        }

        /// <summary>
        /// Trims only a local copy for the check, so the bound Customer.Email keeps any surrounding
        /// spaces.
        /// </summary>
        private bool IsValidEmail(
        string? email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            email = email.Trim();

            // Normal valid email formats
            var pattern =
                @"^[a-zA-Z0-9.!#$%&'*+/=?^_`{|}~-]+@[a-zA-Z0-9-]+(\.[a-zA-Z0-9-]+)+$";

            return
                System.Text.RegularExpressions.Regex.IsMatch(
                    email,
                    pattern);
        }

       /// <summary>
       /// Clears the lists before filling them, so calling it twice in a request does not duplicate
       /// entries. It opens its own connection, separate from the caller's.
       /// </summary>
       private async Task LoadDropdowns()
{
    Currencies.Clear();
    Countries.Clear();
    PhoneCodes.Clear();

    using var conn =
        new SqlConnection(
            Cryptography.Decrypt(
                _configuration.GetConnectionString(
                    "DefaultConnection")!));

    conn.Open();

    // Offers only active countries that have at least one active, non-deleted partner, sorted by
    // name.
    using var cmd =
        new SqlCommand(
        @"SELECT DISTINCT
            c.CountryName,
            c.Currency,
            c.PhoneCode
          FROM Countries c
          INNER JOIN Partners p
               ON p.Country = c.CountryName
          WHERE c.IsActive=1
          AND p.IsDeleted = 0
          AND p.IsActive=1
          ORDER BY c.CountryName",
            conn);

    using var r =
        await cmd.ExecuteReaderAsync();

    while (await r.ReadAsync())
    {
        string country =
            r["CountryName"]?.ToString()
            ?? "";

        string currency =
            r["Currency"]?.ToString()
            ?? "";

        string phoneCode =
            r["PhoneCode"]?.ToString()
            ?? "";

        Countries.Add(new SelectListItem
        {
            Value = country,
            Text = country
        });

        // The linear Contains keeps each currency once; several countries can share one currency.
        if (!Currencies.Contains(currency))
            Currencies.Add(currency);

        // The indexer overwrites rather than throwing, which Add would do for a repeated country
        // name.
        PhoneCodes[country] = phoneCode;
    }

    // =====================================
    // CUSTOMER TYPES
    // =====================================

    CustomerTypes = new List<SelectListItem>
    {
        new SelectListItem
        {
            // Prompt entry shown first in the customer type list.
            Value = "",
            Text = "Select Customer Type"
        },

        new SelectListItem
        {
            Value = "CORPORATE",
            Text = "Corporate"
        },

        new SelectListItem
        {
            Value = "INDIVIDUAL",
            Text = "Individual"
        }
    };
}

    }
}
