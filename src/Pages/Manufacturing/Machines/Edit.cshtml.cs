/*
 * Edits one machine belonging to the session's company. OnGetAsync loads the non-deleted row by
 * id, scoped to that company, into the private MachineEditDto and copies it onto the bound
 * properties the form shows. The form posts MachineId back. OnPostAsync checks permission and
 * session, trims the text fields and validates. It then reloads the row under the same company and
 * IsDeleted filters and rejects a name held by any other non-deleted machine of the company.
 * Finally it updates the editable columns, audits the change and redirects to the list. The
 * machine code is never changed here, and the audit text uses the code read from the database.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Manufacturing.Machines
{
    public class EditModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// This is shown on the form only; OnPostAsync drops its validation entry, never writes it,
        /// and uses the stored code instead.
        /// </summary>
        [BindProperty]
        public string MachineCode { get; set; } = "";

        [BindProperty]
        [MaxLength(20, ErrorMessage = "Machine name cannot exceed 20 characters.")]
        public string MachineName { get; set; } = "";

        public EditModel(IConfiguration config, LoggingService logger, PermissionService permissionService)
        {
            _config = config;
            _logger = logger;
            _permissionService = permissionService;
        }

        /// <summary>
        /// This comes back from the posted form and picks the row to update; the company filter in
        /// each query means an id from another company finds nothing.
        /// </summary>
        [BindProperty]
        public int MachineId { get; set; }

        [BindProperty]
        [MaxLength(20, ErrorMessage = "Machine type cannot exceed 20 characters.")]
        public string? MachineType { get; set; }

        [BindProperty]
        [MaxLength(20, ErrorMessage = "Production line cannot exceed 20 characters.")]
        public string? ProductionLine { get; set; }

        /// <summary>
        /// Values from 0 through 99999.99 are accepted; 100000 fails validation and the page is
        /// shown again.
        /// </summary>
        [BindProperty]
        [Range(0, 99999.99, ErrorMessage = "Capacity must be between 0.00 and 99999.99.")]
        public decimal? Capacity { get; set; }

        [BindProperty]
        [MaxLength(30, ErrorMessage = "Capacity UOM cannot exceed 30 characters.")]
        public string? CapacityUOM { get; set; }

        [BindProperty]
        [MaxLength(100, ErrorMessage = "Description cannot exceed 100 characters.")]
        public string? Description { get; set; }

        /// <summary>
        /// There is no default here; OnGetAsync sets it from the stored row, and on post it holds
        /// whatever the form sent.
        /// </summary>
        [BindProperty]
        public bool IsActive { get; set; }

        private string Connection => _config.GetConnectionString("B2BDB")!;

        /// <summary>
        /// This is the row shape for both handlers' reads; Dapper fills it by matching column names
        /// to property names.
        /// </summary>
        private class MachineEditDto
        {
            public int MachineId { get; set; }
            public string MachineCode { get; set; } = "";
            public string MachineName { get; set; } = "";
            public string? MachineType { get; set; }
            public string? ProductionLine { get; set; }
            public decimal? Capacity { get; set; }
            public string? CapacityUOM { get; set; }
            public string? Description { get; set; }
            public bool IsActive { get; set; }
        }

        /// <summary>
        /// id comes from the route or query string. An id that is unknown, soft-deleted or owned by
        /// another company gives 404, because all three conditions sit in the WHERE clause.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(int id)
        {
            if (!await _permissionService.HasPermission(HttpContext, "MACHINES_MANAGE"))
                return RedirectToPage("/AccessDenied");

            var companyId = HttpContext.Session.GetInt32("CompanyId");
            if (companyId == null)
                return RedirectToPage("/Login");

            using var con = new SqlConnection(Connection);

            var machine = await con.QuerySingleOrDefaultAsync<MachineEditDto>(@"
                    SELECT
                        MachineId,
                        MachineCode,
                        MachineName,
                        MachineType,
                        ProductionLine,
                        Capacity,
                        CapacityUOM,
                        Description,
                        IsActive
                    FROM Machines
                    WHERE MachineId = @MachineId
                      AND CompanyId = @CompanyId
                      AND IsDeleted = 0
                    ", new { MachineId = id, CompanyId = companyId.Value });

            if (machine == null)
                return NotFound();

            // Bind to strongly-typed properties so the view displays existing values
            this.MachineId = machine.MachineId;
            this.MachineCode = machine.MachineCode;
            this.MachineName = machine.MachineName;
            this.MachineType = machine.MachineType;
            this.ProductionLine = machine.ProductionLine;
            this.Capacity = machine.Capacity;
            this.CapacityUOM = machine.CapacityUOM;
            this.Description = machine.Description;
            this.IsActive = machine.IsActive;

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            if (!await _permissionService.HasPermission(HttpContext, "MACHINES_MANAGE"))
                return RedirectToPage("/AccessDenied");

            var companyId = HttpContext.Session.GetInt32("CompanyId");
            var userId = HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
                return RedirectToPage("/Login");

            // Validation already ran at binding, so the length limits were checked on the
            // untrimmed posted values.
            MachineName = MachineName?.Trim() ?? "";
            MachineType = MachineType?.Trim();
            ProductionLine = ProductionLine?.Trim();
            CapacityUOM = CapacityUOM?.Trim();
            Description = Description?.Trim();

            // MachineCode is display-only, so a missing or odd posted value must not block the
            // save.
            ModelState.Remove("MachineCode");

            if (!ModelState.IsValid)
                return Page();

            using var con = new SqlConnection(Connection);

            // The row is re-read rather than taken from the form. This confirms it still exists,
            // is not deleted and belongs to this company, and it supplies the stored code for the
            // audit text.
            var existingMachine = await con.QuerySingleOrDefaultAsync<MachineEditDto>(@"
                    SELECT
                        MachineId,
                        MachineCode,
                        MachineName,
                        MachineType,
                        ProductionLine,
                        Capacity,
                        CapacityUOM,
                        Description,
                        IsActive
                    FROM Machines
                    WHERE MachineId = @MachineId
                      AND CompanyId = @CompanyId
                      AND IsDeleted = 0
                    ", new { MachineId = MachineId, CompanyId = companyId.Value });

            if (existingMachine == null)
                return NotFound();

            // MachineId <> @MachineId leaves out the row being edited. Changing only case or
            // spacing, such as Lathe to LATHE, is therefore accepted, while a clash with any other
            // live machine of the company is not.
            int exists = await con.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM Machines
                    WHERE CompanyId = @CompanyId
                      AND MachineId <> @MachineId
                      AND LOWER(LTRIM(RTRIM(MachineName))) =
                          LOWER(LTRIM(RTRIM(@MachineName)))
                      AND IsDeleted = 0
                    ", new
            {
                CompanyId = companyId.Value,
                MachineId = MachineId,
                MachineName
            });

            if (exists > 0)
            {
                ModelState.AddModelError("MachineName", "Machine with same name already exists.");
                return Page();
            }

            // MachineCode, IsDeleted and CreatedAt are left as they are, and UpdatedAt is stamped
            // in SQL. The WHERE repeats the company and deleted filters from the earlier read.
            string sql = @"
                UPDATE Machines
                SET
                    MachineName = @MachineName,
                    MachineType = @MachineType,
                    ProductionLine = @ProductionLine,
                    Capacity = @Capacity,
                    CapacityUOM = @CapacityUOM,
                    Description = @Description,
                    IsActive = @IsActive,
                    UpdatedAt = SYSUTCDATETIME()
                WHERE MachineId = @MachineId
                  AND CompanyId = @CompanyId
                  AND IsDeleted = 0;
            ";

            await con.ExecuteAsync(sql, new
            {
                MachineId = MachineId,
                CompanyId = companyId.Value,
                MachineName,
                MachineType = MachineType,
                ProductionLine = ProductionLine,
                Capacity = Capacity,
                CapacityUOM = CapacityUOM,
                Description = Description,
                IsActive = IsActive
            });

            // The entry is logged under the posted MachineId, which the reload above showed
            // belongs to this company.
            await _logger.LogAudit(
                companyId.Value,
                userId.Value,
                "UPDATE",
                "MACHINE",
                MachineId,
                $"Machine '{MachineName}' updated (Code: {existingMachine.MachineCode})"
            );

            return RedirectToPage("/Manufacturing/Machines/Index");
        }
    }
}
