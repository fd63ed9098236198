/*
 * Handles the form for adding a category to the signed-in user's company. A POST first needs the
 * company and user ids in session and the CATEGORIES_MANAGE permission. It then draws a code from
 * a database sequence and checks that the name is not already used in that company. If both pass,
 * it inserts the row, records an audit entry with the new id and redirects to the category list.
 */
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.ComponentModel.DataAnnotations;
using Dapper;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Categories
{
    public class CreateModel : PageModel
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Used only to write the audit entry once the insert has returned the new row's id.
        /// </summary>
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;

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
        /// Whatever the form posts here is ignored, because the POST handler overwrites it with a
        /// code generated from the sequence.
        /// </summary>
        [BindProperty]
        public string CategoryCode { get; set; } = "";

        [BindProperty]
        [Required(ErrorMessage = "Category name is required.")]
        [MaxLength(100, ErrorMessage = "Category name cannot exceed 100 characters.")]
        public string CategoryName { get; set; } = "";

        [BindProperty]
        [MaxLength(300, ErrorMessage = "Description cannot exceed 300 characters.")]
        public string Description { get; set; }

        [BindProperty]
        public bool IsActive { get; set; } = true;

        public async Task<IActionResult> OnGet()
        {
     
            bool allowed = await _permissionService.HasPermission(HttpContext, "CATEGORIES_MANAGE");
            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }
            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
       // Validation has already run on the untrimmed bound values, so trimming here only changes
       // what the duplicate check and the insert see.
       CategoryName = CategoryName?.Trim() ?? "";
       Description = Description?.Trim();


            // Both session ids are required because the insert stores the company and creator, and
            // the audit entry needs their values.
            var companyId = HttpContext.Session.GetInt32("CompanyId");
            var userId = HttpContext.Session.GetInt32("UserId");

            if (companyId == null || userId == null)
                return RedirectToPage("/Login");

 
            bool allowed = await _permissionService.HasPermission(HttpContext, "CATEGORIES_MANAGE");
            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }

            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));


            // The sequence is read before validation. A post that later fails validation or the
            // duplicate check still uses up a number, so stored codes can have gaps.
            int nextValue = await con.ExecuteScalarAsync<int>(
            "SELECT NEXT VALUE FOR Seq_CategoryCode");

            // The number is zero-padded to eight digits, so 42 becomes "CAT-00000042".
            CategoryCode = (string)$"CAT-{nextValue:00000000}";

            // Dropping the model state entry for the code means its posted value cannot affect
            // IsValid below.
            ModelState.Remove("CategoryCode");

            // Invalid input redisplays the page with its validation messages.
            if (!ModelState.IsValid)
            {
                string errors = string.Join("\n",
                ModelState.Values
                .SelectMany(v => v.Errors)
                .Select(e => e.ErrorMessage));

                return Page();
            }


            // The comparison ignores case and surrounding spaces and is limited to this company. A
            // stored " Tools " therefore counts as a match for a new "tools".
            var duplicate = await con.ExecuteScalarAsync<int>(@"SELECT COUNT(1)
                  FROM Categories
                  WHERE CompanyId = @CompanyId
                    AND LOWER(LTRIM(RTRIM(CategoryName))) =
      LOWER(LTRIM(RTRIM(@CategoryName)))",
    new
    {
        CompanyId = companyId,
        CategoryName
    });

            if (duplicate > 0)
            {
                ModelState.AddModelError("CategoryName", "Category name already exists.");
                return Page();
            }

            // UpdatedAt starts as null. SCOPE_IDENTITY runs in the same batch, so it returns the
            // identity generated by this insert.
            string sql = @"
                INSERT INTO Categories
(
    CompanyId,
    CategoryCode,
    CategoryName,
    Description,
       IsActive,
    CreatedBy,
    CreatedAt,
    UpdatedAt
)
VALUES
(
    @CompanyId,
    @CategoryCode,
    @CategoryName,
    @Description,
       @IsActive,
    @UserId,
    @CreatedAt,
    @UpdatedAt
);

                SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";

            var newId = await con.ExecuteScalarAsync<long>(sql,
                new
                {
                    CompanyId = companyId,
                    CategoryCode,
                    CategoryName,
                    Description,
                    IsActive,
                    UserId = userId,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = (DateTime?)null
                });

            await _logger.LogAudit(
                companyId.Value,
                userId.Value,
                "CREATE",
                "CATEGORY",
                newId,
                $"Category '{CategoryName}' created");

            return RedirectToPage("/Categories/Index");
        }
    }
}
