/*
 * Holds the state of a Razor page for creating an RFQ. Every property binds from posted form data:
 * the customer, the request and expected delivery dates, remarks, lines, uploaded files, and lists
 * of customers and items.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TalriVan.Models;

namespace TalriVan.Pages.RFQ
{
    public class CreateModel : PageModel
    {
        [BindProperty]
        public List<Customer>? Customers { get; set; }

        [BindProperty]
        public long CustomerId { get; set; }

        [BindProperty]
        public DateTime RFQDate { get; set; }

        /// <summary>
        /// The type is nullable, so a post that leaves this date empty binds as null instead of as
        /// a model-state error.
        /// </summary>
        [BindProperty]
        public DateTime? ExpectedDeliveryDate { get; set; }

        [BindProperty]
        public string? Remarks { get; set; }

        [BindProperty]
        public List<RFQLine>? Lines { get; set; }

        [BindProperty]
        public List<Microsoft.AspNetCore.Http.IFormFile>? Files { get; set; }

        [BindProperty]
        public List<Item>? Items { get; set; }

    }
}
