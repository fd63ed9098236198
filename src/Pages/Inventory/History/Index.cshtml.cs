/*
 * Builds a company-scoped inventory history by merging bin stock rows read through Entity
 * Framework with rows from the SP_GetInventoryHistory stored procedure called through Dapper.
 * OnGetAsync first fills the warehouse and item dropdowns. It then loads both sources under the
 * same warehouse, item and date filters, which are bound from the query string. The combined rows
 * are sorted by date and given a running balance before being exposed as History.
 */
using Dapper;
using TalriVan.Data;
using TalriVan.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Data;
using System.Security.Claims;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Inventory.History
{
    public class IndexModel : PageModel
    {
        private readonly ApplicationDbContext _db;
        private readonly IConfiguration _config;

        public IndexModel(ApplicationDbContext db, IConfiguration config)
        {
            _db = db;
            _config = config;
        }

        /// <summary>
        /// Bound on GET, so the filters come from the query string; a null filter leaves that
        /// dimension unfiltered in both sources.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? WarehouseId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? ItemId { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// ToDate counts as a whole day, because both sources use an exclusive bound at the next
        /// midnight: a ToDate of 5 March 14:00 keeps rows up to the end of 5 March.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        public List<SelectListItem> Warehouses { get; set; } = new();
        public List<SelectListItem> Items { get; set; } = new();

        public List<InventoryHistoryViewModel> History { get; set; } = new();

        /// <summary>
        /// Falls back to 0 when the CompanyId claim is missing or not a number, and every query
        /// below filters on this value.
        /// </summary>
        private long CompanyId =>
            long.TryParse(User.FindFirst("CompanyId")?.Value, out var cid) ? cid : 0;

        public async Task OnGetAsync()
        {
            await LoadDropdowns();

            // The query is only composed here and runs at ToListAsync below; each bin inventory
            // row becomes an IN entry whose quantity is its current quantity.
            IQueryable<InventoryHistoryViewModel> query =
                _db.BinInventories
                .Where(x => x.CompanyId == CompanyId)
                .Where(x => !WarehouseId.HasValue || x.WarehouseId == WarehouseId.Value)
                .Where(x => !ItemId.HasValue || x.ItemId == ItemId.Value)
                .Where(x => !FromDate.HasValue || x.CreatedDate >= FromDate.Value)
                .Where(x => !ToDate.HasValue || x.CreatedDate < ToDate.Value.Date.AddDays(1))
                .Select(x => new InventoryHistoryViewModel
                {
                    Id = x.BinInId,
                    Date = x.CreatedDate,
                    Type = "IN",
                    Qty = x.CurrentQty,
                    Reference = "BIN STOCK",
                });

            // Both sources load unless FromDate is set and later than the fixed cutoff; with only
            // ToDate set, FromDate is null, so both still load.
            var results = new List<InventoryHistoryViewModel>();

            // DATE LIMIT CHECK
            bool hasDateFilter = FromDate.HasValue || ToDate.HasValue;

            // OPENING STOCK
            if (!hasDateFilter || (FromDate == null || FromDate <= new DateTime(2026,6,2)))
                results.AddRange(await query.ToListAsync());            // LOAD DATA
            var connectionString = _config.GetConnectionString("DefaultConnection");

            using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync();

            // The property names become the stored procedure's parameter names, and ToDate is
            // already moved to the next midnight to match the exclusive bound used in the EF
            // query.
            var parameters = new
            {
                CompanyId,
                WarehouseId,
                ItemId,
                FromDate,
                ToDate = ToDate?.Date.AddDays(1)
            };
            // LEGACY DATA
            if (!hasDateFilter || (FromDate == null || FromDate <= new DateTime(2026, 6, 2)))
            {
                results.AddRange(
                 await conn.QueryAsync<InventoryHistoryViewModel>(
                     "SP_GetInventoryHistory",
                     parameters,
                     commandType: System.Data.CommandType.StoredProcedure));
            }

            // ORDER ASC FOR RUNNING
            results = results.OrderBy(x => x.Date).ToList();

            // RUNNING BALANCE
            var balance = 0m;
            // OrderBy is stable, so on equal dates bin rows stay ahead of stored procedure rows.
            // Each Qty is added in that order: quantities 10 then -3 give balances 10 and 7.
            foreach (var row in results)
            {
                balance += row.Qty;
                row.Balance = balance;
            }

            History = results;

        }

        /// <summary>
        /// Lists only active warehouses and only active, non-deleted PRODUCT items of the current
        /// company, ordered by name, using the id as the option value.
        /// </summary>
        private async Task LoadDropdowns()
        {
            Warehouses = await _db.Warehouses
                .Where(x => x.CompanyId == CompanyId && x.IsActive)
                .OrderBy(x => x.WarehouseName)
                .Select(x => new SelectListItem
                {
                    Value = x.WarehouseId.ToString(),
                    Text = x.WarehouseName
                })
                .ToListAsync();

            Items = await _db.Items
                .Where(x =>
                    x.CompanyId == CompanyId &&
                    x.IsActive &&
                    !x.IsDeleted &&
                    x.ItemType == "PRODUCT")
                .OrderBy(x => x.ItemName)
                .Select(x => new SelectListItem
                {
                    Value = x.ItemId.ToString(),
                    Text = x.ItemName
                })
                .ToListAsync();
        }
    }
}
