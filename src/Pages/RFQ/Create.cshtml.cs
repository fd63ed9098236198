/*
 * Razor page handlers for creating an RFQ (request for quotation) for the signed-in user's
 * company. OnGet checks the RFQ_CREATE permission, loads the customer and item lists, and
 * pre-fills the date in the session's time zone. OnPost repeats the permission check, validates
 * lines, dates, remarks and files, then writes the header, its lines, attachments and audit
 * entries, in that order. OnGetItem is a JSON lookup that the form uses to fill a line's
 * description and unit. Every handler reads the company from the "CompanyId" claim, and the time
 * zone from the "TimeZoneId" session value, falling back to UTC.
 */
using TalriVan.Models;
using TalriVan.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Security.Claims;

namespace TalriVan.Pages.RFQ
{
    public class CreateModel : PageModel
    {
        private readonly RFQService _rfqService;
        private readonly CustomerService _customerService;
        private readonly ItemService _itemService;
        /// <summary>
        /// Gives the web root, under which posted files are saved in uploads/rfq.
        /// </summary>
        private readonly IWebHostEnvironment _env;
        private readonly LoggingService _logger;
        private readonly PermissionService _permissionService;

        /// <summary>
        /// Filled on every GET and POST before any validation can return Page(), so a redisplayed
        /// form still has its dropdown data.
        /// </summary>
        public List<Customer> Customers { get; set; } = new();
        public List<Item> Items { get; set; } = new();

        /// <summary>
        /// Posted form rows. Each bound row is validated for quantity, and rows with no item or
        /// zero quantity are dropped later.
        /// </summary>
        [BindProperty]
        public List<RFQItem> Lines { get; set; } = new();

        public CreateModel(
            RFQService rfqService,
            CustomerService customerService,
            ItemService itemService,
            IWebHostEnvironment env,
            LoggingService logger,
            PermissionService permissionService)
        {
            _rfqService = rfqService;
            _customerService = customerService;
            _itemService = itemService;
            _env = env;
            _logger = logger;
            _permissionService = permissionService;
        }

        [BindProperty] public long CustomerId { get; set; }
        [BindProperty] public DateTime RFQDate { get; set; }
        [BindProperty] public DateTime? ExpectedDeliveryDate { get; set; }
        [BindProperty]
        [System.ComponentModel.DataAnnotations.StringLength(500, ErrorMessage = "Remarks cannot exceed 500 characters.")]
        public string? Remarks { get; set; }
        [BindProperty] public List<IFormFile>? Files { get; set; }

        public async Task<IActionResult> OnGet()
        {
            // A user without the permission is redirected before any data is loaded.
            bool hasPermission = await _permissionService.HasPermission(HttpContext, "RFQ_CREATE");
            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            // The claim must exist and parse as a long, or this line throws.
            long companyId = long.Parse(User.FindFirst("CompanyId").Value);

            Customers = await _customerService.GetCustomers(companyId);
            Items = await _itemService.GetItems(companyId, null, true);

            // Initialize RFQDate with Company current datetime
            var timeZoneId = HttpContext.Session.GetString("TimeZoneId") ?? "UTC";
            // An id the system does not recognise makes FindSystemTimeZoneById throw
            // TimeZoneNotFoundException.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            RFQDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);

            // One empty row makes the form render with a single line to fill.
            Lines.Add(new RFQItem());

            return Page();
        }

        public async Task<IActionResult> OnPost()
        {
            bool hasPermission = await _permissionService.HasPermission(HttpContext, "RFQ_CREATE");
            if (!hasPermission)
                return RedirectToPage("/AccessDenied");

            long companyId = long.Parse(User.FindFirst("CompanyId").Value);
            int userId = int.Parse(User.FindFirst(ClaimTypes.NameIdentifier).Value);

            // Default to now if not set (fallback)
            if (RFQDate == default) RFQDate = DateTime.UtcNow;

            Customers = await _customerService.GetCustomers(companyId);
            Items = await _itemService.GetItems(companyId, null, true);

            // Validate quantity per line
            foreach (var line in Lines)
            {
                // Runs over every bound row, including rows later filtered out. A row left with
                // quantity 0 is rejected here before the filter at the next step. The first
                // failing rule returns the page with one error.
                if (line.Quantity < 1)
                {
                    ModelState.AddModelError("", $"{line.ItemId}: Quantity must be at least 1.");
                    return Page();
                }
                if (line.Quantity > 999999.99m)
                {
                    ModelState.AddModelError("", "Quantity cannot exceed 999999.99.");
                    return Page();
                }
                // Rounding to two places changes any value with more decimals: 2.125 becomes 2.12,
                // which differs from 2.125, so it is rejected, while 2.5 passes unchanged.
                if (Math.Round(line.Quantity, 2) != line.Quantity)
                {
                    ModelState.AddModelError("", "Quantity can have a maximum of 2 decimal places.");
                    return Page();
                }
            }

            // Only rows with a chosen item and positive quantity are saved.
            var validLines = Lines.Where(x =>
                x.ItemId > 0 && x.Quantity > 0).ToList();

            if (!validLines.Any())
            {
                ModelState.AddModelError("", "Please add at least one valid item.");
                return Page();
            }

            // Rows for items 7, 7 and 9 group into 7 (twice) and 9, so item 7 is reported and the
            // post is refused.
            var duplicateItems = validLines
                .GroupBy(x => x.ItemId)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            if (duplicateItems.Any())
            {
                ModelState.AddModelError("", "Duplicate items are not allowed.");
                return Page();
            }

            // "Today" is taken in the session time zone, so the comparison matches the date the
            // user sees.
            if (ExpectedDeliveryDate.HasValue)
            {
                var timeZoneId2 = HttpContext.Session.GetString("TimeZoneId") ?? "UTC";
                var timeZone2 = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId2);
                var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone2).Date;
                if (ExpectedDeliveryDate.Value.Date < today)
                {
                    ModelState.AddModelError("ExpectedDeliveryDate",
                        "Expected Delivery Date cannot be in the past.");
                    return Page();
                }
                if (ExpectedDeliveryDate.Value.Date < RFQDate.Date)
                {
                    ModelState.AddModelError("ExpectedDeliveryDate",
                        "Expected Delivery Date cannot be less than RFQ Date.");
                    return Page();
                }
            }

            // The StringLength attribute only adds to ModelState, which this handler never reads,
            // so this explicit test is what enforces the limit.
            if (!string.IsNullOrWhiteSpace(Remarks) && Remarks.Length > 500)
            {
                ModelState.AddModelError("Remarks", "Remarks cannot exceed 500 characters.");
                return Page();
            }

            var timeZoneId = HttpContext.Session.GetString("TimeZoneId") ?? "UTC";
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

            // Convert local RFQ date back to UTC for storage
            var rfqDateUtc = TimeZoneInfo.ConvertTimeToUtc(RFQDate, timeZone);
            // Only the date part is kept. No time-zone conversion is applied to the delivery date.
            DateTime? expectedDeliveryDateUtc = ExpectedDeliveryDate.HasValue
                ? ExpectedDeliveryDate.Value.Date
                : null;

            // First pass over the files: it checks them before anything is written, so a bad file
            // leaves no header behind.
            if (Files != null && Files.Count > 0)
            {
                var checkedNames = new HashSet<string>();
                var allowedTypes = new[] { ".pdf", ".jpg", ".jpeg", ".png", ".xlsx", ".xls", ".doc", ".docx", ".txt" };

                foreach (var file in Files)
                {
                    // Empty files, and later files that repeat a name already seen, are skipped
                    // without error.
                    if (file.Length == 0 || !checkedNames.Add(file.FileName)) continue;

                    var ext = Path.GetExtension(file.FileName).ToLower();
                    if (!allowedTypes.Contains(ext))
                    {
                        ModelState.AddModelError("", $"File type '{ext}' is not allowed.");
                        return Page();
                    }
                    // 5 * 1024 * 1024 is 5,242,880 bytes.
                    if (file.Length > 5 * 1024 * 1024)
                    {
                        ModelState.AddModelError("", $"File '{file.FileName}' exceeds 5MB limit.");
                        return Page();
                    }
                }
            }

            // Returns the new header's id, which links the lines, attachments and audit entries
            // below.
            long rfqId = await _rfqService.CreateRFQHeader(
                companyId,
                CustomerId,
                rfqDateUtc, // Store in UTC
                expectedDeliveryDateUtc,
                Remarks,
                userId);

            foreach (var line in validLines)
            {
                await _rfqService.AddRFQLine(
                    rfqId,
                    line.ItemId,
                    line.Quantity,
                    line.Unit,
                    line.Description,
                    null);
            }

            // Second pass over the files: it repeats the same skip rules and checks, then stores
            // each remaining file.
            if (Files != null && Files.Count > 0)
            {
                var uploadPath = Path.Combine(_env.WebRootPath, "uploads", "rfq");
                if (!Directory.Exists(uploadPath))
                    Directory.CreateDirectory(uploadPath);

                var uploadedNames = new HashSet<string>();

                foreach (var file in Files)
                {
                    if (file.Length == 0) continue;
                    if (uploadedNames.Contains(file.FileName)) continue;
                    uploadedNames.Add(file.FileName);

                    var allowedExt = new[] { ".pdf", ".jpg", ".jpeg", ".png", ".xlsx", ".xls", ".doc", ".docx", ".txt" };
                    var ext = Path.GetExtension(file.FileName).ToLower();
                    if (!allowedExt.Contains(ext))
                    {
                        ModelState.AddModelError("", $"File type '{ext}' is not allowed.");
                        return Page();
                    }
                    if (file.Length > 5 * 1024 * 1024)
                    {
                        ModelState.AddModelError("", $"File '{file.FileName}' exceeds 5MB limit.");
                        return Page();
                    }

                    // The file is saved under a fresh GUID plus its original extension, so two
                    // uploads with the same name cannot overwrite each other. The user's file name
                    // is kept only in the attachment record.
                    var fileName = Guid.NewGuid() + Path.GetExtension(file.FileName);
                    var filePath = Path.Combine(uploadPath, fileName);

                    using (var stream = new FileStream(filePath, FileMode.Create))
                    {
                        await file.CopyToAsync(stream);

                        // The attachment row is written after the copy completes, inside the
                        // stream's using block, with a web-relative path under /uploads/rfq.
                        await _rfqService.AddAttachment(
                            companyId,
                            "RFQ",
                            rfqId,
                            file.FileName,
                            "/uploads/rfq/" + fileName,
                            userId);
                    }
                }
            }

            await _logger.LogAudit(
                companyId, userId, "CREATE", "RFQ",
                rfqId,
                $"RFQ created for CustomerId {CustomerId}");

            if (Files != null && Files.Count > 0)
            {
                // Files.Count counts every posted entry, including those skipped above for zero
                // length or a repeated name.
                await _logger.LogAudit(
                    companyId, userId, "UPLOAD", "RFQ_ATTACHMENT",
                    rfqId,
                    $"{Files.Count} file(s) uploaded to RFQ");
            }

            return RedirectToPage("Index");
        }

        /// <summary>
        /// Called as a named handler (handler=Item). It returns null JSON both when permission is
        /// missing and when the item is not found in this company, so the caller cannot tell the
        /// two cases apart.
        /// </summary>
        public async Task<IActionResult> OnGetItem(long itemId)
        {
            bool hasPermission = await _permissionService.HasPermission(HttpContext, "RFQ_CREATE");
            if (!hasPermission) return new JsonResult(null);

            long companyId = long.Parse(User.FindFirst("CompanyId").Value);
            var item = await _itemService.GetItem(companyId, itemId);

            if (item == null)
                return new JsonResult(null);

            // The anonymous object serialises to lowercase keys "description" and "unit", which
            // the form reads.
            return new JsonResult(new
            {
                description = item.Description,
                unit = item.UnitOfMeasure
            });
        }
    }
}
