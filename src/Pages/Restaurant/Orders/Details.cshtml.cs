/*
 * Loads one restaurant POS order with its item lines for the company stored in session, and
 * handles the actions taken on it from the same page. OnGetAsync reads the company currency, then
 * the order header, then its lines, all over one connection. The kitchen and serve handlers change
 * the status in POSDiningOrders and POSHeaders inside a single transaction, so both tables move
 * together or not at all. Checkout hands the order to RestaurantInvoiceService and sends the user
 * to the invoice it returns.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using TalriVan.Models.Restaurant;
using TalriVan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace TalriVan.Pages.Restaurant.Orders
{
    public class DetailsModel : PageModel
    {
        private readonly IConfiguration _config;
        private readonly RestaurantInvoiceService _invoiceService;
        public DetailsModel(
            IConfiguration config,
            RestaurantInvoiceService invoiceService)
        {
            _config = config;
            _invoiceService = invoiceService;
        }

        /// <summary>
        /// Read from configuration on every access, so each handler builds its connection from the
        /// current "B2BDB" entry.
        /// </summary>
        private string Connection =>
      _config.GetConnectionString("B2BDB")!;

        public RestaurantOrderVM Order { get; set; } = new();

       
        public List<POSOrderLineVM> OrderLines { get; set; }
            = new();


        public string Currency { get; set; } = "";
        public async Task<IActionResult> OnGetAsync(long id)
        {
            // Nullable: if the session has no company, NULL is passed and "CO.CompanyId=NULL"
            // matches no row, so the currency comes back empty and the order is not found.
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");
            using var con =
                new SqlConnection(Connection);

            // Walks company to country to currency and takes the first match; the ?? keeps
            // Currency non-null when nothing matches.
            Currency =
        await con.ExecuteScalarAsync<string>(
            @"
SELECT TOP 1 C.CurrencyCode
FROM Companies CO
INNER JOIN Countries CN
ON CO.Country=CN.CountryCode
INNER JOIN Currencies C
ON CN.CountryCode=C.CountryCode
WHERE CO.CompanyId=@CompanyId
",
            new
            {
                CompanyId = companyId
            }) ?? "";
            var sql = @"

SELECT

PH.POSId,
PH.POSNumber,

RT.TableNumber,

DO.GuestCount,

U.FullName AS WaiterName,

DO.OrderType,

DO.OrderStatus,

DO.OpenedAt,

PH.SubTotal,
PH.TaxAmount,
PH.DeliveryFee,
PH.DiscountAmount,
PH.GrandTotal

FROM POSHeaders PH

LEFT JOIN POSDiningOrders DO
ON PH.DiningOrderId=DO.DiningOrderId

LEFT JOIN RestaurantTables RT
ON DO.TableId=RT.TableId
LEFT JOIN Users U
ON DO.WaiterUserId=U.UserId

WHERE

PH.CompanyId=@CompanyId
AND PH.POSId=@POSId

";

            // Filtering on both CompanyId and POSId means an id from another company finds
            // nothing. The LEFT JOINs keep takeaway or unassigned orders, leaving table, waiter
            // and dining fields null.
            Order =
                await con.QueryFirstOrDefaultAsync<RestaurantOrderVM>(
                    sql,
                    new { CompanyId = companyId, POSId = id });

            // QueryFirstOrDefaultAsync gives null when no row matched, which sends the user back
            // to the list.
            if (Order == null)
                return RedirectToPage("Index");


            // Filtered by POSId only; it runs only after the header above was found for this
            // company. The INNER JOIN drops any line whose item row is missing.
            var lineSql = @"

SELECT

PL.POSLineId,
I.ItemName,
PL.Qty,
PL.UnitPrice,
PL.LineTotal

FROM POSLines PL

INNER JOIN Items I
ON PL.ItemId=I.ItemId

WHERE PL.POSId=@POSId

ORDER BY
PL.POSLineId

";

            var lines =
                await con.QueryAsync<POSOrderLineVM>(
                    lineSql,
                    new { POSId = id });

            OrderLines = lines.ToList();

            return Page();
        }

    

        public async Task<IActionResult> OnPostSendToKitchenAsync(long posId)
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con = new SqlConnection(Connection);

            await con.OpenAsync();

            using var tran = con.BeginTransaction();

            try
            {

                // The EXISTS clause limits this update to orders whose header belongs to the
                // session company, because POSDiningOrders has no company column here.
                await con.ExecuteAsync(@"
UPDATE POSDiningOrders
SET OrderStatus='KITCHEN'
WHERE POSId=@POSId
AND EXISTS (
    SELECT 1 FROM POSHeaders PH
    WHERE PH.POSId=@POSId AND PH.CompanyId=@CompanyId
)
", new { POSId = posId, CompanyId = companyId }, tran);


                await con.ExecuteAsync(@"
UPDATE POSHeaders
SET Status='KITCHEN'
WHERE POSId=@POSId
AND CompanyId=@CompanyId
", new { POSId = posId, CompanyId = companyId }, tran);


                // Commit only after both updates have run, so the two status columns never
                // disagree.
                tran.Commit();


                return RedirectToPage("Index");

            }
            catch
            {
                // Undo any partial update, then rethrow so the failure still reaches the caller.
                tran.Rollback();
                throw;
            }
        }




      
        /// <summary>
        /// Same two-table transaction as sending to the kitchen, but sets SERVED and returns to
        /// this order's details instead of the list.
        /// </summary>
        public async Task<IActionResult> OnPostServeFoodAsync(long posId)
        {
            var companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using var con = new SqlConnection(Connection);

            await con.OpenAsync();

            using var tran = con.BeginTransaction();

            try
            {

                await con.ExecuteAsync(@"
UPDATE POSDiningOrders
SET OrderStatus='SERVED'
WHERE POSId=@POSId
AND EXISTS (
    SELECT 1 FROM POSHeaders PH
    WHERE PH.POSId=@POSId AND PH.CompanyId=@CompanyId
)
", new { POSId = posId, CompanyId = companyId }, tran);


                await con.ExecuteAsync(@"
UPDATE POSHeaders
SET Status='SERVED'
WHERE POSId=@POSId
AND CompanyId=@CompanyId
", new { POSId = posId, CompanyId = companyId }, tran);


                tran.Commit();


                return RedirectToPage(new { id = posId });

            }
            catch
            {
                tran.Rollback();
                throw;
            }
        }



  
        public async Task<IActionResult> OnPostCheckoutAsync(long posId)
        {
            // Falls back to 0 when the session has no company, instead of passing null to the
            // service.
            var companyId = HttpContext.Session.GetInt32("CompanyId").GetValueOrDefault();
            var invoiceId = await _invoiceService.GenerateInvoiceFromPOS(
                 companyId,
                 posId);

            // The id returned by the service is the target of the invoice details page.
            return RedirectToPage("/Invoices/Details", new { id = invoiceId });
        }
    }
}
