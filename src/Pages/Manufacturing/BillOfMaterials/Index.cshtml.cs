/*
 * Lists the company's non-deleted bills of materials one page at a time, with an optional text
 * search. OnGet checks the session and the BOM_VIEW permission, counts the matching BOMs and
 * derives the page count. It then clamps PageNumber into range and fetches that page with product
 * details and component counts. The count query and the page query use the same filter, so the
 * totals match the rows shown.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Manufacturing.BillOfMaterials
{
	public class IndexModel : PageModel
	{
		private readonly IConfiguration _config;
		private readonly PermissionService _permissionService;

		/// <summary>
		/// Read from the query string. Values outside 1 to TotalPages are clamped in OnGet instead
		/// of rejected.
		/// </summary>
		[BindProperty(SupportsGet = true)]
		public int PageNumber { get; set; } = 1;

		/// <summary>
		/// Not bound, so every page holds at most 10 rows.
		/// </summary>
		public int PageSize { get; set; } = 10;
		[BindProperty(
	SupportsGet = true)]
		public string? Search { get; set; }

		public int TotalBOMs { get; set; }

		public int TotalPages { get; set; }

		public List<BOMRow> BOMs { get; set; } = new();

		public IndexModel(
			IConfiguration config,
			PermissionService permissionService)
		{
			_config = config;
			_permissionService = permissionService;
		}


		public async Task<IActionResult> OnGet()
		{
			var companyId = HttpContext.Session.GetInt32("CompanyId");

			if (!companyId.HasValue)
			{
				return RedirectToPage("/Login");
			}
			var hasPermission =
    await _permissionService.HasPermission(
        HttpContext,
        "BOM_VIEW");

			if (!hasPermission)
			{
				return RedirectToPage(
					"/AccessDenied");
			}

			// Dapper opens this closed connection for each call and closes it again afterwards.
			using var con = new SqlConnection(
				_config.GetConnectionString("B2BDB"));
			

			// total count

			string countSql = @"
                SELECT COUNT(*)
                FROM BOMs b

                LEFT JOIN Items p
                    ON p.ItemId = b.ProductItemId
                    AND p.CompanyId = @CompanyId

                WHERE b.CompanyId = @CompanyId
                  AND b.IsDeleted = 0
                  AND
                  (
                        @Search IS NULL
                        OR @Search = ''

                        OR b.BOMCode LIKE '%' + @Search + '%'

                        OR p.ItemName LIKE '%' + @Search + '%'

                        OR p.SKU LIKE '%' + @Search + '%'

                        OR b.BOMVersion LIKE '%' + @Search + '%'
                  )";

			// A null or empty Search matches every BOM. Otherwise a BOM matches if the text
			// appears anywhere in its code, version, or product name or SKU. The LEFT JOIN keeps
			// BOMs whose product row is missing.
			TotalBOMs =
				await con.ExecuteScalarAsync<int>(countSql,
				new
				{
					CompanyId = companyId.Value,
					Search
				});

			// For example, 25 BOMs give ceil(2.5) = 3 pages. Zero BOMs still give 1 page, so the
			// clamp below never sets PageNumber to 0.
			TotalPages = Math.Max(
	1,
	(int)Math.Ceiling(
		TotalBOMs / (double)PageSize));
			if (PageNumber < 1)
			{
				PageNumber = 1;
			}

			if (PageNumber > TotalPages)
			{
				PageNumber = TotalPages;
			}

			// Page 3 with size 10 skips 20 rows. The page query returns rows in descending BOMId
			// order.
			int offset =
	(PageNumber - 1) * PageSize;

			string sql = @"
                SELECT
                    b.BOMId,
                    b.BOMCode,
                    b.ProductItemId,
                    p.SKU AS ProductSKU,
                    p.ItemName AS ProductName,
                    b.BOMVersion,
                    b.EffectiveFrom,
                    b.Description,
                    b.IsActive,

                    (
                        SELECT COUNT(*)
                        FROM BOMItems bi
                        WHERE bi.BOMId = b.BOMId
                    ) AS ComponentCount

                FROM BOMs b

                LEFT JOIN Items p
                    ON p.ItemId = b.ProductItemId
                    AND p.CompanyId = @CompanyId

                WHERE b.CompanyId = @CompanyId
                  AND b.IsDeleted = 0
                  AND
                  (
                        @Search IS NULL
                        OR @Search = ''

                        OR b.BOMCode LIKE '%' + @Search + '%'

                        OR p.ItemName LIKE '%' + @Search + '%'

                        OR p.SKU LIKE '%' + @Search + '%'

                        OR b.BOMVersion LIKE '%' + @Search + '%'
                  )

                ORDER BY b.BOMId DESC

                OFFSET @Offset ROWS
                FETCH NEXT @PageSize ROWS ONLY";

			var result = await con.QueryAsync<BOMRow>(
	sql,
	new
	{
		CompanyId = companyId.Value,
		Search,
		Offset = offset,
		PageSize
	});

			BOMs = result.ToList();
			return Page();
		}
	}

	/// <summary>
	/// ProductSKU and ProductName are nullable because the product comes from a LEFT JOIN.
	/// ComponentCount counts BOMItems rows per BOM.
	/// </summary>
	public class BOMRow
	{
		public int BOMId { get; set; }

		public int ProductItemId { get; set; }

		public string BOMCode { get; set; } = "";
		public string? ProductSKU { get; set; }

		public string? ProductName { get; set; }

		public string BOMVersion { get; set; } = "1.0";

		public DateTime? EffectiveFrom { get; set; }

		public string? Description { get; set; }

		public bool IsActive { get; set; }

		public int ComponentCount { get; set; }
	}
}
