/*
 * Shows and saves one category of the signed-in user's company. GET loads the category, with
 * creator and updater names from Users, only if it belongs to the session's company. POST re-reads
 * the stored row, then updates only Description and IsActive. In the same transaction it sets
 * IsActive on all non-deleted items of that category to match. Both handlers need a company id in
 * session and the CATEGORIES_MANAGE permission. POST also needs a user id.
 */
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.ComponentModel.DataAnnotations;
using Microsoft.Data.SqlClient;
using Dapper;
using TalriVan.Models;

namespace TalriVan.Pages.Categories
{
    public class EditModel : PageModel
    {
        private readonly IConfiguration _config;
    
        private readonly PermissionService _permissionService;

        public EditModel(
     IConfiguration config,
   PermissionService permissionService)
        {
            _config = config;
       _permissionService = permissionService;
        }

        /// <summary>
        /// Bound on POST, so the form must post CategoryId for the stored row to be found. Name and
        /// code are bound but never written back.
        /// </summary>
        [BindProperty]
        public Category Category { get; set; } = new();

        public async Task<IActionResult> OnGetAsync(long id)
        {
            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            // ✅ PERMISSION CHECK
            bool allowed = await _permissionService.HasPermission(HttpContext, "CATEGORIES_MANAGE");
            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }


   string sql = @"


SELECT
c.CategoryId,
c.CompanyId,
c.CategoryCode,
c.CategoryName,
c.Description,
c.IsActive,
c.CreatedAt,
c.CreatedBy,
c.UpdatedAt,
c.UpdatedBy,
u1.FullName AS CreatedByName,
u2.FullName AS UpdatedByName
FROM Categories c
LEFT JOIN Users u1 ON c.CreatedBy = u1.UserId
LEFT JOIN Users u2 ON c.UpdatedBy = u2.UserId
WHERE c.CategoryId=@Id
AND c.CompanyId=@CompanyId";

            // Filtering by both id and company means an id from another company yields no row,
            // exactly as a missing id would.
            var result = await con.QueryFirstOrDefaultAsync<Category>(
                sql, new { Id = id, CompanyId = companyId.Value });

            Category = result ?? new Category();

            // A CategoryId of 0 marks the empty Category substituted when no row matched.
            if (Category.CategoryId == 0)
                return RedirectToPage("/Categories/Index");

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
        Category.Description = Category.Description?.Trim();

            // Validation runs before the session and permission checks. An invalid form redisplays
            // the page even for a signed-out user.
            if (!ModelState.IsValid)
                return Page();
            using var con = new SqlConnection(_config.GetConnectionString("B2BDB"));
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            // ✅ PERMISSION CHECK
            bool allowed = await _permissionService.HasPermission(HttpContext, "CATEGORIES_MANAGE");
            if (!allowed)
            {
                return RedirectToPage("/AccessDenied");
            }
            var userId = HttpContext.Session.GetInt32("UserId");

            if (userId == null)
                return RedirectToPage("/Login");

            // The stored row, not the posted one, decides whether the category is currently
            // inactive.
            var existing = await con.QueryFirstOrDefaultAsync<Category>(
                @"


SELECT *
FROM Categories
WHERE CategoryId = @CategoryId
AND CompanyId = @CompanyId",
                new { CategoryId = Category.CategoryId, CompanyId = companyId.Value });

            if (existing == null)
                return RedirectToPage("/Categories/Index");

         
            // Only a description change is blocked, and only when the stored row is inactive. For
            // example, a stored inactive row with "A" posted back as "B" is rejected even if
            // IsActive is now ticked. Posting "A" with IsActive ticked passes and reactivates the
            // category.
            if (!existing.IsActive && existing.Description != Category.Description)
            {
                ModelState.AddModelError("", "Inactive category cannot be modified. Activate it first.");
                // Replacing the bound model with the stored row makes the page redisplay the saved
                // values instead of the rejected edit.
                Category = existing;
                return Page();
            }

            await con.OpenAsync();
            using var tran = con.BeginTransaction();
            try
            {

                // Category and items are written in one transaction, so the items never end up out
                // of step with a committed category state.
                await con.ExecuteAsync(
      @"


UPDATE Categories
SET Description = @Description,
IsActive = @IsActive,
UpdatedBy = @UpdatedBy,
UpdatedAt = @UpdatedAt
WHERE CategoryId = @CategoryId
AND CompanyId = @CompanyId",
      new
      {
          Category.Description,
          Category.IsActive,
          Category.CategoryId,
          CompanyId = companyId.Value,
          UpdatedBy = userId.Value,
          UpdatedAt = DateTime.UtcNow
      },
      transaction: tran);

                // Items follow the category both ways. Saving an active category switches every
                // non-deleted item on, including items that had been switched off individually.
                if (!Category.IsActive)
                {
                    await con.ExecuteAsync(
                        @"
        UPDATE Items
        SET IsActive = 0,
            UpdatedBy = @UpdatedBy,
            UpdatedAt = @UpdatedAt
        WHERE CategoryId = @CategoryId
          AND CompanyId = @CompanyId
          AND IsDeleted = 0",
                        new
                        {
                            Category.CategoryId,
                            CompanyId = companyId.Value,
                            UpdatedBy = userId.Value,
                            UpdatedAt = DateTime.UtcNow
                        },
                        transaction: tran);
                }

                // ✅ If Category is ON → ON all Items
                else
                {
                    await con.ExecuteAsync(
                        @"
        UPDATE Items
        SET IsActive = 1,
            UpdatedBy = @UpdatedBy,
            UpdatedAt = @UpdatedAt
        WHERE CategoryId = @CategoryId
          AND CompanyId = @CompanyId
          AND IsDeleted = 0",
                        new
                        {
                            Category.CategoryId,
                            CompanyId = companyId.Value,
                            UpdatedBy = userId.Value,
                            UpdatedAt = DateTime.UtcNow
                        },
                        transaction: tran);
                }
                tran.Commit();
            }
            catch
            {
                // Any failure in either update undoes both, and the exception is rethrown to the
                // caller.
                tran.Rollback();
                throw;
            }

            return RedirectToPage("/Categories/Index");
        }
    }
}
