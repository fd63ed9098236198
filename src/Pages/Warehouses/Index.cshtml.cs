/*
 * Backs the warehouse list page for the signed-in user's company, with search, paging, create,
 * edit and deactivation. Every handler runs the same gate in order: a named permission check, then
 * an allowed business-type claim, then the company's warehouse setting. Only after that does it
 * touch the Warehouses table. Company and user ids come from claims and scope every query, so rows
 * of other companies are never read or written. After a successful save or deactivation the
 * handler redirects back to this page; failed validation re-renders with the list reloaded.
 */
using Dapper;
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using WarehouseModel = TalriVan.Models.Warehouse;

namespace TalriVan.Pages.Warehouses
{
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Read on each access to build a fresh SqlConnection per handler call.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Not bound from the request, so any handler that returns Page() must call LoadData to
        /// fill it.
        /// </summary>
        public List<WarehouseModel> Warehouses { get; set; } = new();

        /// <summary>
        /// Filled from the posted form on OnPostSave, or from the database by OnGetEdit.
        /// </summary>
        [BindProperty]
        public WarehouseModel Warehouse { get; set; } = new();

        [BindProperty(SupportsGet = true)]
        public string? SearchTerm { get; set; }

        /// <summary>
        /// Bound on GET so paging links can carry it; LoadData clamps it into the valid page range.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageNumber { get; set; } = 1;
        /// <summary>
        /// Fixed at 10 because it is not bound; LoadData uses it for both the page count and the
        /// SQL offset.
        /// </summary>
        public int PageSize { get; set; } = 10;
        public int TotalPages { get; set; }
        public int TotalRecords { get; set; }

        public IndexModel(IConfiguration config,PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        private string Connection =>
            _config.GetConnectionString("B2BDB")!;

        /// <summary>
        /// Requires a CompanyId claim holding a number; a missing claim or a non-numeric value
        /// throws instead of falling back.
        /// </summary>
        private long CompanyId =>
            long.Parse(User.FindFirst("CompanyId")!.Value);

        /// <summary>
        /// Reads the standard name-identifier claim type and parses it as a numeric user id,
        /// stamped into CreatedBy or UpdatedBy.
        /// </summary>
        private long UserId =>
            long.Parse(User.FindFirst(
                "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")!.Value);

        /// <summary>
        /// Missing claim becomes an empty string, which ValidateAccess then rejects.
        /// </summary>
        private string BusinessType =>
            User.FindFirst("BusinessType")?.Value ?? "";

        // ---------------- ACCESS VALIDATION ----------------
        private IActionResult? ValidateAccess()
        {
            // Exact, case-sensitive comparison against eight allowed values; for example "retail"
            // in lowercase is redirected.
            if (BusinessType != "WHOLESALER" &&
                BusinessType != "TRADING" &&
                        BusinessType != "RETAIL" &&
                        BusinessType != "EDUCATION" &&
                        BusinessType != "HEALTHCARE" &&
                        BusinessType != "CONSTRUCTION" &&
                        BusinessType != "MANUFACTURING" &&
                        BusinessType != "B2B")
            {
                return RedirectToPage("/AccessDenied");
            }

            return null;
        }

        private async Task<IActionResult?> ValidateWarehouseEnabled()
        {
            using var con = new SqlConnection(Connection);

            // Nullable so that "no settings row" and "NULL column" can be told apart from an
            // explicit false.
            var enabled = await con.ExecuteScalarAsync<bool?>(@"
            SELECT EnableWarehouse
            FROM CompanyERPSettings
            WHERE CompanyId = @CompanyId",
                new { CompanyId });

            // Only an explicit false blocks; if the company has no settings row or the value is
            // NULL, the result is null and access is allowed.
            if (enabled == false)
            {
                return RedirectToPage("/AccessDenied");
            }

            return null;
        }

        // ---------------- LOAD DATA ----------------
        private async Task LoadData()
        {
            using var con = new SqlConnection(Connection);

            // One filter string feeds both the count query and the page query, so TotalRecords
            // always matches the rows being paged.
            string where = @"
WHERE CompanyId=@CompanyId";

            // The search term goes in as a parameter with wildcards on both sides, so it matches
            // anywhere in code, name or location.
            if (!string.IsNullOrWhiteSpace(SearchTerm))
            {
                where += @"
AND
(
    WarehouseCode LIKE @Search
    OR WarehouseName LIKE @Search
    OR Location LIKE @Search
)";
            }

            string countSql = $@"
SELECT COUNT(*)
FROM Warehouses
{where}";

            // Search is passed even when the WHERE clause does not use it. With no term it becomes
            // "%%", which is then simply ignored.
            TotalRecords = await con.ExecuteScalarAsync<int>(
                countSql,
                new
                {
                    CompanyId,
                    Search = $"%{SearchTerm}%"
                });

            // For example, 23 matching rows at 10 per page gives ceiling(2.3) = 3 pages.
            TotalPages = (int)Math.Ceiling(
                (double)TotalRecords / PageSize);

            // A page past the end moves to the last page, e.g. page 5 with 3 pages becomes 3
            // (offset 20). When there are no rows, TotalPages is 0 and this is skipped.
            if (PageNumber > TotalPages && TotalPages > 0)
            {
                PageNumber = TotalPages;
            }

            // Covers zero or negative input and the empty-result case, so the offset below is
            // never negative.
            if (PageNumber < 1)
            {
                PageNumber = 1;
            }

            // OFFSET/FETCH requires the ORDER BY. Sorting by name keeps page boundaries stable
            // between requests.
            string sql = $@"
SELECT
    WarehouseId,
    CompanyId,
    WarehouseCode,
    WarehouseName,
    Location,
    IsActive,
    IsDefault,
    CreatedBy,
    CreatedAt,
    UpdatedBy,
    UpdatedAt
FROM Warehouses
{where}
ORDER BY WarehouseName
OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY";

            var data = await con.QueryAsync<WarehouseModel>(
                sql,
                new
                {
                    CompanyId,
                    Search = $"%{SearchTerm}%",
                    Offset = (PageNumber - 1) * PageSize,
                    PageSize = PageSize
                });

            Warehouses = data.ToList();
        }

        // ---------------- GET ----------------
        public async Task<IActionResult> OnGet()
        {
            // ✅ Permission check (VIEW)
            if (!await _permissionService.HasPermission(HttpContext, "WAREHOUSES_VIEW"))
            {
                return RedirectToPage("/AccessDenied");
            }

            var access = ValidateAccess();
            if (access != null)
                return access;

            var check = await ValidateWarehouseEnabled();
            if (check != null)
                return check;

            // ✅ Load Data
            await LoadData();

            return Page();
        }

        // ---------------- SAVE ----------------
        public async Task<IActionResult> OnPostSave()
        {
            // ✅ Decide permission (based on Warehouse.WarehouseId)
            var requiredPermission =
                Warehouse.WarehouseId == 0
                    ? "WAREHOUSES_MANAGE"
                    : "WAREHOUSES_MANAGE";

            if (!await _permissionService.HasPermission(HttpContext, requiredPermission))
            {
                return RedirectToPage("/AccessDenied");
            }

            // ✅ Existing validations
            var access = ValidateAccess();
            if (access != null)
                return access;

            var check = await ValidateWarehouseEnabled();
            if (check != null)
                return check;

            // Trim inputs
            Warehouse.WarehouseName =
                Warehouse.WarehouseName?.Trim();

            Warehouse.Location =
                Warehouse.Location?.Trim();

            // Validation
            if (string.IsNullOrWhiteSpace(Warehouse.WarehouseName))
            {
                // An empty key shows the message in the page-level summary, while the length
                // errors below attach to their fields.
                ModelState.AddModelError(
                    "",
                    "Warehouse Name is required");
            }

            if (string.IsNullOrWhiteSpace(Warehouse.Location))
            {
                ModelState.AddModelError(
                    "",
                    "Location is required");
            }

            if (Warehouse.WarehouseName?.Length > 100)
            {
                ModelState.AddModelError(
                    "Warehouse.WarehouseName",
                    "Warehouse Name cannot exceed 100 characters.");
            }

            if (Warehouse.Location?.Length > 100)
            {
                ModelState.AddModelError(
                    "Warehouse.Location",
                    "Location cannot exceed 100 characters.");
            }


            if (!ModelState.IsValid)
            {
                // The list must be reloaded because it is not posted back; without this the page
                // would render an empty table.
                await LoadData();
                return Page();
            }

            using var con =
                new SqlConnection(Connection);

            // Duplicate check
            var dup = await con.ExecuteScalarAsync<int>(@"
SELECT COUNT(*)
FROM Warehouses
WHERE CompanyId=@CompanyId
AND WarehouseId<>@WarehouseId
AND LOWER(LTRIM(RTRIM(WarehouseName)))
=
LOWER(LTRIM(RTRIM(@WarehouseName)))",
                new
                {
                    CompanyId,
                    Warehouse.WarehouseId,
                    Warehouse.WarehouseName
                });

            if (dup > 0)
            {
                ModelState.AddModelError(
                    "",
                    "Warehouse already exists");

                await LoadData();
                return Page();
            }

            // Default handling
            if (Warehouse.IsDefault)
            {
                await con.ExecuteAsync(@"
UPDATE Warehouses
SET IsDefault=0
WHERE CompanyId=@CompanyId",
                    new { CompanyId });
            }

            // A WarehouseId of 0 from the form means a new record.
            if (Warehouse.WarehouseId == 0)
            {
                // INSERT
                var warehouseNo =
                    await con.ExecuteScalarAsync<long>(@"
SELECT NEXT VALUE FOR Seq_WarehouseCode");

                // The sequence number is zero-padded to eight digits, e.g. 42 becomes
                // "WH-00000042". The code is never changed on update.
                var code = "WH-" + warehouseNo.ToString("D8");

                await con.ExecuteAsync(@"
INSERT INTO Warehouses
(
    CompanyId,
    WarehouseCode,
    WarehouseName,
    Location,
    IsActive,
    IsDefault,
    CreatedBy,
    CreatedAt
)
VALUES
(
    @CompanyId,
    @WarehouseCode,
    @WarehouseName,
    @Location,
    @IsActive,
    @IsDefault,
    @UserId,
    GETUTCDATE()
)",
                    new
                    {
                        CompanyId,
                        WarehouseCode = code,
                        Warehouse.WarehouseName,
                        Location = Warehouse.Location,
                        Warehouse.IsActive,
                        Warehouse.IsDefault,
                        UserId
                    });
            }
            else
            {
                // UPDATE
                await con.ExecuteAsync(@"
UPDATE Warehouses
SET
    WarehouseName=@WarehouseName,
    Location=@Location,
    IsActive=@IsActive,
    IsDefault=@IsDefault,
    UpdatedBy=@UserId,
    UpdatedAt=GETUTCDATE()
WHERE WarehouseId=@WarehouseId
AND CompanyId=@CompanyId",
                    new
                    {
                        Warehouse.WarehouseId,
                        Warehouse.WarehouseName,
                        Location = Warehouse.Location,
                        Warehouse.IsActive,
                        Warehouse.IsDefault,
                        CompanyId,
                        UserId
                    });
            }

            // Redirect after a successful post, so a browser refresh repeats the GET, not the
            // save.
            return RedirectToPage();
        }

        // ---------------- EDIT ----------------
        public async Task<IActionResult> OnGetEdit(long id)
        {
            // ✅ Permission check
            if (!await _permissionService.HasPermission(HttpContext, "WAREHOUSES_MANAGE"))
            {
                return RedirectToPage("/AccessDenied");
            }

            var access = ValidateAccess();
            if (access != null)
                return access;

            var check = await ValidateWarehouseEnabled();
            if (check != null)
                return check;

            using var con =
                new SqlConnection(Connection);

            // Scoped to the company, so an id belonging to another company returns no row.
            var data =
                await con.QueryFirstOrDefaultAsync<WarehouseModel>(@"
SELECT *
FROM Warehouses
WHERE WarehouseId=@id
AND CompanyId=@CompanyId",
                    new
                    {
                        id,
                        CompanyId
                    });

            // An unknown id gives an empty form with WarehouseId 0, and saving it would insert a
            // new warehouse.
            Warehouse = data ?? new();

            // The edit view shows the same paged list as the index, so it is loaded here too.
            await LoadData();

            return Page();
        }
        // ---------------- DELETE ----------------
        public async Task<IActionResult> OnPostDelete(long id)
        {
            // ✅ Permission check
            if (!await _permissionService.HasPermission(HttpContext, "WAREHOUSES_MANAGE"))
            {
                return RedirectToPage("/AccessDenied");
            }

            var access = ValidateAccess();
            if (access != null)
                return access;

            var check = await ValidateWarehouseEnabled();
            if (check != null)
                return check;

            using var con =
                new SqlConnection(Connection);

            // Marks the row inactive and stamps who changed it, instead of removing it. The row
            // still matches LoadData's filter and keeps appearing in the list.
            await con.ExecuteAsync(@"
UPDATE Warehouses
SET
    IsActive = 0,
    UpdatedBy = @UserId,
    UpdatedAt = GETUTCDATE()
WHERE WarehouseId=@id
AND CompanyId=@CompanyId",
                new
                {
                    id,
                    CompanyId,
                    UserId
                });

            return RedirectToPage();
        }
    }
}
