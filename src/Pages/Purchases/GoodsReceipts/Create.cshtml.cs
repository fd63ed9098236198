/*
 * Shows a receipt form for open purchase-order lines and, on post, saves the received quantities
 * as a receipt with lines, then adds them to warehouse stock. GET fills the order and warehouse
 * drop-downs and lists the chosen order's lines that are still pending. POST checks permission,
 * order state, warehouse, remarks and every quantity; on a failure it reloads the GET data, adds
 * an error and shows the form again. Users whose BusinessType claim is "RETAIL" skip all order
 * checks and updates, and their receipt is saved without an order. The header is saved first so
 * its generated id can key the lines; the lines, order quantities, stock and order status are then
 * saved together.
 */
using TalriVan.Data;
using TalriVan.Models;
using TalriVan.Models.ViewModels;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace TalriVan.Pages.Purchases.GoodsReceipts
{
    public class CreateModel : PageModel
    {
        private readonly ApplicationDbContext _db;
        private readonly PermissionService _permissionService;

        public CreateModel(
            ApplicationDbContext db,
            PermissionService permissionService)
        {
            _db = db;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Only WarehouseId, ReceivedDate and Remarks are copied from the posted Header into the
        /// saved receipt, so any other posted header fields have no effect.
        /// </summary>
        [BindProperty]
        public GoodsReceiptHeader Header { get; set; }
            = new GoodsReceiptHeader();

        /// <summary>
        /// The lines go out to the form and come back on post; only lines with ReceivedQty above
        /// zero are checked and saved, and the rest are skipped.
        /// </summary>
        [BindProperty]
        public List<GoodsReceiptCreateLineViewModel> Lines { get; set; }
            = new List<GoodsReceiptCreateLineViewModel>();

        public List<SelectListItem> PurchaseOrders { get; set; }
            = new List<SelectListItem>();

        public List<SelectListItem> Warehouses { get; set; }
            = new List<SelectListItem>();

        /// <summary>
        /// A missing claim gives an empty string, so every user without "RETAIL" follows the
        /// purchase-order path.
        /// </summary>
        public string BusinessType => User.FindFirst("BusinessType")?.Value ?? "";

        /// <summary>
        /// This throws if the CompanyId claim is missing or not numeric; every query on this page
        /// filters by it.
        /// </summary>
        private long CompanyId =>
            long.Parse(User.FindFirst("CompanyId").Value);

        /// <summary>
        /// These labels use stock-in wording only for "RETAIL"; every other business type sees
        /// goods-receipt wording.
        /// </summary>
        public string PageTitle => BusinessType == "RETAIL" ? "New Stock In" : "New Goods Receipt";
        public string HeaderTitle => BusinessType == "RETAIL" ? "Stock In Information" : "Goods Receipt Information";
        public string SaveButtonText => BusinessType == "RETAIL" ? "Save Stock In" : "Save Goods Receipt";

        /// <summary>
        /// On post this holds the order being received against; RETAIL users save their receipt
        /// without it.
        /// </summary>
        [BindProperty]
        public long PurchaseOrderId { get; set; }

        /// <summary>
        /// OnPostAsync also calls this after a validation failure to refill the drop-downs and
        /// lines, and discards its return value there.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long? purchaseOrderId)
        {
            bool hasAccess = await _permissionService.HasPermission(HttpContext, "GOODSRECEIPTS_CREATE");

            if (!hasAccess)
                return RedirectToPage("/AccessDenied");

            // Lists only this company's orders still waiting for goods (SUBMITTED or
            // PARTIAL_RECEIVED), newest first, each shown as "PO", the number and the date as
            // dd-MM-yyyy; the order matching purchaseOrderId is marked selected.
            PurchaseOrders = await _db.PurchaseOrderHeaders
            .Where(x =>
                x.CompanyId == CompanyId &&
                (x.Status == "SUBMITTED" || x.Status == "PARTIAL_RECEIVED"))
            .OrderByDescending(x => x.PODate)
            .Select(x => new SelectListItem
            {
                Value = x.PurchaseOrderId.ToString(),
                Text = "PO " + x.PONumber +
                       " - " +
                       x.PODate.ToString("dd-MM-yyyy"),
                Selected =
                    purchaseOrderId != null &&
                    x.PurchaseOrderId == purchaseOrderId
            })
            .ToListAsync();
            // With no order requested but at least one open, this redirects to the same page with
            // the newest order's id, so the form opens on that order; with none open it goes on to
            // an empty form.
            if (purchaseOrderId == null &&
                PurchaseOrders.Count > 0)
            {
                long po =
                    long.Parse(PurchaseOrders[0].Value);

                return RedirectToPage(new
                {
                    purchaseOrderId = po
                });
            }

            // Only active warehouses are offered, sorted by name.
            Warehouses = await _db.Warehouses
                .Where(x =>
                    x.CompanyId == CompanyId &&
                    x.IsActive == true)
                .OrderBy(x => x.WarehouseName)
                .Select(x => new SelectListItem
                {
                    Value = x.WarehouseId.ToString(),
                    Text = x.WarehouseName
                })
                .ToListAsync();

            // This point is reached only when no order id is given and no open order exists, so
            // there are no lines to show.
            if (purchaseOrderId == null)
            {
                Lines = new List<GoodsReceiptCreateLineViewModel>();
                return Page();
            }

            // The company id is read once into a local for use inside the nested query below.
            long companyId = CompanyId;

            // Lists the order's lines that are not fully received, after checking that the order
            // belongs to this company. For example, ordered 10 with 4 received is shown with
            // AlreadyReceivedQty 4, while ordered 10 with 10 received is left out; ReceivedQty
            // starts at 0 for the user to fill in.
            Lines = await _db.PurchaseOrderLines
                .Where(x =>
                    x.PurchaseOrderId == purchaseOrderId &&
                    _db.PurchaseOrderHeaders.Any(p =>
                        p.PurchaseOrderId == x.PurchaseOrderId &&
                        p.CompanyId == companyId) &&
                    x.Quantity > x.ReceivedQty)
                .Select(x => new GoodsReceiptCreateLineViewModel
                {
                    ItemId = x.ItemId,
                    ItemName = x.Item.ItemName,
                    OrderedQty = x.Quantity,
                    AlreadyReceivedQty = x.ReceivedQty,
                    ReceivedQty = 0
                })
                .ToListAsync();

            return Page();
        }

        /// <summary>
        /// Every check runs before anything is written, so a rejected post leaves the database
        /// unchanged.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            bool hasAccess = await _permissionService.HasPermission(HttpContext, "GOODSRECEIPTS_CREATE");

            if (!hasAccess)
                return RedirectToPage("/AccessDenied");

            // ===============================
            // Validate Purchase Order For RB
            // ===============================
            PurchaseOrderHeader po = null;

            // For non-RETAIL users the posted order must belong to this company and still be open;
            // po is kept for the status update at the end.
            if (BusinessType != "RETAIL")
            {
                po = await _db.PurchaseOrderHeaders
                    .FirstOrDefaultAsync(x =>
                        x.PurchaseOrderId == PurchaseOrderId &&
                        x.CompanyId == CompanyId);

                // An order not found for this company ends the post without saving anything.
                if (po == null)
                    return Page();

                if (po.Status != "SUBMITTED" &&
                    po.Status != "PARTIAL_RECEIVED")
                {
                    ModelState.AddModelError("",
                        "Goods can only be received for SUBMITTED or PARTIAL_RECEIVED purchase orders.");

                    // The form is rendered from properties that are not posted back, so they are
                    // reloaded before it is shown again.
                    await OnGetAsync(PurchaseOrderId);
                    return Page();
                }
            }
            // ===============================

            // LOGGED IN USER

            int? userId =
    HttpContext.Session.GetInt32("UserId");

            // The receipt's ReceivedBy comes from the session user id, not from a claim; without
            // it the user is sent to log in.
            if (userId == null)
                return RedirectToPage("/Login");

            // A warehouse id of zero or less means none was chosen.
            if (Header.WarehouseId <= 0)
            {
                ModelState.AddModelError("",
                    "Please select a warehouse.");

                await OnGetAsync(PurchaseOrderId);
                return Page();
            }

            if (!string.IsNullOrWhiteSpace(Header.Remarks) &&
                Header.Remarks.Length > 500)
            {
                ModelState.AddModelError("Remarks",
                    "Remarks cannot exceed 500 characters.");

                await OnGetAsync(PurchaseOrderId);
                return Page();
            }

            // This list is used only to require at least one positive quantity; the loops below
            // filter Lines again themselves.
            var validLines = Lines
                .Where(x => x.ReceivedQty > 0)
                .ToList();

            if (!validLines.Any())
            {
                ModelState.AddModelError("",
                    "Please enter at least one Received Quantity.");

                await OnGetAsync(PurchaseOrderId);
                return Page();
            }

            // Each positive line is checked in turn, and the first failure stops the post.
            foreach (var line in Lines)
            {
                if (line.ReceivedQty <= 0)
                    continue;

                if (line.ReceivedQty > 999999)
                {
                    ModelState.AddModelError(
                        "",
                        line.ItemName +
                        ": Received Quantity cannot exceed 999999.");

                    await OnGetAsync(PurchaseOrderId);
                    return Page();
                }

                // Rounding to two places changes a value only if it has more decimals: 2.12 is
                // unchanged and passes, while 2.125 changes and is rejected.
                if (Math.Round(line.ReceivedQty, 2)
                    != line.ReceivedQty)
                {
                    ModelState.AddModelError(
                        "",
                        line.ItemName +
                        ": Received Quantity can have a maximum of 2 decimal places.");

                    await OnGetAsync(PurchaseOrderId);
                    return Page();
                }

                // ==================================
                // Restrict Quantity For RB Only
                // ==================================
                if (BusinessType != "RETAIL")
                {
                    // Finds the order line by order and item, taking the first match.
                    var poLine = await _db.PurchaseOrderLines
                        .FirstOrDefaultAsync(x =>
                            x.PurchaseOrderId == PurchaseOrderId &&
                            x.ItemId == line.ItemId);

                    // A posted item with no matching order line is not limited by a pending
                    // quantity.
                    if (poLine != null)
                    {
                        // Pending is ordered minus already received, never below 0. For example,
                        // ordered 10 with 7 received leaves 3 pending, so 3 is accepted and 4 is
                        // rejected.
                        decimal pending =
                            Math.Max(0,
                                poLine.Quantity -
                                poLine.ReceivedQty);

                        if (line.ReceivedQty > pending)
                        {
                            ModelState.AddModelError(
                                "",
                                $"{line.ItemName}: Cannot receive more than pending quantity ({pending}).");

                            await OnGetAsync(PurchaseOrderId);
                            return Page();
                        }
                    }
                }
                // ==================================
            }

            // A separate connection on the same connection string is opened only to draw the next
            // number from the database sequence; Dapper opens and closes it for the call.
            using var con =
    new SqlConnection(
        _db.Database.GetConnectionString());

            long seq =
   await con.ExecuteScalarAsync<long>(
 "SELECT NEXT VALUE FOR dbo.Seq_GRNNumber");

            long num = seq;

            // D9 pads the number to nine digits, so a sequence value of 42 gives "GRN-000000042".
            string grnNo =
                $"GRN-{num:D9}";

            // For RETAIL users PurchaseOrderId is null, so the receipt is not tied to any order.
            var grn = new GoodsReceiptHeader
            {
                CompanyId = CompanyId,

                PurchaseOrderId =
            BusinessType == "RETAIL"
            ? (long?)null
            : PurchaseOrderId,

                WarehouseId = Header.WarehouseId,
                GRNNumber = grnNo,
                ReceivedDate = Header.ReceivedDate,
                ReceivedBy = userId.Value,
                Remarks = Header.Remarks
            };

            _db.GoodsReceiptHeaders.Add(grn);

            // This first save assigns grn.GRNId, which every receipt line below needs.
            await _db.SaveChangesAsync();

            // Second pass over the same positive lines, this time adding records; nothing is
            // written until the final save.
            foreach (var line in Lines)
            {
                if (line.ReceivedQty <= 0)
                    continue;

                var grnLine = new GoodsReceiptLine
                {
                    GRNId = grn.GRNId,
                    ItemId = line.ItemId,
                    ReceivedQty = line.ReceivedQty
                };

                _db.GoodsReceiptLines.Add(grnLine);

                // ============================
                // UPDATE PURCHASE ORDER LINE
                // ============================
                if (BusinessType != "RETAIL")
                {
                    // The order line's ReceivedQty is raised in memory here and written by the
                    // final save.
                    var poLine = await _db.PurchaseOrderLines
                        .FirstOrDefaultAsync(x =>
                            x.PurchaseOrderId == PurchaseOrderId &&
                            x.ItemId == line.ItemId);

                    if (poLine != null)
                    {
                        poLine.ReceivedQty +=
                            line.ReceivedQty;
                    }
                }

                // ============================
                // UPDATE INVENTORY
                // ============================

                var stock = await _db.InventoryStocks
                    .FirstOrDefaultAsync(x =>
                        x.CompanyId == CompanyId &&
                        x.WarehouseId ==
                            Header.WarehouseId &&
                        x.ItemId ==
                            line.ItemId);

                // Stock is kept per company, warehouse and item; a missing row is created at zero
                // and added, so the increase below works the same either way.
                if (stock == null)
                {
                    stock = new InventoryStock
                    {
                        CompanyId = CompanyId,
                        WarehouseId = Header.WarehouseId,
                        ItemId = line.ItemId,
                        AvailableQty = 0,
                        ReservedQty = 0,
                        ReorderLevel = 0,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow,
                        IsActive = true
                    };

                    _db.InventoryStocks.Add(stock);
                }

                // For example, AvailableQty 5 plus a receipt of 3 gives 8.
                stock.AvailableQty += line.ReceivedQty;
                stock.UpdatedAt = DateTime.UtcNow;
            }

            // ============================
            // UPDATE PO STATUS (RB ONLY)
            // ============================
            if (BusinessType != "RETAIL" &&
                po != null)
            {
                // These order lines are already tracked with their raised ReceivedQty, so EF Core
                // returns the same in-memory objects, and the sums below include this receipt even
                // though it is not saved yet.
                var poLines = await _db.PurchaseOrderLines
                    .Where(x =>
                        x.PurchaseOrderId == PurchaseOrderId)
                    .ToListAsync();

                decimal orderedQty =
                    poLines.Sum(x => x.Quantity);

                decimal receivedQty =
                    poLines.Sum(x => x.ReceivedQty);

                // The status is worked out from totals over all the order's lines. For example,
                // with lines of 10 and 5 ordered, 15 received gives RECEIVED, 9 gives
                // PARTIAL_RECEIVED and 0 gives SUBMITTED.
                if (receivedQty == 0)
                {
                    po.Status = "SUBMITTED";
                }
                else if (receivedQty < orderedQty)
                {
                    po.Status = "PARTIAL_RECEIVED";
                }
                else
                {
                    po.Status = "RECEIVED";
                }
            }

            // One save writes the receipt lines, order-line quantities, stock rows and order
            // status together.
            await _db.SaveChangesAsync();
            Console.WriteLine("GRN Saved : " + grn.GRNId);

            // Redirecting after the post means a browser refresh does not submit the receipt
            // again.
            return RedirectToPage("Index");
        }
    }
}
