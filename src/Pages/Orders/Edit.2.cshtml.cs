using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Orders
{
    /// <summary>
    /// Holds one order item's quantity, unit price and discount percent for editing.
    /// </summary>
    public class EditOrderItemVM
    {
        public long Id { get; set; }
        public long OrderId { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
    }
}
