using TorvaRelPortal.Services;
using Microsoft.AspNetCore.Mvc;

namespace TorvaRelPortal.Controllers
{
    /// <summary>
    /// Provides template download functionality
    /// </summary>
    public class TemplateController : Controller
    {
        // =====================================================
        // CONSTANTS
        // =====================================================

        private const string MACHINE_TEMPLATE_PATH =
            "wwwroot/templates/ImportMachines_V1.xlsx";

        private const string MACHINE_TEMPLATE_FILE =
            "ImportMachines_V1.xlsx";
        // =====================================================
        // DOWNLOAD MACHINE TEMPLATE
        // =====================================================

        /// <summary>
        /// Downloads machine import Excel template
        /// </summary>
        [HttpGet]
        public IActionResult DownloadMachineTemplate()
        {
            return ExcelDownloadService.DownloadTemplate(
                MACHINE_TEMPLATE_PATH,
                MACHINE_TEMPLATE_FILE,
                HttpContext
            );
        }
    }
}
