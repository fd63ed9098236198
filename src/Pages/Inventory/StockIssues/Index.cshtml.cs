/*
 * Lists the stock issues (stock outs) of the signed-in company for a Razor page, with an optional
 * text search. A GET first checks the permission that matches the Module value, then reads the
 * company id from session, then runs one SQL query. That query returns each issue header with its
 * warehouse name and a one-line summary of its items. The rows fill StockOuts and their count
 * fills TotalRecords for the view.
 */
using System.Data;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Inventory.StockIssues
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;

        public List<StockOutListItem> StockOuts { get; set; } = new();

        public IndexModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Bound from the query string on GET and passed to SQL unchanged; null, empty or
        /// whitespace-only input matches every issue.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string Search { get; set; }
        [BindProperty(SupportsGet = true)]
        public string Module { get; set; }

        /// <summary>
        /// True only when Module equals "Construction" ignoring case, so "construction" counts too;
        /// any other value, including null, takes the inventory permission path.
        /// </summary>
        public bool IsConstruction
        {
            get
            {
                return string.Equals(
                    Module,
                    "Construction",
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        public int TotalRecords { get; set; }
        public async Task<IActionResult> OnGetAsync()
        {
            // The permission is checked before the session is read, so a user who lacks it is sent
            // to AccessDenied even when no company is in session.
            if (IsConstruction)
            {
                var hasConstructionPermission =
                    await _permissionService.HasPermission(
                        HttpContext,
                        "CONSTRUCTION_STOCK_OUT");

                if (!hasConstructionPermission)
                {
                    return RedirectToPage("/AccessDenied");
                }
            }
            else
            {
                var hasInventoryPermission =
                    await _permissionService.HasPermission(
                        HttpContext,
                        "INVENTORY_STOCK_OUT");

                if (!hasInventoryPermission)
                {
                    return RedirectToPage("/AccessDenied");
                }
            }

            // A missing CompanyId in session means there is no signed-in company context, so the
            // user goes to Login and no query runs.
            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            using SqlConnection con =
                new SqlConnection(
                    _config.GetConnectionString("B2BDB"));

            await con.OpenAsync();

            // ItemsSummary joins one entry per line, in line id order, through FOR XML PATH, and
            // STUFF then removes the first two characters, the leading ", ". For example, SKU
            // "X1", name "Bolt", quantity 2.5 and unit "kg" give "X1 - Bolt (2.500 kg)". FORMAT
            // 'N3' always shows three decimals plus group separators. A missing SKU or unit drops
            // that part, and an issue with no lines gets ''. The warehouse join also matches
            // CompanyId, and an unmatched warehouse gives ''. Search matches header fields or any
            // line's item name or SKU, and the newest IssueDate comes first, with higher ids first
            // on the same date.
            var rows = await con.QueryAsync<StockOutListItem>(
    @"
SELECT
    H.StockIssueId,
    H.IssueNumber,
    H.IssueDate,

    H.WarehouseId,

    ISNULL(
        W.WarehouseName,
        ''
    ) AS WarehouseName,

    H.IssuedToType,
    H.IssuedToId,
    H.IssuedToName,

    H.Reason,
    H.Remarks,
    H.Status,

    ISNULL
    (
        STUFF
        (
            (
                SELECT
                    ', ' +

                    CASE
                        WHEN I.SKU IS NULL
                             OR I.SKU = ''
                        THEN I.ItemName

                        ELSE
                            I.SKU +
                            ' - ' +
                            I.ItemName
                    END

                    +

                    ' (' +

                    FORMAT(
                        L.Quantity,
                        'N3'
                    )

                    +

                    CASE
                        WHEN I.UnitOfMeasure IS NULL
                             OR I.UnitOfMeasure = ''
                        THEN ''

                        ELSE
                            ' ' +
                            I.UnitOfMeasure
                    END

                    +

                    ')'

                FROM StockIssueLines L

                INNER JOIN Items I
                    ON I.ItemId = L.ItemId

                WHERE
                    L.StockIssueId =
                    H.StockIssueId

                ORDER BY
                    L.StockIssueLineId

                FOR XML PATH(''),
                TYPE
            ).value(
                '.',
                'NVARCHAR(MAX)'
            ),

            1,
            2,
            ''
        ),

        ''
    ) AS ItemsSummary

FROM StockIssueHeaders H

LEFT JOIN Warehouses W
    ON W.WarehouseId = H.WarehouseId
   AND W.CompanyId = H.CompanyId

WHERE
    H.CompanyId = @CompanyId

AND
(
       @Search IS NULL

       OR
       LTRIM(RTRIM(@Search)) = ''

       OR
       H.IssueNumber LIKE
           '%' + @Search + '%'

       OR
       W.WarehouseName LIKE
           '%' + @Search + '%'

       OR
       H.IssuedToName LIKE
           '%' + @Search + '%'

       OR
       H.IssuedToType LIKE
           '%' + @Search + '%'

       OR
       H.Reason LIKE
           '%' + @Search + '%'

       OR EXISTS
       (
           SELECT 1

           FROM StockIssueLines SL

           INNER JOIN Items SI
               ON SI.ItemId = SL.ItemId

           WHERE
               SL.StockIssueId =
               H.StockIssueId

           AND
           (
               SI.ItemName LIKE
                   '%' + @Search + '%'

               OR
               SI.SKU LIKE
                   '%' + @Search + '%'
           )
       )
)

ORDER BY
    H.IssueDate DESC,
    H.StockIssueId DESC
",
    new
    {
        CompanyId =
            companyId.Value,

        Search
    });

            // Every matching row is loaded with no paging, so TotalRecords is simply the size of
            // this list.
            StockOuts = rows.ToList();

            TotalRecords = StockOuts.Count;

            return Page();
        }

        /// <summary>
        /// Dapper fills this row by matching the query's column aliases to these property names, so
        /// renaming either side breaks the mapping.
        /// </summary>
        public class StockOutListItem
        {
            public long StockIssueId
            {
                get;
                set;
            }

            public string IssueNumber
            {
                get;
                set;
            } = "";

            public DateTime IssueDate
            {
                get;
                set;
            }

            public long WarehouseId
            {
                get;
                set;
            }

            public string WarehouseName
            {
                get;
                set;
            } = "";

            /// <summary>
            /// IssuedToType, IssuedToName, Reason and Remarks have no default and can be null when
            /// the column is null.
            /// </summary>
            public string IssuedToType
            {
                get;
                set;
            }

            /// <summary>
            /// Nullable because an issue may have no recipient id.
            /// </summary>
            public long? IssuedToId
            {
                get;
                set;
            }

            public string IssuedToName
            {
                get;
                set;
            }

            public string Reason
            {
                get;
                set;
            }

            public string Remarks
            {
                get;
                set;
            }

            public string Status
            {
                get;
                set;
            } = "";

            /// <summary>
            /// Never null from the query, because ISNULL turns an issue with no lines into ''.
            /// </summary>
            public string ItemsSummary
            {
                get;
                set;
            } = "";
        }
    }
}
