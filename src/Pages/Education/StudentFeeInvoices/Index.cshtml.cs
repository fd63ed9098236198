/*
 * Lists a company's student fee lines as a filtered, paged table and serves each line's invoice as
 * a PDF. OnGetAsync reads the company from session, checks the fee-invoice view permission and
 * fills the period and class dropdowns. It then runs one SQL query that filters the lines, spreads
 * each invoice's payment over its fee lines, pages the rows and returns the filtered total on
 * every row. When the requested page is past the end, it queries again to find the count and moves
 * to the last page. OnGetDownload looks up a line's invoice and currency and passes them to
 * InvoicePdfService to build the file.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

using Dapper;

using TalriVan.Services;
namespace TalriVan.Pages.Education.StudentFeeInvoices;

/// <summary>
/// Razor page model whose query-bound filter and paging properties are passed to Dapper as
/// parameters, so their names must match the @ parameters in the SQL.
/// </summary>
public class IndexModel : PageModel
{
    private readonly IConfiguration _configuration;
    private readonly PermissionService _permissionService;
    private readonly InvoicePdfService _invoicePdfService;

    public IndexModel(
        IConfiguration configuration,
        PermissionService permissionService,InvoicePdfService invoicePdfService)
    {
        _configuration = configuration;
        _permissionService = permissionService;
        _invoicePdfService = invoicePdfService;
        
    }

    /// <summary>
    /// One-based page index from the query string; values below 1 are raised to 1 before the offset
    /// is computed, and values past the last page are pulled back to it.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int PageNumber { get; set; } = 1;

    /// <summary>
    /// Not bound, so every request uses 10 rows per page; it sets both the SQL FETCH size and the
    /// TotalPages divisor.
    /// </summary>
    public int PageSize { get; set; } = 10;
   

    /// <summary>
    /// Optional academic period filter; null leaves the list unfiltered by period, and it also
    /// selects which classes load into the class dropdown.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public long? BusinessPeriodId { get; set; }

    public List<SelectListItem> BusinessPeriods { get; set; } = new();


    [BindProperty(SupportsGet = true)]
    public long? ClassId { get; set; }

    public List<SelectListItem> Classes { get; set; } = new();


    /// <summary>
    /// Compared with the stored payment status of each fee line, not with the Status column the
    /// query computes; null or empty turns this filter off.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Status { get; set; }

    /// <summary>
    /// Matched anywhere in the full student name or the admission number; null or empty turns this
    /// filter off.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }


    public List<InvoiceVM> Invoices { get; set; } = new();

    public int TotalRecords { get; set; }

    /// <summary>
    /// Rounds up, so 25 records at 10 per page gives 3 pages; zero records gives 0 pages, which
    /// keeps the later clamp from setting PageNumber to 0.
    /// </summary>
    public int TotalPages
    {
        get
        {
            if (TotalRecords == 0)
                return 0;

            return (int)Math.Ceiling(
                TotalRecords /
                (double)PageSize);
        }
    }


    /// <summary>
    /// Sends users with no company in session to login and users without the view permission to the
    /// access-denied page before any data is loaded.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        var companyId =
            HttpContext.Session.GetInt32("CompanyId");

        if (companyId == null)
            return RedirectToPage("/Login");

        if (!await _permissionService
                .HasPermission(
                    HttpContext,
                    "FEE_INVOICE_VIEW"))
        {
            return RedirectToPage("/AccessDenied");
        }

        // Trimming turns a search of only spaces into an empty string, which the SQL treats as no
        // search.
        Search = Search?.Trim();
        await LoadDropdowns(companyId.Value);

        // Each handler opens its own connection from the B2BDB connection string, and the using
        // statement disposes it when the handler returns.
        string connectionString =
            _configuration.GetConnectionString(
                "B2BDB");

        using SqlConnection con =
            new(connectionString);

        string sql = @"

;WITH FeeLines AS
(
    SELECT

    sfi.StudentFeeInvoiceId,
    sfi.StudentId,
    sfi.BusinessPeriodId,
    sfi.InvoiceId,

    ih.InvoiceNumber AS InvoiceNo,
ih.Currency AS Currency,
    adm.AdmissionNo,

        CONCAT(
            adm.FirstName,
            ' ',
            ISNULL(adm.MiddleName + ' ', ''),
            ISNULL(adm.LastName, '')
        ) AS StudentName,

        c.ClassName,

        cat.CategoryName AS FeeCategory,

        sfi.Amount,
sfi.DueDate AS DueDate,

        sfi.PaymentStatus AS FeePaymentStatus,

        sfi.PaidAmount AS FeePaidAmount,

        sfi.BalanceAmount AS FeeBalanceAmount,

        /*
         * Total payment available for this invoice.
         *
         * If InvoiceId exists, use InvoiceHeader.PaidAmount.
         * Otherwise use the individual StudentFeeInvoices payment.
         */
        CASE
            WHEN sfi.InvoiceId IS NOT NULL
                THEN ISNULL(ih.PaidAmount, 0)
            ELSE
                ISNULL(sfi.PaidAmount, 0)
        END AS TotalPaid,

        /*
         * Order fee lines by highest amount first.
         */
        ROW_NUMBER() OVER
(
    PARTITION BY
        sfi.StudentId,
        sfi.BusinessPeriodId,
        sfi.InvoiceId
    ORDER BY
        sfi.Amount DESC,
        sfi.StudentFeeInvoiceId
) AS PaymentOrder

    FROM StudentFeeInvoices sfi

    INNER JOIN Students st
        ON st.StudentId = sfi.StudentId

    INNER JOIN Admissions adm
        ON adm.AdmissionId = st.AdmissionId

    INNER JOIN Classes c
        ON c.ClassId = st.ClassId

    INNER JOIN Categories cat
        ON cat.CategoryId = sfi.FeeCategoryId

LEFT JOIN InvoiceHeaders ih
    ON ih.InvoiceId = sfi.InvoiceId

LEFT JOIN FeeStructures fs
    ON fs.FeeStructureId = sfi.FeeStructureId
    AND fs.CompanyId = sfi.CompanyId

    WHERE sfi.CompanyId = @CompanyId

    AND
    (
        @BusinessPeriodId IS NULL
        OR sfi.BusinessPeriodId = @BusinessPeriodId
    )

    AND
    (
        @ClassId IS NULL
        OR st.ClassId = @ClassId
    )

    AND
    (
        @Search IS NULL
        OR @Search = ''

        OR CONCAT(
            adm.FirstName,
            ' ',
            ISNULL(adm.MiddleName + ' ', ''),
            ISNULL(adm.LastName, '')
        ) LIKE '%' + @Search + '%'

        OR adm.AdmissionNo LIKE '%' + @Search + '%'
    )
),

Allocated AS
(
    SELECT
        f.*,

        /*
         * Total amount of all higher-priority fee lines.
         */
        ISNULL
        (
            SUM(f.Amount) OVER
(
    PARTITION BY
        f.StudentId,
        f.BusinessPeriodId,
        f.InvoiceId,
        CASE WHEN f.InvoiceId IS NULL THEN f.StudentFeeInvoiceId END
    ORDER BY
        f.Amount DESC,
        f.StudentFeeInvoiceId
    ROWS BETWEEN UNBOUNDED PRECEDING
    AND 1 PRECEDING
),
            0
        ) AS PreviousFees

    FROM FeeLines f
)

SELECT

    StudentFeeInvoiceId,

    InvoiceId,

    InvoiceNo,

    AdmissionNo,

    StudentName,

    ClassName,

    FeeCategory,

    Amount,
Currency,
   DueDate,

    CASE
        WHEN TotalPaid <= PreviousFees
            THEN 0

        WHEN TotalPaid - PreviousFees >= Amount
            THEN Amount

        ELSE TotalPaid - PreviousFees
    END AS PaidAmount,

    Amount -
    (
        CASE
            WHEN TotalPaid <= PreviousFees
                THEN 0

            WHEN TotalPaid - PreviousFees >= Amount
                THEN Amount

            ELSE TotalPaid - PreviousFees
        END
    ) AS Balance,

    CASE

        WHEN
            (
                CASE
                    WHEN TotalPaid <= PreviousFees
                        THEN 0

                    WHEN TotalPaid - PreviousFees >= Amount
                        THEN Amount

                    ELSE TotalPaid - PreviousFees
                END
            ) >= Amount
            THEN 'Paid'

        WHEN
            (
                CASE
                    WHEN TotalPaid <= PreviousFees
                        THEN 0

                    WHEN TotalPaid - PreviousFees >= Amount
                        THEN Amount

                    ELSE TotalPaid - PreviousFees
                END
            ) > 0
            THEN 'Partially Paid'

        ELSE 'Unpaid'

    END AS Status,

    COUNT(*) OVER() AS TotalRecords

FROM Allocated

WHERE
(
    @Status IS NULL
    OR @Status = ''
    OR FeePaymentStatus = @Status
)

ORDER BY

   StudentName,

   InvoiceId,

   Amount DESC,

   StudentFeeInvoiceId

OFFSET @Offset ROWS

FETCH NEXT @PageSize ROWS ONLY;
";

        if (PageNumber < 1)
            PageNumber = 1;

        // Page 3 at 10 rows per page skips 20 rows.
        var offset =
            (PageNumber - 1) * PageSize;

        // Each row carries COUNT(*) OVER(), which counts the rows left after the status filter but
        // before OFFSET and FETCH, so the total arrives with the page and no separate count query
        // is needed.
        var result =
            await con.QueryAsync<InvoiceVM>(
                sql,
                new
                {
                    CompanyId =
                        companyId.Value,

                    BusinessPeriodId,
                    ClassId,

                    Status,

                    Search,

                    Offset =
                        offset,

                    PageSize
                });

        Invoices = result.ToList();

        // An empty page has no row to read the total from. A page past the end therefore queries
        // the first page just to get the count, while an empty page 1 means there are no records.
        if (Invoices.Any())
        {
            TotalRecords =
                Invoices.First().TotalRecords;
        }
        else if (PageNumber > 1)
        {
            var firstPage =
                await con.QueryAsync<InvoiceVM>(
                    sql,
                    new
                    {
                        CompanyId =
                            companyId.Value,

                        BusinessPeriodId,
                        ClassId,

                        Status,

                        Search,

                        Offset = 0,

                        PageSize
                    });

            TotalRecords =
                firstPage.Select(x => x.TotalRecords).FirstOrDefault();
        }
        else
        {
            TotalRecords = 0;
        }

        // Example: 25 records make 3 pages, so a request for page 5 finds no rows, gets 25 from
        // the first-page query, moves to page 3 and fetches its 5 rows from offset 20.
        if (TotalPages > 0 &&
            PageNumber > TotalPages)
        {
            PageNumber = TotalPages;

            offset =
                (PageNumber - 1) * PageSize;

            result =
                await con.QueryAsync<InvoiceVM>(
                    sql,
                    new
                    {
                        CompanyId =
                            companyId.Value,

                        BusinessPeriodId,
                        ClassId,

                        Status,

                        Search,

                        Offset =
                            offset,

                        PageSize
                    });

            Invoices = result.ToList();

            TotalRecords =
                Invoices.Any()
                    ? Invoices.First().TotalRecords
                    : 0;
        }

        return Page();
    }

    /// <summary>
    /// Returns the PDF for the invoice linked to one fee line. The lookup is limited to the session
    /// company, so an id belonging to another company returns NotFound.
    /// </summary>
    public async Task<IActionResult> OnGetDownload(long id)
{
    if (!await _permissionService
            .HasPermission(
                HttpContext,
                "FEE_INVOICE_VIEW"))
    {
        return RedirectToPage("/AccessDenied");
    }

    int? companyId =
        HttpContext.Session.GetInt32("CompanyId");

    if (companyId == null)
        return RedirectToPage("/Login");

    string connectionString =
        _configuration.GetConnectionString("B2BDB");

    using SqlConnection con =
        new(connectionString);

    // The untyped Dapper row is dynamic, so InvoiceId, InvoiceNumber and Currency are read by
    // column name and are null when the fee line has no invoice header.
    var invoice =
        await con.QueryFirstOrDefaultAsync(@"
SELECT TOP 1
    sfi.InvoiceId,
    ih.InvoiceNumber,
    ih.Currency
FROM StudentFeeInvoices sfi

LEFT JOIN InvoiceHeaders ih
    ON ih.InvoiceId = sfi.InvoiceId

WHERE sfi.StudentFeeInvoiceId = @StudentFeeInvoiceId
AND sfi.CompanyId = @CompanyId
",
            new
            {
                StudentFeeInvoiceId = id,
                CompanyId = companyId.Value
            });

    if (invoice == null)
        return NotFound();

    // A fee line without an invoice has nothing to print, so the user is sent back to the list
    // with an error message in TempData.
    if (invoice.InvoiceId == null)
    {
        TempData["Error"] =
            "ERP invoice has not been created for this fee.";

        return RedirectToPage();
    }

    // The currency comes from the invoice header first. When that is blank, the currency of the
    // company's country is looked up, and if both are blank the download stops with an error.
    string currency = invoice.Currency;

    if (string.IsNullOrWhiteSpace(currency))
    {
        currency =
            await con.ExecuteScalarAsync<string>(@"
SELECT TOP 1 C.CurrencyCode
FROM Companies CO
JOIN Countries CN
    ON CO.Country = CN.CountryCode
JOIN Currencies C
    ON CN.CountryCode = C.CountryCode
WHERE CO.CompanyId = @CompanyId
",
                new
                {
                    CompanyId = companyId.Value
                });
    }

    if (string.IsNullOrWhiteSpace(currency))
    {
        TempData["Error"] =
            "Company currency is not configured.";

        return RedirectToPage();
    }

    // The cast unboxes the dynamic InvoiceId, which the check above has already shown to be
    // non-null.
    var pdfBytes =
        await _invoicePdfService.GeneratePdf(
            (long)invoice.InvoiceId,
            companyId.Value,
            currency
        );

    return File(
        pdfBytes,
        "application/pdf",
        $"Invoice-{invoice.InvoiceNumber}.pdf"
    );
}
    /// <summary>
    /// Fills both dropdowns for the same company: active academic periods, newest start date first,
    /// and active classes of the selected BusinessPeriodId. With no period chosen, the class query
    /// compares against NULL, which matches no rows under standard SQL, so the class list stays
    /// empty.
    /// </summary>
    private async Task LoadDropdowns(long companyId)
    {
        string connectionString =
        _configuration.GetConnectionString(
            "B2BDB");

        using SqlConnection con =
            new(connectionString);

        // Ids are cast to text because SelectListItem.Value is a string.
        var bpList = await con.QueryAsync<SelectListItem>(@"

SELECT
CAST(BusinessPeriodId AS NVARCHAR(20)) Value,
PeriodName Text

FROM BusinessPeriods

WHERE CompanyId=@CompanyId
AND PeriodType='Academic'
AND Status='Active'

ORDER BY StartDate DESC",

            new
            {
                CompanyId =
                    companyId
            });

        BusinessPeriods =
            bpList.ToList();


        var classList = await con.QueryAsync<SelectListItem>(@"

SELECT
CAST(ClassId AS NVARCHAR(20)) Value,
ClassName Text

FROM Classes

WHERE CompanyId=@CompanyId
AND BusinessPeriodId=@BusinessPeriodId
AND Status='Active'

ORDER BY DisplayOrder,
ClassName",

            new
            {
                CompanyId =
                    companyId,
                BusinessPeriodId
            });
        Classes =
            classList.ToList();
    }

    /// <summary>
    /// One fee line row as shaped by the list query. Property names match the SQL column aliases so
    /// Dapper can map them, and TotalRecords repeats the filtered count on every row.
    /// </summary>
    public class InvoiceVM
    {
        public long StudentFeeInvoiceId { get; set; }

        public long? InvoiceId { get; set; }

        public string InvoiceNo { get; set; } = "-";

        public string AdmissionNo { get; set; } = "";

        public string StudentName { get; set; } = "";

        public string ClassName { get; set; } = "";

        public string FeeCategory { get; set; } = "";

        public decimal Amount { get; set; }

       public string Currency { get; set; }=string.Empty;

        /// <summary>
        /// PaidAmount and Balance are derived in SQL from the payment allocation, so Balance always
        /// equals Amount minus PaidAmount.
        /// </summary>
        public decimal PaidAmount { get; set; }

        public decimal Balance { get; set; }

        public DateTime? DueDate { get; set; }

        public string Status { get; set; } = "";

        public int TotalRecords { get; set; }
    }
}
