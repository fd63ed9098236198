/*
 * Razor page model for creating an invoice; its GET handler does nothing beyond rendering the
 * page.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TalriVan.Pages.Invoices
{
    public class CreateModel : PageModel
    {
        public void OnGet() { }
    }
}
