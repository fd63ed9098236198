/*
 * Page model that holds the state for editing a work order: the work order itself, plus lists of
 * service-request and technician options that the page can offer for selection. Configuration
 * comes in through the constructor and is kept in a field.
 */
using Dapper;
using TalriVan.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TalriVan.Pages.Services.WorkOrders
{
    // =========================================================
    // PAGE MODEL
    // =========================================================

    public class EditModel : PageModel
    {
        /// <summary>
        /// Readonly, so it is set only by the constructor and keeps the injected configuration for
        /// the page model's lifetime.
        /// </summary>
        private readonly IConfiguration _cfg;

        public EditModel(IConfiguration cfg)
        {
            _cfg = cfg;
        }

        // -----------------------------------------------------
        // MAIN WORK ORDER
        // -----------------------------------------------------

        public WorkOrder WorkOrder { get; set; } = new();

        // -----------------------------------------------------
        // LOOKUP LISTS
        // -----------------------------------------------------

        public List<ServiceRequestOption> ServiceRequests { get; set; }
            = new();

        /// <summary>
        /// Starts as an empty list rather than null, so it can be enumerated before anything fills
        /// it.
        /// </summary>
        public List<TechnicianOption> Technicians { get; set; }
            = new();

        // -----------------------------------------------------
        // CLASSES ONLY
        // -----------------------------------------------------

        public class ServiceRequestOption
        {
            public int ServiceRequestId { get; set; }

            public string ServiceRequestCode { get; set; } = "";

            public string CustomerName { get; set; } = "";

            public string CustomerCode { get; set; } = "";

            public string ItemName { get; set; } = "";

            public string SKU { get; set; } = "";

            /// <summary>
            /// Nullable, so a service request option can carry no technician at all.
            /// </summary>
            public int? TechnicianId { get; set; }

            public string Priority { get; set; } = "";

            public string ProblemDescription { get; set; } = "";
        }

        /// <summary>
        /// Pairs a technician's id with the name to display for it.
        /// </summary>
        public class TechnicianOption
        {
            public int TechnicianId { get; set; }

            public string TechnicianName { get; set; } = "";
        }
    }
}
