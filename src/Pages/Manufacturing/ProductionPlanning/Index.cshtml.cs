using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

using Dapper;

using TalriVan.Services;

namespace TalriVan.Pages.Manufacturing.ProductionPlanning
{
public class IndexModel
: PageModel
{
private readonly IConfiguration _config;
private readonly PermissionService _permissionService;

private const int PageSize = 10;

private const int DbCommandTimeout = 30;

/// <summary>
/// Bound to ?PageNumber= in the URL so pagination links
/// carry over the current page number on every submit
/// </summary>
[BindProperty(SupportsGet = true)]
public int PageNumber { get; set; } = 1;

public List<ProductionPlanRow> ProductionPlans { get; set; } = new();

public IndexModel(
IConfiguration config,
PermissionService permissionService)
{
_config = config;
_permissionService = permissionService;
}

[BindProperty(SupportsGet = true)]
public string? Search { get; set; }

public int TotalPlans { get; set; }

/// <summary>
/// Rounds up and never drops below 1. For example, 23 plans give 3 pages and 0 plans give 1.
/// </summary>
public int TotalPages =>

Math.Max(

1,

(int)Math.Ceiling(TotalPlans / (double)PageSize)

);

private string Connection =>
_config.GetConnectionString("B2BDB")!;

// ============================================================
// GET /Manufacturing/ProductionPlanning/Index
// ------------------------------------------------------------
// AUTH + PERMISSION FLOW:
// 1) Checks session login (fast — no DB hit by itself)
// 2) checks the specific production planning view
//    permission via PermissionService — unauthenticated OR
//    unauthorised users are redirected before any DB query
//    runs
//
// Uses the B2BDB connection string.
//
// PERFORMANCE FLOW:
// This method:
//
// 1) Validates the user's company
//
// 2) Builds a shared WHERE filter
//
// 3) Runs a COUNT query
//
// 4) Calls OFFSET/FETCH inside SQL
//
// 5) Returns the current 10-row page
//    only
//
// Search:
// Searches production plan code,
// item name, SKU, production line,
// and status.
// ============================================================

public async Task<IActionResult>
OnGet()
{
var companyId =
HttpContext.Session.GetInt32(
"CompanyId"
);

// -----------------------------------------------
// Require BOTH login AND the
// PRODUCTION_PLANNING_VIEW permission. A
// logged-in-but-unauthorised user is redirected
// to AccessDenied without ever hitting the DB.
// -----------------------------------------------
if (companyId == null)
{
return RedirectToPage(
"/Login"
);
}

bool canView =
await _permissionService.HasPermission(
HttpContext,
"PRODUCTION_PLANNING_VIEW"
);

if (!canView)
{
return RedirectToPage(
"/AccessDenied"
);
}

// -----------------------------------------------
// SANITIZE PAGE INPUT
// -----------------------------------------------
if (PageNumber < 1)
{
// Zero or negative values would yield a negative OFFSET, which SQL Server rejects.
PageNumber = 1;
}

// Trimming first lets a whitespace-only search count as no search in both queries.
Search = Search?.Trim();

try
{
using var con =
new SqlConnection(
Connection
);

await con.OpenAsync();

// -------------------------------------------
// SHARED WHERE FILTER
// -------------------------------------------
var where = @"
WHERE pp.CompanyId = @CompanyId
  AND pp.IsDeleted = 0
";

// This one filter text is appended to both the count and the page query, so the total and the rows
// match on the same terms. The search is a contains match, and any % or _ the user types also acts
// as a wildcard.
if (!string.IsNullOrWhiteSpace(Search))
{
where += @"
AND
(
    pp.ProductionPlanCode LIKE @Search

    OR i.ItemName LIKE @Search

    OR i.SKU LIKE @Search

    OR ISNULL(pl.ProductionLineName, '') LIKE @Search

    OR pp.Status LIKE @Search
)
";
}

// -------------------------------------------
// COUNT PRODUCTION PLANS
// -------------------------------------------
var countSql = @"
SELECT COUNT(1)
FROM ProductionPlans pp

INNER JOIN Items i
    ON i.ItemId = pp.ProductItemId
   AND i.CompanyId = pp.CompanyId

LEFT JOIN ProductionLines pl
    ON pl.ProductionLineId =
       pp.ProductionLineId
   AND pl.CompanyId =
       pp.CompanyId

" + where + @";
";

var totalPlans =
await con.ExecuteScalarAsync<int>(

new CommandDefinition(

countSql,

new
{
CompanyId = companyId.Value,

Search =
string.IsNullOrWhiteSpace(Search)

? null

: "%" + Search + "%"
},

commandTimeout:
DbCommandTimeout

)

);

TotalPlans = totalPlans;

// -------------------------------------------
// KEEP THE REQUESTED PAGE VALID
// -------------------------------------------
if (PageNumber > TotalPages)
{
// TotalPages is never below 1, so with no matches this lands on page 1 and the offset stays 0
// instead of going negative.
PageNumber = TotalPages;
}

// For example, page 3 skips (3 - 1) * 10 = 20 rows.
var offset =
(PageNumber - 1)
* PageSize;

// -------------------------------------------
// PAGE PRODUCTION PLANS
// -------------------------------------------
var sql = @"
SELECT

    pp.ProductionPlanId,

    pp.ProductionPlanCode,

    pp.PlanDate,

    pp.PlannedQuantity,

    pp.UOM,

    pp.Status,

    pp.Description,

    pp.IsActive,

    i.ItemName,

    i.SKU,

    pl.ProductionLineName

FROM ProductionPlans pp

INNER JOIN Items i
    ON i.ItemId =
       pp.ProductItemId

   AND i.CompanyId =
       pp.CompanyId

LEFT JOIN ProductionLines pl
    ON pl.ProductionLineId =
       pp.ProductionLineId

   AND pl.CompanyId =
       pp.CompanyId

   AND pl.IsDeleted = 0

" + where + @"

ORDER BY
    pp.PlanDate DESC,
    pp.ProductionPlanId DESC

OFFSET @Offset ROWS
FETCH NEXT @PageSize ROWS ONLY;
";

// Ordering by plan date and then id, both descending, gives plans on the same date a fixed order,
// so rows don't repeat or vanish between pages.
var rows =
await con.QueryAsync<ProductionPlanRow>(

new CommandDefinition(

sql,

new
{
CompanyId = companyId.Value,

Search =
string.IsNullOrWhiteSpace(Search)

? null

: "%" + Search + "%",

Offset = offset,

PageSize = PageSize
},

commandTimeout:
DbCommandTimeout

)

);

ProductionPlans =
rows.ToList();

return Page();
}
catch
{
// Any failure still renders the page. ProductionPlans keeps whatever it held before the failure,
// and TotalPlans may already be set if the count query succeeded.
TempData["Error"] =
"Unable to load production planning data.";

return Page();
}
}
}

public class ProductionPlanRow
{
public int ProductionPlanId { get; set; }

public string ProductionPlanCode { get; set; } = "";

public string ItemName { get; set; }

public string SKU { get; set; }

public string? ProductionLineName { get; set; }

public DateTime PlanDate { get; set; }

public decimal PlannedQuantity { get; set; }

public string UOM { get; set; } = "";

public string Status { get; set; } = "Planned";

public string? Description { get; set; }

public bool IsActive { get; set; }
}
}
