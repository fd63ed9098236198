/*
 * Serves the home page with no server-side data or actions.
 */
#nullable disable

using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages;

public class IndexModel : PageModel
{

    public void OnGet()
    {
    }
}
