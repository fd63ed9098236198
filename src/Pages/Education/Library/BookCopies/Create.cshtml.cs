/*
 * Handles the page for adding one physical copy of a library book for the company held in session.
 * GET checks the session and the LIBRARY_CREATE permission, loads the company's currency and the
 * library category list, and presets the status and purchase date. The book list for a chosen
 * category is fetched separately as JSON by the ItemsByCategory handler. POST repeats the checks
 * and reloads categories so a redisplayed form is populated. It then generates a copy number from
 * a database sequence when none was entered, rejects a number already used within the company,
 * inserts the row and redirects to Index. Each database method opens its own connection from the
 * B2BDB connection string.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using System.Data;

namespace TalriVan.Pages.Education.Library.BookCopies
{
    /// <summary>
    /// Bound form state lives in Book; Categories, Items and Currency are display data rebuilt on
    /// each request, since nothing carries them from GET to POST.
    /// </summary>
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _configuration;
        private readonly PermissionService _permissionService;

        public CreateModel(
            IConfiguration configuration,
            PermissionService permissionService
        )
        {
            _configuration = configuration;
            _permissionService = permissionService;
        }

        // --------------------------------------------------
        // DROPDOWNS
        // --------------------------------------------------

        public List<SelectListItem> Categories { get; set; }
            = new();

        /// <summary>
        /// Left empty on the server; the page fills the book choices from OnGetItemsByCategoryAsync
        /// after a category is picked.
        /// </summary>
        public List<SelectListItem> Items { get; set; }
            = new();

        /// <summary>
        /// Currency code shown beside the price; empty when the company has no matching active
        /// currency.
        /// </summary>
        public string Currency { get; set; } = "";

        /// <summary>
        /// Bound from the form on POST; on GET it is prefilled in OnGetAsync with the default
        /// status and today's date.
        /// </summary>
        [BindProperty]
        public BookCopy Book { get; set; }
            = new();

        // --------------------------------------------------
        // LOAD ITEMS BY CATEGORY
        // --------------------------------------------------

        public async Task<IActionResult>
            OnGetItemsByCategoryAsync(long categoryId)
        {
            // Called by the page script as handler ItemsByCategory; it returns 401 rather than a
            // login redirect because the caller expects JSON.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return Unauthorized();

            using var con =
                new SqlConnection(
                    _configuration
                    .GetConnectionString("B2BDB")
                );

            // Items are limited to the session company and the given category, must be active and
            // not deleted, and are returned only when that category is active and its name starts
            // with LIBRARY in any letter case. Any other category id yields an empty array. ItemId
            // is cast to text because SelectListItem.Value is a string.
            var items = await con.QueryAsync<SelectListItem>(@"

SELECT
    CAST(i.ItemId AS NVARCHAR(20)) AS Value,
    i.ItemName AS Text

FROM Items i

INNER JOIN Categories c
    ON c.CategoryId = i.CategoryId
    AND c.CompanyId = i.CompanyId

WHERE i.CompanyId = @CompanyId
AND i.CategoryId = @CategoryId
AND i.IsActive = 1
AND i.IsDeleted = 0
AND c.IsActive = 1
AND UPPER(c.CategoryName) LIKE 'LIBRARY%'

ORDER BY i.ItemName

",
                new
                {
                    CompanyId = companyId.Value,
                    CategoryId = categoryId
                }
            );

            return new JsonResult(items);
        }

        // --------------------------------------------------
        // GET
        // --------------------------------------------------

        public async Task<IActionResult> OnGetAsync()
        {
            // No company in session means the user is not signed in, so they go to the login page
            // before any permission check.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            var hasAccess =
                await _permissionService
                    .HasPermission(
                        HttpContext,
                        "LIBRARY_CREATE"
                    );

            if (!hasAccess)
                return RedirectToPage("/AccessDenied");

            Currency =
                await GetCompanyCurrencyAsync(
                    companyId.Value
                );

            await LoadDropdowns(
                companyId.Value
            );

            // Defaults for a new copy; the user may change both before posting.
            Book.Status = "Available";
            Book.PurchaseDate = DateTime.Today;

            return Page();
        }

        // --------------------------------------------------
        // POST
        // --------------------------------------------------

        public async Task<IActionResult> OnPostAsync()
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            // Permission is checked again on POST because the form can be posted without first
            // loading the GET page.
            var hasAccess =
                await _permissionService
                    .HasPermission(
                        HttpContext,
                        "LIBRARY_CREATE"
                    );

            if (!hasAccess)
                return RedirectToPage("/AccessDenied");

            // Dropdowns are reloaded before validation so that any return of Page() below shows
            // the category list again.
            await LoadDropdowns(
                companyId.Value
            );

            if (!ModelState.IsValid)
                return Page();

            using var con =
                new SqlConnection(
                    _configuration
                    .GetConnectionString("B2BDB")
                );

            // AUTO COPY NUMBER

            if (string.IsNullOrWhiteSpace(
                    Book.CopyNumber))
            {
                // Only a blank or whitespace number is replaced. The sequence value is padded to
                // six digits, so 42 becomes COPY-000042, while a value over 999999 keeps all its
                // digits, e.g. COPY-1234567. The generated number still goes through the duplicate
                // check below.
                var seq =
                    await con.ExecuteScalarAsync<long>(
"SELECT NEXT VALUE FOR Seq_LIBRARY_COPY");

                Book.CopyNumber =
                    $"COPY-{seq:000000}";
            }

            // DUPLICATE CHECK

            var duplicate =
                await con.ExecuteScalarAsync<int>(@"
    SELECT COUNT(1)
    FROM LibraryBookCopies
    WHERE CompanyId = @CompanyId
      AND CopyNumber = @CopyNumber",
                new
                {
                    CompanyId = companyId.Value,
                    CopyNumber = Book.CopyNumber
                });

            // Copy numbers must be unique per company, not globally. The error is attached to the
            // CopyNumber field so it shows beside that input.
            if (duplicate > 0)
            {
                ModelState.AddModelError(
                    "Book.CopyNumber",
                    $"Copy Number '{Book.CopyNumber}' already exists."
                );

                return Page();
            }

            // INSERT

            await con.ExecuteAsync(@"

INSERT INTO LibraryBookCopies
(
    CompanyId,
    ItemId,
    CopyNumber,
    Barcode,
    Shelf,
    Rack,
    PurchaseDate,
    PurchasePrice,
    Status,
    Remarks,
    CreatedBy,
    CreatedAt
)

VALUES
(
    @CompanyId,
    @ItemId,
    @CopyNumber,
    @Barcode,
    @ShelfNo,
    @RackNo,
    @PurchaseDate,
    @Price,
    @Status,
    @Remarks,
    @CreatedBy,
    SYSUTCDATETIME()
)

",
                new
                {
                    CompanyId = companyId.Value,
                    Book.ItemId,
                    Book.CopyNumber,
                    Book.Barcode,
                    Book.ShelfNo,
                    Book.RackNo,
                    Book.PurchaseDate,
                    Book.Price,
                    Book.Status,
                    Book.Remarks,
                    CreatedBy =
                        HttpContext.Session.GetInt32("UserId")
                }
            );

            // The row was inserted above. ShelfNo, RackNo and Price are sent under those parameter
            // names and written to the Shelf, Rack and PurchasePrice columns. CreatedBy is null
            // when the session has no UserId.
            TempData["Success"] =
                "Book copy added successfully.";

            return RedirectToPage("Index");
        }

        // --------------------------------------------------
        // CURRENCY
        // --------------------------------------------------

        private async Task<string>
            GetCompanyCurrencyAsync(
                long companyId)
        {
            // Takes TOP 1 of the active currencies whose country code matches the company's
            // country. It returns an empty string when no row matches or the company id is
            // unknown.
            using var con =
                new SqlConnection(
                    _configuration
                    .GetConnectionString("B2BDB")
                );

            var currency =
                await con.ExecuteScalarAsync<string>(@"
        SELECT TOP 1 c.CurrencyCode
        FROM Companies comp
        JOIN Currencies c
            ON comp.Country = c.CountryCode
        WHERE comp.CompanyId = @CompanyId
          AND c.IsActive = 1",
                    new { CompanyId = companyId });

            return currency ?? "";
        }

        // --------------------------------------------------
        // LOAD DROPDOWNS
        // --------------------------------------------------

        private async Task LoadDropdowns(
            long companyId)
        {
            // Fills only Categories. Items is reset to empty because the book choices depend on
            // the selected category and come from the JSON handler.
            using var con =
                new SqlConnection(
                    _configuration
                    .GetConnectionString("B2BDB")
                );

            // LIBRARY CATEGORIES

            var categories =
                await con.QueryAsync<SelectListItem>(@"

SELECT
    CAST(CategoryId AS NVARCHAR(20)) AS Value,
    CategoryName AS Text

FROM Categories

WHERE CompanyId = @CompanyId
AND IsActive = 1
AND upper(CategoryName) LIKE 'LIBRARY%'

ORDER BY CategoryName

",
                    new { CompanyId = companyId }
                );

            Categories =
                categories.ToList();

            // Items loaded dynamically via AJAX

            Items =
                new List<SelectListItem>();
        }

        /// <summary>
        /// Form model for a new copy. CategoryId only drives the book list and is not stored.
        /// CopyNumber may be blank, in which case OnPostAsync generates one. Price is limited to 0
        /// through 99999.99 by its Range attribute.
        /// </summary>
        public class BookCopy
        {
            [Required]
            [Display(Name = "Category")]
            public long CategoryId { get; set; }

            [Required]
            [Display(Name = "Book")]
            public long ItemId { get; set; }

            [StringLength(30)]
            [Display(Name = "Copy Number")]
            public string CopyNumber { get; set; } = "";

            [StringLength(50)]
            public string? Barcode { get; set; }

            [Display(Name = "Shelf")]
            [StringLength(30)]
            public string? ShelfNo { get; set; }

            [Display(Name = "Rack")]
            [StringLength(30)]
            public string? RackNo { get; set; }

            [Display(Name = "Purchase Date")]
            public DateTime? PurchaseDate
            { get; set; }

            [Range(0, 99999.99)]
            public decimal Price { get; set; }

            public string Status
            { get; set; } = "Available";

            [StringLength(
                100,
                ErrorMessage =
                "Remarks cannot exceed 100 characters."
            )]
            public string? Remarks { get; set; }
        }
    }
}
