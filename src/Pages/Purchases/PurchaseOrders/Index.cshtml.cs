/*
 * Builds the purchase order list page for the signed-in user's company, with text search, a date
 * range, a supplier filter and paging, plus a list of submitted material requests that no purchase
 * order uses yet. OnGetAsync first checks the permission. It then reads the company's currency
 * code through Dapper on its own SQL connection, and does the rest through EF Core. The filters
 * are added one by one onto a single query, and that same query gives both the total count and the
 * page of rows, so the paging numbers always match the rows shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalriVan.Data;
using TalriVan.Models;
using TalriVan.Services;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Purchases.PurchaseOrders
{
    public class IndexModel : PageModel
    {
        private readonly ApplicationDbContext _db;
        private readonly PermissionService _permissionService;
        private readonly IConfiguration _config;

        /// <summary>
        /// Replaced on each GET by the session's "TimeZoneId" value, falling back to "UTC" when the
        /// session has none.
        /// </summary>
        public string TimeZoneId { get; set; } = "UTC";
        public string Currency { get; set; } = "";

        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// Not bound from the request, so every page holds at most 10 orders.
        /// </summary>
        public int PageSize { get; set; } = 10;

        public List<Supplier> Suppliers { get; set; } = new();
        public List<PurchaseOrderViewModel> PurchaseOrders { get; set; } = new();
        public List<SubmittedMaterialRequestViewModel> SubmittedMaterialRequests { get; set; } = new();

        public IndexModel(
            ApplicationDbContext db,
            PermissionService permissionService,
            IConfiguration config)
        {
            _db = db;
            _permissionService = permissionService;
            _config = config;
        }

        /// <summary>
        /// Parsed again on each read; throws if the "CompanyId" claim is missing or not a valid
        /// long.
        /// </summary>
        private long CompanyId =>
            long.Parse(User.FindFirst("CompanyId")!.Value);

        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? SupplierId { get; set; }

        public int TotalRecords { get; set; }

        public int TotalPages { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            // Checked before any data is read, so a user without the permission gets no queries
            // run.
            if (!await _permissionService.HasPermission(HttpContext, "PURCHASES_VIEW"))
                return RedirectToPage("/AccessDenied");

            // Read once into a local so the claim is parsed once and the value can be used in the
            // LINQ queries.
            var companyId = CompanyId;

            TimeZoneId = HttpContext.Session.GetString("TimeZoneId") ?? "UTC";

            using (var conn = new SqlConnection(_config.GetConnectionString("B2BDB")))
            {
                Currency = await conn.ExecuteScalarAsync<string>(@"
        SELECT TOP 1 c.CurrencyCode
        FROM Companies comp
        JOIN Currencies c
            ON comp.Country = c.CountryCode
        WHERE comp.CompanyId = @CompanyId
          AND c.IsActive = 1",
                    new { CompanyId = companyId });
            }

            // ExecuteScalarAsync gives null when no active currency matches the company's country,
            // so the page gets an empty string instead.
            Currency ??= "";

            // Trimming turns a whitespace-only search into empty text, which the
            // IsNullOrWhiteSpace check below then skips.
            Search = Search?.Trim();

            if (PageNumber < 1)
                PageNumber = 1;

            Suppliers = await _db.Suppliers
                .Where(s => s.CompanyId == companyId)
                .OrderBy(s => s.SupplierName)
                .ToListAsync();

            // The inner join drops any purchase order whose supplier row does not exist.
            var baseQuery =
                from po in _db.PurchaseOrderHeaders
                join s in _db.Suppliers
                    on po.SupplierId equals s.SupplierId
                where po.CompanyId == companyId
                select new
                {
                    PO = po,
                    SupplierName = s.SupplierName
                };

            if (!string.IsNullOrWhiteSpace(Search))
            {
                // A row matches if the text appears in the PO number, the supplier name or the
                // status.
                baseQuery = baseQuery.Where(x =>
                    x.PO.PONumber.Contains(Search) ||
                    x.SupplierName.Contains(Search) ||
                    x.PO.Status.Contains(Search)
                );
            }

            if (FromDate.HasValue)
            {
                // Time of day is dropped, so the lower bound starts at midnight and includes that
                // day.
                var fromDate = FromDate.Value.Date;
                baseQuery = baseQuery.Where(x => x.PO.PODate >= fromDate);
            }

            if (ToDate.HasValue)
            {
                // Moving to the next midnight and using less-than keeps the whole end day: a
                // ToDate at 15:30 becomes the next day at 00:00, so a PO at 23:59 on the chosen
                // day still matches.
                var toDateExclusive = ToDate.Value.Date.AddDays(1);
                baseQuery = baseQuery.Where(x => x.PO.PODate < toDateExclusive);
            }

            if (SupplierId.HasValue)
            {
                baseQuery = baseQuery.Where(x => x.PO.SupplierId == SupplierId.Value);
            }

            TotalRecords = await baseQuery.CountAsync();
            // For example, 25 records give 25/10 = 2.5, rounded up to 3 pages, and 0 records give
            // 0 pages.
            TotalPages = (int)Math.Ceiling(TotalRecords / (double)PageSize);

            // Sends a page number past the end to the last page; with no records PageNumber stays
            // 1, so Skip gets 0.
            if (TotalPages > 0 && PageNumber > TotalPages)
                PageNumber = TotalPages;

            PurchaseOrders = await baseQuery
                .OrderByDescending(x => x.PO.PODate)
                .ThenByDescending(x => x.PO.PurchaseOrderId)
                .Skip((PageNumber - 1) * PageSize)
                .Take(PageSize)
                .Select(x => new PurchaseOrderViewModel
                {
                    PurchaseOrderId = x.PO.PurchaseOrderId,
                    PONumber = x.PO.PONumber,
                    PODate = x.PO.PODate,
                    SupplierName = x.SupplierName,
                    Status = x.PO.Status,
                    GrandTotal = x.PO.GrandTotal
                })
                .ToListAsync();

            // Not paged and not touched by the search filters; a request drops out of this list
            // once any of the company's purchase orders points to it.
            SubmittedMaterialRequests = await _db.MaterialRequests
                .Where(mr =>
                    mr.CompanyId == companyId &&
                    !mr.IsDeleted &&
                    mr.Status == "SUBMITTED" &&
                    !_db.PurchaseOrderHeaders.Any(po =>
                        po.CompanyId == companyId &&
                        po.MaterialRequestId == mr.MaterialRequestId))
                .OrderBy(mr => mr.RequiredDate)
                .ThenByDescending(mr => mr.RequestDate)
                .Select(mr => new SubmittedMaterialRequestViewModel
                {
                    MaterialRequestId = mr.MaterialRequestId,
                    RequestNo = mr.RequestNo,
                    RequestDate = mr.RequestDate,
                    RequiredDate = mr.RequiredDate,
                    Priority = mr.Priority,
                    Status = mr.Status
                })
                .ToListAsync();

            return Page();
        }

        public class SubmittedMaterialRequestViewModel
        {
            public long MaterialRequestId { get; set; }
            public string RequestNo { get; set; } = "";
            public DateTime RequestDate { get; set; }
            public DateTime? RequiredDate { get; set; }
            public string Priority { get; set; } = "";
            public string Status { get; set; } = "";
        }
    }
}
