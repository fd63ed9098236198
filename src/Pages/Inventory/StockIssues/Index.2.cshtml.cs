/*
 * Builds the stock-issue list page. The GET handler reads StockOut headers with their warehouse
 * and keeps only "Site" issues when Module is "Construction", or every other issue otherwise. It
 * then narrows the list by an optional search keyword and orders it newest issue date first. For
 * each header, a second query fetches the item lines joined to products to build a text summary,
 * and the results fill StockOuts for the view.
 */
using TalriVan.Data;
using TalriVan.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Pages.Inventory.StockIssues
{
    public partial class IndexModel : PageModel
    {
        /// <summary>
        /// Every query in OnGetAsync runs through this context, including the per-issue item
        /// lookups.
        /// </summary>
        private readonly ApplicationDbContext _context;

        public IndexModel(ApplicationDbContext context)
        {
            _context = context;
        }

        // ============================
        // VIEW DATA
        // ============================
        public List<StockOutListItem> StockOuts { get; set; } = new();

        // ============================
        // SEARCH
        // ============================
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        // ============================
        // MODULE FLAG
        // ============================
        [BindProperty(SupportsGet = true)]
        public string Module { get; set; } = "Inventory";

        /// <summary>
        /// The comparison ignores case, so "construction" also switches to site issues, while any
        /// other value, including the default "Inventory", does not.
        /// </summary>
        public bool IsConstruction =>
            string.Equals(Module, "Construction", StringComparison.OrdinalIgnoreCase);

        // ============================
        // GET : INDEX
        // ============================
        public async Task OnGetAsync()
        {
            // Kept as an IQueryable so the module and search filters below compose into one
            // database query, and nothing is read until ToListAsync.
            var query =
                _context.StockOuts
                    .Include(x => x.Warehouse)
                    .AsQueryable();

            // ============================
            // MODULE FILTER
            // ============================

            if (IsConstruction)
            {
                query =
                    query.Where(x =>
                        x.IssuedType == "Site");
            }
            else
            {
                // Non-construction views exclude site issues, so the two modules show separate
                // sets of headers.
                query =
                    query.Where(x =>
                        x.IssuedType != "Site");
            }

            // ============================
            // SEARCH FILTER
            // ============================

            if (!string.IsNullOrWhiteSpace(Search))
            {
                // Trimming stops stray spaces in the box from blocking matches; a blank or
                // whitespace-only search skips this filter entirely.
                var keyword = Search.Trim();

                // An issue matches if the keyword appears in its number, its recipient name, its
                // warehouse name, or the "ItemName ItemCode" text of any of its product lines. For
                // example, "bolt" finds an issue whose only line is a product named "Hex Bolt".
                // The line check is a correlated subquery inside the same SQL.
                query =
                    query.Where(x =>
                        x.IssueNumber.Contains(keyword)

                        ||

                        x.IssuedToName.Contains(keyword)

                        ||

                        x.Warehouse.WarehouseName.Contains(keyword)

                        ||

                        _context.StockOutItems

                        .Where(y =>
                            y.StockOutId == x.Id)

                        .Join(

                            _context.Products,

                            item => item.ItemId,

                            product => product.Id,

                            (item, product) =>
                                product.ItemName +
                                " " +
                                product.ItemCode
                        )

                        .Any(s =>
                            s.Contains(keyword)
                        )
                    );
            }

            // ============================
            // QUERY : HEADERS
            // ============================
            var headers =
                await query
                    .OrderByDescending(x => x.IssueDate)
                    .ToListAsync();

            // ============================
            // BUILD LIST
            // ============================
            StockOuts = new();

            // Each header costs one extra query for its lines, so round trips grow with the number
            // of issues listed. Lines whose ItemId has no matching product are dropped by the
            // inner join.
            foreach (var item in headers)
            {
                // GET ITEMS UNDER EACH ISSUE
                var items =
                    await _context.StockOutItems

                        .Where(x =>
                            x.StockOutId == item.Id)

                        .Join(

                            _context.Products,

                            x => x.ItemId,

                            p => p.Id,

                            (x, p) =>
                            new
                            {
                                p.ItemName,
                                p.ItemCode
                            }
                        )

                        .ToListAsync();

                // The warehouse shows "-" when none was loaded, and totals are copied from the
                // header rather than recomputed. ItemsSummary reads like "Hex Bolt (B10), Washer
                // (W2)" and is empty when no lines were found.
                StockOuts.Add(
                    new()
                    {
                        Id = item.Id,

                        IssueNumber = item.IssueNumber,

                        IssueDate = item.IssueDate,

                        WarehouseName =
                            item.Warehouse?.WarehouseName ?? "-",

                        IssuedType =
                            item.IssuedType,

                        IssuedToName =
                            item.IssuedToName,

                        Status =
                            item.Status,

                        TotalItems =
                            item.TotalItems,

                        TotalQuantity =
                            item.TotalQuantity,

                        TotalAmount =
                            item.TotalAmount,

                        ItemsSummary =
                            string.Join(
                                ", ",
                                items.Select(x =>
                                    x.ItemName + " (" + x.ItemCode + ")")
                            )
                    });
            }
        }
    }
}
