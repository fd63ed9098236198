/*
 * Edits one library book copy for the company stored in the session, using Dapper queries against
 * the B2BDB connection. GET loads the copy with its item's category, then fills the category list
 * and the book list for that category; a separate JSON handler returns the book list when another
 * category is chosen. POST reloads both lists first so that any early return can redisplay the
 * form. It then checks the model, checks that the book is in the chosen library category, rejects
 * a copy number used by another copy in the same company, and updates the row scoped by company.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;
using System.Data;

namespace TalriVan.Pages.Education.Library.BookCopies
{
    /// <summary>
    /// Each handler reads CompanyId from the session and stops before touching the database when it
    /// is missing.
    /// </summary>
    public class EditModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string; each handler and the currency helper open their
        /// own connection from it.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Consulted only by the POST handler; GET and the JSON handler run with just the session
        /// check.
        /// </summary>
        private readonly PermissionService _permissionService;

        public EditModel(
            IConfiguration configuration,
            PermissionService permissionService
        )
        {
            _configuration = configuration;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Active categories whose upper-cased name starts with LIBRARY; filled on GET and on every
        /// POST path so a redisplayed form keeps the list.
        /// </summary>
        public List<SelectListItem> Categories { get; set; }
            = new();

        /// <summary>
        /// Items of the category held in Book.CategoryId, so the list follows the category that was
        /// saved (GET) or posted (POST).
        /// </summary>
        public List<SelectListItem> Books { get; set; }
            = new();

        /// <summary>
        /// Currency code shown with the price; empty when the company has no matching active
        /// currency.
        /// </summary>
        public string Currency { get; set; } = "";

        /// <summary>
        /// Bound from the form on POST and replaced by the stored row on GET, so BookCopyId must
        /// come back with the form for the update and the duplicate check to target this copy.
        /// </summary>
        [BindProperty]
        public BookCopyVM Book { get; set; }
            = new();

        /// <summary>
        /// Named handler, reached with handler=ItemsByCategory, that returns the category's books
        /// as JSON Value/Text pairs. A missing session gives 401 instead of the login redirect the
        /// page handlers use.
        /// </summary>
        public async Task<IActionResult> OnGetItemsByCategoryAsync(long categoryId)
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return Unauthorized();

            using var con = new SqlConnection(
                _configuration.GetConnectionString("B2BDB")
            );

            // Uses the same filter as the page's book list: the item is active and not deleted,
            // and its category is active and named with the LIBRARY prefix. A category outside
            // that prefix, or one from another company, yields an empty array rather than an
            // error.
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

        public async Task<IActionResult> OnGetAsync(long id)
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            using var con =
                new Microsoft.Data.SqlClient.SqlConnection(
                    _configuration.GetConnectionString("B2BDB"));

            // The helper opens its own connection, separate from con above.
            Currency =
                await GetCompanyCurrencyAsync(companyId.Value);

            // Categories
            var categories =
                await con.QueryAsync<SelectListItem>(@"

SELECT
    CAST(CategoryId AS NVARCHAR(20)) AS Value,
    CategoryName AS Text

FROM Categories

WHERE CompanyId = @CompanyId
AND IsActive = 1
AND UPPER(CategoryName) LIKE 'LIBRARY%'

ORDER BY CategoryName

",
                    new { CompanyId = companyId.Value }
                );

            // The prefix test is case-insensitive through UPPER: "Library - Fiction" matches, but
            // "Main Library" does not.
            Categories =
                categories.ToList();

            // Existing copy
            Book =
                await con.QueryFirstOrDefaultAsync<BookCopyVM>(@"

SELECT
    bc.BookCopyId,
    bc.ItemId,
    i.CategoryId,
    bc.CopyNumber,
    bc.Barcode,
    bc.PurchaseDate,
    bc.Shelf,
    bc.Rack,
    bc.PurchasePrice,
    bc.Status,
    bc.Remarks

FROM LibraryBookCopies bc

INNER JOIN Items i
    ON i.ItemId = bc.ItemId
    AND i.CompanyId = bc.CompanyId

INNER JOIN Categories c
    ON c.CategoryId = i.CategoryId
    AND c.CompanyId = i.CompanyId

WHERE bc.BookCopyId = @Id
AND bc.CompanyId = @CompanyId

",
                    new
                    {
                        Id = id,
                        CompanyId = companyId.Value
                    }
                );

            // Null when no copy with this id belongs to the session company. The category join
            // applies no name filter here, so a copy whose item lies outside the LIBRARY
            // categories still loads, but with an empty book list.
            if (Book == null)
                return NotFound();

            // Load books for selected category only
            var books =
                await con.QueryAsync<SelectListItem>(@"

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
                        CategoryId = Book.CategoryId
                    }
                );

            // Book.CategoryId comes from the item joined above, so the list includes the copy's
            // current item as long as that item is still active.
            Books = books.ToList();

            return Page();
        }

        // --------------------------------------------------
        // POST
        // --------------------------------------------------

        public async Task<IActionResult> OnPostAsync()
        {
            // Each later return that renders Page() relies on Categories, Books and Currency being
            // filled before it.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            // Checked before any database work, so a user without the permission is redirected
            // before the posted data is used.
            var hasAccess =
                await _permissionService
                    .HasPermission(
                        HttpContext,
                        "LIBRARY_CREATE"
                    );

            if (!hasAccess)
                return RedirectToPage("/AccessDenied");

            // One connection serves the list lookups, both checks and the update.
            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB"));

            Currency =
                await GetCompanyCurrencyAsync(companyId.Value);

            var categories =
                await con.QueryAsync<SelectListItem>(@"

SELECT
    CAST(CategoryId AS NVARCHAR(20)) AS Value,
    CategoryName AS Text

FROM Categories

WHERE CompanyId = @CompanyId
AND IsActive = 1
AND UPPER(CategoryName) LIKE 'LIBRARY%'

ORDER BY CategoryName

",
                    new { CompanyId = companyId.Value }
                );

            Categories =
                categories.ToList();

            // Uses the posted CategoryId, so after a failed check the book list matches the
            // category the user picked, not the stored one.
            var books =
                await con.QueryAsync<SelectListItem>(@"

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
                        CategoryId = Book.CategoryId
                    }
                );

            Books =
                books.ToList();

            // Applies the attribute rules on BookCopyVM, such as string lengths and the price
            // range, after the lists are ready for redisplay.
            if (!ModelState.IsValid)
                return Page();

            // Validate selected Book belongs to selected Category
            var validBook =
                await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(1)

FROM Items i

INNER JOIN Categories c
    ON c.CategoryId = i.CategoryId
    AND c.CompanyId = i.CompanyId

WHERE i.ItemId = @ItemId
AND i.CategoryId = @CategoryId
AND i.CompanyId = @CompanyId
AND i.IsActive = 1
AND i.IsDeleted = 0
AND c.IsActive = 1
AND UPPER(c.CategoryName) LIKE 'LIBRARY%'

",
                    new
                    {
                        Book.ItemId,
                        Book.CategoryId,
                        CompanyId = companyId.Value
                    }
                );

            // The posted ItemId and CategoryId are checked against each other because the form can
            // post any pair. A count of 0 means the item is missing, inactive, deleted, in another
            // category or company, or its category lacks the LIBRARY prefix.
            if (validBook == 0)
            {
                ModelState.AddModelError(
                    "Book.ItemId",
                    "Selected book does not belong to the selected library category.");

                return Page();
            }

            // Duplicate Copy Number Validation
            var duplicate =
                await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(1)

FROM LibraryBookCopies

WHERE CompanyId = @CompanyId
AND CopyNumber = @CopyNumber
AND BookCopyId <> @BookCopyId

",
                    new
                    {
                        CompanyId = companyId.Value,
                        Book.CopyNumber,
                        Book.BookCopyId
                    }
                );

            // Copy numbers are unique per company across all books, excluding this copy's own row.
            // Editing copy 7 to "C-001" fails if copy 9 already has "C-001", while keeping "C-001"
            // on copy 7 passes. A null CopyNumber compares as unknown in SQL, so it never counts
            // as a duplicate.
            if (duplicate > 0)
            {
                ModelState.AddModelError(
                    "Book.CopyNumber",
                    $"Copy Number '{Book.CopyNumber}' already exists.");

                return Page();
            }

            // Update
            await con.ExecuteAsync(@"

UPDATE LibraryBookCopies

SET
    ItemId = @ItemId,
    CopyNumber = COALESCE(@CopyNumber, CopyNumber),
    Barcode = @Barcode,
    PurchaseDate = @PurchaseDate,
    Shelf = @Shelf,
    Rack = @Rack,
    PurchasePrice = @PurchasePrice,
    Status = @Status,
    Remarks = @Remarks,
    UpdatedBy = @UpdatedBy,
    UpdatedAt = SYSUTCDATETIME()

WHERE BookCopyId = @BookCopyId
AND CompanyId = @CompanyId

",
                new
                {
                    Book.BookCopyId,
                    Book.ItemId,
                    Book.CopyNumber,
                    Book.Barcode,
                    Book.PurchaseDate,
                    Book.Shelf,
                    Book.Rack,
                    Book.PurchasePrice,
                    Book.Status,
                    Book.Remarks,
                    CompanyId = companyId.Value,
                    UpdatedBy =
                        HttpContext.Session.GetInt32("UserId")
                }
            );

            // Set only after the update has run. That update's COALESCE keeps the stored copy
            // number when the posted one is null, and UpdatedBy is written as null when the
            // session has no UserId.
            TempData["Success"] =
                "Book copy updated successfully.";

            return RedirectToPage("Index");
        }

        /// <summary>
        /// Finds the currency by joining the company's Country to Currencies.CountryCode among
        /// active currency rows.
        /// </summary>
        private async Task<string> GetCompanyCurrencyAsync(long companyId)
        {
            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB")
                );

            var currency =
                await con.ExecuteScalarAsync<string>(@"

SELECT TOP 1 c.CurrencyCode

FROM Companies comp

JOIN Currencies c
    ON comp.Country = c.CountryCode

WHERE comp.CompanyId = @CompanyId
AND c.IsActive = 1

",
                    new { CompanyId = companyId });

            // ExecuteScalar yields null when no row matches; that null is mapped to "" so the page
            // never receives null.
            return currency ?? "";
        }

        /// <summary>
        /// Form model shared by the GET load, where columns map by name, and by POST binding.
        /// </summary>
        public class BookCopyVM
        {
            public long BookCopyId { get; set; }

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

            [Display(Name = "Purchase Date")]
            public DateTime? PurchaseDate
            { get; set; }

            [Display(Name = "Shelf")]
            [StringLength(30)]
            public string? Shelf { get; set; }

            [Display(Name = "Rack")]
            [StringLength(30)]
            public string? Rack { get; set; }

            /// <summary>
            /// Null passes Range, so the price may be left empty; a value of 100000 or any negative
            /// value fails.
            /// </summary>
            [Display(Name = "Price")]
            [Range(0, 99999.99,
                ErrorMessage =
                    "Price must be between 0 and 99999.99.")]
            public decimal? PurchasePrice
            { get; set; }

            /// <summary>
            /// No attribute validates it, so it is written as posted; it defaults to "AVAILABLE"
            /// only when the field is absent from the form.
            /// </summary>
            public string Status
            { get; set; } = "AVAILABLE";

            [StringLength(100,
                ErrorMessage =
                    "Remarks cannot exceed 100 characters.")]
            public string? Remarks { get; set; }
        }
    }
}
