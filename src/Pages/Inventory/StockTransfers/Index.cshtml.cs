/*
 * Lists the recent stock transfers of the company in session and records new ones. A transfer
 * moves a quantity of one item from a source warehouse either to another warehouse or, for
 * construction companies, to a project site. Each handler first checks for a session company, a
 * permission and the company's warehouse setting. GET then fills the dropdowns and history through
 * LoadDataAsync. POST validates the bound fields and reloads the same lists when validation fails.
 * Otherwise, in one serializable transaction, it checks source stock, adjusts or creates the
 * destination row, adds a log row, saves, commits and redirects back to GET.
 */
using System;

using System.Data;

using TalriVan.Models;

using Dapper;

using TalriVan.Data;

using TalriVan.Services;

using Microsoft.AspNetCore.Mvc;

using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.AspNetCore.Mvc.Rendering;

using Microsoft.Data.SqlClient;

using Microsoft.EntityFrameworkCore;

namespace TalriVan.Pages.Inventory.StockTransfers;

public class IndexModel : PageModel
{
    /// <summary>
    /// EF Core context used for entity reads and writes; its connection string also feeds the
    /// Dapper queries.
    /// </summary>
    private readonly ApplicationDbContext _db;

    private readonly PermissionService _permissionService;


    /// <summary>
    /// Connection string of the EF context, used to open separate SqlConnection instances for the
    /// Dapper queries in this page.
    /// </summary>
    private string ConnectionString =>

        _db.Database.GetConnectionString()!;

    /// <summary>
    /// Reads the company's EnableWarehouse flag with Dapper. If there is no settings row, or the
    /// column is NULL, ExecuteScalarAsync yields null, which becomes false, so the page is then
    /// refused.
    /// </summary>
    private async Task<bool> IsWarehouseEnabledAsync(
        int companyId)
    {
        var connectionString =
            _db.Database.GetConnectionString()!;

        await using var connection =
            new SqlConnection(connectionString);

        var enabled =
            await connection.ExecuteScalarAsync<bool?>(

                """
            SELECT EnableWarehouse
            FROM CompanyERPSettings
            WHERE CompanyId = @CompanyId
            """,

                new
                {
                    CompanyId = companyId
                });

        return enabled ?? false;
    }

    /// <summary>
    /// Bound on POST and defaulting to "WAREHOUSE". Only the exact, case-sensitive values
    /// "WAREHOUSE" and "SITE" pass validation; any other value adds an "Invalid transfer type."
    /// error.
    /// </summary>
    [BindProperty]
    public string TransferType { get; set; } =
        "WAREHOUSE";


    /// <summary>
    /// Dropdown options filled by LoadDataAsync, with the entity id as a string in Value.
    /// </summary>
    public List<SelectListItem> Warehouses { get; set; } =
        new List<SelectListItem>();

    public List<SelectListItem> Items { get; set; } =
        new List<SelectListItem>();

    public List<SelectListItem> Sites { get; set; } =
        new();


    /// <summary>
    /// History grid: at most 50 of the company's newest transfers, filled by LoadDataAsync.
    /// </summary>
    public List<TalriVan.Models.ViewModels.StockTransferViewModel>
        Transfers
    {
        get; set;
    }
        = new();

    public IndexModel(
        ApplicationDbContext db,
        PermissionService permissionService)
    {
        _db = db;

        _permissionService =
            permissionService;
    }

    /// <summary>
    /// Non-nullable, so a missing form value binds to 0, which the &lt;= 0 check in OnPostAsync
    /// rejects.
    /// </summary>
    [BindProperty]
    public long FromWarehouseId { get; set; }

    /// <summary>
    /// Read only when TransferType is "WAREHOUSE"; it is stored as null in the log for site
    /// transfers.
    /// </summary>
    [BindProperty]
    public long? ToWarehouseId { get; set; }

    /// <summary>
    /// Read only when TransferType is "SITE"; it is stored as null in the log for warehouse
    /// transfers.
    /// </summary>
    [BindProperty]
    public long? ToSiteId { get; set; }

    [BindProperty]
    public long ItemId { get; set; }

    /// <summary>
    /// Accepted range is 0.01 to 999999, with at most two decimal places.
    /// </summary>
    [BindProperty]
    public decimal Quantity { get; set; }

    [BindProperty]
    public string? Remarks { get; set; }

    /// <summary>
    /// Not bound; set by LoadDataAsync for the view. OnPostAsync works out its own local value
    /// instead of trusting this one.
    /// </summary>
    public bool IsConstruction { get; set; }

    /// <summary>
    /// Guards run in order: missing session company goes to Login, then a missing INVENTORY_VIEW
    /// permission or a disabled warehouse feature goes to AccessDenied.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        var companyId =
            HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
        {
            return RedirectToPage("/Login");
        }

        var allowed =
            await _permissionService.HasPermission(

                HttpContext,
                "INVENTORY_VIEW");

        if (!allowed)
        {
            return RedirectToPage(
                "/AccessDenied");
        }

        var enabled =
            await IsWarehouseEnabledAsync(
                companyId.Value);

        if (!enabled)
        {
            return RedirectToPage(
                "/AccessDenied");
        }

        await LoadDataAsync();

        return Page();
    }

    /// <summary>
    /// Same guards as GET, except that it requires INVENTORY_EDIT.
    /// </summary>
    public async Task<IActionResult> OnPostAsync()
    {
        var companyId =
            HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
        {
            return RedirectToPage("/Login");
        }

        var allowed =
            await _permissionService.HasPermission(

                HttpContext,
                "INVENTORY_EDIT");

        if (!allowed)
        {
            return RedirectToPage(
                "/AccessDenied");
        }

        var enabled =
            await IsWarehouseEnabledAsync(
                companyId.Value);

        if (!enabled)
        {
            return RedirectToPage(
                "/AccessDenied");
        }

        // Reloads the company to learn its business type; if the row is gone, the user is sent to
        // Login as if the session were invalid.
        var company =
            await _db.Companies
                .FirstOrDefaultAsync(
                    x =>
                        x.CompanyId ==
                        companyId);

        if (company == null)
        {
            return RedirectToPage(
                "/Login");
        }

        // Case-insensitive, so "construction" or "Construction" also enables site transfers.
        bool isConstruction =

            string.Equals(

                company.BusinessType,

                "CONSTRUCTION",

                StringComparison.OrdinalIgnoreCase);


        // Each check adds an error without returning, so the user sees every problem at once; the
        // empty key sends the message to the validation summary.
        if (FromWarehouseId <= 0)
        {
            ModelState.AddModelError(

                "",

                "Please select source warehouse.");
        }

        if (ItemId <= 0)
        {
            ModelState.AddModelError(

                "",

                "Please select an item.");
        }

        // For example, 0.005 fails here while 0.01 passes.
        if (Quantity < 0.01m)
        {
            ModelState.AddModelError(

                nameof(Quantity),

                "Quantity must be at least 0.01.");
        }

        if (Quantity > 999999)
        {
            ModelState.AddModelError(

                nameof(Quantity),

                "Quantity cannot exceed 999999.");
        }

        // Rounding to two places exposes extra digits: 1.234 rounds to 1.23, which differs, so it
        // errors. 1.20 compares equal to 1.2 as a decimal, so it passes.
        if (
            decimal.Round(
                Quantity,
                2)
            != Quantity)
        {
            ModelState.AddModelError(

                nameof(Quantity),

                "Quantity can have a maximum of 2 decimal places.");
        }


        if (

            TransferType ==

            "WAREHOUSE")
        {
            // Checks run in order: a destination is chosen, it differs from the source, and a
            // warehouse with that id belongs to the session company. Each step runs only if the
            // one before passed.
            if (
                ToWarehouseId == null ||
                ToWarehouseId <= 0)
            {
                ModelState.AddModelError(

                    "",

                    "Please select destination warehouse.");
            }

            else if (
                FromWarehouseId ==
                ToWarehouseId)
            {
                ModelState.AddModelError(

                    "",

                    "Source and destination warehouse cannot be same.");
            }

            else if (
                !await _db.Warehouses
                    .AnyAsync(x =>

                        x.CompanyId ==
                        companyId &&

                        x.WarehouseId ==
                        ToWarehouseId))
            {
                ModelState.AddModelError(

                    "",

                    "Please select destination warehouse.");
            }
        }

        else if (

            TransferType ==

            "SITE")
        {
            // The business type is checked before the site id, so non-construction companies get
            // this message whatever site was posted.
            if (!isConstruction)
            {
                ModelState.AddModelError(

                    "",

                    "Warehouse to Site transfer is available only for Construction companies.");
            }

            else if (
                ToSiteId == null ||
                ToSiteId <= 0)
            {
                ModelState.AddModelError(

                    "",

                    "Please select destination site.");
            }

            else
            {
                await using var siteConnection =
                    new SqlConnection(
                        ConnectionString);

                // Counts ProjectSites rows with this id for the session company. Zero means the id
                // is unknown or belongs to another company, and both get the same message as an
                // empty selection.
                var siteCount =
                    await siteConnection.ExecuteScalarAsync<int>(
                        """
                    SELECT COUNT(1)
                    FROM ProjectSites
                    WHERE ProjectSiteId = @ProjectSiteId
                      AND CompanyId = @CompanyId
                    """,

                        new
                        {
                            ProjectSiteId =
                                ToSiteId.Value,

                            CompanyId =
                                companyId.Value
                        });

                if (siteCount == 0)
                {
                    ModelState.AddModelError(

                        "",

                        "Please select destination site.");
                }
            }
        }

        else
        {
            ModelState.AddModelError(

                "",

                "Invalid transfer type.");
        }

        // Null or whitespace-only remarks skip the length check; anything longer than 500
        // characters is rejected.
        if (
            !string.IsNullOrWhiteSpace(
                Remarks) &&

            Remarks.Length > 500)
        {
            ModelState.AddModelError(

                nameof(Remarks),

                "Remarks cannot exceed 500 characters.");
        }


        // The dropdowns and history are not posted back, so they must be reloaded before the page
        // is shown again with its errors.
        if (!ModelState.IsValid)
        {
            await LoadDataAsync();

            return Page();
        }


        // The stock is read and checked inside a serializable transaction, so a concurrent
        // transfer of the same item cannot change it between the check and the save.
        await using var transaction =
            await _db.Database
                .BeginTransactionAsync(
                    IsolationLevel.Serializable);

        // Filters by company as well as warehouse and item. A source warehouse of another company,
        // or one without an active stock row for the item, ends in "Source warehouse stock not
        // found." Reading inside the serializable transaction keeps the checked row locked until
        // commit.
        var sourceStock =
            await _db.InventoryStocks
                .FirstOrDefaultAsync(x =>

                    x.CompanyId ==
                    companyId &&

                    x.WarehouseId ==
                    FromWarehouseId &&

                    x.ItemId ==
                    ItemId &&

                    x.IsActive);

        // Early returns leave the transaction uncommitted; await using disposes it, which rolls it
        // back.
        if (sourceStock == null)
        {
            ModelState.AddModelError(

                "",

                "Source warehouse stock not found.");

            await LoadDataAsync();

            return Page();
        }

        // For example, with AvailableQty 10 and Quantity 12.5 the user sees "Available quantity is
        // 10.00."; an exactly equal quantity is allowed and leaves zero.
        if (
            sourceStock.AvailableQty <
            Quantity)
        {
            ModelState.AddModelError(

                "",

                $"Insufficient stock. Available quantity is {sourceStock.AvailableQty:N2}.");

            await LoadDataAsync();

            return Page();
        }


        try
        {

            // Warehouse to warehouse

            if (
                TransferType ==

                "WAREHOUSE")
            {
                // Looks for an active destination row for the same company, warehouse and item. If
                // none exists, a zero-quantity row is added, so the first transfer to a warehouse
                // creates its stock row.
                var update =
                    await _db.InventoryStocks
                    .FirstOrDefaultAsync(x =>

                        x.CompanyId ==
                        companyId &&

                        x.WarehouseId ==
                        ToWarehouseId &&

                        x.ItemId ==
                        ItemId &&

                        x.IsActive);

                if (update == null)
                {
                    update =
                        new InventoryStock
                        {

                            CompanyId =
                                companyId.Value,

                            WarehouseId =
                                ToWarehouseId.Value,

                            ItemId =
                                ItemId,

                            AvailableQty =
                                0,

                            ReservedQty =
                                0,

                            ReorderLevel =
                                0,

                            IsActive =
                                true,

                            CreatedAt =
                                DateTime.UtcNow,

                            UpdatedAt =
                                DateTime.UtcNow
                        };

                    _db.InventoryStocks.Add(
                        update);
                }


                // Both entities are tracked, so these changes are held in memory until
                // SaveChangesAsync. For example, source 10, destination 4 and Quantity 3 become 7
                // and 7.
                sourceStock.AvailableQty -=
                    Quantity;

                sourceStock.UpdatedAt =
                    DateTime.UtcNow;


                update.AvailableQty +=
                    Quantity;

                update.UpdatedAt =
                    DateTime.UtcNow;
            }

            // Warehouse to site

            else if (
                TransferType ==

                "SITE")
            {
                // Same pattern as the warehouse branch, but the destination is the site's
                // SiteInventory row, created with zero quantities when absent.
                var siteInventory =
                    await _db.SiteInventories
                    .FirstOrDefaultAsync(x =>

                        x.CompanyId ==
                        companyId &&

                        x.ProjectSiteId ==
                        ToSiteId &&

                        x.ItemId ==
                        ItemId &&

                        x.IsActive);

                if (siteInventory == null)
                {
                    siteInventory =
                        new TalriVan.Models.SiteInventory
                        {

                            CompanyId =
                                companyId.Value,

                            ProjectSiteId =
                                ToSiteId.Value,

                            ItemId =
                                ItemId,

                            AvailableQty =
                                0,

                            ReservedQty =
                                0,

                            ReorderLevel =
                                0,

                            IsActive =
                                true,

                            CreatedAt =
                                DateTime.UtcNow,

                            UpdatedAt =
                                DateTime.UtcNow
                        };

                    _db.SiteInventories.Add(
                        siteInventory);
                }


                // Only AvailableQty moves; ReservedQty on both rows is left untouched.
                sourceStock.AvailableQty -=
                    Quantity;

                sourceStock.UpdatedAt =
                    DateTime.UtcNow;


                siteInventory.AvailableQty +=
                    Quantity;

                siteInventory.UpdatedAt =
                    DateTime.UtcNow;
            }


            // Transfer Log

            var transfer =
                new InventoryTransfer
                {
                    CompanyId =
                        companyId.Value,

                    FromWarehouseId =
                        FromWarehouseId,

                    ToWarehouseId =
                        TransferType ==

                        "WAREHOUSE"

                        ? ToWarehouseId

                        : null,

                    ToSiteId =
                        TransferType ==

                        "SITE"

                        ? ToSiteId

                        : null,

                    ItemId =
                        ItemId,

                    Quantity =
                        Quantity,

                    TransferType =
                        TransferType,

                    Remarks =
                        Remarks,

                    CreatedBy =
                        HttpContext.Session
                            .GetInt32(
                                "UserId"),

                    CreatedAt =
                        DateTime.UtcNow
                };

            // The log row carries only the destination that matches the transfer type. CreatedBy
            // comes from the session UserId and is null when that key is absent.
            _db.InventoryTransfers.Add(
                transfer);


            // One SaveChangesAsync writes the stock changes, any new rows and the log together
            // within the open transaction. The commit then makes them durable as a unit.
            await _db.SaveChangesAsync();


            await transaction.CommitAsync();
        }

        catch
        {
            // Rolls back, then rethrows, so the failure reaches the caller instead of becoming a
            // model error.
            await transaction.RollbackAsync();

            throw;
        }


        // Redirecting to GET reloads the history with the new row and stops a browser refresh from
        // posting the transfer again.
        return RedirectToPage();
    }

    /// <summary>
    /// Fills the dropdowns, IsConstruction and the history for the session company; it is used by
    /// GET and by every failing POST path. Without a session company it returns at once and leaves
    /// the lists as they were.
    /// </summary>
    private async Task LoadDataAsync()
    {
        var companyId =
            HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
            return;


        // Only active warehouses, sorted by name; the same list serves as both source and
        // destination choices.
        Warehouses =
            await _db.Warehouses
            .Where(x =>

                x.CompanyId == companyId &&

                x.IsActive)

            .OrderBy(x =>
                x.WarehouseName)

            .Select(x =>

                new SelectListItem
                {
                    Value =
                        x.WarehouseId.ToString(),

                    Text =
                        x.WarehouseName
                })

            .ToListAsync();


        Items =
            await _db.Items
            .Where(x =>

                x.CompanyId == companyId &&

                x.IsActive)

            .OrderBy(x =>
                x.ItemName)

            .Select(x =>

                new SelectListItem
                {
                    Value =
                        x.ItemId.ToString(),

                    Text =
                        x.ItemName
                })

            .ToListAsync();


        // One connection is shared by the site and history queries; Dapper opens and closes a
        // closed connection around each call.
        await using var connection =
            new SqlConnection(
                ConnectionString);


        var company =
            await _db.Companies
                .FirstOrDefaultAsync(x =>

                    x.CompanyId ==
                    companyId);

        // A missing company counts as non-construction.
        IsConstruction =

            company != null &&

            string.Equals(

                company.BusinessType,

                "CONSTRUCTION",

                StringComparison.OrdinalIgnoreCase);


        // Reset first so that non-construction companies always get an empty site list.
        Sites = new();

        if (IsConstruction)
        {
            // Untyped Dapper rows, skipping deleted sites; each option shows as "SiteCode -
            // SiteName".
            var sites =
                await connection.QueryAsync(
                    """
                SELECT
                    ProjectSiteId,
                    SiteCode,
                    SiteName
                FROM ProjectSites
                WHERE CompanyId = @CompanyId
                  AND IsDeleted = 0
                ORDER BY SiteName
                """,

                    new
                    {
                        CompanyId =
                            companyId.Value
                    });


            Sites =
                sites.Select(x =>
                    new SelectListItem
                    {
                        Value =
                            x.ProjectSiteId.ToString(),

                        Text =
                            $"{x.SiteCode} - {x.SiteName}"
                    })

                .ToList();
        }


        // Returns the 50 newest transfers by CreatedAt. ToWarehouse holds the site name for SITE
        // rows, or "Site" if the site row is gone, and the warehouse name or an empty string
        // otherwise. The INNER JOINs drop transfers whose source warehouse or item row no longer
        // exists.
        var transfers =
            await connection.QueryAsync<
                TalriVan.Models.ViewModels.StockTransferViewModel>(
            """
                SELECT TOP 50

                    t.TransferId,

                    fw.WarehouseName AS FromWarehouse,

                    CASE
                        WHEN t.TransferType = 'SITE'
                            THEN
                                ISNULL(
                                    ps.SiteName,
                                    'Site'
                                )
                        ELSE
                            ISNULL(
                                tw.WarehouseName,
                                ''
                            )
                    END AS ToWarehouse,

                    i.ItemName,

                    t.Quantity,

                    t.Remarks,

                    t.CreatedAt

                FROM InventoryTransfers t

                INNER JOIN Warehouses fw
                    ON t.FromWarehouseId =
                       fw.WarehouseId

                LEFT JOIN Warehouses tw
                    ON t.ToWarehouseId =
                       tw.WarehouseId

                LEFT JOIN ProjectSites ps
                    ON t.ToSiteId =
                       ps.ProjectSiteId

                INNER JOIN Items i
                    ON t.ItemId =
                       i.ItemId

                WHERE t.CompanyId = @CompanyId

                ORDER BY t.CreatedAt DESC
                """,

            new
            {
                CompanyId =
                    companyId.Value
            });


        // Materializes the Dapper result so the view can enumerate it more than once.
        Transfers =
            transfers.ToList();
    }
}
