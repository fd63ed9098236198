/*
 * Runs the page that creates an item for the company whose id is held in session. GET checks login
 * and the ITEMS_MANAGE permission, then loads the company's currency and business type, adds a
 * fixed set of categories for EDUCATION companies, and fills the category list. POST repeats the
 * permission check and trims input, then runs a chain of checks, each returning the page with an
 * error: model validation, the latest subscription's status, expiry and item limit, duplicate
 * name, barcode and image. Only when every check passes does it take a SKU from a database
 * sequence, insert the row, save any image and record its URL, and write an audit entry.
 * BusinessType is instance state set by LoadBusinessType and read by later steps, so it must be
 * loaded before category seeding, barcode handling and the food-item flag.
 */
using Dapper;
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Items;

public class CreateModel : PageModel
{
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly LoggingService _logger;
    private readonly PermissionService _permissionService;
    private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _environment;

    /// <summary>
    /// Filled by LoadCategories with the company's active categories, ordered by name; stays empty
    /// when the session has no CompanyId.
    /// </summary>
    public List<Category> Categories { get; set; } = new();

    public CreateModel(
        Microsoft.Extensions.Configuration.IConfiguration config,
        LoggingService logger,
        PermissionService permissionService,
        Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
    {
        _config = config;
        _logger = logger;
        _permissionService = permissionService;
        _environment = environment;
    }

    // Currency
    public string CurrencyCode { get; set; } = "SGD";

    // Auto generated
    [BindProperty]
    public string SKU { get; set; } = "";

    /// <summary>
    /// Not bound from the form; set from the Companies table on each request. It decides category
    /// seeding, whether a barcode is kept and checked, and whether IsFoodItem is set.
    /// </summary>
    public string BusinessType { get; set; } = "B2B";

    // =========================
    // B2B
    // =========================

    [BindProperty]
    [Required(ErrorMessage = "Item name is required.")]
    [MaxLength(100, ErrorMessage = "Item name cannot exceed 100 characters.")]
    public string ItemName { get; set; } = "";

    /// <summary>
    /// The lower bound of 0.01 rejects both zero and negative prices.
    /// </summary>
    [BindProperty]
    [Range(0.01, 999999999.99, ErrorMessage = "Price must be greater than 0.")]
    public decimal DefaultPrice { get; set; }

    [BindProperty]
    public string UnitOfMeasure { get; set; } = "EA";

    // =========================
    // Common
    // =========================

    [BindProperty]
    public string ItemType { get; set; } = "PRODUCT";

    /// <summary>
    /// Both ends are inclusive, so 0 and 100 pass.
    /// </summary>
    [BindProperty]
    [Range(0, 100, ErrorMessage = "Tax must be between 0% and 100%.")]
    public decimal TaxPercent { get; set; }

    [BindProperty]
    public string? Barcode { get; set; }


    // =========================
    // Retail fields
    // =========================

    [BindProperty]
    [Range(0, 100, ErrorMessage = "Discount must be between 0% and 100%.")]
    public decimal DiscountPercent { get; set; }

    /// <summary>
    /// Inserted as posted; nothing in this class checks it against the loaded Categories.
    /// </summary>
    [BindProperty]
    public long? CategoryId { get; set; }

    [BindProperty]
    [MaxLength(300, ErrorMessage = "Description cannot exceed 300 characters.")]
    public string? Description { get; set; }


    // =========================
    // Image
    // =========================

    [BindProperty]
    public IFormFile? ImageFile { get; set; }

    /// <summary>
    /// Set only after the upload has been written to disk; holds a site-relative path, not a
    /// file-system path.
    /// </summary>
    public string? ImageUrl { get; set; }


    // =========================
    // Connection
    // =========================

    private string Connection
        => _config.GetConnectionString("B2BDB")!;

    /// <summary>
    /// Opens its own connection, so it can run before or apart from the shared POST connection.
    /// </summary>
    private async Task LoadBusinessType(long companyId)
    {
        await using SqlConnection con =
            new SqlConnection(Connection);

        string? type =
            await con.ExecuteScalarAsync<string>(@"
SELECT BusinessType
FROM Companies
WHERE CompanyId=@CompanyId",
                new { CompanyId = companyId });

        // Falls back to B2B when the company row is missing or its BusinessType is null.
        BusinessType = type ?? "B2B";
    }

    // =========================
    // Categories
    // =========================

    public async Task LoadCategories()
    {
        await using SqlConnection con =
            new SqlConnection(Connection);

        // Takes the company from session rather than a parameter; if it is missing, Categories
        // keeps its current value.
        int? companyId =
            HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
            return;

        string sql = @"
SELECT CategoryId,
       CategoryName
FROM Categories
WHERE CompanyId = @CompanyId
  AND IsActive = 1
ORDER BY CategoryName";

        var result =
            await con.QueryAsync<Category>(
                sql,
                new { CompanyId = companyId.Value });

        Categories = result.ToList();
    }

    /// <summary>
    /// Adds any of a fixed list of category names the company lacks, so repeated calls add nothing
    /// new. It returns at once for non-EDUCATION companies, so callers need not check the business
    /// type first.
    /// </summary>
    private async Task EnsureEducationCategories(
        SqlConnection con,
        long companyId,
        long userId)
    {
        if (!string.Equals(BusinessType, "EDUCATION", StringComparison.OrdinalIgnoreCase))
            return;

        string[] names =
        {
            "Books",
            "Uniforms",
            "Stationery",
            "Laboratory",
            "Sports",
            "Furniture",
            "Hostel",
            "Transport",
            "IT Equipment",
            "Musical Instruments",
            "General"
        };

        foreach (var categoryName in names)
        {
            // The count has no IsActive filter, so a deactivated category with the same name still
            // counts and is not added again.
            int exists = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM Categories
WHERE CompanyId = @CompanyId
  AND CategoryName = @CategoryName",
                new
                {
                    CompanyId = companyId,
                    CategoryName = categoryName
                });

            if (exists > 0)
                continue;

            // The 00000000 format pads the sequence value to eight digits, e.g. 42 becomes
            // CAT-00000042; longer values print in full.
            string generatedCode =
                $"CAT-{await con.ExecuteScalarAsync<int>("SELECT NEXT VALUE FOR Seq_CategoryCode"):00000000}";

            await con.ExecuteAsync(@"
INSERT INTO Categories
(
    CompanyId,
    CategoryCode,
    CategoryName,
    Description,
    IsActive,
    CreatedBy,
    CreatedAt,
    UpdatedAt
)
VALUES
(
    @CompanyId,
    @CategoryCode,
    @CategoryName,
    NULL,
    1,
    @CreatedBy,
    SYSUTCDATETIME(),
    NULL
)",
                new
                {
                    CompanyId = companyId,
                    CategoryCode = generatedCode,
                    CategoryName = categoryName,
                    CreatedBy = userId
                });
        }
    }


    // =========================
    // Currency
    // =========================

    private async Task LoadCurrency(long companyId)
    {
        // Joins the company's Country to Currencies.CountryCode; the scalar is the first column of
        // the first row returned.
        await using SqlConnection con =
            new SqlConnection(Connection);

        string? currency =
            await con.ExecuteScalarAsync<string>(@"
SELECT c.CurrencyCode
FROM Companies co
JOIN Currencies c
    ON c.CountryCode = co.Country
WHERE co.CompanyId = @CompanyId",
                new { CompanyId = companyId });

        // No matching currency row gives SGD.
        CurrencyCode = currency ?? "SGD";
    }

    // =========================
    // GET
    // =========================
    public async Task<IActionResult> OnGet()
    {
        int? companyId =
            HttpContext.Session.GetInt32("CompanyId");

        // The session check comes before the permission check, so a user who is not logged in goes
        // to login rather than access denied.
        if (companyId == null)
            return RedirectToPage("/Login");

        bool canManage =
            await _permissionService.HasPermission(
                HttpContext,
                "ITEMS_MANAGE");

        if (!canManage)
            return RedirectToPage("/AccessDenied");

        // LOAD CURRENCY

        await LoadCurrency((int)companyId);

        // Must run before the block below, which relies on BusinessType.
        await LoadBusinessType((int)companyId);
        // This connection is opened only for the seeding step and is disposed before the
        // categories are listed.
        await using (var educationConnection = new SqlConnection(Connection))
        {
            if (string.Equals(BusinessType, "EDUCATION", StringComparison.OrdinalIgnoreCase))
            {
                // A missing UserId is recorded as CreatedBy 0.
                await EnsureEducationCategories(
                    educationConnection,
                    companyId.Value,
                    HttpContext.Session.GetInt32("UserId") ?? 0);
            }
        }

        // Runs after seeding so newly added education categories show in the list.
        await LoadCategories();

        return Page();
    }


    // =========================
    // POST
    // =========================

    public async Task<IActionResult> OnPost()
    {

        bool canManage =
            await _permissionService.HasPermission(
                HttpContext,
                "ITEMS_MANAGE");

        if (!canManage)
            return RedirectToPage("/AccessDenied");

        // The validation attributes were checked during binding on the untrimmed values; the
        // trimmed values are what the duplicate check and the insert use.
        ItemName = ItemName?.Trim() ?? "";
        Description = Description?.Trim();
        UnitOfMeasure = UnitOfMeasure?.Trim() ?? "EA";

        // SKU is bound but built on the server, so any binding error on it is dropped before
        // IsValid is read.
        ModelState.Remove("SKU");

        int? companyId =
            HttpContext.Session.GetInt32("CompanyId");

        int? userId =
            HttpContext.Session.GetInt32("UserId");

        if (companyId == null || userId == null)
            return RedirectToPage("/Login");

        // Loaded before the validation check so a re-rendered page shows the right business-type
        // fields.
        await LoadBusinessType(
    companyId.Value);

        // VALIDATE

        if (!ModelState.IsValid)
        {
            // Currency and categories are not posted back, so they are reloaded to redraw the
            // form.
            await LoadCurrency(companyId.Value);
            await LoadCategories();

            return Page();
        }


        // One connection is shared by the rest of the POST; Dapper opens it for each call if it is
        // closed.
        await using SqlConnection con =
            new SqlConnection(Connection);

        await LoadBusinessType(
            companyId.Value);

        // Seeding also runs on POST, then the category list is refreshed from the result.
        await EnsureEducationCategories(
            con,
            companyId.Value,
            userId.Value);

        await LoadCategories();


        // Validate Subscription status

        var subscription = await con.QueryFirstOrDefaultAsync<SubscriptionInfo>(@"
SELECT TOP 1
    cs.SubscriptionStatus AS Status,
    cs.EndDate,
    p.MaxItems
FROM CompanySubscriptions cs
JOIN SubscriptionPlans p ON cs.PlanId = p.PlanId
WHERE cs.CompanyId = @CompanyId
ORDER BY cs.SubscriptionId DESC",
    new { CompanyId = companyId.Value });

        // Only the subscription with the highest SubscriptionId is checked; an older active row is
        // not considered.
        if (subscription == null)
        {
            ModelState.AddModelError("", "No active subscription found.");
            return Page();
        }

        if (!string.Equals(subscription.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            ModelState.AddModelError("", "Subscription is inactive.");
            return Page();
        }

        // A null EndDate means no expiry; the end date is compared with the current UTC time.
        if (subscription.EndDate != null && subscription.EndDate < DateTime.UtcNow)
        {
            ModelState.AddModelError("", "Your subscription has expired. Please renew your plan.");
            return Page();
        }


        // VALIDATE ITEM LIMIT
        int currentCount = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM Items
WHERE CompanyId = @CompanyId
AND IsDeleted = 0",
            new
            {
                CompanyId = companyId.Value
            });

        // A null MaxItems means no limit. Soft-deleted items are not counted, so with MaxItems 50
        // and 50 live items the 51st is refused.
        if (subscription.MaxItems != null &&
         currentCount >= subscription.MaxItems.Value)
        {
            ModelState.AddModelError("",
                $"Item limit reached ({subscription.MaxItems}). Please upgrade your subscription plan.");

            return Page();
        }

        // DUPLICATE NAME

        int exists = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(1)
FROM Items
WHERE CompanyId = @CompanyId
AND LOWER(LTRIM(RTRIM(ItemName))) =
    LOWER(LTRIM(RTRIM(@ItemName)))
AND IsDeleted = 0",

            new
            {
                CompanyId = companyId.Value,
                ItemName
            });

        // Names are compared trimmed and lower-cased in SQL, so " Pen " matches an existing "pen".
        if (exists > 0)
        {
            ModelState.AddModelError(
                "",
                "Item with same name already exists.");

            return Page();
        }

        // VALIDATE BARCODE

        Barcode = Barcode?.Trim();

        // Only non-B2B companies keep barcodes, and uniqueness among live items is checked only
        // for PRODUCT items with a non-blank barcode.
        if (BusinessType != "B2B")
        {
            if (ItemType == "PRODUCT" &&
                !string.IsNullOrWhiteSpace(Barcode))
            {
                bool barcodeExists =
                    await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM Items
WHERE CompanyId=@CompanyId
AND Barcode=@Barcode
AND IsDeleted=0",
                        new
                        {
                            CompanyId = companyId.Value,
                            Barcode
                        }) > 0;

                if (barcodeExists)
                {
                    ModelState.AddModelError(
                        "Barcode",
                        "Barcode already exists.");

                    // This error path reloads currency, business type and categories before
                    // redrawing the form.
                    await LoadCurrency(
                        companyId.Value);
                    await LoadBusinessType(
                        companyId.Value);
                    await LoadCategories();

                    return Page();
                }
            }
        }
        else
        {
            // A B2B company always stores a null barcode, whatever was posted.
            Barcode = null;
        }

        // The image is checked before the item is saved, so a refused image saves nothing.
        if (ImageFile != null && ImageFile.Length > 0)
        {
            var allowedExtensions = new[]
            {
    ".jpg",
    ".jpeg",
    ".png",
    ".webp"
};

            // The extension comes from the file name and is lower-cased, so photo.JPG passes as
            // .jpg.
            string extension =
                Path.GetExtension(ImageFile.FileName).ToLowerInvariant();

            if (!allowedExtensions.Contains(extension))
            {
                ModelState.AddModelError(
                    "ImageFile",
                    "Only JPG, JPEG, PNG and WEBP images are allowed.");

                return Page();
            }

            // 5 * 1024 * 1024 is 5,242,880 bytes; a file of exactly that size is accepted.
            if (ImageFile.Length > 5 * 1024 * 1024)
            {
                ModelState.AddModelError(
                    "ImageFile",
                    "Image size cannot exceed 5 MB.");

                return Page();
            }
        }

        // GENERATE SKU

        long skuNumber =
            await con.ExecuteScalarAsync<long>(
            "SELECT NEXT VALUE FOR Seq_ITEM");

        // Padded to eight digits like category codes: 123 becomes SKU-00000123.
        SKU =
            $"SKU-{skuNumber:00000000}";

        // INSERT

        string sql = @"INSERT INTO Items
(
    CompanyId,
    CategoryId,
    ItemType,
    SKU,
Barcode,
    ItemName,
    Description,
    UnitOfMeasure,
    DefaultPrice,
    TaxPercent,
    DiscountPercent,
    IsFoodItem,
    CreatedBy,
    CreatedAt
)
                        VALUES
(
    @CompanyId,
    @CategoryId,
    @ItemType,
    @SKU,
@Barcode,
    @ItemName,
    @Description,
    @UnitOfMeasure,
    @DefaultPrice,
    @TaxPercent,
    @DiscountPercent,
    @IsFoodItem,
    @CreatedBy,
    SYSUTCDATETIME()
);

                        SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";

        // The insert and SCOPE_IDENTITY run in one batch, so the returned id is the new row's.
        // IsFoodItem uses a case-sensitive match on RESTAURANT, unlike the EDUCATION checks.
        long itemId =
            await con.ExecuteScalarAsync<long>(
                sql,
                new
                {
                    CompanyId = companyId.Value,
                    CategoryId,
                    ItemType,
                    SKU,
                    Barcode,
                    ItemName,
                    Description,
                    UnitOfMeasure,
                    DefaultPrice,
                    TaxPercent,
                    DiscountPercent,
                    IsFoodItem = BusinessType == "RESTAURANT",
                    CreatedBy = userId.Value
                });

        // IMAGE UPLOAD

        if (ImageFile != null && ImageFile.Length > 0)
        {
            string extension =
                Path.GetExtension(ImageFile.FileName).ToLowerInvariant();

            // Each item gets its own folder under the web root, e.g. company 7 and item 120 give
            // uploads/items/7/120.
            string uploadFolder =
    Path.Combine(
        _environment.WebRootPath,
        "uploads",
        "items",
        companyId.Value.ToString(),
        itemId.ToString());

            // Does nothing when the folder already exists.
            Directory.CreateDirectory(uploadFolder);

            // The stored name is a GUID as 32 hex digits with no hyphens, plus the checked
            // extension; the uploaded file name is not kept.
            string fileName =
                $"{Guid.NewGuid():N}{extension}";

            string filePath =
                Path.Combine(
                    uploadFolder,
                    fileName);

            // FileMode.Create replaces any file already at that path.
            using (var stream =
                new FileStream(filePath, FileMode.Create))
            {
                await ImageFile.CopyToAsync(stream);
            }

            ImageUrl =
               $"/uploads/items/{companyId.Value}/{itemId}/{fileName}";

            // The update is limited to the session's company as well as the new item id.
            await con.ExecuteAsync(@"
        UPDATE Items
        SET ImageUrl = @ImageUrl,
            UpdatedAt = SYSUTCDATETIME(),
            UpdatedBy = @UpdatedBy
        WHERE ItemId = @ItemId
          AND CompanyId = @CompanyId",
                            new
                            {
                                ImageUrl,
                                UpdatedBy = userId.Value,
                                ItemId = itemId,
                                CompanyId = companyId.Value
                            });



        }

        // The audit entry is written only after the insert and any image update have finished.
        await _logger.LogAudit(
    companyId.Value,
    userId.Value,
    "CREATE",
    "ITEM",
    itemId,
    $"Item '{ItemName}' created (SKU: {SKU})");

        // Redirecting after a successful POST sends the browser to the item list.
        return RedirectToPage("/Items/Index");
    }
}

/// <summary>
/// Holds one row of the subscription query; SubscriptionStatus is aliased to Status so Dapper can
/// map it by name.
/// </summary>
public class SubscriptionInfo
{
    public string Status { get; set; }
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Null when the plan sets no limit, which the item-count check treats as unlimited.
    /// </summary>
    public int? MaxItems { get; set; }
}
