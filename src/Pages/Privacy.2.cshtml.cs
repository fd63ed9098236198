/*
 * Supplies a Razor privacy page with fixed organization and contact text, plus a date and a flag
 * that are worked out again on each read from the clock and the current request.
 */
using System;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TalriVan.Pages
{
    public class PrivacyModel : PageModel
    {
        public string CompanyName => "Sylevo Solutions Pte. Ltd.";

        public string UEN => "200000000X";

        public string Country => "Singapore";

        public string PlatformName => "Sylevo Solutions Platform";

        public string BusinessDescription =>
            "Sylevo provides operational business management systems based on the customer organization's subscribed business operations.";

        public string IndustryDataDescription =>
            "The platform may process operational information associated with the organization's business activities.";

        public string SupportEmail => "info@sylevo.example";

        public string SupportPhone => "+6500000000";

        /// <summary>
        /// Uses the server's local clock at render time, so the shown date is always today in day,
        /// full month name, four-digit year form.
        /// </summary>
        public string LastUpdated =>
            DateTime.Now.ToString(
                "dd MMMM yyyy");

        /// <summary>
        /// True when either the host name or the path contains "manufacturing" in any letter case,
        /// since both sides are lowered first; it reads Request, so it only works while a request
        /// is being handled.
        /// </summary>
        public bool IsManufacturing =>
            Request.Host.Host.ToLower().Contains("manufacturing")
            ||
            Request.Path.ToString().ToLower().Contains("manufacturing");
    }
}
