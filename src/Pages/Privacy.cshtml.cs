/*
 * Builds the privacy page from the business type held in the session. The type is trimmed and
 * upper-cased, then one switch branch sets a single industry flag, a platform name and two
 * descriptive paragraphs for the page to show. Alias spellings collapse onto one canonical
 * BusinessType, and any value not recognised falls back to the B2B wording. The contact fields are
 * then filled with fixed values. LastUpdated is the current time in the session's time zone, or in
 * UTC when that zone cannot be resolved.
 */
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TalriVan.Pages;

/// <summary>
/// OnGet fills every property below on each request, so the initialisers only matter if the page
/// renders without OnGet running.
/// </summary>
public class PrivacyModel : PageModel
{
    public string CompanyName { get; set; } = "";
    public string UEN { get; set; } = "";
    public string SupportEmail { get; set; } = "";
    public string SupportPhone { get; set; } = "";
    public string WhatsAppNumber { get; set; } = "";

    /// <summary>
    /// These defaults match what the B2B branch and the default branch both select.
    /// </summary>
    public string BusinessType { get; set; } = "B2B";
    public string PlatformName { get; set; } = "Sylevo B2B";

    /// <summary>
    /// After OnGet, exactly one of the ten Is* flags is true, because all are cleared first and
    /// each switch branch sets exactly one.
    /// </summary>
    public bool IsB2B { get; set; }
    public bool IsRetail { get; set; }
    public bool IsWholesaler { get; set; }
    public bool IsRestaurant { get; set; }

    public bool IsConstruction { get; set; }
    public bool IsHealthcare { get; set; }
    public bool IsEducation { get; set; }
    public bool IsTrading { get; set; }
    public bool IsServices { get; set; }
    public bool IsManufacturing { get; set; }

    /// <summary>
    /// Both descriptions are always replaced in OnGet, because every branch of the switch,
    /// including default, assigns them.
    /// </summary>
    public string BusinessDescription { get; set; } = "";
    public string IndustryDataDescription { get; set; } = "";
    public string LastUpdated { get; set; } = "";

    public void OnGet()
    {
        // A missing session value becomes "B2B", and trimming and upper-casing lets inputs such as
        // " retail " or "Retail" reach the "RETAIL" case. The alias and default branches overwrite
        // BusinessType again, so it always ends up equal to one of the canonical case labels.
        BusinessType = (HttpContext.Session.GetString("BusinessType") ?? "B2B")
            .Trim()
            .ToUpperInvariant();

        // Clearing every flag before the switch keeps the one-flag-true rule, even if the instance
        // already holds values from an earlier assignment.
        IsB2B = false;
        IsRetail = false;
        IsWholesaler = false;
        IsRestaurant = false;
        IsConstruction = false;
        IsHealthcare = false;
        IsEducation = false;
        IsTrading = false;
        IsServices = false;
        IsManufacturing = false;

        // Every label is upper-case because BusinessType was upper-cased above; a label with any
        // lower-case letter could never match.
        switch (BusinessType)
        {
            case "B2B":
                IsB2B = true;
                PlatformName = "Sylevo B2B";
                BusinessDescription =
                    "The platform supports business-to-business operations including customers, quotations, orders, invoices, payments, inventory, and related business activities.";
                IndustryDataDescription =
                    "Customer and business contact information, quotations, orders, invoices, payments, products, inventory, and related business records.";
                break;

            case "RETAIL":
                IsRetail = true;
                PlatformName = "Sylevo Retail";
                BusinessDescription =
                    "The platform supports retail operations including products, customers, sales, inventory, payments, and related retail business activities.";
                IndustryDataDescription =
                    "Products, SKUs, pricing, customer information, sales transactions, inventory records, payments, stock movements, and related retail operational information.";
                break;

            // Both spellings land here, and BusinessType is rewritten to "WHOLESALER" so the view
            // sees one value. Signup offers "WHOLESALER" as a business type but "WHOLESALE" as an
            // industry.
            case "WHOLESALER":
            case "WHOLESALE":
                BusinessType = "WHOLESALER";
                IsWholesaler = true;
                PlatformName = "Sylevo Wholesale";
                BusinessDescription =
                    "The platform supports wholesale distribution operations including customers, suppliers, bulk orders, pricing, warehouse inventory, payments, and stock movement operations.";
                IndustryDataDescription =
                    "Customer and supplier information, wholesale pricing, bulk orders, invoices, warehouse inventory, stock movements, payments, and related distribution records.";
                break;

            case "RESTAURANT":
                IsRestaurant = true;
                PlatformName = "Sylevo Restaurant";
                BusinessDescription =
                    "The platform supports restaurant and food service operations including menu management, orders, customers, payments, inventory, and related restaurant business activities.";
                IndustryDataDescription =
                    "Menu and product information, customer information, sales and order records, payment information, inventory, stock movements, and related restaurant operational records.";
                break;

            case "CONSTRUCTION":
                IsConstruction = true;
                PlatformName = "Sylevo Construction";
                BusinessDescription =
                    "The platform supports construction business operations including projects, customers, suppliers, materials, purchases, expenses, inventory, and project-related records.";
                IndustryDataDescription =
                    "Project information, customer and supplier information, construction materials, purchase records, expenses, inventory, project activities, and related business records.";
                break;

            case "HEALTHCARE":
                IsHealthcare = true;
                PlatformName = "Sylevo Healthcare";
                BusinessDescription =
                    "The platform supports healthcare administrative and operational activities including patients, appointments, admissions, billing, customers, and related healthcare business operations.";
                IndustryDataDescription =
                    "Patient and administrative information, appointment and admission records, billing information, insurance-related information, and other healthcare operational records entered and managed by the organization.";
                break;

            case "EDUCATION":
                IsEducation = true;
                PlatformName = "Sylevo Education Management System";
                BusinessDescription =
                    "The platform supports education and institutional operations including students, admissions, courses, classes, fees, payments, and related administrative activities.";
                IndustryDataDescription =
                    "Student and guardian information, admissions, course and class information, fee records, payments, attendance or administrative records, and related education operational information.";
                break;

            case "TRADING":
                IsTrading = true;
                PlatformName = "Sylevo Trading";
                BusinessDescription =
                    "The platform supports trading operations including products, suppliers, customers, purchases, sales, inventory, payments, and related trading activities.";
                IndustryDataDescription =
                    "Product and pricing information, supplier and customer information, purchase and sales records, inventory, stock movements, payments, and related trading business records.";
                break;

            case "SERVICES":
                IsServices = true;
                PlatformName = "Sylevo Services";
                BusinessDescription =
                    "The platform supports service-based business operations including customers, service activities, quotations, invoices, payments, and related operational records.";
                IndustryDataDescription =
                    "Customer information, service information, quotations, invoices, payments, service activities, and related business records.";
                break;

            // All three spellings are normalised to "MANUFACTURING" before the flag and texts are
            // set.
            case "MANUFACTURER":
            case "MANUFACTURING":
            case "MANUFACTURING_COMPANY":
                BusinessType = "MANUFACTURING";
                IsManufacturing = true;
                PlatformName = "Sylevo Manufacturing";
                BusinessDescription =
                    "The platform supports manufacturing operations including products, raw materials, Bills of Materials, production planning, production orders, work orders, production lines, machines, material consumption, finished goods, warehouse inventory, and manufacturing reporting.";
                IndustryDataDescription =
                    "Products, raw materials, Bills of Materials (BOMs), production plans, production orders, work orders, production quantities, production lines, machines, material consumption, finished goods, rejected quantities, warehouse stock, inventory transactions, stock movements, and manufacturing history.";
                break;

            // Any other value ends up here, including an empty string left after trimming
            // whitespace. BusinessType is forced to "B2B" and the B2B flag and name are used,
            // although BusinessDescription is worded slightly differently from the explicit B2B
            // case.
            default:
                BusinessType = "B2B";
                IsB2B = true;
                PlatformName = "Sylevo B2B";
                BusinessDescription =
                    "The platform supports business operations including customers, quotations, orders, invoices, inventory, payments, and related business activities.";
                IndustryDataDescription =
                    "Customer and business contact information, quotations, orders, invoices, payments, products, inventory, and related business records.";
                break;
        }

        // These contact details get the same fixed values on every request, whatever the business
        // type.
        CompanyName = "SYLEVO SOLUTIONS PTE. LTD.";
        UEN = "200000000A";
        SupportEmail = "support@sylevo.example";
        SupportPhone = "+65 90000000";
        WhatsAppNumber = "+65 90000000";

        // The session value is treated as a system time zone id. Null, empty or whitespace means
        // "UTC".
        var tzId = HttpContext.Session.GetString("TimeZoneId");

        TimeZoneInfo tz;
        // FindSystemTimeZoneById throws when the id is unknown or malformed. The catch turns any
        // such failure into UTC, so the page still renders.
        try
        {
            tz = TimeZoneInfo.FindSystemTimeZoneById(
                string.IsNullOrWhiteSpace(tzId) ? "UTC" : tzId);
        }
        catch
        {
            tz = TimeZoneInfo.Utc;
        }

        // The value is the time of this request converted into the chosen zone, not a stored
        // revision time. The format gives a two-digit day, an abbreviated month name, a four-digit
        // year and a 12-hour clock with an AM/PM designator; month name and designator follow the
        // current culture.
        LastUpdated = TimeZoneInfo
            .ConvertTimeFromUtc(DateTime.UtcNow, tz)
            .ToString("dd MMM yyyy hh:mm:ss tt");
    }
}
