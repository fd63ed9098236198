/*
 * Records a stock-out (stock issue) for the company held in session. The GET handler fills the
 * dropdowns. Three JSON handlers return active students, the available quantity for a warehouse
 * and item, and the sites of a project. The POST handler validates the form and works out the
 * recipient: a project site for construction companies, otherwise a person type or a student. It
 * then runs one SQL transaction that locks the stock row, rechecks the quantity, takes an issue
 * number from a sequence, writes the header and line, decrements stock and logs an inventory
 * transaction. Every handler checks permission before reading the session, and IsConstruction must
 * be set before LoadDropdowns runs because it decides whether projects are loaded.
 */
using System.ComponentModel.DataAnnotations;
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Inventory.StockIssues
{
    /// <summary>
    /// Page model for the stock issue create page; every handler reads CompanyId from session and
    /// scopes every query to it.
    /// </summary>
    public class CreateModel : PageModel
    {
        /// <summary>
        /// Supplies the "B2BDB" connection string; each method opens its own SqlConnection from it.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Used only by HasStockIssuePermissionAsync.
        /// </summary>
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Warehouses and Items are reloaded on every GET and POST, so the page can be shown again
        /// after any validation failure.
        /// </summary>
        public List<SelectListItem> Warehouses { get; set; } = new();
        public List<SelectListItem> Items { get; set; } = new();
        /// <summary>
        /// Projects and ProjectSites stay empty unless the company is a construction company.
        /// </summary>
        public List<SelectListItem> Projects { get; set; }= new();
        public List<SelectListItem> ProjectSites { get; set; } = new();

        /// <summary>
        /// Defaults to today in UTC; OnGetAsync resets it, and the POST treats default(DateTime) as
        /// not supplied.
        /// </summary>
        [BindProperty]
public DateTime IssueDate { get; set; } = DateTime.UtcNow.Date;
        public CreateModel(
            IConfiguration config,
            PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Not bound from the form; recomputed on each GET and POST from Companies.BusinessType.
        /// </summary>
        public bool IsConstruction { get; private set; }

        [BindProperty]
        public long? ProjectId { get; set; }

        [BindProperty]
        public long? ProjectSiteId { get; set; }

        [BindProperty]
        [Required(ErrorMessage = "Warehouse is required.")]
        public long? WarehouseId { get; set; }

        /// <summary>
        /// For construction companies this is overwritten with "Project Site"; otherwise it is
        /// normalised to the casing of the allowed list, or left as posted when blank.
        /// </summary>
        [BindProperty]
        public string? IssuedToType { get; set; }

        /// <summary>
        /// Taken from the student or project site found in the database; cleared for non-student
        /// person types.
        /// </summary>
        [BindProperty]
        public long? IssuedToId { get; set; }

        /// <summary>
        /// Read only when IssuedToType is "Student"; cleared in every other case.
        /// </summary>
        [BindProperty]
        public long? StudentId { get; set; }

        /// <summary>
        /// Free text for non-student recipients; overwritten with the student name or "Project /
        /// Site" when those paths apply.
        /// </summary>
        [BindProperty]
        public string? IssuedToName { get; set; }

        [BindProperty]
        public string? RollNumber { get; set; }

        [BindProperty]
        [StringLength(100, ErrorMessage = "Reason cannot exceed 100 characters.")]
        public string? Reason { get; set; }

        [BindProperty]
        [StringLength(500, ErrorMessage = "Remarks cannot exceed 500 characters.")]
        public string? Remarks { get; set; }

        [BindProperty]
        [Required(ErrorMessage = "Item is required.")]
        public long? ItemId { get; set; }

        /// <summary>
        /// The range admits zero, but OnPostAsync rejects zero and values with more than two
        /// decimal places separately.
        /// </summary>
        [BindProperty]
       [Range(
typeof(decimal),
"0",
"999999.99",
ErrorMessage =
"Quantity must be between 0 and 999999.99.")]
        public decimal Quantity { get; set; }

        /// <summary>
        /// Stored on StockIssueLines.Remarks, while Remarks goes to the header row.
        /// </summary>
        [BindProperty]
        [StringLength(500, ErrorMessage = "Item Remarks cannot exceed 500 characters.")]
        public string? LineRemarks { get; set; }

        /// <summary>
        /// Checks run in a fixed order: permission first, then session, then IsConstruction, which
        /// LoadDropdowns reads to decide on projects.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            var canAccess =
                await HasStockIssuePermissionAsync();

            if (!canAccess)
            {
                return RedirectToPage(
                    "/AccessDenied");
            }

            var companyId =
                HttpContext.Session.GetInt32(
                    "CompanyId");

            if (!companyId.HasValue)
            {
                return RedirectToPage("/Login");
            }
            IsConstruction = await IsConstructionCompanyAsync(companyId.Value);
            IssueDate = DateTime.UtcNow.Date;
            await LoadDropdowns(
                companyId.Value);

            return Page();
        }
        /// <summary>
        /// JSON handler listing the company's active students, ordered by first name, last name and
        /// id; denied access returns 403 and a missing session returns 401. Each object carries
        /// both Id/StudentId and Name/StudentName, because the StudentLookup alias properties are
        /// public too.
        /// </summary>
        public async Task<IActionResult> OnGetStudentsAsync()
{
    var canAccess =
        await HasStockIssuePermissionAsync();

    if (!canAccess)
    {
        return new JsonResult(
            new
            {
                success = false,
                message = "Access denied."
            })
        {
            StatusCode = 403
        };
    }

    var companyId =
        HttpContext.Session.GetInt32(
            "CompanyId");

    if (!companyId.HasValue)
    {
        return new JsonResult(
            new
            {
                success = false,
                message = "Session expired."
            })
        {
            StatusCode = 401
        };
    }

    using var con =
        new SqlConnection(
            _config.GetConnectionString(
                "B2BDB"));

    // NULLIF turns an empty middle or last name into NULL, so no double space appears: FirstName
    // 'A', MiddleName '' and LastName 'B' give 'A B'. LTRIM/RTRIM removes the leading space left
    // when FirstName is null or empty.
    var students =
        await con.QueryAsync<StudentLookup>(
        @"
SELECT
    s.StudentId AS Id,

    LTRIM(RTRIM(
        ISNULL(a.FirstName, '') +

        CASE
            WHEN NULLIF(
                a.MiddleName,
                ''
            ) IS NOT NULL
            THEN
                ' ' + a.MiddleName
            ELSE
                ''
        END +

        CASE
            WHEN NULLIF(
                a.LastName,
                ''
            ) IS NOT NULL
            THEN
                ' ' + a.LastName
            ELSE
                ''
        END
    )) AS Name,

    ISNULL(
        s.RollNo,
        ''
    ) AS RollNo

FROM Students s

INNER JOIN Admissions a
    ON a.AdmissionId =
       s.AdmissionId

WHERE s.CompanyId =
      @CompanyId

  AND s.Status = 'Active'

ORDER BY
    a.FirstName,
    a.LastName,
    s.StudentId
",
        new
        {
            CompanyId =
            companyId.Value
        });

    return new JsonResult(
        students);
}
        /// <summary>
        /// JSON handler reporting the available quantity and unit for one warehouse and item. It
        /// takes no lock, so the figure is only advisory; OnPostAsync checks it again under a lock.
        /// </summary>
        public async Task<IActionResult>
OnGetAvailableStockAsync(
    long? warehouseId,
    long? itemId)
{
    var canAccess =
        await HasStockIssuePermissionAsync();

    if (!canAccess)
    {
        return new JsonResult(
            new
            {
                success = false,
                message = "Access denied."
            })
        {
            StatusCode = 403
        };
    }

    var companyId =
        HttpContext.Session.GetInt32(
            "CompanyId");

    if (!companyId.HasValue)
    {
        return new JsonResult(
            new
            {
                success = false,
                message = "Session expired."
            })
        {
            StatusCode = 401
        };
    }

    // A missing id gets the same "not found" shape as a missing stock row, so the caller sees one
    // response format.
    if (!warehouseId.HasValue ||
        !itemId.HasValue)
    {
        return new JsonResult(
            new
            {
                exists = false,
                availableQty = 0,
                unit = ""
            });
    }

    using var con =
        new SqlConnection(
            _config.GetConnectionString(
                "B2BDB"));

    // Matches only an active stock row whose item is active, not deleted and belongs to the same
    // company.
    var stock =
        await con.QueryFirstOrDefaultAsync<
            AvailableStockInfo>(
        @"
SELECT
    S.AvailableQty,

    ISNULL(
        I.UnitOfMeasure,
        ''
    ) AS Unit

FROM InventoryStocks S

INNER JOIN Items I
    ON I.ItemId =
       S.ItemId

WHERE S.CompanyId =
      @CompanyId

  AND S.WarehouseId =
      @WarehouseId

  AND S.ItemId =
      @ItemId

  AND S.IsActive = 1

  AND I.CompanyId =
      @CompanyId

  AND I.IsActive = 1

  AND I.IsDeleted = 0
",
        new
        {
            CompanyId = companyId.Value,
            WarehouseId = warehouseId.Value,
            ItemId = itemId.Value
        });

    if (stock == null)
    {
        return new JsonResult(
            new
            {
                exists = false,
                availableQty = 0,
                unit = ""
            });
    }

    return new JsonResult(
        new
        {
            exists = true,
            availableQty = stock.AvailableQty,
            unit = stock.Unit
        });
}
        /// <summary>
        /// JSON handler returning {id, text} pairs for a project's undeleted sites, sorted by
        /// SiteName; without a projectId it returns an empty array.
        /// </summary>
        public async Task<IActionResult>
OnGetProjectSitesAsync(
    long? projectId)
{
    var canAccess =
        await HasStockIssuePermissionAsync();

    if (!canAccess)
    {
        return new JsonResult(
            new
            {
                success = false,
                message = "Access denied."
            })
        {
            StatusCode = 403
        };
    }

    var companyId =
        HttpContext.Session.GetInt32(
            "CompanyId");

    if (!companyId.HasValue)
    {
        return new JsonResult(
            new
            {
                success = false,
                message = "Session expired."
            })
        {
            StatusCode = 401
        };
    }

    if (!projectId.HasValue)
    {
        return new JsonResult(
            new List<object>());
    }

    using var con =
        new SqlConnection(
            _config.GetConnectionString(
                "B2BDB"));

    // Untyped query, so x.Id, x.SiteCode and x.SiteName are resolved at runtime from the column
    // names. For example, SiteCode 'S1' and SiteName 'North' give "S1 - North", and a blank code
    // gives "North".
    var sites =
        await con.QueryAsync(
        @"
SELECT
    ProjectSiteId AS Id,
    SiteCode,
    SiteName
FROM dbo.ProjectSites
WHERE CompanyId = @CompanyId
  AND ProjectId = @ProjectId
  AND ISNULL(IsDeleted, 0) = 0
ORDER BY SiteName;
",
        new
        {
            CompanyId = companyId.Value,
            ProjectId = projectId.Value
        });

    return new JsonResult(
        sites.Select(x => new
        {
            id = x.Id,

            text =
                string.IsNullOrWhiteSpace(x.SiteCode)
                    ? x.SiteName
                    : x.SiteCode + " - " + x.SiteName
        }));
}
       /// <summary>
       /// Reloads dropdowns first, then validates the quantity, opens a transaction, resolves the
       /// recipient, verifies the warehouse and item, locks and checks stock, and writes header,
       /// line, stock update and transaction log before committing. Any exception rolls back and
       /// shows its message.
       /// </summary>
       public async Task<IActionResult> OnPostAsync()
{
    var canAccess =
        await HasStockIssuePermissionAsync();

    if (!canAccess)
    {
        return RedirectToPage(
            "/AccessDenied");
    }

    var companyId =
        HttpContext.Session.GetInt32(
            "CompanyId");

    var userId =
        HttpContext.Session.GetInt32(
            "UserId");

    if (!companyId.HasValue ||
        !userId.HasValue)
    {
        return RedirectToPage(
            "/Login");
    }

    // Done before any validation so that every early return Page() below still has populated lists
    // and the correct form mode.
    IsConstruction =
        await IsConstructionCompanyAsync(
            companyId.Value);

    await LoadDropdowns(
        companyId.Value);

    if (!ModelState.IsValid)
    {
        return Page();
    }

    // Zero passes the Range attribute, so it is rejected here.
    if (Quantity <= 0)
    {
        ModelState.AddModelError(
            nameof(Quantity),
            "Quantity must be greater than zero.");

        return Page();
    }

    if (Quantity > 999999.99M)
    {
        ModelState.AddModelError(
            nameof(Quantity),
            "Quantity cannot exceed 999999.99.");

        return Page();
    }

    // Rejects more than two decimal places: 1.005 rounds to 1.00, which differs from the input, so
    // it fails, while 1.5 passes.
    if (decimal.Round(Quantity, 2) != Quantity)
    {
        ModelState.AddModelError(
            nameof(Quantity),
            "Quantity can have a maximum of 2 decimal places.");

        return Page();
    }

    using var con =
        new SqlConnection(
            _config.GetConnectionString(
                "B2BDB"));

    // BeginTransaction requires an open connection, and every later command passes this
    // transaction so that all writes commit or roll back together.
    await con.OpenAsync();

    using var transaction =
        con.BeginTransaction();

    try
    {
        if (IsConstruction)
        {
            // Early returns here leave the transaction uncommitted, and disposing it at method
            // exit rolls it back.
            if (!ProjectId.HasValue)
{
    ModelState.AddModelError(
        nameof(ProjectId),
        "Please select a project.");

    return Page();
}

if (!ProjectSiteId.HasValue)
{
    ModelState.AddModelError(
        nameof(ProjectSiteId),
        "Please select a project site.");

    return Page();
}

// Construction issues always go to a project site, whatever type was posted.
IssuedToType =
    "Project Site";

// Confirms that the project and site both belong to the company, are linked to each other and are
// not deleted; a site from another project yields no row.
var target =
    await con.QueryFirstOrDefaultAsync<
        ConstructionTarget>(
    @"
SELECT
    P.ProjectId,
    P.ProjectName,
    P.ProjectCode,

    PS.ProjectSiteId,
    PS.SiteName,
    PS.SiteCode

FROM Projects P

INNER JOIN ProjectSites PS
    ON PS.ProjectId = P.ProjectId

WHERE P.CompanyId = @CompanyId

  AND PS.CompanyId = @CompanyId

  AND P.ProjectId = @ProjectId

  AND PS.ProjectSiteId = @ProjectSiteId

  AND ISNULL(P.IsDeleted, 0) = 0

  AND ISNULL(PS.IsDeleted, 0) = 0
",
    new
    {
        CompanyId = companyId.Value,
        ProjectId,
        ProjectSiteId
    },
    transaction);

if (target == null)
{
    ModelState.AddModelError(
        "",
        "Invalid Project or Project Site.");

    transaction.Rollback();

    return Page();
}

IssuedToId =
    target.ProjectSiteId;

// For example, ProjectName 'P1' and SiteName 'S2' give "P1 / S2".
IssuedToName =
    $"{target.ProjectName} / {target.SiteName}";

// Clears student fields so that posted student values are not saved with a project site issue.
StudentId = null;
RollNumber = null;
        }
        else
        {
            // A blank type is accepted and stays as posted. Otherwise it must match the list
            // ignoring case, and the stored value takes the list's casing, so "staff" becomes
            // "Staff".
            if (!string.IsNullOrWhiteSpace(
                    IssuedToType))
            {
                var allowedPersonTypes =
                    new[]
                    {
                        "Student",
                        "Staff",
                        "Department",
                        "Other"
                    };

                var validPersonType =
                    allowedPersonTypes
                        .FirstOrDefault(x =>
                            x.Equals(
                                IssuedToType,
                                StringComparison.OrdinalIgnoreCase));

                if (validPersonType == null)
                {
                    ModelState.AddModelError(
                        nameof(IssuedToType),
                        "Invalid Issued To type.");

                    return Page();
                }

                IssuedToType =
                    validPersonType;
            }

            if (string.Equals(
                    IssuedToType,
                    "Student",
                    StringComparison.OrdinalIgnoreCase))
            {
                if (!StudentId.HasValue)
                {
                    ModelState.AddModelError(
                        nameof(StudentId),
                        "Please select a student.");

                    return Page();
                }

                // Runs on its own connection, outside the transaction, and returns null for
                // inactive students or those of another company.
                var student =
                    await GetStudentAsync(
                        companyId.Value,
                        StudentId.Value);

                if (student == null)
                {
                    ModelState.AddModelError(
                        nameof(StudentId),
                        "Invalid or inactive student.");

                    return Page();
                }

                IssuedToId =
                    student.StudentId;

                IssuedToName =
                    student.StudentName;

                // Roll number comes from the database, replacing any posted value.
                RollNumber =
                    student.RollNo;
            }
            else
            {
                // Non-student recipients keep the posted IssuedToName as free text but lose any
                // posted ids.
                StudentId = null;

                IssuedToId = null;

                RollNumber = null;
            }
        }

        if (IssueDate == default)
        {
            IssueDate = DateTime.UtcNow.Date;
        }

        // Counts the active warehouses with this id in the company; zero means the posted id is
        // invalid.
        var warehouseExists =
            await con.ExecuteScalarAsync<int>(
            @"
SELECT COUNT(*)

FROM Warehouses

WHERE WarehouseId =
      @WarehouseId

  AND CompanyId =
      @CompanyId

  AND IsActive = 1
",
            new
            {
                WarehouseId,
                CompanyId = companyId.Value
            },
            transaction);

        if (warehouseExists == 0)
        {
            ModelState.AddModelError(
                nameof(WarehouseId),
                "Invalid or inactive warehouse.");

            transaction.Rollback();

            return Page();
        }

        // CostPrice read here later prices the inventory transaction, and ItemName and
        // UnitOfMeasure go into the success message.
        var item =
            await con.QueryFirstOrDefaultAsync<
                ItemInfo>(
            @"
SELECT
    ItemId,
    ItemName,
    SKU,
    UnitOfMeasure,
    CostPrice

FROM Items

WHERE ItemId =
      @ItemId

  AND CompanyId =
      @CompanyId

  AND IsActive = 1

  AND IsDeleted = 0
",
            new
            {
                ItemId,
                CompanyId = companyId.Value
            },
            transaction);

        if (item == null)
        {
            ModelState.AddModelError(
                nameof(ItemId),
                "Invalid or inactive item.");

            transaction.Rollback();

            return Page();
        }

        // UPDLOCK with HOLDLOCK keeps the row locked until commit or rollback, so concurrent
        // issues of the same item from the same warehouse wait in turn and the quantity check
        // below stays valid until the update.
        var stock =
            await con.QueryFirstOrDefaultAsync<
                StockInfo>(
            @"
SELECT
    InventoryStockId,
    AvailableQty,
    ReservedQty

FROM InventoryStocks WITH
    (UPDLOCK, HOLDLOCK)

WHERE CompanyId =
      @CompanyId

  AND WarehouseId =
      @WarehouseId

  AND ItemId =
      @ItemId

  AND IsActive = 1
",
            new
            {
                CompanyId = companyId.Value,
                WarehouseId,
                ItemId
            },
            transaction);

        if (stock == null)
        {
            ModelState.AddModelError(
                "",
                "No stock record exists for the selected item and warehouse.");

            transaction.Rollback();

            return Page();
        }

        // Example: AvailableQty 10 and Quantity 12 fail with "Available quantity: 10.000".
        if (stock.AvailableQty < Quantity)
        {
            ModelState.AddModelError(
                nameof(Quantity),
                $"Insufficient stock. " +
                $"Available quantity: {stock.AvailableQty:N3}");

            transaction.Rollback();

            return Page();
        }

        // Pads the next sequence value to eight digits behind the prefix, so 42 becomes
        // 'SO-00000042'. Because it is drawn inside the transaction, the number is taken before
        // the insert happens.
        var issueNumber =
            await con.ExecuteScalarAsync<string>(
            @"
SELECT
    'SO-' +
    RIGHT(
        '00000000' +
        CAST(
            NEXT VALUE FOR
            dbo.Seq_StockIssueNumber
            AS VARCHAR(8)
        ),
        8
    )
",
            transaction: transaction);

        // Inserts the header as already 'POSTED' and reads the new StockIssueId back through
        // OUTPUT INSERTED for the line and log rows.
        var stockIssueId =
            await con.ExecuteScalarAsync<long>(
            @"
INSERT INTO StockIssueHeaders
(
    CompanyId,
    IssueNumber,
    IssueDate,
    WarehouseId,
    IssuedToType,
    IssuedToId,
    IssuedToName,
    Reason,
    Remarks,
    Status,
    CreatedBy,
    CreatedAt
)

OUTPUT
    INSERTED.StockIssueId

VALUES
(
    @CompanyId,
    @IssueNumber,
    @IssueDate,
    @WarehouseId,
    @IssuedToType,
    @IssuedToId,
    @IssuedToName,
    @Reason,
    @Remarks,
    'POSTED',
    @CreatedBy,
    SYSUTCDATETIME()
)
",
            new
            {
                CompanyId = companyId.Value,
                IssueNumber = issueNumber,
                IssueDate = IssueDate.Date,
                WarehouseId,
                IssuedToType,
                IssuedToId,
                IssuedToName,
                Reason,
                Remarks,
                CreatedBy = userId.Value
            },
            transaction);

        await con.ExecuteAsync(
            @"
INSERT INTO StockIssueLines
(
    StockIssueId,
    ItemId,
    Quantity,
    Remarks,
    CreatedAt
)

VALUES
(
    @StockIssueId,
    @ItemId,
    @Quantity,
    @Remarks,
    SYSUTCDATETIME()
)
",
            new
            {
                StockIssueId = stockIssueId,
                ItemId,
                Quantity,
                Remarks = LineRemarks
            },
            transaction);

        // The AvailableQty >= @Quantity condition is a second guard beside the locked check. If it
        // matches no row, updatedRows is 0 and the exception below sends control to the catch,
        // which rolls everything back.
        var updatedRows =
            await con.ExecuteAsync(
            @"
UPDATE InventoryStocks

SET
    AvailableQty =
        AvailableQty - @Quantity,

    UpdatedAt =
        SYSUTCDATETIME()

WHERE InventoryStockId =
      @InventoryStockId

  AND CompanyId =
      @CompanyId

  AND AvailableQty >=
      @Quantity
",
            new
            {
                InventoryStockId =
                    stock.InventoryStockId,

                CompanyId =
                    companyId.Value,

                Quantity
            },
            transaction);

        if (updatedRows != 1)
        {
            throw new Exception(
                "Stock could not be updated. Please try again.");
        }

        // Values the issue at cost: Quantity 2.5 × CostPrice 12.345 = 30.8625, rounded to 30.86.
        var amount =
            Math.Round(
                Quantity * item.CostPrice,
                2);

        // Logs the movement with a positive Quantity; the direction is carried by TransactionType
        // 'STOCK_OUT', and ReferenceId links to the issue header.
        await con.ExecuteAsync(
            @"
INSERT INTO InventoryTransactions
(
    ItemId,
    WarehouseId,
    TransactionType,
    Quantity,
    ReferenceType,
    ReferenceId,
    CreatedAt,
    Amount
)

VALUES
(
    @ItemId,
    @WarehouseId,
    'STOCK_OUT',
    @Quantity,
    'STOCK_ISSUE',
    @StockIssueId,
    SYSUTCDATETIME(),
    @Amount
)
",
            new
            {
                ItemId,
                WarehouseId,
                Quantity,
                StockIssueId = stockIssueId,
                Amount = amount
            },
            transaction);

        // Commits before setting TempData, so the success message is shown only after the data is
        // saved.
        transaction.Commit();

        // Example: "Issue No: SO-00000042. Widget: 3.000 pcs", with the quantity always formatted
        // to three decimals.
        TempData["Success"] =
            $"Stock Out completed successfully. " +
            $"Issue No: {issueNumber}. " +
            $"{item.ItemName}: {Quantity:N3} {item.UnitOfMeasure}";

        return RedirectToPage(
            "/Inventory/StockIssues/Index");
    }
    catch (Exception ex)
    {
        try
        {
            transaction.Rollback();
        }
        catch
        {
            // ignore rollback failure
        }

        TempData["Error"] =
            ex.Message;

        return Page();
    }
}

        /// <summary>
        /// Looks up one active student of the company and builds the full name exactly as
        /// OnGetStudentsAsync does, but aliases the columns StudentId and StudentName, which map
        /// onto the same backing fields.
        /// </summary>
        private async Task<StudentLookup?> GetStudentAsync(
            long companyId,
            long studentId)
        {
            using var con =
                new SqlConnection(
                    _config.GetConnectionString(
                        "B2BDB"));

            return await con.QueryFirstOrDefaultAsync<
                StudentLookup
            >(
                @"
SELECT
    s.StudentId,

    LTRIM(RTRIM(
        ISNULL(a.FirstName, '') +

        CASE
            WHEN NULLIF(
                a.MiddleName,
                ''
            ) IS NOT NULL
            THEN
                ' ' + a.MiddleName
            ELSE
                ''
        END +

        CASE
            WHEN NULLIF(
                a.LastName,
                ''
            ) IS NOT NULL
            THEN
                ' ' + a.LastName
            ELSE
                ''
        END
    )) AS StudentName,

    ISNULL(
        s.RollNo,
        ''
    ) AS RollNo

FROM Students s

INNER JOIN Admissions a
    ON a.AdmissionId =
       s.AdmissionId

WHERE s.StudentId =
      @StudentId

  AND s.CompanyId =
      @CompanyId

  AND s.Status =
      'Active'
",
                new
                {
                    StudentId = studentId,
                    CompanyId = companyId
                });
        }

        /// <summary>
        /// Reads the company's BusinessType and compares it to "CONSTRUCTION" ignoring case; a
        /// missing company or a NULL type gives false.
        /// </summary>
        private async Task<bool> IsConstructionCompanyAsync(
    int companyId)
{
    using var con =
        new SqlConnection(
            _config.GetConnectionString(
                "B2BDB"));

    var businessType =
        await con.ExecuteScalarAsync<string>(
        @"
SELECT TOP 1
    BusinessType
FROM dbo.Companies
WHERE CompanyId = @CompanyId
",
        new
        {
            CompanyId = companyId
        });

    return string.Equals(
        businessType,
        "CONSTRUCTION",
        StringComparison.OrdinalIgnoreCase);
}

        /// <summary>
        /// Fills the dropdown lists. Construction companies also get projects, and, once a
        /// ProjectId has been posted, that project's sites.
        /// </summary>
        private async Task LoadDropdowns(
            long companyId)
        {
            using var con =
                new SqlConnection(
                    _config.GetConnectionString(
                        "B2BDB"));

            // Warehouse text is "Code - Name", or whichever part is non-empty. The default
            // warehouse is listed first, then the rest by name.
            var warehouses =
                await con.QueryAsync<SelectListItem>(
                @"
SELECT
    CAST(
        WarehouseId
        AS NVARCHAR(20)
    ) AS Value,

    CASE

        WHEN WarehouseCode IS NULL
             OR WarehouseCode = ''

        THEN WarehouseName


        WHEN WarehouseName IS NULL
             OR WarehouseName = ''

        THEN WarehouseCode


        ELSE
            WarehouseCode +
            ' - ' +
            WarehouseName

    END AS Text

FROM Warehouses

WHERE CompanyId =
      @CompanyId

  AND IsActive = 1

ORDER BY
    IsDefault DESC,
    WarehouseName
",
                new
                {
                    CompanyId = companyId
                });

            Warehouses =
                warehouses.ToList();

            // Item text is "SKU - Name", or only the name when the SKU is empty; only active,
            // undeleted items are listed.
            var items =
                await con.QueryAsync<SelectListItem>(
                @"
SELECT
    CAST(
        ItemId
        AS NVARCHAR(20)
    ) AS Value,

    CASE

        WHEN SKU IS NULL
             OR SKU = ''

        THEN ItemName


        ELSE
            SKU +
            ' - ' +
            ItemName

    END AS Text

FROM Items

WHERE CompanyId =
      @CompanyId

  AND IsActive = 1

  AND IsDeleted = 0

ORDER BY
    ItemName
",
                new
                {
                    CompanyId = companyId
                });

            Items =
                items.ToList();


                // Lists only undeleted projects whose trimmed, upper-cased Status is ACTIVE or IN
                // PROGRESS, newest id first.
                if (IsConstruction)
{
    var projects =
        await con.QueryAsync<SelectListItem>(
        @"
SELECT
    CAST(ProjectId AS NVARCHAR(20)) AS Value,

    ProjectCode +
    ' - ' +
    ProjectName AS Text

FROM Projects

WHERE CompanyId = @CompanyId

  AND ISNULL(IsDeleted, 0) = 0
  AND
  (
        UPPER(LTRIM(RTRIM(Status))) = 'ACTIVE'
        OR
        UPPER(LTRIM(RTRIM(Status))) = 'IN PROGRESS'
  )

ORDER BY
    ProjectId DESC
",
        new
        {
            CompanyId = companyId
        });

    Projects =
        projects.ToList();

    // Reset first, so the list is empty whenever no project is bound; on a first GET ProjectId is
    // null, and the sites come from OnGetProjectSitesAsync.
    ProjectSites =
        new List<SelectListItem>();

    if (ProjectId.HasValue)
    {
        var sites =
            await con.QueryAsync<SelectListItem>(
            @"
SELECT
    CAST(ProjectSiteId AS NVARCHAR(20)) AS Value,

    CASE
        WHEN SiteCode IS NULL
             OR SiteCode = ''
        THEN SiteName

        WHEN SiteName IS NULL
             OR SiteName = ''
        THEN SiteCode

        ELSE
            SiteCode + ' - ' + SiteName
    END AS Text

FROM ProjectSites

WHERE CompanyId = @CompanyId

  AND ProjectId = @ProjectId

  AND ISNULL(IsDeleted, 0) = 0

ORDER BY
    SiteName
",
            new
            {
                CompanyId = companyId,
                ProjectId = ProjectId.Value
            });

        ProjectSites =
            sites.ToList();
    }
}
        }

        /// <summary>
        /// Either permission grants access to every handler; the construction permission is queried
        /// only when the general stock-out permission is missing.
        /// </summary>
        private async Task<bool> HasStockIssuePermissionAsync()
        {
            var canStockOut =
                await _permissionService.HasPermission(
                    HttpContext,
                    "INVENTORY_STOCK_OUT");

            if (canStockOut)
            {
                return true;
            }

            return
                await _permissionService.HasPermission(
                    HttpContext,
                    "CONSTRUCTION_STOCK_OUT");
        }
        /// <summary>
        /// Holds the joined project and site row that OnPostAsync uses to fill IssuedToId and
        /// IssuedToName.
        /// </summary>
        private class ConstructionTarget
{
    public long ProjectId { get; set; }

    public string ProjectName { get; set; } = "";

    public string ProjectCode { get; set; } = "";

    public long ProjectSiteId { get; set; }

    public string SiteName { get; set; } = "";

    public string SiteCode { get; set; } = "";
}
        /// <summary>
        /// The stock row read under lock in OnPostAsync; InventoryStockId targets the later UPDATE.
        /// </summary>
        private class StockInfo
        {
            public long InventoryStockId
            {
                get;
                set;
            }

            public decimal AvailableQty
            {
                get;
                set;
            }

            public decimal ReservedQty
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Shape read by OnGetAvailableStockAsync; Unit falls back to an empty string in the SQL.
        /// </summary>
        private class AvailableStockInfo
        {
            public decimal AvailableQty
            {
                get;
                set;
            }

            public string Unit
            {
                get;
                set;
            } = "";
        }

        /// <summary>
        /// Item row read inside the transaction to confirm the item and to price and describe the
        /// issue.
        /// </summary>
        private class ItemInfo
        {
            public long ItemId
            {
                get;
                set;
            }

            public string ItemName
            {
                get;
                set;
            } = "";

            public string? SKU
            {
                get;
                set;
            }

            public string UnitOfMeasure
            {
                get;
                set;
            } = "";

            public decimal CostPrice
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Shared by both student queries. The StudentId and StudentName aliases write through to
        /// Id and Name, so Dapper can fill either column naming and callers read the same values.
        /// </summary>
        private class StudentLookup
        {
            public long Id
            {
                get;
                set;
            }

            public long StudentId
            {
                get => Id;
                set => Id = value;
            }

            public string Name
            {
                get;
                set;
            } = "";

            public string StudentName
            {
                get => Name;
                set => Name = value;
            }

            public string? RollNo
            {
                get;
                set;
            }
        }
    }
}
