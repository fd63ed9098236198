/*
 * Page model for the fees index. It receives a PermissionService, but OnGet has an empty body, so
 * the page renders without loading data or checking session or permission.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using TalriVan.Services;


using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Dapper;

namespace TalriVan.Pages.Education.Fees
{
    public class IndexModel : PageModel
    {
        private readonly PermissionService _permissionService;

        public IndexModel(PermissionService permissionService)
        {
            _permissionService = permissionService;
        }

        public void OnGet()
        {
        }
    }
}
