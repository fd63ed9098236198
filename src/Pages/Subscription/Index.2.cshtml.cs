/*
 * Holds the view data for a subscription page: the tenant's current plan, the list of plans on
 * offer, past subscriptions and an optional unpaid invoice. The constructor stores a database
 * context and a platform admin service for the page's handlers to use. The nested classes are flat
 * view shapes, not database entities. Plans and History start as empty lists, so the view can loop
 * over them even when nothing has been loaded.
 */
using TalriVan.Models.System;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;

namespace TalriVan.Pages.Subscription
{
    public class IndexModel : PageModel
    {
        /// <summary>
        /// Set once by the constructor and readonly afterwards, so one injected instance serves the
        /// whole request.
        /// </summary>
        private readonly AppDbContext _context;
        private readonly PlatformAdminService _adminService;

        /// <summary>
        /// Without [BindProperty], ASP.NET Core never fills this from posted form data; only page
        /// code sets it.
        /// </summary>
        public string PlatformConnectionString { get; set; }

        public string CompanyName { get; set; }

        /// <summary>
        /// ASP.NET Core dependency injection supplies both arguments when it creates the page model
        /// for a request.
        /// </summary>
        public IndexModel(
            AppDbContext context,
            PlatformAdminService adminService)
        {
            _context = context;
            _adminService = adminService;
        }

        // =============================
        // CURRENT PLAN
        // =============================
        public CurrentPlan Current { get; set; }

        // =============================
        // ALL PLANS
        // =============================
        public List<PlanView> Plans { get; set; } = new();

        // =============================
        // HISTORY
        // =============================
        public List<SubscriptionHistory> History { get; set; }
            = new();

        // =============================
        // PENDING INVOICE (OPTIONAL)
        // =============================
        public PendingInvoiceView? PendingInvoice { get; set; }

        // =============================
        // CURRENT PLAN CLASS
        // =============================
        public class CurrentPlan
        {
            public Guid SubscriptionId { get; set; }

            public Guid PlanId { get; set; }

            public string PlanName { get; set; }

            public DateTime StartDate { get; set; }

            /// <summary>
            /// Not nullable, so an unset value reads as DateTime.MinValue, unlike the nullable
            /// dates in SubscriptionHistory.
            /// </summary>
            public DateTime EndDate { get; set; }

            public string SubscriptionStatus { get; set; }

            /// <summary>
            /// Same name and int type as PlanView.PlanLevel, so a listed plan's level can be
            /// compared directly with this one.
            /// </summary>
            public int PlanLevel { get; set; }

            /// <summary>
            /// Nullable, so it stays null when no time zone is supplied.
            /// </summary>
            public string? TimeZoneId { get; set; }
        }

        // =============================
        // PLAN VIEW CLASS
        // =============================
        public class PlanView
        {
            public Guid PlanId { get; set; }

            public string PlanName { get; set; }

            public string BillingCycle { get; set; }

            public int MaxUsers { get; set; }

            public int MaxCustomers { get; set; }
            public int MaxItems { get; set; }

            public int MaxOrdersPerMonth { get; set; }

            public int EmployeeLimit { get; set; }
            public int PlanLevel { get; set; }
        }

        // =============================
        // HISTORY CLASS
        // =============================
        public class SubscriptionHistory
        {
            public string PlanName { get; set; }

            /// <summary>
            /// Nullable, so a history row can have no start or end date.
            /// </summary>
            public DateTime? StartDate { get; set; }

            public DateTime? EndDate { get; set; }

            public string SubscriptionStatus { get; set; }
        }

        // =============================
        // PENDING INVOICE CLASS
        // =============================
        public class PendingInvoiceView
        {
            public Guid BillingInvoiceId { get; set; }

            public string InvoiceNumber { get; set; }

            /// <summary>
            /// Carries no currency of its own; read it together with Currency.
            /// </summary>
            public decimal Amount { get; set; }

            public string Currency { get; set; }

            public DateTime? DueDate { get; set; }
        }
    }
}
