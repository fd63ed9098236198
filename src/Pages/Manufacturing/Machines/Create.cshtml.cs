/*
 * Creates a machine record for the company held in the session. OnGet checks that a company is in
 * the session and that the user holds MACHINES_MANAGE, then renders the form. OnPost repeats the
 * permission check and trims the posted text. It then requires both CompanyId and UserId in the
 * session and rejects a name already used by another non-deleted machine of the same company. Only
 * after that does it build the machine code from a database sequence, insert the row, write an
 * audit entry with the new id and redirect to the machine list, so a rejected name never draws a
 * code number.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Dapper;
using TalriVan.Services;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.Manufacturing.Machines
{
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// The user never sets this in practice: OnPost removes its validation entry and overwrites
        /// it with a generated code before the insert.
        /// </summary>
        [BindProperty]
        public string MachineCode { get; set; } = "";

        [BindProperty]
        [MaxLength(20, ErrorMessage = "Machine name cannot exceed 20 characters.")]
        public string MachineName { get; set; } = "";

        public CreateModel(
            IConfiguration config,
            LoggingService logger,
            PermissionService permissionService)
        {
            _config = config;
            _logger = logger;
            _permissionService = permissionService;
        }
        /// <summary>
        /// New machines start active unless the form posts false.
        /// </summary>
        [BindProperty]
        public bool IsActive { get; set; } = true;

        [BindProperty]
        [MaxLength(20, ErrorMessage = "Machine type cannot exceed 20 characters.")]
        public string? MachineType { get; set; }

        [BindProperty]
        [MaxLength(20, ErrorMessage = "Production line cannot exceed 20 characters.")]
        public string? ProductionLine { get; set; }

        [BindProperty]
        [Range(0, double.MaxValue, ErrorMessage = "Capacity must be zero or greater.")]
        public decimal? Capacity { get; set; }

        [BindProperty]
        [MaxLength(30, ErrorMessage = "Capacity UOM cannot exceed 30 characters.")]
        public string? CapacityUOM { get; set; }

        [BindProperty]
        [MaxLength(100, ErrorMessage = "Description cannot exceed 100 characters.")]
        public string? Description { get; set; }

        /// <summary>
        /// This is read from configuration on every access; the ! only silences the nullable
        /// warning and does not check that the "B2BDB" entry exists.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB")!;

        public async Task<IActionResult> OnGet()
        {
            if (HttpContext.Session.GetInt32("CompanyId") == null)
                return RedirectToPage("/Login");

            if (!await _permissionService.HasPermission(HttpContext, "MACHINES_MANAGE"))
                return RedirectToPage("/AccessDenied");

            return Page();
        }

        public async Task<IActionResult> OnPost()
        {
            if (!await _permissionService.HasPermission(HttpContext, "MACHINES_MANAGE"))
                return RedirectToPage("/AccessDenied");

            // Validation ran during model binding, before these lines, so the length limits apply
            // to the values as posted, surrounding spaces included; the trimmed values are what
            // get stored.
            MachineName = MachineName?.Trim() ?? "";
            MachineType = MachineType?.Trim();
            ProductionLine = ProductionLine?.Trim();
            CapacityUOM = CapacityUOM?.Trim();
            Description = Description?.Trim();
            var companyId = HttpContext.Session.GetInt32("CompanyId");
            var userId = HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
                return RedirectToPage("/Login");

            // The code is generated below, so whatever was or was not posted for it must not make
            // the model invalid.
            ModelState.Remove("MachineCode");
            if (!ModelState.IsValid)
                return Page();

            using var con = new SqlConnection(Connection);

            // Both sides are trimmed and lower-cased in SQL, so " Lathe 1 " matches a stored
            // "lathe 1". Soft-deleted rows are ignored, so their names can be reused.
            int exists = await con.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM Machines
                    WHERE CompanyId = @CompanyId
                      AND LOWER(LTRIM(RTRIM(MachineName))) =
                          LOWER(LTRIM(RTRIM(@MachineName)))
                      AND IsDeleted = 0",
                new
                {
                    CompanyId = companyId.Value,
                    MachineName
                });

            if (exists > 0)
            {
                ModelState.AddModelError("MachineName", "Machine with same name already exists.");
                return Page();
            }

            // A sequence value is not handed back if the later insert fails, so codes can have
            // gaps.
            long nextNo = await con.ExecuteScalarAsync<long>(
                "SELECT NEXT VALUE FOR Seq_MachineCode");

            // The number is zero-padded to at least eight digits: 42 becomes MC-00000042, while
            // 123456789 gives MC-123456789.
            MachineCode = $"MC-{nextNo:00000000}";

            // IsDeleted and CreatedAt are set in SQL rather than taken from the form. The trailing
            // SELECT returns the identity produced by this INSERT in the same batch, and that
            // becomes newId.
            string sql = @"
                INSERT INTO Machines
                (
                    CompanyId,
                    MachineCode,
                    MachineName,
                    MachineType,
                    ProductionLine,
                    Capacity,
                    CapacityUOM,
                    Description,
                    IsActive,
                    IsDeleted,
                    CreatedAt
                )
                VALUES
                (
                    @CompanyId,
                    @MachineCode,
                    @MachineName,
                    @MachineType,
                    @ProductionLine,
                    @Capacity,
                    @CapacityUOM,
                    @Description,
                    @IsActive,
                    0,
                    SYSUTCDATETIME()
                );

                SELECT CAST(SCOPE_IDENTITY() AS INT);
            ";

            int newId = await con.ExecuteScalarAsync<int>(sql, new
            {
                CompanyId = companyId.Value,
                MachineCode,
                MachineName,
                MachineType,
                ProductionLine,
                Capacity,
                CapacityUOM,
                Description,
                IsActive
            });

            // newId and the generated code tie the audit entry to the row just created.
            await _logger.LogAudit(
                companyId.Value,
                userId.Value,
                "CREATE",
                "MACHINE",
                newId,
                $"Machine '{MachineName}' created (Code: {MachineCode})"
            );

            return RedirectToPage("/Manufacturing/Machines/Index");
        }
    }
}
