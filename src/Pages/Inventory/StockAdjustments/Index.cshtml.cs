/*
 * A Razor page for manual stock adjustments, scoped to the company id stored in the session. GET
 * checks the session, the INVENTORY_VIEW permission and the company's warehouse setting, then
 * loads the dropdown lists and the adjustment history. POST runs the same checks with
 * INVENTORY_EDIT and validates the input. It confirms that the warehouse and item are active and
 * belong to the company. Inside one transaction it then finds or creates the stock row, changes
 * its available quantity, records an InventoryAdjustment and commits.
 */
using Dapper;
using TalriVan.Data;
using TalriVan.Models;
using TalriVan.Models.ViewModels;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Inventory.StockAdjustments
{
    public class IndexModel : PageModel
    {
        private readonly ApplicationDbContext _db;
        private readonly PermissionService _permissionService;

        public IndexModel(ApplicationDbContext db,
            PermissionService permissionService)
        {
            _db = db;
            _permissionService = permissionService;
        }

        public List<SelectListItem> Warehouses { get; set; } = new();
        public List<SelectListItem> Items { get; set; } = new();

        /// <summary>
        /// Only the exact value "INCREASE" adds stock; any other posted value, including an empty
        /// one, takes the decrease path in OnPostAsync.
        /// </summary>
        [BindProperty] public string AdjustmentType { get; set; } = "INCREASE";

        public List<StockAdjustmentViewModel> Adjustments { get; set; } = new();

        /// <summary>
        /// Opens a separate SqlConnection from the EF context's connection string and reads the
        /// setting with Dapper. A missing settings row or a NULL column gives null, which becomes
        /// false, so the page is denied until the company explicitly enables warehouses.
        /// </summary>
        private async Task<bool> IsWarehouseEnabledAsync(int companyId)
        {
            var connectionString = _db.Database.GetConnectionString();

            await using var connection = new SqlConnection(connectionString);

            var enabled = await connection.ExecuteScalarAsync<bool?>(@"
            SELECT EnableWarehouse
            FROM CompanyERPSettings
            WHERE CompanyId = @CompanyId
            ", new { CompanyId = companyId });

            return enabled ?? false;
        }

        /// <summary>
        /// Posted form values; WarehouseId and ItemId arrive as the Value strings of the
        /// SelectListItems built in LoadDataAsync.
        /// </summary>
        [BindProperty] public long WarehouseId { get; set; }
        [BindProperty] public long ItemId { get; set; }
        [BindProperty] public decimal Quantity { get; set; }
        [BindProperty] public string Remarks { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            // GetInt32 returns null when the session has no CompanyId, for example after the
            // session expires, so the user is sent to login.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            var canView =
                await _permissionService.HasPermission(HttpContext, "INVENTORY_VIEW");

            if (!canView)
                return RedirectToPage("/AccessDenied");

            // 🔐 WAREHOUSE CHECK
            var isWarehouseEnabled =
                await IsWarehouseEnabledAsync(companyId.Value);

            if (!isWarehouseEnabled)
                return RedirectToPage("/AccessDenied");

            await LoadDataAsync();
            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            var canEdit =
                await _permissionService.HasPermission(HttpContext, "INVENTORY_EDIT");

            if (!canEdit)
                return RedirectToPage("/AccessDenied");

            // 🔐 WAREHOUSE CHECK
            var isWarehouseEnabled =
                await IsWarehouseEnabledAsync(companyId.Value);

            if (!isWarehouseEnabled)
                return RedirectToPage("/AccessDenied");

            // The lists and history are loaded before validation so that every early return of
            // Page() below renders with populated dropdowns and history.
            await LoadDataAsync();

            // ===== 🔒 SERVER SIDE VALIDATION =====

            if (Quantity < 0.01m)
                ModelState.AddModelError("Quantity", "Quantity must be at least 0.01.");

            // The limit is inclusive: 999999 passes, while 999999.01 is rejected.
            if (Quantity > 999999)
                ModelState.AddModelError("Quantity", "Quantity cannot exceed 999999.");

            // Rounding to two places detects extra precision: 1.234 rounds to 1.23, which differs,
            // so it is rejected; 1.5 rounds to itself and passes.
            if (decimal.Round(Quantity, 2) != Quantity)
                ModelState.AddModelError("Quantity", "Quantity can have a maximum of 2 decimal places.");

            // Null or blank remarks skip the length check and are stored unchanged.
            if (!string.IsNullOrWhiteSpace(Remarks) && Remarks.Length > 500)
                ModelState.AddModelError("Remarks", "Remarks cannot exceed 500 characters.");

            if (!ModelState.IsValid)
                return Page();

            // 🔐 Validate warehouse belongs to company
            var warehouseExists = await _db.Warehouses
                .AnyAsync(x =>
                    x.WarehouseId == WarehouseId &&
                    x.CompanyId == companyId &&
                    x.IsActive);

            // A warehouse id from another company or an inactive warehouse fails in the same way
            // as an unknown id, so the message does not reveal which case applied.
            if (!warehouseExists)
            {
                ModelState.AddModelError("", "Invalid warehouse selected.");
                await LoadDataAsync();
                return Page();
            }

            // 🔐 Validate item belongs to company
            var itemExists = await _db.Items
                .AnyAsync(x =>
                    x.ItemId == ItemId &&
                    x.CompanyId == companyId &&
                    x.IsActive);

            // Same ownership and active check as for the warehouse, applied to the item.
            if (!itemExists)
            {
                ModelState.AddModelError("", "Invalid item selected.");
                await LoadDataAsync();
                return Page();
            }

            // The stock is read, checked and saved inside one serializable transaction, so a
            // concurrent adjustment of the same stock cannot change it in between.
            await using var transaction =
                await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

            // Only an active row for this company, warehouse and item matches; if just an inactive
            // row exists, a new active row is created beside it.
            var stock = await _db.InventoryStocks
                .FirstOrDefaultAsync(x =>
                    x.CompanyId == companyId &&
                    x.WarehouseId == WarehouseId &&
                    x.ItemId == ItemId &&
                    x.IsActive);

            if (stock == null)
            {
                // A new row starts at zero, so a decrease against it always fails: 0 is less than
                // any accepted Quantity of at least 0.01.
                stock = new InventoryStock
                {
                    CompanyId = companyId.Value,
                    WarehouseId = WarehouseId,
                    ItemId = ItemId,
                    AvailableQty = 0m,
                    ReservedQty = 0m,
                    ReorderLevel = 0m,
                    UpdatedAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow,
                    IsActive = true
                };

                _db.InventoryStocks.Add(stock);
            }

            // 🔥 ADJUSTMENT LOGIC
            if (AdjustmentType == "INCREASE")
            {
                stock.AvailableQty += Quantity;
            }
            else // DECREASE
            {
                // Available quantity never goes below zero here: with 5 available, a quantity of 7
                // is refused, and a quantity of 5 leaves 0.
                if (stock.AvailableQty < Quantity)
                {
                    ModelState.AddModelError("", "Insufficient stock.");
                    return Page();
                }

                stock.AvailableQty -= Quantity;
            }

            stock.UpdatedAt = DateTime.UtcNow;

            // CompanyId is copied from the stock row, which holds the session company whether the
            // row was found or just created.
            var adjustment = new InventoryAdjustment
            {
                CompanyId = stock.CompanyId,
                WarehouseId = WarehouseId,
                ItemId = ItemId,
                AdjustmentType = AdjustmentType,
                Quantity = Quantity,
                Remarks = Remarks,
                CreatedAt = DateTime.UtcNow
            };

            _db.InventoryAdjustments.Add(adjustment);

            // One SaveChangesAsync writes the stock insert or update and the adjustment together
            // inside the transaction. If it throws, the transaction is disposed without a commit
            // and both changes roll back.
            await _db.SaveChangesAsync();
            await transaction.CommitAsync();

            // Redirecting to the same page makes a browser refresh repeat the GET, not the POST,
            // and reloads the history with the new entry.
            return RedirectToPage();
        }

        /// <summary>
        /// Reads the company id from the session again and fills all three lists. Only active
        /// warehouses and items are offered, but the history shows every adjustment for the
        /// company, newest first, with names taken through the Warehouse and Item navigations.
        /// </summary>
        private async Task LoadDataAsync()
        {
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            Warehouses = await _db.Warehouses
                .Where(x => x.CompanyId == companyId && x.IsActive)
                .Select(x => new SelectListItem
                {
                    Value = x.WarehouseId.ToString(),
                    Text = x.WarehouseName
                })
                .ToListAsync();

            Items = await _db.Items
                .Where(x => x.CompanyId == companyId && x.IsActive)
                .Select(x => new SelectListItem
                {
                    Value = x.ItemId.ToString(),
                    Text = x.ItemName
                })
                .ToListAsync();

            Adjustments = await _db.InventoryAdjustments
                .Where(x => x.CompanyId == companyId)
                .OrderByDescending(x => x.CreatedAt)
                .Select(x => new StockAdjustmentViewModel
                {
                    AdjustmentId = x.AdjustmentId,
                    WarehouseName = x.Warehouse.WarehouseName,
                    ItemName = x.Item.ItemName,
                    AdjustmentType = x.AdjustmentType,
                    Quantity = x.Quantity,
                    Remarks = x.Remarks,
                    CreatedAt = x.CreatedAt
                })
                .ToListAsync();
        }
    }
}
