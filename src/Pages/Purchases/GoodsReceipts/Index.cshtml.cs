/*
 * Lists the company's receipts with a text search, a date range, a supplier filter and paging. One
 * query joins each receipt with its warehouse, project and supplier names and is narrowed by each
 * filter that was given. The matches are counted for the pager, and then one page is fetched
 * newest first and mapped to view models. The supplier list for the filter drop-down is loaded
 * separately.
 */
using TalriVan.Data;
using TalriVan.Models;
using TalriVan.Models.ViewModels;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Pages.Purchases.GoodsReceipts
{
    public class IndexModel : PageModel
    {
        private readonly ApplicationDbContext _db;
        private readonly PermissionService _permissionService;

        public IndexModel(
            ApplicationDbContext db,
            PermissionService permissionService)
        {
            _db = db;
            _permissionService = permissionService;
        }

        private long CompanyId =>
            long.Parse(User.FindFirst("CompanyId").Value);

        public string BusinessType => User.FindFirst("BusinessType")?.Value ?? "";

        public string PageTitle => BusinessType == "RETAIL" ? "Stock In" : "Goods Receipts";
        public string ButtonText => BusinessType == "RETAIL" ? "New Stock In" : "New Goods Receipt";
        public string NumberColumn => BusinessType == "RETAIL" ? "Stock In No" : "GRN Number";

        /// <summary>
        /// The filters and the page number come from the query string, so a page link keeps the
        /// current filters.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string Search { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? SupplierId { get; set; }

        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// The page size is fixed at 10 and is not bound from the request.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public int TotalRecords { get; set; }

        public int TotalPages { get; set; }

        public List<Supplier> Suppliers { get; set; }
            = new List<Supplier>();

        public List<GoodsReceiptViewModel> GoodsReceipts { get; set; }
            = new List<GoodsReceiptViewModel>();

        public async Task<IActionResult> OnGetAsync()
        {
            bool hasAccess = await _permissionService.HasPermission(HttpContext, "GOODSRECEIPTS_VIEW");

            if (!hasAccess)
                return RedirectToPage("/AccessDenied");

            // This parses the same claim as CompanyId, and it throws if the claim is missing.
            long companyId = long.Parse(User.FindFirst("CompanyId").Value);

            Suppliers = await _db.Suppliers
                .Where(x => x.CompanyId == companyId)
                .OrderBy(x => x.SupplierName)
                .ToListAsync();

            // The projection keeps the whole receipt as GR, so later filters and sorting can reach
            // its fields, together with the names that the search looks at.
            var query = _db.GoodsReceiptHeaders
                .Where(x => x.CompanyId == CompanyId)
                .Select(x => new
                {
                    GR = x,
                    GRN = x.GRNNumber,
                    PurchaseOrderId = x.PurchaseOrderId,
                    Warehouse = x.Warehouse.WarehouseName,
                    Project = x.PurchaseOrder.Project.ProjectName,
                    Supplier = x.PurchaseOrder.Supplier.SupplierName
                })
                .AsQueryable();

            if (!string.IsNullOrWhiteSpace(Search))
            {
                // The search term is lower-cased and trimmed, and each word becomes a prefix
                // pattern: "acme steel" gives "acme%" and "steel%".
                var searchTerm = Search.ToLower().Trim();
                var startsWithWords = searchTerm
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(w => w + "%")
                    .ToList();

                // A receipt matches if its number or warehouse contains the whole term, if its
                // project or supplier name contains it, or if that name matches every word's
                // prefix pattern, each of which is anchored at the start of the name.
                query = query.Where(x =>
                    x.GRN.ToLower().Contains(searchTerm) ||
                    x.Warehouse.ToLower().Contains(searchTerm) ||
                    EF.Functions.Like(x.Project.ToLower(), "%" + searchTerm + "%") ||
                    startsWithWords.All(w => EF.Functions.Like(x.Project.ToLower(), w)) ||
                    EF.Functions.Like(x.Supplier.ToLower(), "%" + searchTerm + "%") ||
                    startsWithWords.All(w => EF.Functions.Like(x.Supplier.ToLower(), w)));
            }

            // Only the date parts are compared, so both bounds include receipts made at any time
            // on that day.
            if (FromDate != null)
            {
                query = query.Where(x =>
                    x.GR.ReceivedDate.Date >= FromDate.Value.Date);
            }

            if (ToDate != null)
            {
                query = query.Where(x =>
                    x.GR.ReceivedDate.Date <=
                    ToDate.Value.Date);
            }

            // Receipts without an order never match a supplier filter.
            if (SupplierId != null)
            {
                query = query.Where(x =>
                    x.GR.PurchaseOrderId != null &&
                    x.GR.PurchaseOrder.SupplierId ==
                    SupplierId);
            }

            // The count is taken after filtering and before paging.
            TotalRecords = await query.CountAsync();

            // For example, 23 records give 2.3, rounded up to 3 pages; 0 records give 0 pages.
            TotalPages =
                (int)Math.Ceiling(
                    TotalRecords / (double)PageSize);

            // Page 3 skips 20 rows, and sorting by date and then id keeps page breaks stable when
            // dates are equal. The line count is worked out in the query; after loading, each row
            // is mapped with its date formatted as dd-MM-yyyy, and PONumber is cleared for RETAIL
            // users or for receipts without an order.
            GoodsReceipts = await query
                .OrderByDescending(x =>
                    x.GR.ReceivedDate)
                .ThenByDescending(x =>
                    x.GR.GRNId)
                .Skip((PageNumber - 1) * PageSize)
                .Take(PageSize)
                .Select(x => new
                {
                    x.GR.GRNId,
                    x.GRN,
                    Supplier = x.Supplier,
                    PurchaseOrderId = x.PurchaseOrderId,
                    PONumber = x.GR.PurchaseOrder!.PONumber,

                    Project = x.Project,
                    Items = x.GR.Lines.Count(),
                    Warehouse = x.Warehouse,
                    ReceivedBy =
                        x.GR.ReceivedByUser.UserName,
                    x.GR.ReceivedDate
                })
                .ToListAsync()
                .ContinueWith(task =>
                    task.Result.Select(x =>
                        new GoodsReceiptViewModel
                        {
                            GRNId = x.GRNId,
                            GRN = x.GRN,
                            Supplier = x.Supplier,
                            PONumber =
                BusinessType == "RETAIL" || x.PurchaseOrderId == null
                ? null
                : x.PONumber,
                            Project = x.Project,
                            Items = x.Items,
                            Warehouse = x.Warehouse,
                            ReceivedBy = x.ReceivedBy,
                            ReceivedDate =
                                x.ReceivedDate.ToString("dd-MM-yyyy")
                        }).ToList());

            return Page();
        }
    }
}
