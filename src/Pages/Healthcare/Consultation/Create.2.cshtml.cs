/*
 * Prepares the consultation creation form on GET. It fills the bound view model with default date,
 * time and status, and reads the company id from session. Only when that id exists does it load
 * the patient, doctor and admission dropdowns, using the API base URL taken from configuration.
 */
using TalriVan.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace TalriVan.Pages.Healthcare.Consultation
{
    [Authorize]
    public partial class CreateModel : PageModel
    {
        private readonly IHttpClientFactory _factory;
        private readonly IConfiguration _configuration;

        public CreateModel(
            IHttpClientFactory factory,
            IConfiguration configuration)
        {
            _factory = factory;
            _configuration = configuration;
        }

        /// <summary>
        /// On POST, form fields bind into Consultation; GET only seeds the defaults shown in the
        /// form.
        /// </summary>
        [BindProperty]
        public ConsultationCreateViewModel Consultation
        {
            get; set;
        } = new();

        public List<SelectListItem> Patients { get; set; } = new();
        public List<SelectListItem> Doctors { get; set; } = new();
        public List<SelectListItem> Admissions { get; set; } = new();

        public async Task OnGetAsync()
        {
            var api = _configuration["AppSettings:ApiBaseUrl"];

            // Must be set in session; if missing, no dropdown loads and
            // a model error is shown instead.
            Consultation.CompanyId =
                HttpContext.Session.GetInt32("SessionCompanyId");

            // Default Values
            Consultation.ConsultationDate = DateTime.Today;

            // Uses the current hour and minute with seconds zeroed, so 14:37:52 becomes 14:37:00.
            Consultation.ConsultationTime = new TimeSpan(
                DateTime.Now.Hour,
                DateTime.Now.Minute,
                0);

            Consultation.Status = "Scheduled";

            if (!Consultation.CompanyId.HasValue)
            {
                ModelState.AddModelError(string.Empty, "Company is not set for this session. Please sign in again.");
                // The defaults set above are kept, while the three lists stay empty.
                return;
            }

            // Load Dropdowns
            await LoadPatients(api!, Consultation.CompanyId.Value);

            await LoadDoctors(api!, Consultation.CompanyId.Value);

            await LoadAdmissions(api!, Consultation.CompanyId.Value);
        }
    }
}
