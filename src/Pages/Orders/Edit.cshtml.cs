/*
 * Declares two plain data shapes for order editing: OrderLineVM carries one order line with its
 * item name, and ItemVM carries an item with its price and name.
 */
using TalriVan.Services;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Orders
{
    public class OrderLineVM
    {
        public long Id { get; set; }
        public long ItemId { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
        public string ItemName { get; set; } = "";
    }

    public class ItemVM
    {
        public long ItemId { get; set; }
        public decimal Price { get; set; }
        public string ItemName { get; set; } = "";
    }
}
