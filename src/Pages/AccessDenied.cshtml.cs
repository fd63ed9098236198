/*
 * Razor page model for the access-denied page; its GET handler does nothing.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TalriVan.Pages;

public class AccessDeniedModel : PageModel
{
    public void OnGet() { }
}
