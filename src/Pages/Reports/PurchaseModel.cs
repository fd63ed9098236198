/*
 * Lists the signed-in company's non-draft purchase orders one page at a time, with an optional
 * supplier-or-number search, a range of local days, and totals for the whole filtered set.
 * OnGetAsync converts the days to UTC bounds in the company's time zone and builds shared WHERE
 * fragments. It runs a count query to clamp the page number, then the paged row query and a
 * one-row summary query, all with the same parameters on one connection. Only fixed SQL text is
 * spliced into the queries; the search text and bounds travel as parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Pages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Reports
{
 public class PurchaseModel : PageModel

 {
  private readonly IConfiguration _config;


  // ========================================

  // PAGE INFORMATION

  // ========================================

  public string Currency {get; set;} = "";

  // ========================================

  // PAGE DATA

  // ========================================

 public List<PurchaseRow>
 PurchaseList {get; set;} =

 new List<PurchaseRow>();



  // ========================================

  // SEARCH AND FILTER

  // ========================================

  [BindProperty(
   SupportsGet = true)]
  public int
  PageNumber {get;
   set;} = 1;

  /// <summary>
  /// PageNumber and PageSize come from the query string and are corrected in OnGetAsync: a page
  /// below 1 becomes 1, a size of 0 or less becomes 10, and a page past the end becomes the last
  /// page.
  /// </summary>
  [BindProperty(
   SupportsGet = true)]
  public int
  PageSize {get;
   set;} = 10;

  public PurchaseModel(
   IConfiguration config)

  {
   _config = config;
  }


  [BindProperty(
   SupportsGet = true)]
  public DateTime?
  FromDate {get;
  set;}

  [BindProperty(
   SupportsGet = true)]
  public DateTime?
  ToDate {get;
  set;}

  /// <summary>
  /// Matched as a substring against both the supplier name and the purchase order number.
  /// </summary>
  [BindProperty(
   SupportsGet = true)]
  public string?
  Supplier {get;
  set;}


  // ========================================

  // PAGINATION

  // ========================================

  public int TotalRecords {get;
  set;}

  /// <summary>
  /// Rounds up, so 23 records at a size of 10 give 3 pages and 0 records give 0 pages. It is read
  /// only after OnGetAsync has set TotalRecords and corrected PageSize.
  /// </summary>
  public int TotalPages =>

   (int)Math.Ceiling(

    (double)TotalRecords /

    PageSize);


public decimal TotalPurchase {get; set;}
public int TotalBills {get; set;}
public int TotalReceivedBills {get; set;}
public int TotalPendingBills {get; set;}
  /// <summary>
  /// Parsed from the "CompanyId" claim on each access; a missing or non-numeric claim yields 0.
  /// </summary>
  private long CompanyId =>

  long.TryParse(

 User.FindFirst("CompanyId")?.Value,

 out long companyId)

 ? companyId

 : 0;


  // ============================================================

  // PAGE LOAD

  // ============================================================

  public async Task OnGetAsync()

  {
   using

   var con =

 new SqlConnection(

  _config.GetConnectionString(
   "B2BDB"));

   // ============================================================

   // GET COMPANY TIMEZONE

   // ============================================================

   var timeZone =

 await con.ExecuteScalarAsync<string>(

 @"
SELECT TimeZoneId
FROM Companies
WHERE CompanyId = @CompanyId
",

 new

 {
  CompanyId

 });

   TimeZoneInfo companyTimeZone;

   try
   {
    companyTimeZone =

     TimeZoneInfo.FindSystemTimeZoneById(

      timeZone ?? "UTC");
   }
   catch
   {
    companyTimeZone =
     TimeZoneInfo.Utc;
   }

   DateTime? fromUtc =
    null;

   DateTime? toUtc =
    null;


   if(FromDate.HasValue)
   {
    // Unspecified kind has ConvertTimeToUtc read FromDate's midnight as company-local time.
    var localFrom =
 DateTime.SpecifyKind(

  FromDate.Value.Date,

  DateTimeKind.Unspecified);


    fromUtc =
     TimeZoneInfo
      .ConvertTimeToUtc(

       localFrom,

       companyTimeZone);
   }
   if(ToDate.HasValue)
   {
    // Midnight after ToDate, paired with < in the date condition, includes all of the ToDate day.
    var localTo =
     DateTime.SpecifyKind(

      ToDate.Value.Date
       .AddDays(1),

      DateTimeKind.Unspecified);


    toUtc =
     TimeZoneInfo
      .ConvertTimeToUtc(

       localTo,

       companyTimeZone);
   }


   // ========================================
   // VALIDATE PAGE NUMBER

   // ========================================

   if(PageNumber < 1)
   {
    PageNumber = 1;
   }

   // This correction runs before TotalPages is read, so the page count always divides by a
   // positive size.
   if(PageSize <= 0)
   {
    PageSize = 10;
   }



   // ========================================
   // SEARCH CONDITION

   // ========================================

   string searchCondition = "";

   // The same @SupplierSearch pattern, the trimmed text wrapped in %, is passed to every query,
   // but the SQL only references it when this fragment is added.
   if(!string.IsNullOrWhiteSpace(
 Supplier))
   {
    searchCondition =

@"
AND
(
       s.SupplierName LIKE @SupplierSearch
    OR poh.PONumber LIKE @SupplierSearch
)";
   }



   // ========================================
   // DATE CONDITION

   // ========================================

   string dateCondition = "";

   // Each side is added only when set, so an empty FromDate or ToDate leaves that end of the range
   // open.
   if(fromUtc.HasValue)
   {
    dateCondition +=

@"
AND poh.PODate >= @FromUtc
";
   }
   if(toUtc.HasValue)


   {
    dateCondition +=

@"
AND poh.PODate < @ToUtc
";
   }

   // ============================================================
   // STATUS FILTER
   // ============================================================

   string statusCondition = "";

   // Drafts are excluded from the count, the rows and the summary alike, so all three describe the
   // same set.
   statusCondition = @"
AND poh.Status <> 'DRAFT'
";


   // ========================================
   // COUNT QUERY

   // ========================================

   string countSql = $@"

SELECT COUNT(*)

FROM PurchaseOrderHeaders poh

LEFT JOIN Suppliers s
    ON poh.SupplierId = s.SupplierId

WHERE poh.CompanyId = @CompanyId

{statusCondition}

{searchCondition}

{dateCondition}

";



// Received bills are those in RECEIVED; pending bills are SUBMITTED, APPROVED or PARTIAL_RECEIVED.
// Other non-draft statuses such as CANCELLED count toward TotalBills and TotalPurchase but fall in
// neither bucket, so received plus pending can be less than TotalBills.
var purchaseSummarySql = $@"

SELECT

    COUNT(*) AS TotalBills,

    ISNULL(
        SUM(poh.GrandTotal),
        0
    ) AS TotalPurchase,

    ISNULL(
        SUM(
            CASE
                WHEN poh.Status = 'RECEIVED'
                    THEN 1
                ELSE 0
            END
        ),
        0
    ) AS TotalReceivedBills,

    ISNULL(
        SUM(
            CASE
                WHEN poh.Status IN
                (
                    'SUBMITTED',
                    'APPROVED',
                    'PARTIAL_RECEIVED'
                )
                    THEN 1
                ELSE 0
            END
        ),
        0
    ) AS TotalPendingBills,

    MAX(poh.Currency) AS Currency

FROM PurchaseOrderHeaders poh

LEFT JOIN Suppliers s
    ON poh.SupplierId = s.SupplierId

WHERE poh.CompanyId = @CompanyId

{statusCondition}

{searchCondition}

{dateCondition}
";

   var totalResult =

   await con.ExecuteScalarAsync<int>(

    countSql,

    new

    {
     CompanyId,

     SupplierSearch =
     "%" +
     Supplier?.Trim() +
     "%",

     FromUtc =
 fromUtc,

ToUtc =
 toUtc
    });


   TotalRecords =
    totalResult;



   // Clamps after counting: with 23 records and a size of 10, a requested page 5 becomes page 3.
   // With no records the page resets to 1, so the offset stays 0.
   if(TotalPages > 0 &&
 PageNumber > TotalPages)
   {
    PageNumber = TotalPages;
   }

   if(TotalPages == 0)
   {
    PageNumber = 1;
   }



   int offset =

    (PageNumber - 1)

    * PageSize;



   // ========================================
   // MAIN QUERY

   // ========================================

   string sql = $@"

SELECT

    poh.PurchaseOrderId,

    poh.PONumber AS BillNo,

    poh.PODate AS BillDate,

    ISNULL(
        s.SupplierName,
        'Unknown Supplier'
    ) AS SupplierName,

    poh.Currency,

    poh.GrandTotal AS TotalAmount,

    poh.Status,

    CASE
        WHEN poh.Status = 'RECEIVED'
            THEN 'Received'

        WHEN poh.Status = 'PARTIAL_RECEIVED'
            THEN 'Partial Received'

        WHEN poh.Status = 'CANCELLED'
            THEN 'Cancelled'

        WHEN poh.Status = 'APPROVED'
            THEN 'Approved'

        WHEN poh.Status = 'SUBMITTED'
            THEN 'Submitted'

        ELSE poh.Status
    END AS PurchaseStatus

FROM PurchaseOrderHeaders poh

LEFT JOIN Suppliers s
    ON poh.SupplierId = s.SupplierId

WHERE poh.CompanyId = @CompanyId

{statusCondition}

{searchCondition}

{dateCondition}

ORDER BY
    poh.PODate DESC,
    poh.PurchaseOrderId DESC

OFFSET @Offset ROWS

FETCH NEXT @PageSize ROWS ONLY;
";


   // Ties on PODate are ordered by PurchaseOrderId, which fixes the order that OFFSET and FETCH
   // page through. The LEFT JOIN keeps orders with no matching supplier, shown as 'Unknown
   // Supplier'.
   var result =

    await con.QueryAsync<PurchaseRow>(

     sql,

     new

     {
      CompanyId,

      SupplierSearch =
      "%" +
      Supplier?.Trim() +
      "%",

      FromUtc =
 fromUtc,

ToUtc =
 toUtc,


      Offset =
       offset,

      PageSize

     });



   PurchaseList =
    result.ToList();


   // ========================================
   // PURCHASE SUMMARY

   // ========================================

   var summary =

   await con.QueryFirstAsync<
    PurchaseSummary>(

    purchaseSummarySql,

    new

    {
     CompanyId,

     SupplierSearch =
     "%" +
     Supplier?.Trim() +
     "%",

     FromUtc =
 fromUtc,

ToUtc =
 toUtc
    });


   // The summary covers every filtered row, not just the current page. ISNULL around its SUMs
   // gives zeros on an empty result, and a NULL currency becomes an empty string.
   TotalBills =
    summary.TotalBills;

   TotalPurchase =
    summary.TotalPurchase;

   TotalReceivedBills =
    summary.TotalReceivedBills;

   TotalPendingBills =
    summary.TotalPendingBills;

   Currency =
    summary.Currency ?? "";


  }

  // ============================================================
  // CLEAR FILTER

  // ============================================================

  public IActionResult OnGetClear()

  {
   // Drops the search and date filters but keeps the current PageSize and returns to the first
   // page.
   return RedirectToPage(

    new

    {
     PageNumber = 1,

     PageSize
    });

  }
  // ==================================================

  // PURCHASE ROW

  // ==================================================

  public class PurchaseRow
  {
   /// <summary>
   /// Filled by column aliases in the row query: BillNo from PONumber, BillDate from PODate, and
   /// TotalAmount from GrandTotal.
   /// </summary>
   public long PurchaseOrderId {get; set;}


   public string BillNo {get;
    set;} = "";

   public DateTime BillDate {get;
    set;}


   public string SupplierName {get;
    set;} = "";


   public string Currency {get;
    set;} = "";


   public decimal TotalAmount {get;
    set;}


   public string Status {get;
    set;} = "";

   /// <summary>
   /// The display label comes from the row query's CASE, and statuses it does not list pass through
   /// unchanged; Status keeps the raw code.
   /// </summary>
   public string PurchaseStatus {get;
    set;} = "";
  }
  // ==================================================
  // PURCHASE SUMMARY
  // ==================================================

  public class PurchaseSummary
  {
   public int TotalBills {get; set;}

   public decimal TotalPurchase {get; set;}

   public int TotalReceivedBills {get; set;}

   public int TotalPendingBills {get; set;}

   public string Currency {get; set;} = "";
  }


 }
}
