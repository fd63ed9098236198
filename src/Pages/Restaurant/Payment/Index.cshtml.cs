/*
 * Shows a restaurant order's bill and settles it. On GET, the session's "CompanyId" scopes every
 * query: it loads the company's currency, the order header with its dining order, table and
 * waiter, and the item lines, then prefills the amount received with the grand total. On POST, one
 * SQL transaction re-reads the total and rejects short payments. It then marks the header paid,
 * creates an invoice through RestaurantInvoiceService and records a payment through
 * CustomerPaymentService, both given the same connection and transaction. It updates dining order
 * and table status, and for takeaway or delivery assigns an idle chef. The header update only
 * matches a header whose AmountPaid is null or zero, so a second post for the same order updates
 * no row and everything rolls back.
 */
using Dapper;
using TalriVan.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Data;

namespace TalriVan.Pages.Restaurant.Payment
{
    public class IndexModel : PageModel
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Both services take the open connection and transaction from OnPostAsync, so their writes
        /// commit or roll back with the page's own updates.
        /// </summary>
        private readonly RestaurantInvoiceService _restaurantInvoiceService;
        private readonly CustomerPaymentService _customerPaymentService;

        public IndexModel(IConfiguration config, RestaurantInvoiceService restaurantInvoiceService, CustomerPaymentService customerPaymentService)
        {
            _config = config;
            _restaurantInvoiceService = restaurantInvoiceService;
            _customerPaymentService = customerPaymentService;
        }
        /// <summary>
        /// Reads the "B2BDB" connection string on each access; each handler opens its own
        /// SqlConnection with it.
        /// </summary>
        private string Connection
        {
            get
            {
                return _config.GetConnectionString("B2BDB");
            }
        }

        /// <summary>
        /// The order key is bound on both GET and POST. On POST, only this, the ticket number and the two payment
        /// fields come from the form.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long POSId { get; set; }

        // Posted back by the form: the payment's reference.
        [BindProperty]
        public string POSNumber { get; set; } = "";
        /// <summary>
        /// Not bound, so on POST these stay empty until OnGetAsync fills them again for a
        /// re-rendered page.
        /// </summary>
        public long TableId { get; set; }
        public string TableNumber { get; set; } = "";
        public int GuestCount { get; set; }
        public string WaiterName { get; set; } = "";
        public string Currency { get; set; } = "";

        public DateTime OpenedAt { get; set; }
        public string OrderType { get; set; } = "";

        /// <summary>
        /// Copied as stored on the header; the page does not recompute any total from the lines.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal DeliveryFee { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal GrandTotal { get; set; }

        public List<POSOrderLineVM> OrderLines { get; set; } = new();

        /// <summary>
        /// Only the id is posted; OnPostAsync looks up the method's name to record the payment.
        /// </summary>
        [BindProperty]
        public int PaymentMethodId { get; set; }

        /// <summary>
        /// Prefilled with GrandTotal on GET. On POST it is checked against the total read from the
        /// database, because the unbound GrandTotal property is still zero then.
        /// </summary>
        [BindProperty]
        public decimal AmountReceived { get; set; }

        /// <summary>
        /// The company id is not checked here. If the session has none, a NULL parameter matches no
        /// row, the currency becomes "" and the missing ticket redirects to the orders list.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(long posId)
        {
            // Set from the argument because OnPostAsync also calls this method directly to
            // re-render after a failed payment.
            POSId = posId;

            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            using SqlConnection con =
                new(Connection);

            // Takes one currency row for the company's country, or "" if the joins find none.
            Currency =
                await con.ExecuteScalarAsync<string>(@"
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
                })
                ?? "";

            // LEFT JOINs keep takeaway and delivery headers that have no dining order, table or
            // waiter; those columns then come back null, which the fallbacks below handle.
            var ticket =
                await con.QueryFirstOrDefaultAsync(@"

SELECT

PH.POSId,
PH.POSNumber,
PH.OrderType,
RT.TableId,
RT.TableNumber,

DO.GuestCount,
U.FullName AS WaiterName,
DO.OpenedAt,

PH.SubTotal,
PH.DeliveryFee,
PH.TaxAmount,
PH.DiscountAmount,
PH.GrandTotal

FROM POSHeaders PH

LEFT JOIN POSDiningOrders DO
ON PH.POSId = DO.POSId

LEFT JOIN RestaurantTables RT
ON DO.TableId = RT.TableId
LEFT JOIN Users U
ON DO.WaiterUserId = U.UserId

WHERE
PH.CompanyId=@CompanyId
AND PH.POSId=@POSId

",
    new
    {
        CompanyId = companyId,
        POSId = POSId
    });

            // A ticket that does not exist or belongs to another company sends the user back to
            // the orders list.
            if (ticket == null)
                return RedirectToPage("/Restaurant/Orders/Index");

            POSNumber = ticket.POSNumber;
            // The row is dynamic, so each nullable column gets its own fallback; TableId becomes 0
            // when there is no table.
            TableId = ticket.TableId ?? 0;
            OrderType = ticket.OrderType ?? "";
            // TableNumber holds a display label: a DINEIN order shows its table number, TAKEAWAY
            // shows "Take Away", DELIVERY shows "Delivery" and any other type shows nothing.
            TableNumber = ticket.OrderType == "DINEIN" ? ticket.TableNumber ?? "" : ticket.OrderType == "TAKEAWAY" ? "Take Away" : ticket.OrderType == "DELIVERY" ? "Delivery" : "";
            // Falls back to one guest when no dining order row exists.
            GuestCount = ticket.GuestCount ?? 1;
            WaiterName = ticket.WaiterName ?? "";
            // Falls back to DateTime.MinValue when no opening time exists.
            OpenedAt = ticket.OpenedAt ?? default(DateTime);

            SubTotal = ticket.SubTotal;
            DeliveryFee = ticket.DeliveryFee;
            TaxAmount = ticket.TaxAmount;
            DiscountAmount = ticket.DiscountAmount;
            GrandTotal = ticket.GrandTotal;
            AmountReceived = GrandTotal;

            // Lines come in POSLineId order; the inner join leaves out lines whose item is not in
            // Items.
            var lines =
                await con.QueryAsync<POSOrderLineVM>(@"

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

",
    new
    {
        POSId
    });

            OrderLines = lines.ToList();

            return Page();
        }


        /// <summary>
        /// Checks the session, then runs every write inside one transaction, so a failure at any
        /// step leaves no part of the payment stored.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            using SqlConnection con = new(Connection);

            int? companyId =
                HttpContext.Session.GetInt32("CompanyId");

            if (companyId == null)
                return RedirectToPage("/Login");

            // The connection must be open before BeginTransaction, and every later command passes
            // tran.
            await con.OpenAsync();

            using var tran = con.BeginTransaction();

            try
            {
                /*
                  STEP 1
                  Read Bill Amount
                */

                var total =
                    await con.ExecuteScalarAsync<decimal>(@"

SELECT GrandTotal
FROM POSHeaders
WHERE POSId=@POSId
AND CompanyId=@CompanyId

",
        new
        {
            POSId,
            CompanyId = companyId.Value
        },
        tran);

                // For example, with a total of 45.50 a received 40 is rejected, while 50 passes
                // and stores 4.50 as change.
                if (AmountReceived < total)
                {
                    ModelState.AddModelError(
                        "",
                        "Amount received is less than bill amount.");

                    // Rolled back before re-rendering. OnGetAsync reloads the page data on a new
                    // connection, and the model error stays for the page to show.
                    tran.Rollback();

                    return await OnGetAsync(POSId);
                }

                /*
                  STEP 2
                  Update POSHeaders
                */

                int updatedHeader =
                    await con.ExecuteAsync(@"

UPDATE POSHeaders
SET
    PaymentMethodId=@PaymentMethodId,
    AmountPaid=@AmountPaid,
    ChangeAmount=@ChangeAmount,
    Status =
    CASE
        WHEN OrderType IN ('TAKEAWAY', 'DELIVERY')
            THEN 'KITCHEN'
        ELSE 'PAID'
    END
WHERE POSId=@POSId
AND CompanyId=@CompanyId
AND ISNULL(AmountPaid, 0) = 0

",
        new
        {
            POSId,
            CompanyId = companyId.Value,
            PaymentMethodId,
            AmountPaid = AmountReceived,
            ChangeAmount = AmountReceived - total
        },
        tran);

                // Zero rows means no unpaid header for this company. The throw sends control to the
                // catch, which rolls everything back.
                if (updatedHeader == 0)
                    throw new Exception(
                        $"POSHeader not updated. POSId={POSId}");


                /*
                  STEP 3
                  Generate Invoice
                */

                long invoiceId =
                    await _restaurantInvoiceService
                        .GenerateInvoiceFromPOS(
                            companyId!.Value,
                            POSId, con, tran);

                // Fetch CustomerId from generated invoice
                long customerId = await con.ExecuteScalarAsync<long>(
                    @"
SELECT CustomerId
FROM InvoiceHeaders
WHERE InvoiceId=@InvoiceId",
                    new { InvoiceId = invoiceId },
                    tran
                );

                // Fetch PaymentMethod name
                var paymentMethodName = await con.ExecuteScalarAsync<string>(
                    @"
SELECT MethodName
FROM PaymentMethods
WHERE PaymentMethodId=@PaymentMethodId",
                    new { PaymentMethodId = PaymentMethodId },
                    tran
                );

                // Stays null when the NameIdentifier claim is missing or not a number.
                long? createdBy = null;

                var userIdClaim = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
                if (long.TryParse(userIdClaim, out var parsedUserId))
                    createdBy = parsedUserId;

                // Create payment and allocate to invoice
                await _customerPaymentService.CreatePaymentForInvoice(
                    con,
                    tran,
                    companyId.Value,
                    customerId,
                    invoiceId,
                    total,                     // payment amount = bill total
                    paymentMethodName ?? "Cash",
                    POSNumber,
                    createdBy
                );

                // This check runs after the payment call; a zero id throws and the catch undoes
                // the payment as well.
                if (invoiceId == 0)
                    throw new Exception(
                        "Invoice creation failed.");


                /*
                  STEP 4
                  Close KOT
                */
                var orderType = await con.ExecuteScalarAsync<string>(
    @"
SELECT OrderType
FROM POSHeaders
WHERE POSId=@POSId
AND CompanyId=@CompanyId
",
    new { POSId, CompanyId = companyId.Value },
    tran);

                // The order type is re-read inside the transaction. Takeaway and delivery move
                // only OPEN dining orders to KITCHEN; every other type is closed below.
                if (orderType == "TAKEAWAY" || orderType == "DELIVERY")
                {
                    await con.ExecuteAsync(@"

UPDATE POSDiningOrders
SET
    OrderStatus='KITCHEN'
WHERE
    POSId=@POSId
    AND OrderStatus='OPEN'

",
    new { POSId },
    tran);
                }
                else
                {
                    // Closes the dining order with a UTC time whatever its current status.
                    await con.ExecuteAsync(@"

UPDATE POSDiningOrders
SET
    OrderStatus='CLOSED',
    ClosedAt=GETUTCDATE()
WHERE
    POSId=@POSId

",
    new { POSId },
    tran);


                }


                /*
                  STEP 5
                  Free Table
                */

                if (orderType == "DINEIN")
                {
                    // Finds the table through the header's DiningOrderId; if no dining order
                    // matches, no table changes.
                    await con.ExecuteAsync(@"

UPDATE RestaurantTables
SET Status='Available'
WHERE TableId=
(
    SELECT DO.TableId
    FROM POSDiningOrders DO
    INNER JOIN POSHeaders PH
        ON PH.DiningOrderId=DO.DiningOrderId
    WHERE PH.POSId=@POSId
)

",
        new
        {
            POSId
        },
        tran);
                }
                if (orderType == "TAKEAWAY" || orderType == "DELIVERY")
                {
                    // Picks the active chef with the lowest UserId who has no COOKING order in
                    // this company.
                    var chefUserId = await con.ExecuteScalarAsync<long?>(@"

SELECT TOP 1
    C.UserId

FROM Users C

WHERE
    C.CompanyId = @CompanyId

    AND C.Role = 'CHEF'

    AND C.Status = 'ACTIVE'

    AND NOT EXISTS
    (
        SELECT 1
        FROM POSDiningOrders D
        WHERE
            D.CompanyId = @CompanyId
            AND D.ChefUserId = C.UserId
            AND D.OrderStatus = 'COOKING'
    )

ORDER BY
    C.UserId

",
        new
        {
            CompanyId = companyId.Value
        },
        tran);

                    // With no free chef the order stays in KITCHEN, as set above, and the header
                    // keeps its KITCHEN status.
                    if (chefUserId != null)
                    {
                        // Only a dining order still in KITCHEN is moved to COOKING, and the header
                        // below is set to match.
                        await con.ExecuteAsync(@"

UPDATE POSDiningOrders

SET
    ChefUserId = @ChefUserId,
    OrderStatus = 'COOKING'

WHERE
    POSId = @POSId

    AND OrderStatus = 'KITCHEN'

",
            new
            {
                POSId,
                ChefUserId = chefUserId
            },
            tran);

                        await con.ExecuteAsync(@"

UPDATE POSHeaders

SET Status = 'COOKING'

WHERE POSId = @POSId

AND CompanyId = @CompanyId

",
            new
            {
                POSId,
                CompanyId = companyId.Value
            },
            tran);
                    }
                }
                /*
                  COMMIT ALL
                */

                tran.Commit();

                // Reached only after the commit.
                return RedirectToPage("/Invoices/Index");
            }
            catch (Exception ex)
            {
                // Undoes every step, then rethrows a new exception whose message carries the full
                // text of the original, including its stack trace.
                tran.Rollback();
                throw new Exception(ex.ToString());
            }
        }
    }
}
