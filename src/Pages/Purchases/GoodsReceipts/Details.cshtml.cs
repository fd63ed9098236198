/*
 * Shows one receipt from the user's company with its lines, once the user has view permission. The
 * header query reads the warehouse, the receiving user's name and, unless BusinessType is
 * "RETAIL", the order number and project. A receipt not found for the company sends the user back
 * to the list. The lines are then loaded by receipt id with each item's name and unit.
 */
using TalriVan.Data;
using TalriVan.Models.ViewModels;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Pages.Purchases.GoodsReceipts
{
    public class DetailsModel : PageModel
    {
        private readonly ApplicationDbContext _db;
        private readonly PermissionService _permissionService;

        public DetailsModel(
            ApplicationDbContext db,
            PermissionService permissionService)
        {
            _db = db;
            _permissionService = permissionService;
        }

        public GoodsReceiptDetailsViewModel Header { get; set; }
            = new GoodsReceiptDetailsViewModel();

        public List<GoodsReceiptLineViewModel> Lines { get; set; }
            = new List<GoodsReceiptLineViewModel>();

        /// <summary>
        /// This throws if the CompanyId claim is missing or not numeric.
        /// </summary>
        private long CompanyId =>
            long.Parse(User.FindFirst("CompanyId").Value);

        public string BusinessType => User.FindFirst("BusinessType")?.Value ?? "";

        /// <summary>
        /// These labels use stock-in wording only for "RETAIL"; every other business type sees
        /// goods-receipt wording.
        /// </summary>
        public string PageTitle => BusinessType == "RETAIL" ? "Stock In Details" : "Goods Receipt Details";
        public string HeaderTitle => BusinessType == "RETAIL" ? "Stock In Information" : "Goods Receipt Information";
        public string NumberLabel => BusinessType == "RETAIL" ? "Stock In No" : "GRN Number";
        public string ItemsTitle => BusinessType == "RETAIL" ? "Stocked Items" : "Received Items";

        public async Task<IActionResult> OnGetAsync(long id)
        {
            bool hasAccess = await _permissionService.HasPermission(HttpContext, "GOODSRECEIPTS_VIEW");

            if (!hasAccess)
                return RedirectToPage("/AccessDenied");

            // Filtering on CompanyId as well as id means a receipt from another company is not
            // found. For RETAIL users the order fields are set to 0 or null instead of being read
            // from the order.
            Header = await _db.GoodsReceiptHeaders
                .Where(x =>
                    x.GRNId == id &&
                    x.CompanyId == CompanyId)
                .Select(x => new GoodsReceiptDetailsViewModel
                {
                    GRNId = x.GRNId,
                    GRNNumber = x.GRNNumber,

                    PurchaseOrderId =
                        BusinessType == "RETAIL"
                        ? 0
                        : x.PurchaseOrder.PurchaseOrderId,

                    PONumber =
                        BusinessType == "RETAIL"
                        ? null
                        : x.PurchaseOrder.PONumber,

                    ProjectName =
                        BusinessType == "RETAIL"
                        ? null
                        : x.PurchaseOrder.Project.ProjectName,

                    WarehouseName = x.Warehouse.WarehouseName,
                    ReceivedDate = x.ReceivedDate,
                    ReceivedByName = x.ReceivedByUser.UserName,
                    Remarks = x.Remarks
                })
                .FirstOrDefaultAsync();

            if (Header == null)
                return RedirectToPage("Index");

            // The lines are filtered only by receipt id, because the header query has already
            // confirmed the receipt belongs to the user's company.
            Lines = await _db.GoodsReceiptLines
                .Where(x => x.GRNId == id)
                .Select(x => new GoodsReceiptLineViewModel
                {
                    ItemId = x.ItemId,
                    ItemName = x.Item.ItemName,
                    UOM = x.Item.UOM,
                    ReceivedQty = x.ReceivedQty
                })
                .ToListAsync();

            return Page();
        }
    }
}
