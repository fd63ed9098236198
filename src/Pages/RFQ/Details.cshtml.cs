/*
 * Serves the details page for one RFQ, always scoped to the company ID taken from the signed-in
 * user's claims. The GET handler loads the header, lines, items that can still be added and
 * attachments. The post handlers edit the delivery date and remarks and upload files, add or
 * remove lines, and delete attachments; further handlers download or email a PDF. Every handler
 * first checks a permission through PermissionService, opens its own SqlConnection, and, before
 * writing, confirms that the RFQ row belongs to that company. On a validation failure a post
 * handler calls OnGet to refill the display properties and returns Page so the errors render; on
 * success it redirects.
 */
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.ComponentModel.DataAnnotations;

namespace TalriVan.Pages.RFQ
{
    /// <summary>
    /// Public properties feed the Razor view; only the ones marked BindProperty are filled from
    /// posted forms, and OnGet sets the rest.
    /// </summary>
    public class DetailsModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly PermissionService _permissionService;
        public string RFQNumber { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Status { get; set; } = "";

        /// <summary>
        /// Active company items that are not yet lines on this RFQ, as loaded by OnGet.
        /// </summary>
        public List<ItemVM> Items { get; set; } = new();
        /// <summary>
        /// Current lines in LineNumber order, each joined to its item's name, description, SKU and
        /// unit.
        /// </summary>
        public List<RFQLineVM> RFQLines { get; set; } = new();
        public List<AttachmentVM> Attachments { get; set; } = new();

        public string CreatedBy { get; set; } = "";

        public DetailsModel(IConfiguration config, PermissionService permissionService)
        {
            _config = config;
            _permissionService = permissionService;
        }
        
        public long RFQId { get; set; }
        /// <summary>
        /// After OnGet this holds the RFQ date converted to the session time zone; OnPostUpdate
        /// briefly holds the stored value here for validation.
        /// </summary>
        public DateTime RFQDate { get; set; }

        /// <summary>
        /// Bound on post, but OnGet overwrites it with the stored date, so a page re-rendered after
        /// a validation error shows the saved value.
        /// </summary>
        [BindProperty]
        public DateTime? ExpectedDeliveryDate { get; set; }

        [BindProperty]
        [StringLength(500, ErrorMessage = "Remarks cannot exceed 500 characters.")]
        public string? Remarks { get; set; }

        /// <summary>
        /// Optional files posted with the update form; each one is checked for its extension and
        /// for a limit of 10 MB.
        /// </summary>
        [BindProperty]
        public List<IFormFile>? UploadFiles { get; set; }

        /// <summary>
        /// True only for the OPEN and DRAFT statuses, the same pair that OnPostUpdate checks on the
        /// server; the comparison is case-sensitive.
        /// </summary>
        public bool IsEditable =>
            Status == "OPEN" || Status == "DRAFT";

        public DateTime CreatedAt { get; set; }

        public string? UpdatedBy { get; set; }

        public DateTime? UpdatedAt { get; set; }
        /// <summary>
        /// ItemId and Quantity are bound for OnPostAddItem only.
        /// </summary>
        [BindProperty]
        public long ItemId { get; set; }


        [BindProperty]
        public decimal Quantity { get; set; }
        
        /// <summary>
        /// Read from the B2BDB connection string on every access.
        /// </summary>
        private string ConnectionString =>
_config.GetConnectionString("B2BDB")!;

        /// <summary>
        /// Parsed from the CompanyId claim on each access; a missing claim throws
        /// NullReferenceException and a non-numeric value throws FormatException. Every query
        /// filters on it.
        /// </summary>
        private long CompanyId =>
            long.Parse(User.FindFirst("CompanyId")!.Value);

        /// <summary>
        /// Taken from the standard name-identifier claim and written as UpdatedBy and
        /// UploadedByUserId.
        /// </summary>
        private long UserId =>
            long.Parse(User.FindFirst(
    "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier"
)!.Value);

        /// <summary>
        /// The post handlers also call this to repopulate the page, and they discard its return
        /// value, so there only its property assignments matter.
        /// </summary>
        public async Task<IActionResult> OnGet(long id)
        {
            var hasView = await _permissionService.HasPermission(HttpContext, "RFQ_VIEW");
            if (!hasView)
            {
                return RedirectToPage("/AccessDenied");
            }

            // A value of 0 is what binding leaves when no id came with the request.
            if (id == 0)
                return RedirectToPage("/RFQ/Index");

            RFQId = id;

            // Dapper opens the closed connection for each query and closes it after; await using
            // disposes it when the method ends.
            await using var con =
                new SqlConnection(ConnectionString);

            // LEFT JOINs leave CreatedBy or UpdatedBy null when no user matches, while the inner
            // join to Customers means an RFQ with no matching customer returns no row.
            var rfq =
                await con.QueryFirstOrDefaultAsync<RFQHeaderVM>(
            @"

SELECT
r.RFQNumber,
r.RFQDate,
r.ExpectedDeliveryDate,
r.Remarks,
r.Status,
c.CustomerName,
u1.FullName AS CreatedBy,
r.CreatedAt,
u2.FullName AS UpdatedBy,
r.UpdatedAt

FROM RFQ r
JOIN Customers c ON r.CustomerId = c.CustomerId
LEFT JOIN Users u1 ON r.CreatedBy = u1.UserId
LEFT JOIN Users u2 ON r.UpdatedBy = u2.UserId

WHERE r.RFQId = @id
AND r.CompanyId = @CompanyId

",
            new
            {
                id,
                CompanyId
            });

            // The row is null both for an unknown id and for an RFQ that belongs to another
            // company.
            if (rfq == null)
                return RedirectToPage("/RFQ/Index");

            RFQNumber = rfq.RFQNumber;
            
            // Falls back to UTC when the session has no zone; an unknown id makes
            // FindSystemTimeZoneById throw TimeZoneNotFoundException.
            var tz = TimeZoneInfo.FindSystemTimeZoneById(HttpContext.Session.GetString("TimeZoneId") ?? "UTC");

            // SpecifyKind marks the database value as UTC so ConvertTimeFromUtc accepts it; for
            // example, 22:30 stored with a UTC+2 zone shows as 00:30 on the next day.
            RFQDate = TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(rfq.RFQDate, DateTimeKind.Utc),
                tz
            );

            // Unlike the timestamps, this is not converted; only the time part is dropped.
            ExpectedDeliveryDate = rfq.ExpectedDeliveryDate?.Date;
            Remarks = rfq.Remarks;
            CustomerName = rfq.CustomerName;
            Status = rfq.Status;
            CreatedBy = rfq.CreatedBy;

            CreatedAt = TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(rfq.CreatedAt, DateTimeKind.Utc),
                tz
            );

            UpdatedBy = rfq.UpdatedBy;

            // A null UpdatedAt means the RFQ has never been updated, and it stays null here.
            UpdatedAt = rfq.UpdatedAt == null
                ? null
                : TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(rfq.UpdatedAt.Value, DateTimeKind.Utc),
                    tz
                );

            // The i.CompanyId filter keeps lines limited to the user's company's items.
            RFQLines =
                (await con.QueryAsync<RFQLineVM>(
            @"

SELECT
l.ItemId,
i.ItemName,
i.Description,
i.SKU,
i.UnitOfMeasure,
l.Quantity
FROM RFQItems l
JOIN Items i ON l.ItemId = i.ItemId
WHERE l.RFQId = @id
AND i.CompanyId = @CompanyId
ORDER BY l.LineNumber

",
            new
            {
                id,
                CompanyId
            }))
            .ToList();

            // The NOT IN subquery leaves out items that are already lines on this RFQ.
            Items =
                (await con.QueryAsync<ItemVM>(
            @"

SELECT
ItemId,
ItemName,
Description,
SKU,
UnitOfMeasure
FROM Items
WHERE CompanyId = @CompanyId
AND IsActive = 1
AND ItemId NOT IN
(
SELECT ItemId
FROM RFQItems
WHERE RFQId = @id
)
ORDER BY ItemName

",
            new
            {
                id,
                CompanyId
            }))
            .ToList();

            // Newest uploads come first, limited to attachments with EntityType 'RFQ' for this id.
            Attachments =
                (await con.QueryAsync<AttachmentVM>(
            @"

SELECT
AttachmentId,
FileName,
FileUrl
FROM Attachments
WHERE EntityType = 'RFQ'
AND EntityId = @id
AND CompanyId = @CompanyId
ORDER BY UploadedAt DESC

",
            new
            {
                id,
                CompanyId
            }))
            .ToList();
            return Page();
        }

        /// <summary>
        /// Checks ownership and status, validates, saves the date and remarks, then stores each
        /// uploaded file; on success it redirects to the RFQ list.
        /// </summary>
        public async Task<IActionResult> OnPostUpdate(long id)
        {
            var hasEdit = await _permissionService.HasPermission(HttpContext, "RFQ_EDIT");
            if (!hasEdit)
            {
                return RedirectToPage("/AccessDenied");
            }

            RFQId = id;

            await using var con =
                new SqlConnection(ConnectionString);

            var exists =
                await con.ExecuteScalarAsync<int>(
            @"
SELECT COUNT(*)
FROM RFQ
WHERE RFQId = @RFQId
AND CompanyId = @CompanyId",
            new
            {
                RFQId = id,
                CompanyId
            });

            if (exists == 0)
                return RedirectToPage("/RFQ/Index");

            // A status other than OPEN or DRAFT sends the user back to Details with no error
            // message.
            var currentStatus =
                await con.QueryFirstOrDefaultAsync<string>(
            @"
SELECT Status
FROM RFQ
WHERE RFQId = @RFQId
AND CompanyId = @CompanyId",
            new
            {
                RFQId = id,
                CompanyId
            });

            if (currentStatus != "OPEN"
                && currentStatus != "DRAFT")
            {
                return RedirectToPage(
                    "/RFQ/Details",
                    new { id });
            }

            // Reads the stored RFQ date without time zone conversion; only its calendar date is
            // compared below.
            var rfqDate =
                await con.QueryFirstOrDefaultAsync<DateTime>(
            @"
SELECT RFQDate
FROM RFQ
WHERE RFQId = @RFQId
AND CompanyId = @CompanyId
",
            new
            {
                RFQId = id,
                CompanyId
            });

            RFQDate = rfqDate;

            if (ExpectedDeliveryDate.HasValue)
            {
                // For example, an expected date one day before the RFQ date is rejected, while the
                // same day passes.
                if (ExpectedDeliveryDate.Value.Date < RFQDate.Date)
                {
                    ModelState.AddModelError(
                        "ExpectedDeliveryDate",
                        "Expected Delivery Date cannot be less than RFQ Date.");

                    await OnGet(id);
                    return Page();
                }

                // "Today" is the UTC date, not the date in the session time zone.
                if (ExpectedDeliveryDate.Value.Date < DateTime.UtcNow.Date)
                {
                    ModelState.AddModelError(
                        "ExpectedDeliveryDate",
                        "Expected Delivery Date cannot be in the past.");

                    await OnGet(id);
                    return Page();
                }
            }
            
            // ModelState.IsValid is not consulted in this handler, so this explicit check is what
            // enforces the 500-character limit.
            if (!string.IsNullOrWhiteSpace(Remarks) && Remarks.Length > 500)
            {
                ModelState.AddModelError(
                    "Remarks",
                    "Remarks cannot exceed 500 characters.");

                await OnGet(id);
                return Page();
            }

            // This update is saved before the files are processed, so if a later file is rejected
            // it stays saved, along with any earlier files in the same batch.
            await con.ExecuteAsync(
            @"

UPDATE RFQ
SET
ExpectedDeliveryDate = @ExpectedDeliveryDate,
Remarks = @Remarks,
UpdatedBy = @UserId,
UpdatedAt = GETUTCDATE()

WHERE RFQId = @RFQId
AND CompanyId = @CompanyId

",
            new
            {
                RFQId = id,
                ExpectedDeliveryDate = ExpectedDeliveryDate?.Date,
                Remarks,
                CompanyId,
                UserId
            });
            if (UploadFiles != null && UploadFiles.Count > 0)
            {
                // This relative path is resolved against the process's working directory.
                string folder =
                    Path.Combine(
                        "wwwroot",
                        "uploads",
                        "rfq");

                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                foreach (var file in UploadFiles)
                {
                    // Matching uses the lowercased extension, so ".PDF" passes; a name with no
                    // extension gives an empty string and is rejected.
                    string[] allowed =
                    {
                        ".pdf",
                        ".jpg",
                        ".jpeg",
                        ".png",
                        ".xlsx",
                        ".xls",
                        ".doc",
                        ".docx",
                        ".txt"
                    };

                    string ext =
                        Path.GetExtension(file.FileName)
                        .ToLower();

                    if (!allowed.Contains(ext))
                    {
                        ModelState.AddModelError(
                            "",
                            $"File type '{ext}' is not allowed.");

                        await OnGet(id);

                        return Page();
                    }

                    // The limit is 10 × 1024 × 1024 = 10,485,760 bytes.
                    if (file.Length > 10 * 1024 * 1024)
                    {
                        ModelState.AddModelError(
                            "",
                            "File size cannot exceed 10MB");

                        await OnGet(id);

                        return Page();
                    }
                    
                    // Removes any existing attachment row on this RFQ that has the same original
                    // file name, so uploading "quote.pdf" again replaces the listed entry rather
                    // than duplicating it.
                    await con.ExecuteAsync(
                        @"
DELETE FROM Attachments
WHERE EntityType='RFQ'
AND EntityId=@EntityId
AND CompanyId=@CompanyId
AND FileName=@FileName
",
                        new
                        {
                            EntityId = id,
                            CompanyId,
                            FileName = file.FileName
                        });

                    // The name on disk is a new GUID plus the original extension, so stored files
                    // do not collide; the original name is kept in FileName for display.
                    string fileName =
                        Guid.NewGuid().ToString() + Path.GetExtension(file.FileName);

                    string path =
                        Path.Combine(folder, fileName);

                    // FileMode.Create overwrites any existing file at the path; using var disposes
                    // the stream at the end of each loop iteration.
                    using var stream =
                        new FileStream(
                            path,
                            FileMode.Create);

                    await file.CopyToAsync(stream);

                    // FileUrl is the web path that matches the folder under wwwroot.
                    await con.ExecuteAsync(
                        @"

INSERT INTO Attachments
(
EntityType,
EntityId,
CompanyId,
FileName,
FileUrl,
UploadedByUserId,
UploadedAt
)
VALUES
(
'RFQ',
@EntityId,
@CompanyId,
@FileName,
@FileUrl,
@UserId,
GETUTCDATE()
)

",
                        new
                        {
                            EntityId = id,
                            CompanyId,
                            FileName = file.FileName,
                            FileUrl = $"/uploads/rfq/{fileName}",
                            UserId
                        });
                }
            }
            // Unlike the other post handlers, a successful update goes to the RFQ list rather than
            // back to Details.
            return RedirectToPage("/RFQ/Index");
        }
        /// <summary>
        /// Validates the posted item and quantity, confirms the RFQ and the item belong to the
        /// company, then merges the item into the lines; the RFQ status is not checked here.
        /// </summary>
        public async Task<IActionResult> OnPostAddItem(long id)
        {
            var hasEdit = await _permissionService.HasPermission(HttpContext, "RFQ_EDIT");
            if (!hasEdit)
            {
                return RedirectToPage("/AccessDenied");
            }

            // ItemId stays 0 when nothing was posted for it.
            if (ItemId <= 0)
            {
                ModelState.AddModelError(
                    "ItemId",
                    "Please select an item.");

                await OnGet(id);
                return Page();
            }

            if (Quantity <= 0)
            {
                ModelState.AddModelError(
                    "Quantity",
                    "Quantity must be greater than zero.");

                await OnGet(id);
                return Page();
            }

            await using var con =
                new SqlConnection(ConnectionString);

            // Verify RFQ belongs to company
            var rfqExists =
                await con.ExecuteScalarAsync<int>(
            @"
SELECT COUNT(*)
FROM RFQ
WHERE RFQId = @RFQId
AND CompanyId = @CompanyId",
            new
            {
                RFQId = id,
                CompanyId
            });

            if (rfqExists == 0)
                return RedirectToPage("/RFQ/Index");

            // Verify item belongs to company
            var itemExists =
                await con.ExecuteScalarAsync<int>(
            @"
SELECT COUNT(*)
FROM Items
WHERE ItemId = @ItemId
AND CompanyId = @CompanyId
AND IsActive = 1",
            new
            {
                ItemId,
                CompanyId
            });

            if (itemExists == 0)
            {
                ModelState.AddModelError(
                    "ItemId",
                    "Invalid item selected.");

                await OnGet(id);

                return Page();
            }

            if (rfqExists == 0)
                return RedirectToPage("/RFQ/Index");
            
            await con.ExecuteAsync(
            @"

IF EXISTS (
SELECT 1
FROM RFQItems
WHERE RFQId = @RFQId
AND ItemId = @ItemId
)
BEGIN
UPDATE RFQItems
SET Quantity = Quantity + @Quantity
WHERE RFQId = @RFQId
AND ItemId = @ItemId
END
ELSE
BEGIN
DECLARE @LineNumber INT;

SELECT @LineNumber = ISNULL(MAX(LineNumber),0) + 1
FROM RFQItems
WHERE RFQId = @RFQId;

INSERT INTO RFQItems
(
RFQId,
LineNumber,
ItemId,
Quantity
)
VALUES
(
@RFQId,
@LineNumber,
@ItemId,
@Quantity
)
END

",
            new
            {
                RFQId = id,
                ItemId,
                Quantity
            });

            return RedirectToPage(
                "/RFQ/Details",
                new { id });
        }
        
        /// <summary>
        /// Removes every line for the given item on this RFQ; remaining lines keep their numbers,
        /// so gaps can appear, while ORDER BY LineNumber still sorts them.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteItem(long id, long itemId)
        {
            var hasEdit = await _permissionService.HasPermission(HttpContext, "RFQ_EDIT");
            if (!hasEdit)
            {
                return RedirectToPage("/AccessDenied");
            }

            await using var con =
                new SqlConnection(ConnectionString);

            // Verify RFQ belongs to company
            var exists =
                await con.ExecuteScalarAsync<int>(
            @"
SELECT COUNT(*)
FROM RFQ
WHERE RFQId = @RFQId
AND CompanyId = @CompanyId",
            new { RFQId = id, CompanyId });

            if (exists == 0)
                return RedirectToPage("/RFQ/Index");

            // The join to RFQ applies the company filter again within the delete itself.
            await con.ExecuteAsync(
            @"

DELETE ri
FROM RFQItems ri
JOIN RFQ r
ON ri.RFQId = r.RFQId
WHERE ri.RFQId = @RFQId
AND ri.ItemId = @ItemId
AND r.CompanyId = @CompanyId
",
            new
            {
                RFQId = id,
                ItemId = itemId,
                CompanyId
            });

            return RedirectToPage(
                "/RFQ/Details",
                new { id });
        }
        
        /// <summary>
        /// Only the database row is removed here; the filter uses the attachment id, the 'RFQ'
        /// entity type and the company.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteAttachment(long id, long attachmentId)
        {
            var hasEdit = await _permissionService.HasPermission(HttpContext, "RFQ_EDIT");
            if (!hasEdit)
            {
                return RedirectToPage("/AccessDenied");
            }

            await using var con =
                new SqlConnection(ConnectionString);

            // Verify RFQ belongs to company
            var exists =
                await con.ExecuteScalarAsync<int>(
            @"
SELECT COUNT(*)
FROM RFQ
WHERE RFQId = @RFQId
AND CompanyId = @CompanyId",
            new
            {
                RFQId = id,
                CompanyId
            });

            if (exists == 0)
                return RedirectToPage("/RFQ/Index");

            await con.ExecuteAsync(
            @"

DELETE FROM Attachments
WHERE AttachmentId = @AttachmentId
AND EntityType = 'RFQ'
AND CompanyId = @CompanyId

",
            new
            {
                AttachmentId = attachmentId,
                CompanyId
            });

            return RedirectToPage(
                "/RFQ/Details",
                new { id });
        }
        
        /// <summary>
        /// Returns the generated PDF as a download named after the RFQ number, or goes to the list
        /// when the number is empty or the RFQ is not in the company.
        /// </summary>
        public async Task<IActionResult> OnGetPdf(long id)
        {
            var hasView = await _permissionService.HasPermission(HttpContext, "RFQ_VIEW");
            if (!hasView)
            {
                return RedirectToPage("/AccessDenied");
            }

            await using var con =
                new SqlConnection(ConnectionString);

            var rfqNumber =
                await con.ExecuteScalarAsync<string>(
            @"
SELECT RFQNumber
FROM RFQ
WHERE RFQId = @id
AND CompanyId = @CompanyId",
            new
            {
                id,
                CompanyId
            });

            if (string.IsNullOrWhiteSpace(rfqNumber))
                return RedirectToPage(
                    "/RFQ/Index");

            // A new RFQPdfService is created for each request from the same configuration.
            var pdf =
                new RFQPdfService(
                    _config);

            var bytes =
                await pdf.GeneratePdf(
                    id,
                    CompanyId);

            return File(
                bytes,
                "application/pdf",
                rfqNumber + ".pdf");
        }
        
        /// <summary>
        /// Emails the RFQ PDF to the customer's address, then returns to Details.
        /// </summary>
        public async Task<IActionResult> OnPostEmail(long id)
        {
            var hasEmail = await _permissionService.HasPermission(HttpContext, "RFQ_EMAIL");
            if (!hasEmail)
            {
                return RedirectToPage("/AccessDenied");
            }

            await using var con = new SqlConnection(ConnectionString);

            // The untyped query returns a dynamic row, so Email, RFQNumber and CustomerName are
            // resolved at runtime.
            var rfq = await con.QueryFirstOrDefaultAsync(
                @"
SELECT 
r.RFQNumber,
c.Email,
c.CustomerName
FROM RFQ r
JOIN Customers c ON r.CustomerId = c.CustomerId
WHERE r.RFQId = @id
AND r.CompanyId = @CompanyId
",
                new
                {
                    id,
                    CompanyId
                });

            if (rfq == null)
                return RedirectToPage("/RFQ/Index");

            // A missing address sets TempData["Error"], which survives the redirect so Details can
            // show it.
            if (string.IsNullOrWhiteSpace(rfq.Email))
            {
                TempData["Error"] =
                    "Customer email not found.";

                return RedirectToPage(
                    "/RFQ/Details",
                    new { id });
            }

            var pdfService =
                new RFQPdfService(_config);

            var pdfData =
                await pdfService.GeneratePdf(
                    id,
                    CompanyId);

            var subject =
                $"RFQ {rfq.RFQNumber}";

            // An HTML body with the customer name and RFQ number inserted as they are.
            var body = $@"
Dear {rfq.CustomerName},<br><br>
Please find attached RFQ <b>{rfq.RFQNumber}</b>.<br><br>
Regards,<br>
Sylevo Solutions
";

            var emailService =
                new EmailService(_config);

            // The attachment uses the same file name as the PDF download.
            await emailService.SendEmailAsync(
                rfq.Email,
                subject,
                body,
                pdfData,
                $"{rfq.RFQNumber}.pdf"
            );

            return RedirectToPage(
                "/RFQ/Details",
                new { id }
            );
        }
    }
}
