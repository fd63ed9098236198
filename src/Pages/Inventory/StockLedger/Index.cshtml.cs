/*
 * Serves a read-only stock ledger page for the company stored in the session. The ledger lists
 * goods receipts, transfers, adjustments and inventory transactions, with a running balance per
 * warehouse and item. OnGetAsync checks the session and the INVENTORY_VIEW permission, fills in
 * and orders the date range, then opens one SQL connection that LoadDropdownsAsync and
 * LoadLedgerAsync use in turn. The GET-bound filter properties are the shared state both loaders
 * read. LoadLedgerAsync fills Ledger first, because the opening-balance total computed afterwards
 * checks which pairs appear in Ledger, and the other totals are sums over Ledger.
 */
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Dapper;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Inventory.StockLedger
{
    /// <summary>
    /// All loading happens in OnGetAsync, and the filter properties bind from the query string
    /// because they set SupportsGet.
    /// </summary>
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Asked in OnGetAsync whether the current request holds INVENTORY_VIEW, before any
        /// database work starts.
        /// </summary>
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Only read for the B2BDB connection string.
        /// </summary>
        private readonly IConfiguration _config;

        /// <summary>
        /// Active warehouses for the filter list, with the default warehouse first and the id as
        /// text in Value.
        /// </summary>
        public List<SelectListItem> Warehouses { get; set; } = new();
        /// <summary>
        /// Active, non-deleted items for the filter list, ordered by name, with the id as text in
        /// Value.
        /// </summary>
        public List<SelectListItem> Items { get; set; } = new();
        /// <summary>
        /// Rows from the ledger query, ordered by warehouse name, item code, date, SortOrder and
        /// MovementId; the count and both quantity totals are computed from this list.
        /// </summary>
        public List<StockLedgerRow> Ledger { get; set; } = new();

        public IndexModel(
            PermissionService permissionService,
            IConfiguration config)
        {
            _permissionService = permissionService;
            _config = config;
        }

        /// <summary>
        /// Read on each access; a missing B2BDB entry throws InvalidOperationException when the
        /// connection is created, after the login and permission checks have already passed.
        /// </summary>
        private string ConnectionString =>
            _config.GetConnectionString("B2BDB")
            ?? throw new InvalidOperationException(
                "Connection string 'B2BDB' was not found.");

        [BindProperty(SupportsGet = true)]
        public long? WarehouseId { get; set; }

        /// <summary>
        /// Null means all items, handled the same way as WarehouseId in both the SQL and the
        /// opening total.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? ItemId { get; set; }

        /// <summary>
        /// Defaults to the first day of the current month in OnGetAsync; only its date part is
        /// used, as the inclusive lower bound.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Defaults to today; only its date part is used, and the whole of that day is included.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Trimmed before it reaches SQL, and null, empty or whitespace-only text means no search;
        /// otherwise it is matched as a substring against warehouse name, item code and name, type,
        /// reference and remarks.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? Search { get; set; }

        /// <summary>
        /// Counts the rows left after every filter, including Search.
        /// </summary>
        public int TotalRecords => Ledger.Count;

        /// <summary>
        /// Net quantity dated before FromDate, summed over the pairs that pass the filters; set at
        /// the end of LoadLedgerAsync.
        /// </summary>
        public decimal OpeningBalance { get; set; }

        /// <summary>
        /// Sum of QuantityIn over the shown rows only, so Search narrows it.
        /// </summary>
        public decimal TotalQtyIn { get; set; }

        /// <summary>
        /// Sum of QuantityOut over the shown rows only, so Search narrows it.
        /// </summary>
        public decimal TotalQtyOut { get; set; }

        public decimal ClosingBalance { get; set; }

        /// <summary>
        /// Dapper target for the second query in LoadLedgerAsync: one net pre-period quantity per
        /// warehouse and item pair.
        /// </summary>
        private sealed class OpeningBalanceRow
        {
            public long WarehouseId { get; set; }

            public long ItemId { get; set; }

            public decimal OpeningBalance { get; set; }
        }

        /// <summary>
        /// Returns a redirect before touching the database when the session has no company or the
        /// permission check fails; otherwise it fixes the date range, then loads the dropdowns and
        /// the ledger, in that order, on one open connection.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            // The company id comes only from the session, not from the query string, and it is
            // passed to every query as @CompanyId.
            var companyId = HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            // A false result sends the user to the access-denied page instead of showing any data.
            bool canView =
                await _permissionService.HasPermission(
                    HttpContext,
                    "INVENTORY_VIEW");

            if (!canView)
                return RedirectToPage("/AccessDenied");

            // Only a missing value is replaced; a FromDate given in the query string is kept as
            // is.
            FromDate ??= new DateTime(
                DateTime.Today.Year,
                DateTime.Today.Month,
                1);

            ToDate ??= DateTime.Today;

            // Compares dates without their time parts. A reversed range, such as the 20th to the
            // 5th of a month, is swapped to run from the 5th to the 20th instead of returning no
            // rows.
            if (ToDate.Value.Date < FromDate.Value.Date)
            {
                var temp = FromDate;
                FromDate = ToDate;
                ToDate = temp;
            }

            // await using disposes the connection when the handler returns, after both loaders
            // finish.
            await using var con =
                new SqlConnection(ConnectionString);

            // Opened once here, so both loaders run their Dapper queries on the same already open
            // connection.
            await con.OpenAsync();

            // Runs before the ledger load, so the filter lists are filled even when the ledger has
            // no rows.
            await LoadDropdownsAsync(
                con,
                companyId.Value);

            await LoadLedgerAsync(
                con,
                companyId.Value);

            return Page();
        }

        /// <summary>
        /// Runs two independent queries; Dapper maps each query's Value and Text columns onto
        /// SelectListItem by name.
        /// </summary>
        private async Task LoadDropdownsAsync(
            SqlConnection con,
            long companyId)
        {
            // Text falls back to whichever of code or name is non-empty: code WH1 with name Main
            // reads WH1 - Main, and an empty code gives just Main. IsDefault DESC puts 1 before 0,
            // so the default warehouse is listed first.
            var warehouses =
                await con.QueryAsync<SelectListItem>(@"
SELECT
    CAST(WarehouseId AS NVARCHAR(20)) AS Value,

    CASE
        WHEN WarehouseCode IS NULL
             OR WarehouseCode = ''
            THEN WarehouseName

        WHEN WarehouseName IS NULL
             OR WarehouseName = ''
            THEN WarehouseCode

        ELSE
            WarehouseCode + ' - ' + WarehouseName
    END AS Text

FROM dbo.Warehouses

WHERE CompanyId = @CompanyId
  AND IsActive = 1

ORDER BY
    IsDefault DESC,
    WarehouseName;
",
new
{
    CompanyId = companyId
});

            Warehouses = warehouses.ToList();

            // An item with no SKU shows only its name; otherwise it shows the SKU, a dash and the
            // name. Deleted items are left out as well as inactive ones.
            var items =
                await con.QueryAsync<SelectListItem>(@"
SELECT
    CAST(ItemId AS NVARCHAR(20)) AS Value,

    CASE
        WHEN SKU IS NULL
             OR SKU = ''
            THEN ItemName

        ELSE
            SKU + ' - ' + ItemName
    END AS Text

FROM dbo.Items

WHERE CompanyId = @CompanyId
  AND IsActive = 1
  AND IsDeleted = 0

ORDER BY
    ItemName;
",
new
{
    CompanyId = companyId
});

            Items = items.ToList();
        }

        /// <summary>
        /// Precondition: OnGetAsync has already set FromDate and ToDate, which the null-forgiving
        /// operators rely on. Fills Ledger from one query, reads pre-period balances from a second
        /// query, then derives the four totals.
        /// </summary>
        private async Task LoadLedgerAsync(
            SqlConnection con,
            long companyId)
        {
            // Midnight at the start of FromDate, so every movement on that day falls inside the
            // period.
            var fromDate =
                FromDate!.Value.Date;

            // Midnight after ToDate, used with a strict less-than: for a ToDate of the 10th, a
            // movement at 23:59 on the 10th is included and one at 00:00 on the 11th is not.
            var toDateExclusive =
                ToDate!.Value.Date.AddDays(1);

            // The running Balance restarts for each warehouse and item pair and begins from that
            // pair's balance before FromDate. Within a day, rows are ordered by SortOrder and then
            // MovementId, so a transfer's OUT row (2) always comes before its IN row (3) and ties
            // resolve the same way on every load. The window sums every period row of the pair
            // before the warehouse, item and search filters apply, so hidden rows still count in
            // the balances shown. Quantities are cast to DECIMAL(18,2), so they are rounded to two places.
            var rows =
                await con.QueryAsync<StockLedgerRow>(@"

;WITH Movements AS
(
    /* =========================================================
       1. GOODS RECEIPT
       ========================================================= */

    SELECT

        GRH.ReceivedDate AS MovementDate,

        GRH.WarehouseId,

        GRL.ItemId,

        'GOODS RECEIPT' AS TransactionType,

        GRH.GRNNumber AS ReferenceNumber,

        CAST(GRL.GRNLineId AS BIGINT) AS MovementId,

        1 AS SortOrder,

        CAST(GRL.ReceivedQty AS DECIMAL(18,2))
            AS QuantityIn,

        CAST(0 AS DECIMAL(18,2))
            AS QuantityOut,

        ISNULL(GRH.Remarks, '')
            AS Remarks

    FROM dbo.GoodsReceiptLines GRL

    INNER JOIN dbo.GoodsReceiptHeaders GRH
        ON GRH.GRNId = GRL.GRNId

    WHERE GRH.CompanyId = @CompanyId


    UNION ALL


    /* =========================================================
       2. TRANSFER OUT
       ========================================================= */

    SELECT

        T.CreatedAt AS MovementDate,

        T.FromWarehouseId AS WarehouseId,

        T.ItemId,

        'TRANSFER OUT' AS TransactionType,

        'TR-' +
        CAST(T.TransferId AS VARCHAR(50))
            AS ReferenceNumber,

        T.TransferId AS MovementId,

        2 AS SortOrder,

        CAST(0 AS DECIMAL(18,2))
            AS QuantityIn,

        CAST(T.Quantity AS DECIMAL(18,2))
            AS QuantityOut,

        ISNULL(T.Remarks, '')
            AS Remarks

    FROM dbo.InventoryTransfers T

    WHERE T.CompanyId = @CompanyId


    UNION ALL


    /* =========================================================
       3. TRANSFER IN
       ========================================================= */

    SELECT

        T.CreatedAt AS MovementDate,

        T.ToWarehouseId AS WarehouseId,

        T.ItemId,

        'TRANSFER IN' AS TransactionType,

        'TR-' +
        CAST(T.TransferId AS VARCHAR(50))
            AS ReferenceNumber,

        T.TransferId AS MovementId,

        3 AS SortOrder,

        CAST(T.Quantity AS DECIMAL(18,2))
            AS QuantityIn,

        CAST(0 AS DECIMAL(18,2))
            AS QuantityOut,

        ISNULL(T.Remarks, '')
            AS Remarks

    FROM dbo.InventoryTransfers T

    WHERE T.CompanyId = @CompanyId

      AND T.ToWarehouseId IS NOT NULL


    UNION ALL


    /* =========================================================
       4. STOCK ADJUSTMENT
       ========================================================= */

    SELECT

        A.CreatedAt AS MovementDate,

        A.WarehouseId,

        A.ItemId,

        CASE

            WHEN UPPER(A.AdjustmentType)
                = 'INCREASE'

                THEN 'STOCK ADJUSTMENT IN'

            ELSE 'STOCK ADJUSTMENT OUT'

        END AS TransactionType,

        'ADJ-' +
        CAST(A.AdjustmentId AS VARCHAR(50))
            AS ReferenceNumber,

        A.AdjustmentId AS MovementId,

        4 AS SortOrder,

        CASE

            WHEN UPPER(A.AdjustmentType)
                = 'INCREASE'

                THEN CAST(A.Quantity AS DECIMAL(18,2))

            ELSE CAST(0 AS DECIMAL(18,2))

        END AS QuantityIn,

        CASE

            WHEN UPPER(A.AdjustmentType)
                = 'INCREASE'

                THEN CAST(0 AS DECIMAL(18,2))

            ELSE CAST(A.Quantity AS DECIMAL(18,2))

        END AS QuantityOut,

        ISNULL(A.Remarks, '')
            AS Remarks

    FROM dbo.InventoryAdjustments A

    WHERE A.CompanyId = @CompanyId


    UNION ALL


    /* =========================================================
       5. INVENTORY TRANSACTIONS
       ========================================================= */

    SELECT

        T.CreatedAt AS MovementDate,

        T.WarehouseId,

        T.ItemId,

        CASE

            WHEN UPPER(T.TransactionType)
                = 'PRODUCTION'

                THEN 'FINISHED GOOD PRODUCTION'

            WHEN UPPER(T.TransactionType)
                = 'CONSUMPTION'

                THEN 'MATERIAL CONSUMPTION'

            WHEN UPPER(T.TransactionType)
                IN ('STOCK_OUT', 'OUT', 'SALE')

                THEN 'STOCK OUT'

            WHEN UPPER(T.TransactionType)
                IN ('STOCK_IN', 'IN', 'PURCHASE')

                THEN 'STOCK IN'

            ELSE
                UPPER(
                    ISNULL(
                        T.TransactionType,
                        'INVENTORY MOVEMENT'))
        END AS TransactionType,


        CASE

            /* Stock Issue: show actual SO number */

            WHEN UPPER(T.ReferenceType)
                    = 'STOCK_ISSUE'
                 AND SI.IssueNumber IS NOT NULL

                THEN SI.IssueNumber


            /* Other reference */

            WHEN T.ReferenceType IS NOT NULL
                 AND T.ReferenceId IS NOT NULL

                THEN
                    T.ReferenceType
                    + ' #'
                    + CAST(
                        T.ReferenceId
                        AS VARCHAR(50))


            WHEN T.ReferenceType IS NOT NULL

                THEN T.ReferenceType


            ELSE ''

        END AS ReferenceNumber,


        T.TransactionId AS MovementId,

        5 AS SortOrder,


        CASE

            WHEN UPPER(T.TransactionType)
                IN
                (
                    'PRODUCTION',
                    'STOCK_IN',
                    'IN',
                    'PURCHASE',
                    'GOODS_RECEIPT',
                    'TRANSFER_IN'
                )

                THEN ISNULL(T.Quantity, 0)

            ELSE 0

        END AS QuantityIn,


        CASE

            WHEN UPPER(T.TransactionType)
                IN
                (
                    'CONSUMPTION',
                    'STOCK_OUT',
                    'OUT',
                    'SALE',
                    'TRANSFER_OUT'
                )

                THEN ISNULL(T.Quantity, 0)

            ELSE 0

        END AS QuantityOut,


        CASE

            WHEN UPPER(T.ReferenceType)
                = 'STOCK_ISSUE'

                THEN
                    ISNULL(
                        SI.Reason,
                        T.ReferenceType)

            WHEN T.ReferenceType IS NOT NULL

                THEN T.ReferenceType

            ELSE ''

        END AS Remarks

    FROM dbo.InventoryTransactions T

    INNER JOIN dbo.Items IT
        ON IT.ItemId = T.ItemId

       AND IT.CompanyId = @CompanyId

       AND IT.IsActive = 1

       AND IT.IsDeleted = 0

    INNER JOIN dbo.Warehouses WH
        ON WH.WarehouseId = T.WarehouseId

       AND WH.CompanyId = @CompanyId

       AND WH.IsActive = 1

    LEFT JOIN dbo.StockIssueHeaders SI
        ON UPPER(T.ReferenceType)
                = 'STOCK_ISSUE'

       AND SI.StockIssueId =
           T.ReferenceId

       AND SI.CompanyId =
           @CompanyId

    WHERE T.ItemId IS NOT NULL

      AND T.WarehouseId IS NOT NULL
),


/* =========================================================
   COMPANY-SCOPED MOVEMENTS
   ========================================================= */

CompanyMovements AS
(
    SELECT

        M.*,

        W.WarehouseName,

        I.SKU AS ItemCode,

        I.ItemName,

        I.UnitOfMeasure AS Unit

    FROM Movements M

    INNER JOIN dbo.Warehouses W
        ON W.WarehouseId =
           M.WarehouseId

       AND W.CompanyId =
           @CompanyId

       AND W.IsActive = 1

    INNER JOIN dbo.Items I
        ON I.ItemId =
           M.ItemId

       AND I.CompanyId =
           @CompanyId

       AND I.IsActive = 1

       AND I.IsDeleted = 0
),


/* =========================================================
   OPENING BALANCE
   ========================================================= */

Opening AS
(
    SELECT

        WarehouseId,

        ItemId,

        SUM(
            QuantityIn -
            QuantityOut
        ) AS OpeningBalance

    FROM CompanyMovements

    WHERE MovementDate < @FromDate

    GROUP BY

        WarehouseId,

        ItemId
),


/* =========================================================
   FILTERED CURRENT PERIOD
   ========================================================= */

Filtered AS
(
    SELECT *

    FROM
    (
        SELECT

            CM.*,

            SUM(
                CM.QuantityIn -
                CM.QuantityOut
            ) OVER
            (
                PARTITION BY
                    CM.WarehouseId,
                    CM.ItemId

                ORDER BY
                    CM.MovementDate,
                    CM.SortOrder,
                    CM.MovementId

                ROWS BETWEEN
                    UNBOUNDED PRECEDING
                    AND CURRENT ROW
            ) AS PeriodBalance

        FROM CompanyMovements CM

        WHERE CM.MovementDate >= @FromDate

          AND CM.MovementDate < @ToDateExclusive
    ) P

    WHERE
      (
          @WarehouseId IS NULL

          OR WarehouseId =
             @WarehouseId
      )

      AND
      (
          @ItemId IS NULL

          OR ItemId =
             @ItemId
      )

      AND
      (
          @Search IS NULL

          OR @Search = ''

          OR WarehouseName LIKE
                '%' + @Search + '%'

          OR ItemCode LIKE
                '%' + @Search + '%'

          OR ItemName LIKE
                '%' + @Search + '%'

          OR TransactionType LIKE
                '%' + @Search + '%'

          OR ReferenceNumber LIKE
                '%' + @Search + '%'

          OR Remarks LIKE
                '%' + @Search + '%'
      )
)


/* =========================================================
   FINAL LEDGER
   ========================================================= */

SELECT

    F.MovementDate AS Date,

    F.WarehouseId,

    F.ItemId,

    F.WarehouseName,

    ISNULL(F.ItemCode, '') AS ItemCode,

    F.ItemName,

    F.TransactionType,

    F.ReferenceNumber AS Reference,

    F.Unit,

    F.QuantityIn,

    F.QuantityOut,


    /* IMPORTANT:
       Running balance is PARTITIONED by
       Warehouse + Item.
    */

    (
        ISNULL(O.OpeningBalance, 0)

        +

        F.PeriodBalance
    ) AS Balance,


    F.Remarks

FROM Filtered F

LEFT JOIN Opening O
    ON O.WarehouseId =
       F.WarehouseId

   AND O.ItemId =
       F.ItemId

ORDER BY

    F.WarehouseName,

    F.ItemCode,

    F.MovementDate,

    F.SortOrder,

    F.MovementId;
",
new
{
    CompanyId = companyId,
    WarehouseId,
    ItemId,
    FromDate = fromDate,
    ToDateExclusive = toDateExclusive,
    Search =
        string.IsNullOrWhiteSpace(Search)
            ? null
            : Search.Trim()
});

            // Materialized here because the pair set, the opening filter and both totals below
            // each go over it again.
            Ledger = rows.ToList();

            // Returns in minus out per warehouse and item pair for movements dated before
            // FromDate, with no warehouse, item or search filter; those filters are applied in C#
            // below. In this query only the inventory-transaction branch is limited to active
            // items and warehouses.
            var openingRows =
                await con.QueryAsync<OpeningBalanceRow>(@"
;WITH Movements AS
(
    /* GOODS RECEIPT */

    SELECT

        GRH.WarehouseId,

        GRL.ItemId,

        GRH.ReceivedDate AS MovementDate,

        CAST(GRL.ReceivedQty AS DECIMAL(18,2))
            AS QuantityIn,

        CAST(0 AS DECIMAL(18,2))
            AS QuantityOut

    FROM dbo.GoodsReceiptLines GRL

    INNER JOIN dbo.GoodsReceiptHeaders GRH
        ON GRH.GRNId = GRL.GRNId

    WHERE GRH.CompanyId = @CompanyId


    UNION ALL


    /* TRANSFER OUT */

    SELECT

        T.FromWarehouseId,

        T.ItemId,

        T.CreatedAt,

        CAST(0 AS DECIMAL(18,2)),

        CAST(T.Quantity AS DECIMAL(18,2))

    FROM dbo.InventoryTransfers T

    WHERE T.CompanyId = @CompanyId


    UNION ALL


    /* TRANSFER IN */

    SELECT

        T.ToWarehouseId,

        T.ItemId,

        T.CreatedAt,

        CAST(T.Quantity AS DECIMAL(18,2)),

        CAST(0 AS DECIMAL(18,2))

    FROM dbo.InventoryTransfers T

    WHERE T.CompanyId = @CompanyId

      AND T.ToWarehouseId IS NOT NULL


    UNION ALL


    /* ADJUSTMENT */

    SELECT

        A.WarehouseId,

        A.ItemId,

        A.CreatedAt,

        CASE

            WHEN UPPER(A.AdjustmentType)
                = 'INCREASE'

                THEN A.Quantity

            ELSE 0

        END,

        CASE

            WHEN UPPER(A.AdjustmentType)
                = 'INCREASE'

                THEN 0

            ELSE A.Quantity

        END

    FROM dbo.InventoryAdjustments A

    WHERE A.CompanyId = @CompanyId


    UNION ALL


    /* INVENTORY TRANSACTIONS */

    SELECT

        T.WarehouseId,

        T.ItemId,

        T.CreatedAt,

        CASE

            WHEN UPPER(T.TransactionType)
                IN
                (
                    'PRODUCTION',
                    'STOCK_IN',
                    'IN',
                    'PURCHASE',
                    'GOODS_RECEIPT',
                    'TRANSFER_IN'
                )

                THEN ISNULL(T.Quantity, 0)

            ELSE 0

        END,

        CASE

            WHEN UPPER(T.TransactionType)
                IN
                (
                    'CONSUMPTION',
                    'STOCK_OUT',
                    'OUT',
                    'SALE',
                    'TRANSFER_OUT'
                )

                THEN ISNULL(T.Quantity, 0)

            ELSE 0

        END

    FROM dbo.InventoryTransactions T

    INNER JOIN dbo.Items I
        ON I.ItemId = T.ItemId

       AND I.CompanyId = @CompanyId

       AND I.IsActive = 1

       AND I.IsDeleted = 0

    INNER JOIN dbo.Warehouses W
        ON W.WarehouseId = T.WarehouseId

       AND W.CompanyId = @CompanyId

       AND W.IsActive = 1

    WHERE T.ItemId IS NOT NULL

      AND T.WarehouseId IS NOT NULL
)

SELECT

    WarehouseId,

    ItemId,

    SUM(
        QuantityIn -
        QuantityOut
    ) AS OpeningBalance

FROM Movements

WHERE MovementDate < @FromDate

GROUP BY

    WarehouseId,

    ItemId;
",
new
{
    CompanyId = companyId,
    FromDate = fromDate
});

            // This totals the warehouse and item pairs with movements before FromDate that match
            // the chosen warehouse and item. With Search set, only pairs shown in Ledger count.
            var ledgerPairs =
                Ledger.Select(x => (x.WarehouseId, x.ItemId)).ToHashSet();

            // A pair counts when it passes the warehouse and item filters and, when Search is set,
            // also has a row in Ledger. For example, opening rows of 30 and 20 for one item in two
            // warehouses give 50 with no warehouse chosen, and 30 once the first warehouse is
            // chosen.
            OpeningBalance =
                openingRows
                    .Where(x =>
                        (WarehouseId == null || x.WarehouseId == WarehouseId) &&
                        (ItemId == null || x.ItemId == ItemId) &&
                        (string.IsNullOrWhiteSpace(Search) ||
                         ledgerPairs.Contains((x.WarehouseId, x.ItemId))))
                    .Sum(x => x.OpeningBalance);

            // Includes every shown row, across all warehouse and item pairs together.
            TotalQtyIn =
                Ledger.Sum(x => x.QuantityIn);

            TotalQtyOut =
                Ledger.Sum(x => x.QuantityOut);

            // Reconciles to the shown rows: an opening of 100, 40 in and 25 out give 115. With
            // several pairs shown it covers all of them together, unlike each row's Balance.
            ClosingBalance =
                OpeningBalance +
                TotalQtyIn -
                TotalQtyOut;
        }

        /// <summary>
        /// One ledger line, mapped by Dapper from the final SELECT, whose Date and Reference
        /// aliases match these property names.
        /// </summary>
        public sealed class StockLedgerRow
        {
            /// <summary>
            /// The movement's stored timestamp, with its time part kept.
            /// </summary>
            public DateTime Date { get; set; }

            public long WarehouseId { get; set; }

            public long ItemId { get; set; }

            public string WarehouseName { get; set; } = "";

            /// <summary>
            /// Empty when the item has no SKU, because the query replaces a null code with an empty
            /// string.
            /// </summary>
            public string ItemCode { get; set; } = "";

            public string ItemName { get; set; } = "";

            /// <summary>
            /// Receipts, transfers and adjustments get fixed labels. Inventory transaction types
            /// are mapped to labels; types that have no mapping appear in upper case, and a null
            /// type appears as INVENTORY MOVEMENT.
            /// </summary>
            public string TransactionType { get; set; } = "";

            /// <summary>
            /// Goods receipts carry the receipt number, transfers TR- and adjustments ADJ- followed
            /// by their id. Inventory transactions use the stock issue number, the reference type
            /// with its id, the type alone, or an empty string.
            /// </summary>
            public string Reference { get; set; } = "";

            public string Unit { get; set; } = "";

            /// <summary>
            /// For an inventory transaction whose type is in neither the in list nor the out list,
            /// both quantities are zero, so the row shows but does not move the balance.
            /// </summary>
            public decimal QuantityIn { get; set; }

            public decimal QuantityOut { get; set; }

            /// <summary>
            /// Opening balance of this row's pair plus the running sum of its period rows up to and
            /// including this one; with an opening of 10 and period rows of +5 then -3, the
            /// balances read 15 and 12.
            /// </summary>
            public decimal Balance { get; set; }

            /// <summary>
            /// Header remarks for receipts, transfers and adjustments, with nulls turned into empty
            /// strings; for inventory transactions, the stock issue reason or else the reference
            /// type.
            /// </summary>
            public string Remarks { get; set; } = "";
        }
    }
}
