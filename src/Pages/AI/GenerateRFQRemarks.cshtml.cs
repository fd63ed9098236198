using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TalriVan.Services;

namespace TalriVan.Pages.AI
{
    /// <summary>RFQ/Create posts its lines here as JSON; the text goes to the AI as the prompt.</summary>
    public class GenerateRFQRemarksModel : PageModel
    {
        private readonly OpenAIService _ai;

        public GenerateRFQRemarksModel(OpenAIService ai) => _ai = ai;

        public async Task<IActionResult> OnPostAsync()
        {
            using var reader = new StreamReader(Request.Body);
            var answer = await _ai.GenerateRFQ(await reader.ReadToEndAsync());
            return new JsonResult(new { success = true, remarks = answer.Remarks });
        }
    }
}
