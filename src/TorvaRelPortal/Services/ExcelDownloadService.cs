using Microsoft.AspNetCore.Mvc;

namespace TorvaRelPortal.Services
{
    /// <summary>
    /// Serves an Excel template that ships with the app (a path relative to the content root).
    /// </summary>
    public static class ExcelDownloadService
    {
        public static IActionResult DownloadTemplate(string relativePath, string downloadFileName, HttpContext ctx)
        {
            var env = ctx.RequestServices.GetRequiredService<IWebHostEnvironment>();
            var fullPath = Path.Combine(env.ContentRootPath, relativePath);
            if (!File.Exists(fullPath))
                return new NotFoundResult();

            return new PhysicalFileResult(fullPath,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
            {
                FileDownloadName = downloadFileName
            };
        }
    }
}
