/*
 * Lists, searches, creates, edits and soft-deletes suppliers for the signed-in user's company
 * through Dapper queries against SQL Server. The company id and user id come from claims. Every
 * supplier query is filtered by the company id. The list, edit, save and delete handlers first
 * check a named permission through PermissionService, then check the BusinessType claim with
 * ValidateAccess. Whenever the page is rendered, LoadCountries fills the country dropdown and
 * LoadData fills the current page of suppliers. OnPostSave validates and normalizes the bound
 * Supplier, rejects duplicate names and emails, then inserts or updates the row and redirects
 * back.
 */
using Dapper;
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Security.Claims;
using System.Text.RegularExpressions;
namespace TalriVan.Pages.Suppliers;

public class IndexModel : PageModel
{
    /// <summary>
    /// Holds only the current page of rows, filled by LoadData; it is not bound from the request.
    /// </summary>
    public List<Supplier> Suppliers { get; set; } = new();

    /// <summary>
    /// Bound from the posted form on save and replaced by the loaded row in OnGetEdit, so one form
    /// serves both create (SupplierId 0) and edit.
    /// </summary>
    [BindProperty]
    public Supplier Supplier { get; set; } = new();

    /// <summary>
    /// Also bound on GET so paging links keep their page; LoadData pulls it back when it runs past
    /// the last page.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int PageNumber { get; set; } = 1;
    /// <summary>
    /// Drives both the OFFSET/FETCH values and the TotalPages arithmetic in LoadData.
    /// </summary>
    public int PageSize { get; set; } = 10;
    public List<SelectListItem> Countries { get; set; } = new();
    /// <summary>
    /// Maps country code to phone code, with an empty string where the row has no phone code.
    /// </summary>
    public Dictionary<string,string> PhoneCodes { get; set; } = new();
    private readonly IConfiguration _config;
    private readonly PermissionService _permissionService;

    public IndexModel(IConfiguration config, PermissionService permissionService)
    {
        _config = config;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Also bound on GET; null, empty or whitespace means no search filter.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? SearchTerm { get; set; }
    public int TotalPages { get; set; }
    public int TotalRecords { get; set; }
    private string Connection =>
        _config.GetConnectionString("B2BDB")!;

    /// <summary>
    /// Parsed on every access; a missing CompanyId claim throws instead of falling back to a
    /// default.
    /// </summary>
    private long CompanyId =>
        long.Parse(User.FindFirst("CompanyId")!.Value);

    /// <summary>
    /// Written as CreatedBy or UpdatedBy on writes; like CompanyId, it throws if the claim is
    /// absent.
    /// </summary>
    private long UserId =>
        long.Parse(
            User.FindFirst(ClaimTypes.NameIdentifier)!.Value);

    /// <summary>
    /// Falls back to B2B when the claim is missing, and B2B is one of the types ValidateAccess
    /// accepts.
    /// </summary>
    private string BusinessType =>
        User.FindFirst("BusinessType")?.Value ?? "B2B";

    /// <summary>
    /// Returns a redirect when the business type is outside the accepted list, or null to let the
    /// caller continue; each caller must return a non-null result itself.
    /// </summary>
    private IActionResult? ValidateAccess()
    {
        if (BusinessType != "WHOLESALER" &&
            BusinessType != "TRADING" &&
            BusinessType != "RETAIL" &&
            BusinessType != "RESTAURANT" &&
            BusinessType != "HEALTHCARE" &&
            BusinessType != "CONSTRUCTION" &&
            BusinessType != "MANUFACTURING" &&
            BusinessType != "EDUCATION" &&
            BusinessType != "B2B")
        {
            return RedirectToPage("/AccessDenied");
        }

        return null;
    }
    /// <summary>
    /// Runs one query and builds both the dropdown items and the phone-code map from the same rows,
    /// in country-name order.
    /// </summary>
    private async Task LoadCountries()
    {
        using var con =
  new SqlConnection(Connection);

        var data = await con.QueryAsync<(string Code, string Name, string? PhoneCode)>(
@"

SELECT
CountryCode AS Code,
CountryName AS Name,
PhoneCode
FROM Countries
WHERE IsActive = 1
ORDER BY CountryName");

        Countries = data
            .Select(c => new SelectListItem
            {
                Value = c.Code,
                Text = c.Name
            })
            .ToList();

        // ToDictionary throws if two active rows share a CountryCode.
        PhoneCodes = data.ToDictionary(
    c => c.Code,
    c => c.PhoneCode ?? "");
    }
    private async Task LoadData()
    {
        using var con =
            new SqlConnection(Connection);
        // The same WHERE text feeds both the count query and the page query, so TotalRecords
        // counts exactly the rows being paged over.
        string where = @"
WHERE CompanyId=@CompanyId
AND IsDeleted=0";

        // The search clause is added only for a non-blank term; the search parameter is still
        // passed to both queries and goes unused without it.
        if (!string.IsNullOrWhiteSpace(SearchTerm))
        {
            where += @"
AND
(
    SupplierName LIKE @search
    OR SupplierCode LIKE @search
    OR Phone LIKE @search
    OR Email LIKE @search
)";
        }
        string countSql = @"
SELECT COUNT(*)
FROM Suppliers
" + where;

        // Wrapping the term in % lets LIKE match it anywhere in a column, e.g. ab matches Cabot.
        TotalRecords =
            await con.ExecuteScalarAsync<int>(
                countSql,
                new
                {
                    CompanyId,
                    search = $"%{SearchTerm}%"
                });

        // Rounds up so that a partial last page counts: 25 records at 10 per page gives 3 pages.
        TotalPages =
            (int)Math.Ceiling(
                TotalRecords /
                (double)PageSize);

        // A page past the end is pulled back to the last page, e.g. page 5 of 3 becomes 3; with
        // zero records TotalPages is 0 and PageNumber is left as it is.
        if (PageNumber > TotalPages &&
    TotalPages > 0)
        {
            PageNumber = TotalPages;
        }
        // The left join keeps suppliers whose CountryCode has no match in Countries; for those
        // rows, CountryCode and CountryName come back null because both are read from the joined
        // table. Newest ids are listed first.
        string sql = @"
SELECT
    SupplierId,
    CompanyId,
    SupplierCode,
    SupplierName,
    ContactPerson,
    Email,
    Phone,
    Website,
    TaxNumber,
    BillingAddress,
    ShippingAddress,
  City,
c.CountryCode,
PostalCode,
PaymentTerms,
CreditLimit,
c.CountryName AS CountryName,
Status,
    Notes,
    CreatedAt,
    UpdatedAt
FROM Suppliers s
left join Countries c 
on s.CountryCode = c.CountryCode
" + where + @"
ORDER BY  SupplierId desc
OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY";

        // The offset skips whole pages: page 3 at 10 per page skips 20 rows.
        Suppliers =
            (await con.QueryAsync<Supplier>(
                sql,
                new
                {
                    CompanyId,
                    search = $"%{SearchTerm}%",
                    Offset =
                        (PageNumber - 1) *
                        PageSize,
                    PageSize
                }))
            .ToList();
    }

    /// <summary>
    /// The permission check runs before the business-type check, and each one can end the request
    /// with a redirect.
    /// </summary>
    public async Task<IActionResult> OnGet()
    {
        if (!await _permissionService.HasPermission(HttpContext, "SUPPLIERS_VIEW"))
            return RedirectToPage("/AccessDenied");

        var access = ValidateAccess();

        if (access != null)
            return access;

        await LoadCountries();
        await LoadData();
        return Page();
    }
    /// <summary>
    /// Returns JSON with the first active currency code found for the country code, or a null
    /// currency when no row matches.
    /// </summary>
    public async Task<IActionResult> OnGetCurrency(string country)
    {
        using var con = new SqlConnection(Connection);

        var currency = await con.ExecuteScalarAsync<string>(
            @"

SELECT TOP 1 CurrencyCode
FROM Currencies
WHERE CountryCode = @country
AND IsActive = 1",
            new { country });

        return new JsonResult(new
        {
            currency = currency
        });
    }
    /// <summary>
    /// The bound id picks the permission: 0 means a new supplier and needs create rights, any other
    /// id needs edit rights.
    /// </summary>
    public async Task<IActionResult> OnPostSave()
    {
        string permissionCode =
        Supplier.SupplierId == 0
        ? "SUPPLIERS_CREATE"
        : "SUPPLIERS_EDIT";

        if (!await _permissionService.HasPermission(HttpContext, permissionCode))
            return RedirectToPage("/AccessDenied");

        var access = ValidateAccess();
        // With ?. these comparisons are false for null, so a null name or contact passes here and
        // is caught by the required-field checks further down.
        if (Supplier.SupplierName?.Length < 3)
        {
            ModelState.AddModelError("", "Supplier Name must be at least 3 characters");
        }

        if (Supplier.ContactPerson?.Length < 3)
        {
            ModelState.AddModelError("", "Contact Person must be at least 3 characters");
        }

        // City and postal code are optional; their minimum lengths apply only when something was
        // entered.
        if (!string.IsNullOrWhiteSpace(Supplier.City) &&
            Supplier.City.Length < 2)
        {
            ModelState.AddModelError("", "City must be at least 2 characters");
        }

        if (!string.IsNullOrWhiteSpace(Supplier.PostalCode) &&
            Supplier.PostalCode.Length < 3)
        {
            ModelState.AddModelError("", "Postal Code must be at least 3 characters");
        }
        // The ValidateAccess redirect is returned here, and any errors added above are dropped
        // along with the page.
        if (access != null)
            return access;


        // These required checks run on the raw values, so input made only of whitespace counts as
        // missing.
        if (string.IsNullOrWhiteSpace(Supplier.ContactPerson))
            ModelState.AddModelError("", "Contact Person is required");

        if (string.IsNullOrWhiteSpace(Supplier.Email))
            ModelState.AddModelError("", "Email is required");

        if (string.IsNullOrWhiteSpace(Supplier.Phone))
            ModelState.AddModelError("", "Phone is required");

        if (string.IsNullOrWhiteSpace(Supplier.CountryCode))
            ModelState.AddModelError("", "Country is required");

        if (string.IsNullOrWhiteSpace(Supplier.BillingAddress))
            ModelState.AddModelError("", "Billing Address is required");

        if (string.IsNullOrWhiteSpace(Supplier.PaymentTerms))
            ModelState.AddModelError("", "Payment Terms is required");

        if (string.IsNullOrWhiteSpace(Supplier.CurrencyCode))
            ModelState.AddModelError("", "Currency is required");
        // Normalizing: SupplierName becomes an empty string instead of null, while other fields
        // stay null when not posted. Email is lowercased so the stored value and the
        // duplicate-email check use one case.
        Supplier.SupplierName = Supplier.SupplierName?.Trim() ?? "";

        Supplier.ContactPerson =
            Supplier.ContactPerson?.Trim();

        Supplier.Email =
            Supplier.Email?.Trim().ToLower();

        Supplier.Phone =
            Supplier.Phone?.Trim();

        Supplier.Website =
            Supplier.Website?.Trim();

        Supplier.TaxNumber =
            Supplier.TaxNumber?.Trim();

        Supplier.City =
            Supplier.City?.Trim();

        Supplier.CountryCode =
            Supplier.CountryCode?.Trim();

        Supplier.PostalCode =
            Supplier.PostalCode?.Trim();

        Supplier.CurrencyCode =
            Supplier.CurrencyCode?.Trim();

        Supplier.PaymentTerms =
            Supplier.PaymentTerms?.Trim();

        Supplier.BillingAddress =
            Supplier.BillingAddress?.Trim();

        Supplier.ShippingAddress =
            Supplier.ShippingAddress?.Trim();

        Supplier.Notes =
            Supplier.Notes?.Trim();
        // Checked after trimming, so a name made only of spaces fails here.
        if (string.IsNullOrWhiteSpace(Supplier.SupplierName))
        {
            ModelState.AddModelError("", "Supplier Name is required");
        }
        if (!string.IsNullOrWhiteSpace(Supplier.Email))
        {
            var emailPattern =
@"^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$";

            if (!Regex.IsMatch(
                    Supplier.Email,
                    emailPattern))
            {
                ModelState.AddModelError(
                    "",
                    "Enter valid email address");
            }
        }

        if (!string.IsNullOrWhiteSpace(Supplier.Phone))
        {
            // Allows 6 to 20 characters made of digits, plus signs, hyphens and whitespace, e.g.
            // +1 555-0100 passes, while letters or parentheses fail.
            var phonePattern =
@"^[0-9+\-\s]{6,20}$";

            if (!Regex.IsMatch(
                    Supplier.Phone,
                    phonePattern))
            {
                ModelState.AddModelError(
                    "",
                    "Phone Number must contain 6 to 15 digits");
            }
        }
        // The credit-limit errors are keyed to the Supplier.CreditLimit field instead of the empty
        // key used for the page-level errors above.
        if (Supplier.CreditLimit < 0)
        {
            ModelState.AddModelError(
                "Supplier.CreditLimit",
                "Credit Limit cannot be negative.");
        }

        if (Supplier.CreditLimit > 999999999.99m)
        {
            ModelState.AddModelError(
                "Supplier.CreditLimit",
                "Credit Limit cannot exceed 999999999.99.");
        }

        // Website is optional; when it is given, the length error and the URL error can both be
        // added.
        if (!string.IsNullOrWhiteSpace(Supplier.Website))
        {
            if (Supplier.Website.Length > 100)
            {
                ModelState.AddModelError(
                    "Supplier.Website",
                    "Website cannot exceed 100 characters.");
            }

            // Only absolute http or https URLs pass; a bare example.com is not absolute and fails.
            if (!Uri.TryCreate(
                    Supplier.Website.Trim(),
                    UriKind.Absolute,
                    out var websiteUri) ||
                (websiteUri.Scheme != Uri.UriSchemeHttp &&
                 websiteUri.Scheme != Uri.UriSchemeHttps))
            {
                ModelState.AddModelError(
                    "Supplier.Website",
                    "Enter a valid website URL, for example https://example.com.");
            }
        }

        // On any error the countries and the list are reloaded, and the page renders again with
        // the posted values still in Supplier.
        if (!ModelState.IsValid)
        {
            await LoadCountries();

            await LoadData();

            return Page();
        }
        using var con =
            new SqlConnection(Connection);

        // The name match ignores case and leading or trailing spaces within the company. It skips
        // deleted rows and the row being edited, so saving an unchanged name does not count as a
        // duplicate.
        int count =
            await con.ExecuteScalarAsync<int>(
@"
SELECT COUNT(*)
FROM Suppliers
WHERE CompanyId=@CompanyId
AND LOWER(LTRIM(RTRIM(SupplierName)))
    = LOWER(LTRIM(RTRIM(@SupplierName)))
AND SupplierId<>@SupplierId
AND IsDeleted=0",
                new
                {
                    CompanyId,
                    Supplier.SupplierName,
                    Supplier.SupplierId
                });

        // Each duplicate rejection reloads the page data itself, because the ModelState check
        // above has already passed.
        if (count > 0)
        {
            ModelState.AddModelError(
                "",
                "Supplier already exists");

            await LoadCountries();
            await LoadData();
            return Page();
        }
        // Email was lowercased above, and the query lowercases the stored value too, so an older
        // mixed-case address still matches.
        if (!string.IsNullOrWhiteSpace(Supplier.Email))
        {
            int duplicateEmail =
                await con.ExecuteScalarAsync<int>(
@"
SELECT COUNT(*)
FROM Suppliers
WHERE LOWER(Email)=LOWER(@Email)
AND CompanyId=@CompanyId
AND SupplierId<>@SupplierId
AND IsDeleted=0",
                new
                {
                    Supplier.Email,
                    CompanyId,
                    Supplier.SupplierId
                });

            if (duplicateEmail > 0)
            {
                ModelState.AddModelError(
                    "",
                    "Email already exists");

                await LoadCountries();
                await LoadData();
                return Page();
            }
        }
        // A new supplier gets its code from a database sequence, padded to eight digits: 42
        // becomes SUP-00000042.
        if (Supplier.SupplierId == 0)
        {
            long nextId =
                await con.ExecuteScalarAsync<long>(
@"
SELECT NEXT VALUE FOR SeqSupplierCode");

            string code =
                "SUP-" + nextId.ToString("D8");

            // Status starts as ACTIVE and IsDeleted as 0, and CreatedAt takes the database's UTC
            // clock.
            await con.ExecuteAsync(
@"
INSERT INTO Suppliers
(
    CompanyId,
    SupplierCode,
    SupplierName,
    ContactPerson,
    Email,
    Phone,
    Website,
    TaxNumber,
    BillingAddress,
    ShippingAddress,
    City,
 CountryCode,
    PostalCode,
    PaymentTerms,
    CreditLimit,
  CurrencyCode,
    Status,
    Notes,
    IsDeleted,
    CreatedBy,
    CreatedAt
)
VALUES
(
    @CompanyId,
    @SupplierCode,
    @SupplierName,
    @ContactPerson,
    @Email,
    @Phone,
    @Website,
    @TaxNumber,
    @BillingAddress,
    @ShippingAddress,
    @City,
    @CountryCode,
    @PostalCode,
    @PaymentTerms,
    @CreditLimit,
    @CurrencyCode,
    'ACTIVE',
    @Notes,
    0,
    @UserId,
   GETUTCDATE()
)",
            new
            {
                CompanyId,
                SupplierCode = code,
                Supplier.SupplierName,
                Supplier.ContactPerson,
                Supplier.Email,
                Supplier.Phone,
                Supplier.Website,
                Supplier.TaxNumber,
                Supplier.BillingAddress,
                Supplier.ShippingAddress,
                Supplier.City,
                Supplier.CountryCode,
                Supplier.PostalCode,
                Supplier.PaymentTerms,
                Supplier.CreditLimit,
                 Supplier.CurrencyCode,
                Supplier.Notes,
                UserId
            });
        }
        else
        {
            // The update leaves SupplierCode, Status and the created fields alone. It matches only
            // a live row of this company, so a deleted row or another company's id changes
            // nothing.
            await con.ExecuteAsync(
@"
UPDATE Suppliers
SET
    SupplierName=@SupplierName,
    ContactPerson=@ContactPerson,
    Email=@Email,
    Phone=@Phone,
    Website=@Website,
    TaxNumber=@TaxNumber,
    BillingAddress=@BillingAddress,
    ShippingAddress=@ShippingAddress,
    City=@City,
    CountryCode=@CountryCode,
    PostalCode=@PostalCode,
    PaymentTerms=@PaymentTerms,
    CreditLimit=@CreditLimit,
 CurrencyCode=@CurrencyCode,
    Notes=@Notes,
    UpdatedBy=@UserId,
    UpdatedAt=GETUTCDATE()
WHERE SupplierId=@SupplierId
AND CompanyId=@CompanyId
AND IsDeleted=0",
            new
            {
                Supplier.SupplierId,
                Supplier.SupplierName,
                Supplier.ContactPerson,
                Supplier.Email,
                Supplier.Phone,
                Supplier.Website,
                Supplier.TaxNumber,
                Supplier.BillingAddress,
                Supplier.ShippingAddress,
                Supplier.City,
                Supplier.CountryCode,
                Supplier.PostalCode,
                Supplier.PaymentTerms,
                Supplier.CreditLimit,
                Supplier.CurrencyCode,
                Supplier.Notes,
                CompanyId,
                UserId
            });
        }

        // Redirecting back to this page makes the browser reload the list with a GET after a
        // successful save.
        return RedirectToPage();
    }

    /// <summary>
    /// Loads one live supplier of the current company into the bound form; an unknown, deleted or
    /// other company's id redirects back to the list.
    /// </summary>
    public async Task<IActionResult> OnGetEdit(long id)
    {
        if (!await _permissionService.HasPermission(HttpContext, "SUPPLIERS_EDIT"))
            return RedirectToPage("/AccessDenied");

        var access = ValidateAccess();

        if (access != null)
            return access;
        using var con =
            new SqlConnection(Connection);

        var supplier =
            await con.QueryFirstOrDefaultAsync<Supplier>(
@"
SELECT
    SupplierId,
    CompanyId,
    SupplierCode,
    SupplierName,
    ContactPerson,
    Email,
    Phone,
    Website,
    TaxNumber,
    BillingAddress,
    ShippingAddress,
    City,
   CountryCode,
    PostalCode,
    PaymentTerms,
    CreditLimit,
CurrencyCode,
    Status,
    Notes,
    IsDeleted,
    CreatedBy,
    CreatedAt,
    UpdatedBy,
    UpdatedAt
FROM Suppliers
WHERE SupplierId=@id
AND CompanyId=@CompanyId
AND IsDeleted=0",
                new { id, CompanyId });

        if (supplier == null)
            return RedirectToPage();

        Supplier = supplier;

        await LoadCountries();
        // The list is loaded too, so the page renders its table alongside the filled form.
        await LoadData();
        return Page();
    }

    /// <summary>
    /// Soft delete: the row is kept but flagged deleted and set INACTIVE. It then drops out of the
    /// list, the duplicate checks and editing, which all filter on IsDeleted=0, and repeating the
    /// delete updates no row.
    /// </summary>
    public async Task<IActionResult> OnPostDelete(
    long id)
    {
        if (!await _permissionService.HasPermission(HttpContext, "SUPPLIERS_DELETE"))
            return RedirectToPage("/AccessDenied");

        var access = ValidateAccess();

        if (access != null)
            return access;
        using var con =
            new SqlConnection(Connection);

        await con.ExecuteAsync(
@"
UPDATE Suppliers
SET
    IsDeleted=1,
    Status='INACTIVE',
    UpdatedBy=@UserId,
    UpdatedAt=GETUTCDATE()
WHERE SupplierId=@id
AND CompanyId=@CompanyId
AND IsDeleted=0",
            new
            {
                id,
                CompanyId,
                UserId
            });

        return RedirectToPage();
    }
}
