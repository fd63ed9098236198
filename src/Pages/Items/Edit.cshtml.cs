/*
 * Edits one item belonging to the company stored in the session. GET checks access, then loads the
 * company's currency and business type, the item with its creator and updater names, whether its
 * category is active, and the category list. POST rebuilds the item from the form and checks the
 * optional image upload. It reloads the stored row for the same company and applies business-type
 * rules: B2B keeps the stored tax and discount and clears the barcode, while other types check
 * that product barcodes are unique. It blocks edits to inactive items, inactive categories for
 * active items and duplicate names, then saves the image file, updates the row and deletes the
 * replaced image. Every path that redisplays the page calls LoadCategories first, because the
 * dropdown list is not posted back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using TalriVan.Models;
using TalriVan.Services;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Items
{
    public class EditModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string that the Connection property reads.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;
        /// <summary>
        /// WebRootPath is the root both for new upload folders and for resolving the old image URL
        /// back to a file on disk.
        /// </summary>
        private readonly IWebHostEnvironment _environment;
        

        /// <summary>
        /// On POST this is filled from the form. On GET it is replaced by the database row.
        /// </summary>
        [BindProperty]
        public Item Item { get; set; } = new();

        /// <summary>
        /// Optional. Null or zero length means the stored ImageUrl is kept, because the update
        /// passes a null URL into COALESCE.
        /// </summary>
        [BindProperty]
        public IFormFile? ImageFile { get; set; }

        /// <summary>
        /// Not posted back, so it must be reloaded by LoadCategories before any return of Page().
        /// </summary>
        public List<Category> Categories { get; set; } = new();

        /// <summary>
        /// Only set by GET. POST leaves it at its default of true.
        /// </summary>
        public bool IsCategoryActive { get; set; } = true;

        private string Connection =>
            _config.GetConnectionString("B2BDB");

        public EditModel(
    IConfiguration config,
    PermissionService permissionService,
    IWebHostEnvironment environment)
        {
            _config = config;
            _permissionService = permissionService;
            _environment = environment;
        }

        // =========================================================
        // GET
        // =========================================================
        public string BusinessType { get; set; } = "B2B";

        public string CurrencyCode { get; set; } = "SGD";
        /// <summary>
        /// Checks the session company first, then the ITEMS_MANAGE permission, before any item data
        /// is read.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long id)
        {
            using var con = new SqlConnection(Connection);

            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            var hasPermission = await _permissionService
                .HasPermission(HttpContext, "ITEMS_MANAGE");

            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            // Matches the company's Country to a currency's CountryCode. If there is no match the
            // scalar is null and the code falls back to SGD.
            var currency = await con.ExecuteScalarAsync<string>(@"
SELECT c.CurrencyCode
FROM Companies co
JOIN Currencies c
    ON c.CountryCode = co.Country
WHERE co.CompanyId = @CompanyId",
new { CompanyId = companyId.Value });

            CurrencyCode = currency ?? "SGD";


            var businessType = await con.ExecuteScalarAsync<string>(@"
SELECT BusinessType
FROM Companies
WHERE CompanyId = @CompanyId",
new { CompanyId = companyId.Value });

            BusinessType = businessType ?? "B2B";

            // COMPANY SAFE LOAD
            var sql = @"

SELECT
    i.ItemId,
    i.CompanyId,
    i.SKU,
    i.Barcode,
    i.ItemName,
    i.CategoryId,
    i.Description,
    i.UnitOfMeasure,
    i.DefaultPrice,
    i.TaxPercent,
    i.DiscountPercent,
    i.ItemType,

    -- ITEM IMAGE
    i.ImageUrl,

    i.IsActive,
    i.CreatedAt,
    i.CreatedBy,
    i.UpdatedAt,
    i.UpdatedBy,
    u1.FullName AS CreatedByName,
    u2.FullName AS UpdatedByName

FROM Items i

LEFT JOIN Users u1
    ON i.CreatedBy = u1.UserId

LEFT JOIN Users u2
    ON i.UpdatedBy = u2.UserId

WHERE i.ItemId = @Id
AND i.CompanyId = @CompanyId";

            // The CompanyId filter means an id from another company returns no row. The fallback
            // Item is then expected to carry ItemId 0, so the check below redirects to the list.
            Item = await con.QueryFirstOrDefaultAsync<Item>(sql,
                new
                {
                    Id = id,
                    CompanyId = companyId.Value
                })
                ?? new Item();

            if (Item.ItemId == 0)
                return RedirectToPage("/Items/Index");

            // INACTIVE MEANS READ ONLY
            var categoryActive = await con.ExecuteScalarAsync<bool>(@"
SELECT IsActive
FROM Categories
WHERE CategoryId = @CategoryId
AND CompanyId = @CompanyId",
new
{
    Item.CategoryId,
    CompanyId = companyId.Value
});

            IsCategoryActive = categoryActive;

            // Passing the item's category keeps it in the dropdown even when that category is
            // inactive.
            await LoadCategories(
                con,
                companyId.Value,
                Item.CategoryId);


            return Page();
        }

        // =========================================================
        // POST
        // =========================================================
        public async Task<IActionResult> OnPostAsync()
        {

            // Here the permission is checked before the session values are read.
            var hasPermission = await _permissionService
                .HasPermission(HttpContext, "ITEMS_MANAGE");

            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            // Text fields are trimmed before the unchanged-field and duplicate-name checks, so
            // those checks compare trimmed values.
            Item.ItemName =
                Item.ItemName?.Trim() ?? "";

            Item.Description =
                Item.Description?.Trim();

            Item.UnitOfMeasure =
                Item.UnitOfMeasure?.Trim() ?? "";

            using var con = new SqlConnection(Connection);

            var companyId = HttpContext.Session.GetInt32("CompanyId");
            var userId = HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
                return RedirectToPage("/Login");

            // The business type is read from the database, not from the form, because it decides
            // the tax, discount and barcode rules below.
            var businessType = await con.ExecuteScalarAsync<string>(@"
SELECT BusinessType
FROM Companies
WHERE CompanyId = @CompanyId",
new { CompanyId = companyId.Value });

            BusinessType = businessType ?? "B2B";

            // IMAGE UPLOAD

            if (ImageFile != null && ImageFile.Length > 0)
            {
                var allowedExtensions = new[]
                                        {
                    ".jpg",
                    ".jpeg",
                    ".png",
                    ".webp"
                                        };

                // GetExtension keeps the leading dot, so "Photo.JPG" becomes ".jpg" and matches
                // the allowed list.
                var extension =
                    Path.GetExtension(ImageFile.FileName)
                        .ToLowerInvariant();

                if (!allowedExtensions.Contains(extension))
                {
                    ModelState.AddModelError(
                        "ImageFile",
                        "Only JPG, JPEG, PNG and WEBP images are allowed.");
                }

                // MAX 5MB
                if (ImageFile.Length > 5 * 1024 * 1024)
                {
                    // The limit is 5 × 1024 × 1024 = 5,242,880 bytes, and a file of exactly that
                    // size passes. A file with a bad extension that is also too large gets both
                    // errors.
                    ModelState.AddModelError(
                        "ImageFile",
                        "Image size cannot exceed 5 MB.");
                }
            }
                                    
                        

            // ModelState also holds binding and validation errors for Item, so this returns on
            // those too.
            if (!ModelState.IsValid)
            {
                

                await LoadCategories(
                    con,
                    companyId.Value,
                    Item.CategoryId);

                return Page();
            }

            

            // LOAD EXISTING
            var existing = await con.QueryFirstOrDefaultAsync<Item>(@"

SELECT *
FROM Items
WHERE ItemId = @ItemId
AND CompanyId = @CompanyId",
new
{
    Item.ItemId,
    CompanyId = companyId.Value
});

            if (existing == null)
                return RedirectToPage("/Items/Index");

            // existing TaxPercent and DiscountPercent preserved, typed not applied
            if (BusinessType.Equals("B2B", StringComparison.OrdinalIgnoreCase))
            {
                // For B2B companies, posted tax and discount values are replaced with the stored
                // ones and so never reach the database.
                Item.TaxPercent = existing.TaxPercent;
                Item.DiscountPercent = existing.DiscountPercent;
            }
            // INACTIVE CAN ONLY BE ACTIVATED
            if (existing.IsActive == false)
            {
                // True only when every editable field equals the stored value and no new image was
                // sent, which leaves IsActive as the only field allowed to change. Example: an
                // inactive item whose price changes from 10 to 12 fails this check.
                var onlyStatusChanged =
                    existing.ItemName == Item.ItemName &&
                    existing.Barcode == Item.Barcode &&
                    existing.CategoryId == Item.CategoryId &&
                    existing.Description == Item.Description &&
                    existing.UnitOfMeasure == Item.UnitOfMeasure &&
                    existing.DefaultPrice == Item.DefaultPrice &&
                    existing.TaxPercent == Item.TaxPercent &&
                    existing.DiscountPercent == Item.DiscountPercent &&
                    ImageFile == null;

                if (!onlyStatusChanged)
                {
                    ModelState.AddModelError(
                        "",
                        "Inactive item cannot be edited. Activate it first.");

                    // Shows the stored values again, which discards what the user typed.
                    Item = existing;

                    await LoadCategories(
                        con,
                        companyId.Value,
                        Item.CategoryId);

                    return Page();
                }
            }

            // EXISTING CATEGORY
            var oldCategory = await con.ExecuteScalarAsync<int?>(@"

SELECT IsActive
FROM Categories
WHERE CategoryId = @CategoryId
AND CompanyId = @CompanyId",
new
{
    Item.CategoryId,
    CompanyId = companyId.Value
});

            var categoryActive =
                oldCategory == 1;

            // CANNOT ASSIGN INACTIVE CATEGORY
            if (!categoryActive && Item.IsActive)
            {
                ModelState.AddModelError(
                    "Item.CategoryId",
                    "Item cannot be assigned to an inactive category.");

                await LoadCategories(
                    con,
                    companyId.Value,
                    Item.CategoryId);

                return Page();
            }

            // DUPLICATE NAME CHECK
            var duplicate = await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(1)
FROM Items
WHERE CompanyId = @CompanyId
AND ItemId <> @ItemId
AND IsDeleted = 0
AND LOWER(LTRIM(RTRIM(ItemName))) =
    LOWER(LTRIM(RTRIM(@ItemName)))",
new
{
    CompanyId = companyId.Value,
    Item.ItemId,
    Item.ItemName
});

            if (duplicate > 0)
            {
                ModelState.AddModelError(
                    "",
                    "Item with same name already exists.");

                await LoadCategories(
                    con,
                    companyId.Value,
                    Item.CategoryId);

                return Page();
            }

            // The barcode is trimmed here so the uniqueness check and the update both use the
            // trimmed value.
            Item.Barcode = Item.Barcode?.Trim();

            if (!BusinessType.Equals("B2B", StringComparison.OrdinalIgnoreCase))
            {
                // Uniqueness is checked only for PRODUCT items with a non-blank barcode, using an
                // exact match among the company's non-deleted items.
                if (Item.ItemType == "PRODUCT" &&
                    !string.IsNullOrWhiteSpace(Item.Barcode))
                {
                    var barcodeExists = await con.ExecuteScalarAsync<int>(@"

SELECT COUNT(*)
FROM Items
WHERE CompanyId = @CompanyId
AND Barcode = @Barcode
AND ItemId <> @ItemId
AND IsDeleted = 0",
new
{
    CompanyId = companyId.Value,
    Barcode = Item.Barcode,
    ItemId = Item.ItemId
});

                    if (barcodeExists > 0)
                    {
                        ModelState.AddModelError(
                            "Item.Barcode",
                            "Barcode already exists.");

                        await LoadCategories(
                            con,
                            companyId.Value,
                            Item.CategoryId);

                        return Page();
                    }
                }
            }
            else
            {
                // B2B items are always saved without a barcode.
                Item.Barcode = null;
            }

            string? newImageUrl = null;

            if (ImageFile != null && ImageFile.Length > 0)
            {
                var extension =
                    Path.GetExtension(ImageFile.FileName)
                        .ToLowerInvariant();

                // Builds the folder uploads/items/{companyId}/{itemId} under the web root and
                // creates it if it does not exist.
                var uploadFolder = Path.Combine(
                    _environment.WebRootPath,
                    "uploads",
                    "items",
                    companyId.Value.ToString(),
                    Item.ItemId.ToString());

                Directory.CreateDirectory(uploadFolder);

                // The "N" format gives 32 hex digits with no dashes. Each upload therefore gets a
                // new name and no existing file is overwritten.
                var fileName =
                    $"{Guid.NewGuid():N}{extension}";

                var fullPath =
                    Path.Combine(uploadFolder, fileName);

                using (var stream =
                       new FileStream(fullPath, FileMode.Create))
                {
                    await ImageFile.CopyToAsync(stream);
                }

                // This URL mirrors the folder path relative to the web root. The old-file cleanup
                // below reverses the same mapping.
                newImageUrl =
                    $"/uploads/items/{companyId.Value}/{Item.ItemId}/{fileName}";
            }

            // UPDATE

            var updateSql = @"

UPDATE Items
SET ItemName = @ItemName,
    Barcode = @Barcode,
    CategoryId = @CategoryId,
    Description = @Description,
    UnitOfMeasure = @UnitOfMeasure,
    DefaultPrice = @DefaultPrice,
    TaxPercent = @TaxPercent,
    DiscountPercent = @DiscountPercent,
    IsActive = @IsActive,

    -- KEEP EXISTING IMAGE IF NO NEW IMAGE
    ImageUrl = COALESCE(@ImageUrl, ImageUrl),

    UpdatedBy = @UpdatedBy,
    UpdatedAt = SYSUTCDATETIME()

WHERE ItemId = @ItemId
AND CompanyId = @CompanyId";

            // The update is also scoped by CompanyId. A null ImageUrl leaves the stored image in
            // place.
            await con.ExecuteAsync(updateSql, new
            {
                Item.ItemId,
                Item.ItemName,
                Item.Barcode,
                Item.CategoryId,
                Item.Description,
                Item.UnitOfMeasure,
                Item.DefaultPrice,
                Item.TaxPercent,
                Item.DiscountPercent,
                Item.IsActive,
                ImageUrl = newImageUrl,
                UpdatedBy = userId.Value,
                CompanyId = companyId.Value
            });

            // DELETE OLD FILE ONLY AFTER DATABASE UPDATE SUCCESS
            if (!string.IsNullOrWhiteSpace(newImageUrl) &&
                !string.IsNullOrWhiteSpace(existing.ImageUrl))
            {
                // Turns the stored URL into a disk path. Example: "/uploads/items/3/42/a.png"
                // becomes WebRootPath/uploads/items/3/42/a.png.
                var oldFilePath = Path.Combine(
                    _environment.WebRootPath,
                    existing.ImageUrl.TrimStart('/')
                        .Replace('/', Path.DirectorySeparatorChar));

                if (System.IO.File.Exists(oldFilePath))
                {
                    try
                    {
                        System.IO.File.Delete(oldFilePath);
                    }
                    catch
                    {
                        // Do not fail user request because old file cleanup failed
                    }
                }
            }


            return RedirectToPage("/Items/Index");
        }

        // =========================================================
        // LOAD CATEGORIES (EDIT PAGE)
        // =========================================================
        private async Task LoadCategories(
            SqlConnection con,
            long companyId,
            long? selectedCategoryId = null)
        {
            // Returns active categories plus the selected one even if it is inactive, sorted by
            // name. A null selected id matches nothing extra, because comparing with NULL is never
            // true.
            var sql = @"

SELECT CategoryId,
       CategoryName
FROM Categories
WHERE CompanyId = @CompanyId
AND (
        IsActive = 1
        OR CategoryId = @SelectedCategoryId
    )
ORDER BY CategoryName";

            var cats = await con.QueryAsync<Category>(
                sql,
                new
                {
                    CompanyId = companyId,
                    SelectedCategoryId = selectedCategoryId
                });

            // Replaces the whole list, so repeated calls do not stack up entries.
            Categories = cats.ToList();
        }
    }
}
