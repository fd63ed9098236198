/*
 * Edits and submits one purchase order for the signed-in user's company. Save and Submit both
 * require the PURCHASES_EDIT permission, load the header by id and company, and act only while its
 * status is DRAFT. Save checks every posted line and the remarks before changing anything, then
 * writes header fields and line prices and recomputes the totals. Submit only moves the status
 * from DRAFT to SUBMITTED, after which Save redirects without changing anything.
 */
using TalriVan.Data;
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Pages.Purchases.PurchaseOrders
{
    public partial class DetailsModel : PageModel
    {
        private readonly ApplicationDbContext _db;
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Connection string of the database behind the injected context, read each time it is
        /// accessed.
        /// </summary>
        private string Connection => _db.Database.GetConnectionString();

        public string SupplierName { get; set; } = "";
        public string CreatedByName { get; set; } = "";

        /// <summary>
        /// Posted line edits; only ItemId, Quantity and UnitPrice reach the database, while
        /// ItemName and ReceivedQty serve validation and messages.
        /// </summary>
        [BindProperty]
        public List<PurchaseOrderLineViewModel> Lines { get; set; } = new();

        public DetailsModel(ApplicationDbContext db, PermissionService permissionService)
        {
            _db = db;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Parsed from the user's CompanyId claim on each access; both header lookups filter on it,
        /// so an id from another company yields NotFound.
        /// </summary>
        private long CompanyId => long.Parse(User.FindFirst("CompanyId").Value);

        /// <summary>
        /// Only PODate, ExpectedDeliveryDate and Remarks of this bound header are copied onto the
        /// stored order.
        /// </summary>
        [BindProperty]
        public PurchaseOrderHeader PurchaseOrder { get; set; }


        public async Task<IActionResult> OnPostSaveAsync(long id)
        {
            var allowed = await _permissionService.HasPermission(HttpContext, "PURCHASES_EDIT");
            if (!allowed) return RedirectToPage("/AccessDenied");

            var po = await _db.PurchaseOrderHeaders
                .FirstOrDefaultAsync(x => x.PurchaseOrderId == id && x.CompanyId == CompanyId);

            if (po == null)
                return NotFound();

            // Non-draft orders are sent back to their details page without changes.
            if (po.Status != "DRAFT")
                return RedirectToPage(new { id });

            // All checks run before any entity is modified, so the first failure returns the page
            // with its error and nothing is saved.
            foreach (var line in Lines)
            {
                if (line.Quantity < 0.01m)
                {
                    ModelState.AddModelError("", $"{line.ItemName}: Quantity must be at least 0.01.");
                    return await OnGetAsync(id);
                }

                if (line.Quantity > 999999m)
                {
                    ModelState.AddModelError("", $"{line.ItemName}: Quantity cannot exceed 999999.");
                    return await OnGetAsync(id);
                }

                // Rejects more than two decimals: 1.234 rounds to 1.23, which differs, so it
                // fails, while 1.50 passes.
                if (decimal.Round(line.Quantity, 2) != line.Quantity)
                {
                    ModelState.AddModelError("", $"{line.ItemName}: Quantity can have a maximum of 2 decimal places.");
                    return await OnGetAsync(id);
                }

                // Keeps the ordered quantity at or above what was already received, so PendingQty
                // never goes negative.
                if (line.Quantity < line.ReceivedQty)
                {
                    ModelState.AddModelError("", $"{line.ItemName}: Quantity cannot be less than received quantity.");
                    return await OnGetAsync(id);
                }

                if (line.UnitPrice < 0.01m)
                {
                    ModelState.AddModelError("", $"{line.ItemName}: Unit Price must be at least 0.01.");
                    return await OnGetAsync(id);
                }

                if (line.UnitPrice > 999999999.99m)
                {
                    ModelState.AddModelError("", $"{line.ItemName}: Unit Price cannot exceed 999999999.99.");
                    return await OnGetAsync(id);
                }

                if (decimal.Round(line.UnitPrice, 2) != line.UnitPrice)
                {
                    ModelState.AddModelError("", $"{line.ItemName}: Unit Price can have a maximum of 2 decimal places.");
                    return await OnGetAsync(id);
                }
            }

            if (!string.IsNullOrWhiteSpace(PurchaseOrder.Remarks) && PurchaseOrder.Remarks.Length > 500)
            {
                ModelState.AddModelError("PurchaseOrder.Remarks", "Remarks cannot exceed 500 characters.");
                return await OnGetAsync(id);
            }

            po.PODate = PurchaseOrder.PODate;
            po.ExpectedDeliveryDate = PurchaseOrder.ExpectedDeliveryDate;
            po.Remarks = PurchaseOrder.Remarks;

            decimal subtotal = 0;

            // Each posted line is matched by order id and item id; a posted item with no stored
            // line is skipped and adds nothing to the subtotal.
            foreach (var line in Lines)
            {
                var dbLine = await _db.PurchaseOrderLines
                    .FirstOrDefaultAsync(x =>
                        x.PurchaseOrderId == id &&
                        x.ItemId == line.ItemId);

                if (dbLine != null)
                {
                    dbLine.Quantity = line.Quantity;
                    dbLine.UnitPrice = line.UnitPrice;
                    // For example 3 × 12.50 gives a line total of 37.50, added to the running
                    // subtotal.
                    dbLine.LineTotal = line.Quantity * line.UnitPrice;
                    subtotal += dbLine.LineTotal;
                }
            }

            po.Subtotal = subtotal;
            // Tax is always set to zero, so the grand total equals the subtotal.
            po.TaxAmount = 0;
            po.GrandTotal = subtotal;

            await _db.SaveChangesAsync();

            return RedirectToPage(new { id });
        }

        public async Task<IActionResult> OnPostSubmitAsync(long id)
        {
            var allowed = await _permissionService.HasPermission(HttpContext, "PURCHASES_EDIT");
            if (!allowed) return RedirectToPage("/AccessDenied");

            var po = await _db.PurchaseOrderHeaders
                .FirstOrDefaultAsync(x => x.PurchaseOrderId == id && x.CompanyId == CompanyId);

            if (po == null)
                return NotFound();

            if (po.Status != "DRAFT")
                return RedirectToPage(new { id });

            // Submitting needs the DRAFT status checked above, so an order moves to SUBMITTED only
            // once.
            po.Status = "SUBMITTED";
            await _db.SaveChangesAsync();

            return RedirectToPage(new { id });
        }
    }

    public class PurchaseOrderLineViewModel
    {
        public long ItemId { get; set; }
        public string ItemName { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal ReceivedQty { get; set; }
        /// <summary>
        /// Computed, not stored: ordered 10 with 4 received gives 6 pending.
        /// </summary>
        public decimal PendingQty => Quantity - ReceivedQty;
        public decimal UnitPrice { get; set; }
        public decimal LineTotal { get; set; }
    }
}
