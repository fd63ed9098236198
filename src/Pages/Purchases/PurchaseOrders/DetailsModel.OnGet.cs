/*
 * Fills the purchase order details page. After a permission check it loads the order by id within
 * the current company, then reads the supplier name, the creator name and the order lines one
 * query at a time. Each result goes into a page property that the view reads.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Pages.Purchases.PurchaseOrders
{
    // The part of DetailsModel that Details.cshtml.cs calls and no file held: loading the order.
    public partial class DetailsModel
    {
        /// <summary>Loads the company's purchase order with its supplier, its creator and its lines.</summary>
        public async Task<IActionResult> OnGetAsync(long id)
        {
            // Without PURCHASES_VIEW the user is redirected before any data is read.
            if (!await _permissionService.HasPermission(HttpContext, "PURCHASES_VIEW"))
                return RedirectToPage("/AccessDenied");

            var companyId = CompanyId;

            // Matching on CompanyId as well as the id means another company's order gives a 404,
            // just as a missing order does.
            var po = await _db.PurchaseOrderHeaders
                .FirstOrDefaultAsync(x => x.PurchaseOrderId == id && x.CompanyId == companyId);

            if (po == null)
                return NotFound();

            PurchaseOrder = po;

            // A supplier or user that is not found leaves an empty name rather than null, so the
            // page still renders; the same holds for the creator below.
            SupplierName = await _db.Suppliers
                .Where(x => x.SupplierId == po.SupplierId)
                .Select(x => x.SupplierName)
                .FirstOrDefaultAsync() ?? "";

            CreatedByName = await _db.Users
                .Where(x => x.UserId == po.CreatedBy)
                .Select(x => x.FullName)
                .FirstOrDefaultAsync() ?? "";

            // The lines are filtered by order id alone, because the order was already matched to
            // the company above. They come back in line id order.
            Lines = await _db.PurchaseOrderLines
                .Where(x => x.PurchaseOrderId == id)
                .OrderBy(x => x.PurchaseOrderLineId)
                .Select(x => new PurchaseOrderLineViewModel
                {
                    ItemId = x.ItemId,
                    ItemName = x.Item!.ItemName,
                    Quantity = x.Quantity,
                    ReceivedQty = x.ReceivedQty,
                    UnitPrice = x.UnitPrice,
                    LineTotal = x.LineTotal
                })
                .ToListAsync();

            return Page();
        }
    }
}
