/*
 * Builds a tax-invoice PDF for one invoice of one company and returns it as a byte array.
 * GeneratePdf uses one SQL Server connection to run four queries in a fixed order: the invoice
 * header joined with customer, order, company and country data, then the invoice lines, then the
 * company's time zone, then the payments allocated to the invoice. It then asks
 * ResolveInvoiceLogoPath for a logo file and reads an optional payment QR image from the web root.
 * Finally it lays out an A4 page with QuestPDF and renders it into a memory stream. Totals are
 * printed as stored on the header, not recomputed, and UTC dates are shown in the company's time
 * zone.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.AspNetCore.Hosting;

namespace TalriVan.Services
{
    /// <summary>
    /// Needs configuration that holds a "B2BDB" connection string, and the host environment to find
    /// image files. Its only fields are the two injected services, and GeneratePdf keeps everything
    /// else in locals, so successive calls share no per-invoice data.
    /// </summary>
    public class InvoicePdfService
    {
        /// <summary>
        /// Read each time Connection is evaluated, so the connection string is looked up when
        /// GeneratePdf opens its connection.
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Supplies WebRootPath and ContentRootPath, the base folders searched for the logo and the
        /// QR image. Either may be empty, and each use here checks for a blank value before
        /// combining paths.
        /// </summary>
        private readonly IWebHostEnvironment _environment;
        public InvoicePdfService(
            IConfiguration config,
            IWebHostEnvironment environment
            )
        {
            _config = config;
            _environment = environment;

            // QuestPDF needs a license type set before it generates documents. This is a
            // process-wide static setting, so each new instance sets the same value again, and it
            // is in place before any GeneratePdf call on that instance.
            QuestPDF.Settings.License =
                QuestPDF.Infrastructure.LicenseType.Community;
        }
        /// <summary>
        /// A property rather than a stored field, so the configuration lookup runs each time a
        /// connection is created.
        /// </summary>
        private string Connection =>
            _config.GetConnectionString("B2BDB");

        /// <summary>
        /// Returns the first candidate file that exists and has a length above zero, or null if
        /// none qualifies. The order is: the company's stored path (as given if rooted, otherwise
        /// under four possible web-root folders); then the fixed default logo file under the same
        /// four folders; then any file in an images folder whose name without extension matches the
        /// default name, whatever its extension. Success and failure are both written to the
        /// console so the search can be traced.
        /// </summary>
        private string? ResolveInvoiceLogoPath(string? databaseLogoPath)
        {
            // The order in which paths are added is the order of preference. Duplicates are
            // removed later with Distinct, which keeps the first occurrence, so adding the same
            // path twice never changes the ranking.
            var candidatePaths = new List<string>();

            if (!string.IsNullOrWhiteSpace(databaseLogoPath))
            {
                // Normalises a relative stored value before it is combined with a base folder.
                // Trim removes surrounding spaces. TrimStart drops leading slashes, so
                // Path.Combine does not treat the value as rooted and discard the base folder.
                // Both separator kinds become the platform separator. Example: " /images\a.png"
                // becomes "images", separator, "a.png".
                var cleanPath = databaseLogoPath
                    .Trim()
                    .TrimStart('/', '\\')
                    .Replace('/', Path.DirectorySeparatorChar)
                    .Replace('\\', Path.DirectorySeparatorChar);

                // The rooted test uses the stored value as given, not the cleaned one. A rooted
                // value is added unchanged and no web-root variants are tried for it. A value
                // beginning with a slash, such as "/images/logo.png", counts as rooted and is
                // tried only as that absolute path.
                if (Path.IsPathRooted(databaseLogoPath))
                {
                    candidatePaths.Add(databaseLogoPath);
                }
                else
                {
                    // The same relative path is tried under up to four bases, so the file is found
                    // whichever of them holds the wwwroot folder. This first base is the
                    // configured WebRootPath, which may be blank and is then skipped.
                    if (!string.IsNullOrWhiteSpace(_environment.WebRootPath))
                    {
                        candidatePaths.Add(
                            Path.Combine(_environment.WebRootPath, cleanPath));
                    }

                    // wwwroot under the content root covers hosts where WebRootPath is not set but
                    // the folder exists beside the application content.
                    if (!string.IsNullOrWhiteSpace(_environment.ContentRootPath))
                    {
                        candidatePaths.Add(
                            Path.Combine(
                                _environment.ContentRootPath,
                                "wwwroot",
                                cleanPath));
                    }

                    // The working directory depends on how the process was started, so this base
                    // can differ from the content root.
                    candidatePaths.Add(
                        Path.Combine(
                            Directory.GetCurrentDirectory(),
                            "wwwroot",
                            cleanPath));

                    // AppContext.BaseDirectory is the folder that holds the application's
                    // assemblies. It is tried last among the bases for the stored path.
                    candidatePaths.Add(
                        Path.Combine(
                            AppContext.BaseDirectory,
                            "wwwroot",
                            cleanPath));
                }
            }

            // The fixed default logo name is tried under the same four bases. These come after
            // every company-specific candidate, so the default is used only when no stored-path
            // candidate exists with content.
            if (!string.IsNullOrWhiteSpace(_environment.WebRootPath))
            {
                candidatePaths.Add(
                    Path.Combine(
                        _environment.WebRootPath,
                        "images",
                        "dravirel-home-foods-logo.png"));
            }

            if (!string.IsNullOrWhiteSpace(_environment.ContentRootPath))
            {
                candidatePaths.Add(
                    Path.Combine(
                        _environment.ContentRootPath,
                        "wwwroot",
                        "images",
                        "dravirel-home-foods-logo.png"));
            }

            candidatePaths.Add(
                Path.Combine(
                    Directory.GetCurrentDirectory(),
                    "wwwroot",
                    "images",
                    "dravirel-home-foods-logo.png"));

            candidatePaths.Add(
                Path.Combine(
                    AppContext.BaseDirectory,
                    "wwwroot",
                    "images",
                    "dravirel-home-foods-logo.png"));

            // Folders scanned for a file with the default logo's base name and any extension. This
            // catches a file that the exact ".png" candidates above miss, for example one saved
            // with a different extension or different letter case.
            var imageDirectories = new List<string>();

            if (!string.IsNullOrWhiteSpace(_environment.WebRootPath))
            {
                imageDirectories.Add(
                    Path.Combine(_environment.WebRootPath, "images"));
            }

            if (!string.IsNullOrWhiteSpace(_environment.ContentRootPath))
            {
                imageDirectories.Add(
                    Path.Combine(
                        _environment.ContentRootPath,
                        "wwwroot",
                        "images"));
            }

            imageDirectories.Add(
                Path.Combine(
                    Directory.GetCurrentDirectory(),
                    "wwwroot",
                    "images"));

            imageDirectories.Add(
                Path.Combine(
                    AppContext.BaseDirectory,
                    "wwwroot",
                    "images"));

            // Distinct avoids scanning the same folder twice when two bases resolve to the same
            // path. Missing folders are skipped, and listing errors are swallowed so one bad
            // folder does not end the search.
            foreach (var imageDirectory in imageDirectories.Distinct())
            {
                if (!Directory.Exists(imageDirectory))
                {
                    continue;
                }

                try
                {
                    // The match ignores case and ignores the extension. If several files share the
                    // base name, the first one in the order GetFiles returns them is taken, and
                    // that order is not guaranteed to be alphabetical.
                    var actualLogoFile = Directory
                        .GetFiles(imageDirectory)
                        .FirstOrDefault(file =>
                            string.Equals(
                                Path.GetFileNameWithoutExtension(file),
                                "dravirel-home-foods-logo",
                                StringComparison.OrdinalIgnoreCase));

                    // Scanned matches are added after all exact candidates, so an exactly named
                    // default file under an earlier base is preferred over a scanned one.
                    if (!string.IsNullOrWhiteSpace(actualLogoFile))
                    {
                        candidatePaths.Add(actualLogoFile);
                    }
                }
                catch
                {
                    // Ignore invalid paths and continue with the next location.
                }
            }

            // Walks the de-duplicated list in order and stops at the first usable file. Exceptions
            // from a single path, such as an invalid name, move on to the next candidate instead
            // of failing the invoice.
            foreach (var candidatePath in candidatePaths.Distinct())
            {
                try
                {
                    // File.Exists returns false rather than throwing for paths it cannot check, so
                    // most bad candidates are skipped here. The try block still guards the
                    // FileInfo read below.
                    if (!File.Exists(candidatePath))
                    {
                        continue;
                    }

                    var fileInfo = new FileInfo(candidatePath);

                    // A zero-byte file is skipped, so an empty placeholder does not stop the
                    // search and a later candidate can still be used.
                    if (fileInfo.Length <= 0)
                    {
                        continue;
                    }

                    // Writes the chosen path and its byte size to standard output for diagnosis.
                    Console.WriteLine(
                        "=================================================");
                    Console.WriteLine(
                        "INVOICE LOGO FOUND: " + candidatePath);
                    Console.WriteLine(
                        $"INVOICE LOGO SIZE: {fileInfo.Length} bytes");
                    Console.WriteLine(
                        "=================================================");

                    return candidatePath;
                }
                catch
                {
                    // Ignore invalid paths and continue with the next candidate.
                }
            }

            // Reached only when no candidate qualified. It prints every base folder and the stored
            // value (or the text NULL) so the failed search can be reproduced from the log.
            Console.WriteLine(
                "=================================================");
            Console.WriteLine(
                "INVOICE LOGO NOT FOUND.");
            Console.WriteLine(
                "WebRootPath: " + _environment.WebRootPath);
            Console.WriteLine(
                "ContentRootPath: " + _environment.ContentRootPath);
            Console.WriteLine(
                "CurrentDirectory: " + Directory.GetCurrentDirectory());
            Console.WriteLine(
                "Database LogoPath: " + (databaseLogoPath ?? "NULL"));
            Console.WriteLine(
                "=================================================");

            return null;
        }
        /// <summary>
        /// Renders one invoice as PDF bytes. The header query filters on both invoiceId and
        /// companyId, so an id pair that does not belong together finds no row and the method
        /// throws before anything else is read. The line and payment queries filter on invoiceId
        /// alone and run only after that check has passed. currencySymbol is printed before every
        /// money amount and in two item column headers.
        /// </summary>
        public async Task<byte[]> GeneratePdf(
    long invoiceId,
    long companyId,
    string currencySymbol)
        {
            // One connection serves all four queries in sequence. Dapper opens a closed connection
            // for each call and closes it afterwards, and the using declaration disposes it when
            // the method returns, after rendering.
            using var con =
                new SqlConnection(Connection);

            // QueryFirstAsync throws when no row matches, so a missing invoice ends the method
            // here. Customers and Companies are inner joins, so an invoice without a matching
            // customer or company row also returns no row. Missing order or country rows only
            // leave those columns null, and the layout prints fallbacks for them.
            var header =
                await con.QueryFirstAsync<InvoicePdfHeaderVM>(@"
SELECT
    i.InvoiceNumber,
    i.InvoiceDate,
    i.DueDate,
    i.PaymentStatus,
    i.PaidAmount,
    i.BalanceAmount,

    o.OrderNumber,
    o.Status AS OrderStatus,

    cust.CustomerName,
    cust.Email,
    cust.Phone,
    cust.PaymentTerms,
    cust.ShippingAddress,
    cust.BillingAddress,

    i.TaxPercent,
    i.Subtotal,
    i.DeliveryAmount,
    i.TaxAmount,
    i.GrandTotal,

    comp.CompanyName,
    comp.LogoPath,
    comp.AddressLine1,
    comp.AddressLine2,
    c.CountryName AS Country,
    comp.Pincode,
    comp.Phone AS CompanyPhone,
    comp.Email AS CompanyEmail,
    comp.Website AS CompanyWebsite,
    comp.UEN AS UEN

FROM InvoiceHeaders i

JOIN Customers cust
    ON i.CustomerId = cust.CustomerId

LEFT JOIN OrderHeaders o
    ON i.OrderId = o.OrderId

JOIN Companies comp
    ON i.CompanyId = comp.CompanyId

LEFT JOIN Countries c
    ON c.CountryCode = comp.Country

WHERE i.InvoiceId = @invoiceId
AND i.CompanyId = @companyId
",
                new
                {
                    invoiceId,
                    companyId
                });

            // Items are joined on ItemCode to ItemId, so a line whose code has no item row is left
            // out of the table. A null discount becomes 0. There is no ORDER BY, so the serial
            // numbers follow whatever order the server returns.
            var lines =
                await con.QueryAsync<InvoicePdfLineVM>(@"
SELECT
    it.ItemName,
    it.Description,
    l.Qty AS Quantity,
    l.UnitPrice,
    ISNULL(l.DiscountPercent, 0) AS DiscountPercent,
    l.LineTotal

FROM InvoiceLines l

JOIN Items it
    ON l.ItemCode = it.ItemId

WHERE l.InvoiceId = @invoiceId
",
                new
                {
                    invoiceId
                });

            // Reads the time zone in a separate query. Either a missing company row or a null
            // column gives null here.
            var timeZoneId =
                await con.ExecuteScalarAsync<string?>(@"
SELECT TimeZoneId
FROM Companies
WHERE CompanyId = @companyId
",
                    new
                    {
                        companyId
                    });

            // Null falls back to "UTC", which leaves dates unchanged. FindSystemTimeZoneById
            // throws TimeZoneNotFoundException for an id the host does not know, so stored ids
            // must exist in the host's time zone database or every PDF for that company fails.
            var timezoneId = timeZoneId ?? "UTC";
            var timezone = TimeZoneInfo.FindSystemTimeZoneById(timezoneId);
            // Values read from SQL carry no kind. Marking the value Utc treats the stored date as
            // UTC and satisfies ConvertTimeFromUtc, which rejects a Local-kind value. Example: a
            // stored time of 23:30 in a zone eight hours ahead of UTC becomes 07:30, so the
            // printed date moves to the next day.
            var localInvoiceDate = TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(header.InvoiceDate, DateTimeKind.Utc),
                timezone);

            // Each row is one allocation of a customer payment to this invoice. A payment split
            // across several invoices therefore shows only the share given to this one. Rows run
            // from the oldest payment date to the newest.
            var payments =
                await con.QueryAsync<InvoicePdfPaymentVM>(@"
SELECT
    p.PaymentNumber,
    p.PaymentDate,
    p.PaymentMethod,
    a.AllocatedAmount

FROM CustomerPaymentAllocations a

JOIN CustomerPayments p
    ON a.CustomerPaymentId = p.CustomerPaymentId

WHERE a.InvoiceId = @invoiceId

ORDER BY p.PaymentDate
",
                    new
                    {
                        invoiceId
                    });

            // The totals come straight from the header row. The PDF never sums LineTotal values,
            // so what is printed is exactly what is stored.
            var subTotal =
                header.Subtotal;

            // A null delivery amount becomes 0, so the Delivery Charge row always prints, as 0.00
            // when there is none.
            var deliveryAmount =
                header.DeliveryAmount ?? 0;

            var tax =
                header.TaxAmount;

            var grand =
                header.GrandTotal;

            // Resolved on each call. A null or blank stored LogoPath goes straight to the
            // default-name candidates.
            var logoPath =
                ResolveInvoiceLogoPath(header.LogoPath);

            // An empty array means there is no image. The layout checks Length before drawing
            // either the logo or the QR block.
            byte[] logoBytes =
                Array.Empty<byte>();
            // The QR image is looked for only in the web root, under a fixed name. When
            // WebRootPath is blank, qrPath is null, File.Exists(null) returns false, and the QR
            // block is left out.
            var qrPath =
                string.IsNullOrWhiteSpace(_environment.WebRootPath)
                    ? null
                    : Path.Combine( _environment.WebRootPath, "images", "payment-qr.jpeg" );

            byte[] qrBytes =
                Array.Empty<byte>();

            if (File.Exists(qrPath))
            {
                qrBytes =
                    await File.ReadAllBytesAsync(qrPath);
            }

            // A null path skips the read, and so does a file that no longer exists at this point.
            // Reading the whole file into memory gives QuestPDF the raw bytes it draws from.
            if (!string.IsNullOrWhiteSpace(logoPath)
                && File.Exists(logoPath))
            {
                logoBytes =
                    await File.ReadAllBytesAsync(logoPath);

                Console.WriteLine(
                    "=================================================");
                Console.WriteLine(
                    "INVOICE BACKEND LOGO LOADED: " + logoPath);
                Console.WriteLine(
                    $"INVOICE BACKEND LOGO BYTES: {logoBytes.Length}");
                Console.WriteLine(
                    "=================================================");
            }
            else
            {
                Console.WriteLine(
                    "=================================================");
                Console.WriteLine(
                    "INVOICE BACKEND LOGO NOT FOUND.");
                Console.WriteLine(
                    "=================================================");
            }

            // Document.Create stores the layout callbacks. They run when GeneratePdf(stream) is
            // called below and use header, lines, payments, the image bytes and the time zone
            // captured from this method.
            var document =
                QuestPDF.Fluent.Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(
                            QuestPDF.Helpers.PageSizes.A4);

                        // The margin is 30 points on every side, since points are QuestPDF's
                        // default unit.
                        page.Margin(30);

                        // ShowOnce puts this block on the first page only. Later pages of a long
                        // item list begin directly with the content area.
                        page.Header()
                        .ShowOnce()
                        .Column(
                            headerCol =>
                            {
                                // TOP ROW
                                headerCol.Item().Row(row =>
                                {
                                    // LOGO
                                    if (logoBytes.Length > 0)
                                        row.ConstantItem(80).Image(logoBytes).FitArea();

                                    // COMPANY DETAILS
                                    row.RelativeItem(6).Column(
                                        company =>
                                        {

                                            // In the surrounding row the logo, when present, takes
                                            // a fixed 80-point slot fitted inside its area. The
                                            // remaining width is split 6:4 between company details
                                            // and invoice info. Without logo bytes the slot is
                                            // omitted and the two columns share the whole width.
                                            company.Item()
                                              .AlignLeft()
                                              .Background("#164A8A")
                                              .PaddingHorizontal(12)
                                              .PaddingVertical(5)
                                              .Text(header.CompanyName ?? "")
                                                  .FontSize(19)
                                                  .Bold()
                                                  .FontColor("#FFFFFF");

                                            // Each optional company line is added only when its
                                            // value is not blank, so missing fields leave no empty
                                            // rows.
                                            if (!string.IsNullOrWhiteSpace(
                                                header.AddressLine1))
                                            {
                                                company.Item()
                                                    .Text(header.AddressLine1);
                                            }

                                            if (!string.IsNullOrWhiteSpace(
                                                header.AddressLine2))
                                            {
                                                company.Item()
                                                    .Text(header.AddressLine2);
                                            }

                                            if (!string.IsNullOrWhiteSpace(
                                                header.Country))
                                            {
                                                // The pincode is appended only inside the country
                                                // check, so a pincode with no country is not
                                                // printed. Example: Country "X" and Pincode "123"
                                                // give "X 123".
                                                var countryLine = header.Country;

                                                if (!string.IsNullOrWhiteSpace(
                                                    header.Pincode))
                                                {
                                                    countryLine += " " + header.Pincode;
                                                }

                                                company.Item()
                                                    .Text(countryLine);
                                            }

                                            if (!string.IsNullOrWhiteSpace(
                                                header.CompanyPhone))
                                            {
                                                company.Item()
                                                    .Text(
                                                        $"Phone: {header.CompanyPhone}");
                                            }

                                            if (!string.IsNullOrWhiteSpace(
                                                header.CompanyEmail))
                                            {
                                                company.Item()
                                                    .Text(
                                                        $"Email: {header.CompanyEmail}");
                                            }

                                            if (!string.IsNullOrWhiteSpace(
                                                header.CompanyWebsite))
                                            {
                                                company.Item()
                                                    .Text(
                                                        $"Website: {header.CompanyWebsite}");
                                            }

                                            if (!string.IsNullOrWhiteSpace(
                                                header.UEN))
                                            {
                                                company.Item()
                                                    .Text(
                                                        $"UEN / Registration No: {header.UEN}");
                                            }
                                        });

                                    // INVOICE INFO
                                    row.RelativeItem(4).Column(
                                        invoiceInfo =>
                                        {

                                            // The heading text is fixed and does not depend on
                                            // whether any tax was charged.
                                            invoiceInfo.Item()
                                            .AlignRight()
                                            .Background("#0B3D91")
                                            .PaddingHorizontal(12)
                                            .PaddingVertical(5)
                                            .Text("TAX INVOICE")
                                                .FontSize(22)
                                                .Bold()
                                                .FontColor("#FFFFFF");

                                            // A two-column table: 105-point labels on the left,
                                            // and values right-aligned in the remaining width.
                                            // Cells fill left to right, so each label must be
                                            // followed by exactly one value cell, or every later
                                            // pair shifts.
                                            invoiceInfo.Item()
                                                .PaddingTop(5)
                                                .Table(details =>
                                                {

                                                    details.ColumnsDefinition(
                                                        columns =>
                                                        {
                                                            columns
                                                                .ConstantColumn(105);

                                                            columns
                                                                .RelativeColumn();
                                                        });

                                                    details.Cell()
                                                        .Text("Invoice No:")
                                                        .Bold();

                                                    // InvoiceNumber is printed as stored, with no
                                                    // fallback.
                                                    details.Cell()
                                                        .AlignRight()
                                                        .Text(
                                                            header.InvoiceNumber);

                                                    details.Cell()
                                                        .Text("Order No:")
                                                        .Bold();

                                                    // A null OrderNumber comes from the LEFT JOIN when
                                                    // the invoice has no order, and "-" is shown
                                                    // instead.
                                                    details.Cell()
                                                        .AlignRight()
                                                        .Text(
                                                            header.OrderNumber ?? "-");

                                                    // Maps order status to a shipment label. "SHIPPED"
                                                    // stays as it is, "COMPLETED" shows as "DELIVERED",
                                                    // and anything else shows "PENDING", including null
                                                    // from a missing order. The comparison is exact and
                                                    // case-sensitive, so "shipped" would show as
                                                    // PENDING.
                                                    var shipmentStatus =
                                                        header.OrderStatus == "SHIPPED"
                                                        ? "SHIPPED"
                                                        : header.OrderStatus == "COMPLETED"
                                                        ? "DELIVERED"
                                                        : "PENDING";

                                                    details.Cell()
                                                        .Text("Shipment:")
                                                        .Bold();

                                                    details.Cell()
                                                        .AlignRight()
                                                        .Text(shipmentStatus);

                                                    details.Cell()
                                                        .Text("Invoice Date:")
                                                        .Bold();

                                                    // Uses the date already converted to the company's
                                                    // time zone, printed as day/month/year.
                                                    details.Cell()
                                                        .AlignRight()
                                                        .Text(
                                                            localInvoiceDate
                                                            .ToString("dd/MM/yyyy"));

                                                    // The Due Date label and value are added together
                                                    // only when the column is not null, which keeps the
                                                    // table's cells paired. DueDate is printed without
                                                    // time zone conversion, unlike InvoiceDate.
                                                    if (header.DueDate != null)
                                                    {

                                                        details.Cell()
                                                            .Text("Due Date:")
                                                            .Bold();

                                                        details.Cell()
                                                            .AlignRight()
                                                            .Text(
                                                                header.DueDate.Value
                                                                    .AddDays(0)
                                                                    .ToString("dd/MM/yyyy"));
                                                    }

                                                    details.Cell()
                                                        .Text("Payment Terms:")
                                                        .Bold();

                                                    // A null PaymentTerms prints "-".
                                                    details.Cell()
                                                        .AlignRight()
                                                        .Text(
                                                            header.PaymentTerms ?? "-");

                                                    details.Cell()
                                                        .Text("Payment:")
                                                        .Bold();

                                                    // A null payment status prints "UNPAID".
                                                    details.Cell()
                                                        .AlignRight()
                                                        .Text(
                                                            header.PaymentStatus ?? "UNPAID");

                                                    details.Cell()
                                                        .Text("Paid Amount:")
                                                        .Bold();

                                                    // A null amount prints as 0.00. The "0.00" format
                                                    // rounds to two places using the current culture's
                                                    // decimal separator, so 12.346 prints as 12.35.
                                                    details.Cell()
                                                        .AlignRight()
                                                        .Text(
                                                            $"{currencySymbol} {(header.PaidAmount ?? 0):0.00}");

                                                    details.Cell()
                                                        .Text("Balance:")
                                                        .Bold();

                                                    // Balance is the stored BalanceAmount. It is not
                                                    // derived from the grand total or the payments
                                                    // listed further down.
                                                    details.Cell()
                                                        .AlignRight()
                                                        .Text(
                                                            $"{currencySymbol} {(header.BalanceAmount ?? 0):0.00}");
                                                });
                                        });

                                });

                                // A rule under the first-page header separates it from the
                                // content.
                                headerCol.Item()
                                    .PaddingTop(10)
                                    .LineHorizontal(1);
                            });

                        // The content flows over as many pages as it needs. Spacing(6) puts 6
                        // points between consecutive items in this column.
                        page.Content()
                        .Column(col =>
                        {

                            col.Spacing(6);

                            // SHIP TO / BILL TO

                            col.Item()
                                .PaddingTop(10)
                                .Row(addressRow =>
                                {

                                    // Ship-to and bill-to share the width equally. The right
                                    // border on the ship-to half forms the divider between them.
                                    addressRow.RelativeItem()
                                        .PaddingRight(15)
                                        .BorderRight(1)
                                        .BorderColor("#999999")
                                        .Column(ship =>
                                        {

                                            ship.Item()
                                                .AlignLeft()
                                                .Background("#164A8A")
                                                .PaddingHorizontal(10)
                                                .PaddingVertical(4)
                                                .Text("SHIP TO")
                                                    .FontSize(11)
                                                    .Bold()
                                                    .FontColor("#FFFFFF");

                                            // The customer name heads both blocks. The phone
                                            // appears only under ship-to.
                                            ship.Item()
                                                .Text(header.CustomerName ?? "")
                                                .Bold();

                                            if (!string.IsNullOrWhiteSpace(
                                                    header.ShippingAddress))
                                            {
                                                ship.Item()
                                                    .Text(header.ShippingAddress);
                                            }

                                            if (!string.IsNullOrWhiteSpace(
                                                    header.Phone))
                                            {
                                                ship.Item()
                                                    .Text(
                                                        $"Phone: {header.Phone}");
                                            }
                                        });

                                    addressRow.RelativeItem()
                                        .PaddingLeft(15)
                                        .Column(bill =>
                                        {

                                            bill.Item()
                                                .AlignLeft()
                                                .Background("#164A8A")
                                                .PaddingHorizontal(10)
                                                .PaddingVertical(4)
                                                .Text("BILL TO")
                                                    .FontSize(11)
                                                    .Bold()
                                                    .FontColor("#FFFFFF");

                                            bill.Item()
                                                .Text(header.CustomerName ?? "")
                                                .Bold();

                                            if (!string.IsNullOrWhiteSpace(
                                                    header.BillingAddress))
                                            {
                                                bill.Item()
                                                    .Text(header.BillingAddress);
                                            }
                                        });
                                });

                            // HORIZONTAL LINE
                            col.Item()
                                .PaddingVertical(8)
                                .LineHorizontal(1);
                            // An item holding only padding adds 20 points of vertical space before
                            // the item table, on top of the column spacing.
                            col.Item()
                            .PaddingVertical(10);

                            // ITEMS TABLE

                            col.Item().Table(
                                table =>
                                {
                                    // Seven columns: a fixed 30-point serial column, then relative
                                    // widths 3:4:1:2:1:2 for item, description, quantity, unit
                                    // price, discount and total. The six relative columns share
                                    // the remaining width in thirteen parts, so description gets
                                    // 4/13 of it.
                                    table.ColumnsDefinition(
                                        columns =>
                                        {
                                            columns.ConstantColumn(30);
                                            columns.RelativeColumn(3);
                                            columns.RelativeColumn(4);
                                            columns.RelativeColumn(1);
                                            columns.RelativeColumn(2);
                                            columns.RelativeColumn(1);
                                            columns.RelativeColumn(2);
                                        });

                                    // HEADER ROW
                                    table.Header(headerRow =>
                                    {

                                        // Header cells map to the column definitions in order, one
                                        // cell each. Being inside table.Header, this row repeats
                                        // at the top of every page the table spans.
                                        headerRow.Cell()
                                            .Background("#eeeeee")
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .Text("S.No")
                                            .Bold();

                                        headerRow.Cell()
                                            .Background("#eeeeee")
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .Text("Item")
                                            .Bold();

                                        headerRow.Cell()
                                            .Background("#eeeeee")
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .Text("Description")
                                            .Bold();

                                        headerRow.Cell()
                                            .Background("#eeeeee")
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .AlignRight()
                                            .Text("Qty")
                                            .Bold();

                                        headerRow.Cell()
                                            .Background("#eeeeee")
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .AlignRight()
                                            .Text($"Unit Price ({currencySymbol})")
                                            .Bold();

                                        headerRow.Cell()
                                            .Background("#eeeeee")
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .AlignRight()
                                            .Text("Disc %")
                                            .Bold();

                                        headerRow.Cell()
                                            .Background("#eeeeee")
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .AlignRight()
                                            .Text($"Total ({currencySymbol})")
                                            .Bold();
                                    });

                                    // DATA ROWS
                                    int sNo = 1;

                                    // Each invoice line adds exactly seven cells, which fill one
                                    // table row. Adding or removing a cell here without changing
                                    // the columns and header would shift every later row. sNo
                                    // counts up from 1 in query order.
                                    foreach (var line in lines)
                                    {

                                        table.Cell()
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .Text(sNo.ToString());

                                        table.Cell()
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .Text(line.ItemName);

                                        table.Cell()
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .Text(line.Description);

                                        // The "0" format shows no decimal places, so a fractional
                                        // quantity is displayed rounded to a whole number.
                                        table.Cell()
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .AlignRight()
                                            .Text(line.Quantity.ToString("0"));

                                        // Unit price is printed without the currency symbol, which
                                        // appears in the column header instead.
                                        table.Cell()
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .AlignRight()
                                            .Text($"{line.UnitPrice:0.00}");

                                        // The discount uses the value's default string form, not a
                                        // fixed-decimal format, so the digits shown depend on the
                                        // stored value.
                                        table.Cell()
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .AlignRight()
                                            .Text($"{line.DiscountPercent}");

                                        // LineTotal is shown as stored, not recomputed from
                                        // quantity, price and discount.
                                        table.Cell()
                                            .Border(1)
                                            .BorderColor("#999999")
                                            .Padding(5)
                                            .AlignRight()
                                            .Text($"{line.LineTotal:0.00}");

                                        sNo++;
                                    }
                                });

                            col.Item()
                                .PaddingTop(10);

                            // TOTAL BOX

                            col.Item()
                                .AlignRight()
                                .Width(300)
                                .Border(1)
                                .BorderColor("#555555")
                                .Padding(8)
                                .Column(total =>
                                {

                                    // These rows sit in a 300-point box aligned right. Each row
                                    // splits its width equally between the label and the
                                    // right-aligned amount.
                                    total.Item().Row(row =>
                                    {

                                        row.RelativeItem()
                                            .Text("Subtotal:");

                                        row.RelativeItem()
                                            .AlignRight()
                                            .Text(
                                                $"{currencySymbol} {subTotal:0.00}");
                                    });

                                    // TaxPercent only chooses the label; the amount printed is the
                                    // stored TaxAmount. "0.##" drops trailing zeros, so 9.00 gives
                                    // "GST (9%):" and 8.25 gives "GST (8.25%):". Any value not
                                    // above zero gives the generic label.
                                    var taxPercent = header.TaxPercent;

                                    total.Item()
                                        .PaddingTop(5)
                                        .Row(row =>
                                    {

                                        row.RelativeItem()
                                            .Text(
                                                taxPercent > 0
                                                    ? $"GST ({taxPercent:0.##}%):"
                                                    : "GST / VAT Total:");

                                        row.RelativeItem()
                                            .AlignRight()
                                            .Text(
                                                $"{currencySymbol} {tax:0.00}");
                                    });

                                    // The delivery row is always printed, after tax, and shows
                                    // 0.00 when the stored amount was null.
                                    total.Item()
                                        .PaddingTop(5)
                                        .Row(row =>
                                    {

                                        row.RelativeItem()
                                            .Text("Delivery Charge:");

                                        row.RelativeItem()
                                            .AlignRight()
                                            .Text(
                                                $"{currencySymbol} {deliveryAmount:0.00}");
                                    });

                                    total.Item()
                                        .PaddingTop(6)
                                        .LineHorizontal(1)
                                        .LineColor("#555555");

                                    // The grand total is the stored value. It is not checked
                                    // against subtotal plus tax plus delivery.
                                    total.Item()
                                        .PaddingTop(6)
                                        .Row(row =>
                                    {

                                        row.RelativeItem()
                                            .Text("Grand Total:")
                                            .FontSize(14)
                                            .Bold();

                                        row.RelativeItem()
                                            .AlignRight()
                                            .Text(
                                                $"{currencySymbol} {grand:0.00}")
                                            .FontSize(14)
                                            .Bold();
                                    });
                                });

                            // The section is added only when at least one allocation exists, so
                            // invoices with no payments have no empty table.
                            if (payments.Any())
                            {
                                col.Item()
    .PaddingTop(20)
    .AlignLeft()
    .Background("#164A8A")
    .PaddingHorizontal(10)
    .PaddingVertical(4)
    .Text("Payments Received")
    .FontSize(11)
    .Bold()
    .FontColor("#FFFFFF");

                                col.Item().Table(
                                    table =>
                                    {
                                        // Four columns: payment number and method share the free
                                        // width, with a fixed 100 points for the date and 120
                                        // points for the amount.
                                        table.ColumnsDefinition(
                                            columns =>
                                            {
                                                columns.RelativeColumn();
                                                columns.ConstantColumn(100);
                                                columns.RelativeColumn();
                                                columns.ConstantColumn(120);
                                            });

                                        table.Header(
                                            headerRow =>
                                            {
                                                headerRow.Cell()
                                                    .Background("#eeeeee")
                                                    .Border(1)
                                                    .BorderColor("#999999")
                                                    .Padding(5)
                                                    .Text("Payment No")
                                                    .Bold();

                                                headerRow.Cell()
                                                    .Background("#eeeeee")
                                                    .Border(1)
                                                    .BorderColor("#999999")
                                                    .Padding(5)
                                                    .Text("Date")
                                                    .Bold();

                                                headerRow.Cell()
                                                    .Background("#eeeeee")
                                                    .Border(1)
                                                    .BorderColor("#999999")
                                                    .Padding(5)
                                                    .Text("Method")
                                                    .Bold();

                                                headerRow.Cell()
                                                    .Background("#eeeeee")
                                                    .Border(1)
                                                    .BorderColor("#999999")
                                                    .Padding(5)
                                                    .AlignRight()
                                                    .Text("Amount")
                                                    .Bold();
                                            });

                                        // Rows follow the query's date order, and each one adds
                                        // four cells that match the four columns.
                                        foreach (var p in payments)
                                        {
                                            // Payment dates get the same UTC marking and company
                                            // time zone conversion as the invoice date, so both
                                            // show on the same local calendar.
                                            var paymentDate =
                                                TimeZoneInfo.ConvertTimeFromUtc(
                                                    DateTime.SpecifyKind(
                                                        p.PaymentDate,
                                                        DateTimeKind.Utc),
                                                    timezone);

                                            table.Cell()
                                                .Border(1)
                                                .BorderColor("#999999")
                                                .Padding(5)
                                                .Text(p.PaymentNumber);

                                            table.Cell()
                                                .Border(1)
                                                .BorderColor("#999999")
                                                .Padding(5)
                                                .Text(
                                                    paymentDate
                                                        .ToString("dd/MM/yyyy"));

                                            table.Cell()
                                                .Border(1)
                                                .BorderColor("#999999")
                                                .Padding(5)
                                                .Text(p.PaymentMethod ?? "-");

                                            // AllocatedAmount is this invoice's share of the
                                            // payment, so it can be less than the payment's full
                                            // amount.
                                            table.Cell()
                                                .Border(1)
                                                .BorderColor("#999999")
                                                .Padding(5)
                                                .AlignRight()
                                                .Text(
                                                    $"{currencySymbol} {p.AllocatedAmount:0.00}");
                                        }
                                    });
                            }

                            // TERMS
                            col.Item()
                                .PaddingTop(10)
                                .Column(terms =>
                                {
                                    // The terms block is fixed text, printed the same for every
                                    // company and invoice.
                                    terms.Item()
                                        .AlignLeft()
                                        .Background("#164A8A")
                                        .PaddingHorizontal(10)
                                        .PaddingVertical(4)
                                        .Text("Terms & Conditions")
                                        .FontSize(11)
                                        .Bold()
                                        .FontColor("#FFFFFF");

                                    terms.Item()
                                        .Text("1. Payment is due within agreed payment terms.")
                                        .FontSize(10);

                                    terms.Item()
                                        .Text("2. Late payments may incur additional charges.")
                                        .FontSize(10);

                                    terms.Item()
                                        .Text("3. Goods once sold are not returnable unless defective.")
                                        .FontSize(10);

                                    terms.Item()
                                        .PaddingTop(3)
                                        .Text("Quote invoice number when making payment.")
                                        .FontSize(10);
                                });

                            // The QR block appears only when the image file was found and read.
                            // The image is drawn in a fixed 120 by 120 point area.
                            if (qrBytes.Length > 0)
                            {
                                col.Item()
    .PaddingTop(12)
    .AlignCenter()
    .Column(qr =>
    {
        qr.Item()
            .AlignCenter()
            .Text("Scan to Pay")
            .FontSize(11)
            .Bold();

        qr.Item()
            .PaddingTop(5)
            .AlignCenter()
            .Width(120)
            .Height(120)
            .Image(qrBytes);

        // The payee details under the QR image are literal text in the layout and are not read
        // from the company row.
        qr.Item()
            .PaddingTop(4)
            .AlignCenter()
            .Text("PayNow UEN: 200000000A")
            .FontSize(9)
            .Bold();

        qr.Item()
            .AlignCenter()
            .Text("PayNow to: +65 80000000")
            .FontSize(9);
    });
                            }    

                            // FOOTER
                            col.Item()
    .PaddingTop(12)
    .AlignCenter()
    .Text($"Thank you for doing business with {header.CompanyName}.")
    .FontSize(10);

                        });
                    });
                });

            // The stream holds the rendered PDF only until the method returns.
            using var stream =
                new MemoryStream();

            // The layout callbacks run here, so data-dependent layout failures surface from this
            // call rather than from Document.Create.
            document.GeneratePdf(stream);

            // ToArray copies the stream's contents, so the returned array stays valid after the
            // stream is disposed.
            return stream.ToArray();
        }
    }
}
