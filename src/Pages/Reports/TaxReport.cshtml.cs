/*
 * Fills a tax summary page with fixed figures; FromDate and ToDate are bound from the query string
 * but play no part in the values.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TalriVan.Pages.Reports
{
    public class TaxModel : PageModel
    {
        [BindProperty(SupportsGet = true)]
        public DateTime? FromDate { get; set; }

        [BindProperty(SupportsGet = true)]
        public DateTime? ToDate { get; set; }

        public decimal TaxableSales { get; set; }
        public decimal TaxablePurchase { get; set; }

        public decimal OutputTax { get; set; }
        public decimal InputTax { get; set; }

        public decimal NetTax { get; set; }

        public int TotalTransactions { get; set; }

        public void OnGet()
        {
            // Dummy demo values

            TaxableSales = 150000;
            TaxablePurchase = 100000;

            OutputTax = 13500;
            InputTax = 9000;

            // Net tax is output minus input tax: 13500 - 9000 gives 4500.
            NetTax = OutputTax - InputTax;

            TotalTransactions = 45;
        }
    }
}
