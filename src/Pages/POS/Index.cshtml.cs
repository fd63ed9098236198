using Microsoft.AspNetCore.Mvc.RazorPages;

namespace TalriVan.Pages.POS
{
    // The POS sale and return screen: the compiled view loads all its data from /api/pos/*.
    public class IndexModel : PageModel
    {
        public void OnGet()
        {
        }
    }
}
