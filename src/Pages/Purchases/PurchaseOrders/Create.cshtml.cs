/*
 * Backs the page that creates a purchase order, either blank or prefilled from a submitted
 * material request. GET checks the PURCHASES_CREATE permission and loads suppliers and the company
 * currency. It then prefills lines from the request and limits the item list to those items, or
 * lists every company item with one empty line. POST checks the permission again, keeps lines with
 * a positive quantity, validates them and confirms that items and supplier belong to the company.
 * It then saves the header and lines in one transaction and marks the linked request PO_CREATED.
 */
using TalriVan.Data;
using TalriVan.Models;
using TalriVan.Models.ViewModels;
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Pages.Purchases.PurchaseOrders
{
    public class CreateModel : PageModel
    {
        private readonly ApplicationDbContext _db;

        private readonly PermissionService _permissionService;

        public CreateModel(ApplicationDbContext db, PermissionService permissionService)
        {
            _db = db;
            _permissionService = permissionService;
        }

        [BindProperty(SupportsGet = true)]
        public long? MaterialRequestId { get; set; }

        public string CurrencyCode { get; set; } = "";

        public List<AvailableItemViewModel> AvailableItems { get; set; } = new();

        [BindProperty]
        public PurchaseOrderCreateViewModel PurchaseOrder { get; set; }
        = new PurchaseOrderCreateViewModel();

        /// <summary>
        /// Fills the supplier dropdown with the company's non-deleted suppliers sorted by name;
        /// POST calls it again before redisplaying the form.
        /// </summary>
        private async Task LoadDropdowns()
        {
            var companyId = CompanyId;

            PurchaseOrder.Suppliers = await _db.Suppliers
                .Where(x => x.CompanyId == companyId && !x.IsDeleted)
                .OrderBy(x => x.SupplierName)
                .ToListAsync();
        }

        /// <summary>
        /// Loads every company item by name for the POST redisplay, so a form first opened from a
        /// material request comes back with the full catalog rather than the restricted list.
        /// </summary>
        private async Task LoadAvailableItems(long companyId)
        {
            AvailableItems = await _db.Items
                .Where(x => x.CompanyId == companyId)
                .OrderBy(x => x.ItemName)
                .Select(x => new AvailableItemViewModel
                {
                    ItemId = x.ItemId,
                    ItemName = x.ItemName,
                    SKU = x.SKU ?? ""
                })
                .ToListAsync();
        }

        private string Connection =>
            _db.Database.GetConnectionString();
        /// <summary>
        /// Reads the company from the user's claim; a missing claim throws on the null-forgiving
        /// access and a non-numeric value makes long.Parse throw.
        /// </summary>
        private long CompanyId =>
        long.Parse(User.FindFirst("CompanyId")!.Value);

        public async Task<IActionResult> OnGetAsync()
        {
            var hasPermission = await _permissionService
        .HasPermission(HttpContext, "PURCHASES_CREATE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }
            await LoadDropdowns();

            var companyId = CompanyId;

            await using var con = new SqlConnection(Connection);

            // Dapper opens the closed connection for this call; when no currency matches the
            // company's country the scalar is null and becomes an empty string.
            var currency =
                await con.ExecuteScalarAsync<string>(@"
                SELECT TOP 1 C.CurrencyCode
                FROM Companies CO
                JOIN Currencies C
                    ON CO.Country = C.CountryCode
                WHERE CO.CompanyId = @CompanyId",
                    new { CompanyId = companyId });

            CurrencyCode = currency ?? "";

            // The id comes from the query string through SupportsGet; when it is present the form
            // is prefilled from that request.
            if (MaterialRequestId != null)
            {
                // The request must belong to this company and still be SUBMITTED, otherwise the
                // page answers NotFound.
                var material = await _db.MaterialRequests
                    .FirstOrDefaultAsync(x =>
                        x.MaterialRequestId == MaterialRequestId.Value &&
                        x.CompanyId == companyId &&
                        x.Status == "SUBMITTED");

                if (material == null)
                    return NotFound();

                using (var mrConnection = new SqlConnection(Connection))
                {
                    await mrConnection.OpenAsync();

                    // Only live rows with a positive requested quantity are read, in their stored
                    // order; company ownership was already checked on the request header above.
                    var items = await mrConnection.QueryAsync(@"
SELECT
    ItemId,
    ItemName,
    RequestedQuantity
FROM dbo.MaterialRequestItems
WHERE MaterialRequestId = @MaterialRequestId
  AND IsDeleted = 0
  AND RequestedQuantity > 0
ORDER BY MaterialRequestItemId;
",
    new { MaterialRequestId = MaterialRequestId.Value });

                    // Rows come back as dynamic values and are converted explicitly; the unit
                    // price starts at zero and is left for the user to enter.
                    PurchaseOrder.Lines = items.Select(x => new PurchaseOrderItemViewModel
                    {
                        ItemId = Convert.ToInt64(x.ItemId),
                        ItemName = x.ItemName?.ToString() ?? "",
                        Quantity = Convert.ToDecimal(x.RequestedQuantity),
                        UnitPrice = 0
                    }).ToList();

                    var materialItemIds = PurchaseOrder.Lines
    .Select(x => x.ItemId)
    .ToList();

                    // Narrows the selectable items to those on the request that still exist for
                    // this company.
                    AvailableItems = await _db.Items
                        .Where(x =>
                            x.CompanyId == companyId &&
                            materialItemIds.Contains(x.ItemId))
                        .OrderBy(x => x.ItemName)
                        .Select(x => new AvailableItemViewModel
                        {
                            ItemId = x.ItemId,
                            ItemName = x.ItemName,
                            SKU = x.SKU ?? ""
                        })
                        .ToListAsync();
                }
            }
            else
            {
                AvailableItems = await _db.Items
                .Where(x => x.CompanyId == companyId)
                .OrderBy(x => x.ItemName)
                .Select(x => new AvailableItemViewModel
                {
                    ItemId = x.ItemId,
                    ItemName = x.ItemName,
                    SKU = x.SKU ?? ""
                })
                .ToListAsync();

                // A single empty line gives the form one row to render; its zero quantity makes
                // POST discard it if left untouched.
                PurchaseOrder.Lines = new List<PurchaseOrderItemViewModel>
{
    new PurchaseOrderItemViewModel
    {
        ItemId = 0,
        ItemName = "",
        Quantity = 0,
        UnitPrice = 0
    }
};
            }

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {

            var hasPermission = await _permissionService
        .HasPermission(HttpContext, "PURCHASES_CREATE");

            if (!hasPermission)
            {
                return RedirectToPage("/AccessDenied");
            }
            var companyId = CompanyId;

            // Lines with zero or negative quantity are dropped here and take no part in any later
            // check or in the totals.
            var lines = PurchaseOrder.Lines
                .Where(x => x.Quantity > 0)
                .ToList();

            if (!lines.Any())
            {
                ModelState.AddModelError("", "Please enter quantity for at least one item.");
            }

            foreach (var line in lines)
            {
                // The errors below pile up in ModelState so the user sees every problem at once,
                // not just the first.
                if (line.Quantity > 999999)
                {
                    ModelState.AddModelError("", $"{line.ItemName}: Quantity cannot exceed 999999.");
                }

                // A value with more than two decimals differs from its rounded form, e.g. 2.125
                // rounds to 2.12 and is rejected, while 2.50 passes.
                if (Math.Round(line.Quantity, 2) != line.Quantity)
                {
                    ModelState.AddModelError("", $"{line.ItemName}: Quantity can have a maximum of 2 decimal places.");
                }
            }

            if (PurchaseOrder.SupplierId <= 0)
                ModelState.AddModelError("PurchaseOrder.SupplierId", "Please select a supplier.");

            foreach (var line in lines)
            {
                // Accepted unit prices run from 0.01 to 999999999.99 with at most two decimals.
                if (line.UnitPrice < 0.01m)
                {
                    ModelState.AddModelError("",
                        $"{line.ItemName}: Unit Price must be at least 0.01.");
                }

                if (line.UnitPrice > 999999999.99m)
                {
                    ModelState.AddModelError("",
                        $"{line.ItemName}: Unit Price cannot exceed 999999999.99.");
                }

                if (Math.Round(line.UnitPrice, 2) != line.UnitPrice)
                {
                    ModelState.AddModelError("",
                        $"{line.ItemName}: Unit Price can have a maximum of 2 decimal places.");
                }
            }

            if (PurchaseOrder.ExpectedDeliveryDate.HasValue)
            {
                // Only the date parts are compared, so a delivery date on the PO date itself
                // passes.
                if (PurchaseOrder.ExpectedDeliveryDate.Value.Date < PurchaseOrder.PODate.Date)
                {
                    ModelState.AddModelError("",
                        "Expected delivery date cannot be earlier than PO date.");
                }
            }

            // The dropdown and item lists are reloaded before the form is shown again.
            if (!ModelState.IsValid)
            {
                await LoadDropdowns();
                await LoadAvailableItems(companyId);
                return Page();
            }

            foreach (var line in lines)
            {
                // Runs one query per line to confirm the item belongs to this company, and stops
                // at the first failure.
                var validItem = await _db.Items.AnyAsync(x =>
                    x.ItemId == line.ItemId &&
                    x.CompanyId == companyId);

                if (!validItem)
                {
                    ModelState.AddModelError("", $"{line.ItemName}: Invalid item.");

                    await LoadDropdowns();
                    await LoadAvailableItems(companyId);

                    return Page();
                }
            }


            // Sums quantity times price over the kept lines, e.g. 3 × 10.50 + 2 × 4.25 = 40.00;
            // with tax fixed at zero this is also the grand total.
            var subtotal = lines.Sum(x => x.Quantity * x.UnitPrice);

            // The supplier is checked again against company and deletion, since the posted
            // SupplierId is only known to be positive.
            var supplier =
    await _db.Suppliers.FirstOrDefaultAsync(x =>
        x.SupplierId == PurchaseOrder.SupplierId &&
        x.CompanyId == companyId &&
        x.IsDeleted == false);

            if (supplier == null)
            {
                ModelState.AddModelError("", "Supplier not found.");

                await LoadDropdowns();
                await LoadAvailableItems(companyId);
                return Page();
            }

            // When the session holds no UserId, CreatedBy is stored as 0.
            int? userId = HttpContext.Session.GetInt32("UserId");

            await using var con = new SqlConnection(Connection);

            var currency =
                await con.ExecuteScalarAsync<string>(@"
                SELECT TOP 1 C.CurrencyCode
                FROM Companies CO
                JOIN Currencies C
                    ON CO.Country = C.CountryCode
                WHERE CO.CompanyId = @CompanyId",
                    new { CompanyId = companyId });

            var companyCurrency = currency ?? "";

            // The transaction belongs to the EF context, so the SaveChanges calls below commit or
            // roll back together; the Dapper connection is separate from it.
            await using var tx = await _db.Database.BeginTransactionAsync();

            try
            {
                // NEXT NUMBER
                var next =
                    await con.ExecuteScalarAsync<long>(
                        "SELECT NEXT VALUE FOR dbo.Seq_PONumber");

                // D9 pads to nine digits, e.g. 42 becomes PO-000000042.
                var number = $"PO-{next:D9}";

                // HEADER
                var po = new
PurchaseOrderHeader
                {
                    CompanyId = companyId,
                    SupplierId = PurchaseOrder.SupplierId,
                    MaterialRequestId = MaterialRequestId,
                    PONumber = number,
                    PODate = PurchaseOrder.PODate,
                    ExpectedDeliveryDate =
                        PurchaseOrder.ExpectedDeliveryDate,

                    Status = "DRAFT",
                    Currency = companyCurrency,

                    Remarks = PurchaseOrder.Remarks,

                    Subtotal = subtotal,
                    TaxAmount = 0,
                    GrandTotal = subtotal,

                    CreatedBy = userId ?? 0,
                    CreatedAt = DateTime.UtcNow
                };

                // The header is saved first so that the key assigned on insert is set on po before
                // the lines use it.
                _db.PurchaseOrderHeaders.Add(po);
                await _db.SaveChangesAsync();

                // LINES
                foreach (var line in lines)
                {
                    _db.PurchaseOrderLines.Add(new
PurchaseOrderLine
                    {
                        PurchaseOrderId = po.PurchaseOrderId,
                        ItemId = line.ItemId,
                        Quantity = line.Quantity,
                        ReceivedQty = 0,
                        UnitPrice = line.UnitPrice,
                        LineTotal =
                            line.Quantity * line.UnitPrice
                    });
                }

                await _db.SaveChangesAsync();

                // Here the request only has to be non-deleted and in this company; the SUBMITTED
                // status required on GET is not checked again.
                if (MaterialRequestId != null && MaterialRequestId.Value > 0)
                {
                    var bom = await _db.MaterialRequests
                        .FirstOrDefaultAsync(x =>
                            x.MaterialRequestId == MaterialRequestId.Value &&
                            x.CompanyId == companyId &&
                            !x.IsDeleted);

                    if (bom != null)
                    {
                        bom.Status = "PO_CREATED";
                        bom.UpdatedAt = DateTime.UtcNow;

                        await _db.SaveChangesAsync();
                    }
                }

                await tx.CommitAsync();

                return RedirectToPage("Index");
            }
            catch
            {
                // Undoes every insert and update made within the transaction, then rethrows the
                // original exception.
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// A flattened item row for the item picker; SKU is never null because the queries replace
        /// a missing SKU with an empty string.
        /// </summary>
        public class AvailableItemViewModel
        {
            public long ItemId { get; set; }

            public string ItemName { get; set; } = "";

            public string SKU { get; set; } = "";
        }
    }
}
