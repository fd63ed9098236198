#pragma warning disable 1591

namespace TalriVan.Pages.POS {
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    #line hidden
    using TalriVan;
    using TalriVan.Models;
    using TalriVan.Services;
    using TalriVan.Globalization;
    using TalriVan.Pages;
    using TalriVan.Pages.Masters;
    using TalriVan.Pages.SalesReports;
    using TalriVan.Pages.Settings;
    using Microsoft.AspNetCore.Authentication.Cookies;
    
    // Ties this class to the /Pages/POS/Index.cshtml page path. A metadata update creates a new
    // instance instead of changing this one.
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/POS/Index.cshtml")]
    #nullable restore
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute()]
    internal sealed class Pages_POS_Index : Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #line hidden

        /// <summary>
        /// Writes the page markup in document order.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
WriteLiteral("\r\n\r\n\r\n");
  
    // Only the ViewData title is set here; the visible heading text is swapped by the script when
    // the mode changes.
    ViewData["Title"] = "POS Sale";

#line default
#line hidden
#nullable disable
// The element ids in this markup are what the script selects by. Renaming one here without the
// script breaks that control. returnPanel starts hidden, so the page opens in sale mode.
WriteLiteral(@"
<div class=""container-fluid"">

    <div class=""card shadow-sm"">

        <div class=""card-header d-flex justify-content-between align-items-center"">

            <h3 class=""mb-0"">
                <i class=""bi bi-cart""></i>
                <span id=""pageTitle"">POS Sale</span>
            </h3>

            <div class=""btn-group"">

                 <button class=""btn btn-success active""
            id=""btnSaleMode"">
        Sale
    </button>

                              <button class=""btn btn-outline-danger""
                        id=""btnReturnMode"">
                    Return
                </button>

            </div>

        </div>

        <div id=""returnPanel"" style=""display:none;"" class=""mb-3"">

            <label class=""form-label"">
                Receipt / Invoice No
            </label>

            <div class=""input-group"">

    <input type=""text""
           id=""txtReturnInvoice""
           class=""form-control""
   " +
"        placeholder=\"Enter Receipt / Invoice No\" />\r\n\r\n    <button class=\"btn btn-danger\"\r\n            id=\"btnSearchReturn\">\r\n\r\n        <i class=\"bi bi-search\"></i>\r\n        Search\r\n\r\n    </button>\r\n\r\n    <button type=\"button\"\r\n            class=\"btn btn-secondary\"\r\n            id=\"btnClearReturn\">\r\n\r\n        <i class=\"bi bi-x-circle\"></i>\r\n        Clear\r\n\r\n    </button>\r\n\r\n</div>\r\n\r\n<!-- RETURN INVOICE MATCHING RESULTS -->\r\n<div id=\"returnInvoiceResults\"\r\n     class=\"list-group mt-2\"\r\n     style=\"display:none;\">\r\n</div>\r\n\r\n        </div>\r\n\r\n        <div class=\"card-body\">\r\n\r\n            <div id=\"salePanel\">\r\n\r\n                <!-- CUSTOMER / SALES / PAYMENT -->\r\n                <div class=\"row mb-4\">\r\n\r\n                    <!-- Customer -->\r\n                    <div class=\"col-md-4\">\r\n\r\n                        <label class=\"form-label\">\r\n                            Customer\r\n                        </label>\r\n\r\n                        <select id=\"ddlCustomer\"\r\n                                class=\"form-select\">\r\n    ");
WriteLiteral(@"                    </select>

                    </div>

                    <!-- Sales Person -->
                    <div class=""col-md-4"">

                        <label class=""form-label"">
                            <i class=""bi bi-person-badge""></i>
                            Sales Person
                        </label>

                        <select id=""ddlSalesPerson""
                                class=""form-select"">
                        </select>

                    </div>

                    <!-- Payment -->
                    <div class=""col-md-4"">

                        <label class=""form-label"">
                            Payment Method
                        </label>

                        <select id=""ddlPaymentMethod""
                                class=""form-select"">
                        </select>

                    </div>

                </div>

            </div>

            <!-- POS WORK AREA -->
            <div class=""row g-4"">

                <!-- =");
WriteLiteral("==================================== -->\r\n                <!-- LEFT : ITEM SEARCH / ITEM LIST -->\r\n                <!-- ===================================== -->\r\n\r\n                <div class=\"col-lg-5\">\r\n\r\n                    <div class=\"card h-100\">\r\n\r\n                        <div class=\"card-header\">\r\n\r\n                            <h5 class=\"mb-0\">\r\n                                <i class=\"bi bi-search\"></i>\r\n                                Search Item\r\n                            </h5>\r\n\r\n                        </div>\r\n\r\n                        <div class=\"card-body\">\r\n\r\n                            <!-- Search -->\r\n                            <div class=\"input-group mb-3\">\r\n\r\n                                <input type=\"text\"\r\n                                       id=\"txtSearch\"\r\n                                       class=\"form-control\"\r\n                                       placeholder=\"Search SKU / Item / Barcode...\" />\r\n\r\n                                <button type=\"button\"\r\n                        ");
WriteLiteral(@"                class=""btn btn-primary""
                                        id=""btnStartScanner""
                                        title=""Scan Barcode"">

                                    <i class=""bi bi-upc-scan""></i>

                                </button>

                            </div>

                            <!-- Barcode Scanner -->
                            <div id=""reader""
                                 style=""width:100%;display:none;""
                                 class=""mb-3"">
                            </div>

                            <!-- Search Results -->
                            <div id=""searchResults""
                                 class=""list-group pos-item-results"">
                            </div>

                            <!-- QUICK ITEMS -->
                            <div class=""mt-3"">

                                <div class=""d-flex justify-content-between align-items-center mb-2"">

                               ");
WriteLiteral(@"     <h6 class=""mb-0"">
                                        <i class=""bi bi-grid""></i>
                                        All Items
                                    </h6>

                                </div>

                                <div id=""quickItemsGrid""
                                     class=""row g-2"">
                                </div>

                            </div>

                        </div>

                    </div>

                </div>


                <!-- ===================================== -->
                <!-- RIGHT : CART -->
                <!-- ===================================== -->

                <div class=""col-lg-7"">

                    <div class=""card h-100"">

                        <div class=""card-header"">

                            <h5 class=""mb-0"">
                                <i class=""bi bi-cart3""></i>
                                Cart
                            </h5>

          ");
WriteLiteral(@"              </div>

                        <div class=""card-body"">

                            <!-- CART ITEMS -->
                            <div id=""cartTable""
                                 class=""pos-cart"">
                            </div>


                            <!-- TOTALS -->
                            <div class=""pos-cart-totals mt-4"">

                                <div class=""d-flex justify-content-between"">
                                    <span>
                                        Subtotal
                                        (<span class=""currencyLabel"">--</span>)
                                    </span>

                                    <strong id=""subTotal"">
                                        0.00
                                    </strong>
                                </div>


                                <div class=""d-flex justify-content-between"">
                                    <span>
                             ");
WriteLiteral(@"           Discount
                                        (<span class=""currencyLabel"">--</span>)
                                    </span>

                                    <strong id=""discountTotal"">
                                        0.00
                                    </strong>
                                </div>


                                <div class=""d-flex justify-content-between"">
                                    <span>
                                        GST / VAT
                                        (<span class=""currencyLabel"">--</span>)
                                    </span>

                                    <strong id=""taxTotal"">
                                        0.00
                                    </strong>
                                </div>


                                <hr />

                                <div class=""d-flex justify-content-between grand-total-row"">

                                    <");
WriteLiteral(@"span>
                                        Grand Total
                                        (<span class=""currencyLabel"">--</span>)
                                    </span>

                                    <strong id=""grandTotal"">
                                        0.00
                                    </strong>

                                </div>

                            </div>


                            <!-- ACTION BUTTONS -->
                            <div class=""text-end mt-4""
                                 id=""actionButtons"">

                                <button id=""btnHeldBills""
                                        class=""btn btn-secondary btn-lg me-2"">

                                    Held Bills

                                </button>


                                <button id=""btnHold""
                                        class=""btn btn-warning btn-lg me-2"">

                                    Hold Bill

           ");
WriteLiteral(@"                     </button>


                                <button id=""btnSale""
                                        class=""btn btn-success btn-lg"">

                                    Complete Sale

                                </button>

                            </div>

                        </div>

                    </div>

                </div>

            </div>

        


            

        </div>

    </div>

</div>

<div class=""modal fade""
     id=""heldBillsModal""
     tabindex=""-1"">

    <div class=""modal-dialog modal-lg"">

        <div class=""modal-content"">

            <div class=""modal-header"">

                <h5 class=""modal-title"">
                    Held Bills
                </h5>

                <button type=""button""
                        class=""btn-close""
                        data-bs-dismiss=""modal"">
                </button>

            </div>

            <div class=""modal-body"">

                <ta");
WriteLiteral(@"ble class=""table table-bordered"">

                    <thead>
                        <tr>
                            <th>Hold No</th>
                            <th>Total</th>
                            <th></th>
                        </tr>
                    </thead>

                    <tbody id=""heldBillsBody"">
                    </tbody>

                </table>

            </div>

        </div>

    </div>

</div>

<!-- PAYMENT CONFIRMATION MODAL -->
<div class=""modal fade""
     id=""paymentModal""
     tabindex=""-1""
     data-bs-backdrop=""static""
     data-bs-keyboard=""false"">

    <div class=""modal-dialog modal-dialog-centered"">

        <div class=""modal-content"">

            <div class=""modal-header bg-primary text-white"">

                <h5 class=""modal-title"">
                    <i class=""bi bi-credit-card""></i>
                    Payment
                </h5>

                <button type=""button""
                        class=""btn-close bt");
// The static backdrop and disabled keyboard mean the payment modal closes only through its
// buttons. The SGD text shares the currencyLabel class, so it is overwritten once the currency
// request returns.
WriteLiteral(@"n-close-white""
                        data-bs-dismiss=""modal"">
                </button>

            </div>

            <div class=""modal-body text-center"">

                <div class=""mb-3"">

                    <small class=""text-muted"">
                        Amount Due
                    </small>

                    <h2 class=""text-primary"">
                        <span class=""currencyLabel"">SGD</span>
                        <span id=""paymentAmount"">0.00</span>
                    </h2>

                </div>

                <div class=""mb-3"">

                    <small class=""text-muted"">
                        Payment Method
                    </small>

                    <h4 id=""paymentMethodName"">
                        -
                    </h4>

                </div>

                <div class=""alert alert-warning"">

                    <i class=""bi bi-info-circle""></i>

                    <strong>
                        Confirm payment has ");
WriteLiteral(@"been received.
                    </strong>

                    <br />

                    <small>
                        Development mode — no payment gateway
                        is connected yet.
                    </small>

                </div>

            </div>

            <div class=""modal-footer"">

                <button type=""button""
                        class=""btn btn-secondary""
                        data-bs-dismiss=""modal"">

                    Cancel

                </button>

                <button type=""button""
                        class=""btn btn-success""
                        id=""btnConfirmPayment"">

                    <i class=""bi bi-check-circle""></i>
                    Confirm Payment

                </button>

            </div>

        </div>

    </div>

</div>

<div class=""modal fade""
     id=""saleSuccessModal""
     tabindex=""-1"">

    <div class=""modal-dialog"">

        <div class=""modal-content"">

           ");
// New Sale both dismisses this modal through data-bs-dismiss and runs its click handler, which
// resets the page state.
WriteLiteral(@" <div class=""modal-header bg-success text-white"">

                <h5 class=""modal-title"">
                    ✓ Sale Completed
                </h5>

                <button type=""button""
                        class=""btn-close btn-close-white""
                        data-bs-dismiss=""modal"">
                </button>

            </div>

            <div class=""modal-body"">

                <h4 class=""text-success"">
                    Sale Completed Successfully
                </h4>

                <hr />

                <p>
                    <strong>Receipt No :</strong>
                    <span id=""lblReceiptNo""></span>
                </p>

                <p>
                    <strong>Total :</strong>
                    <span id=""lblReceiptTotal""></span>
                </p>

            </div>

            <div class=""modal-footer"">

                <button class=""btn btn-primary""
                        id=""btnPrintReceipt"">

                    <i cla");
WriteLiteral(@"ss=""bi bi-printer""></i>
                    Print Receipt

                </button>

                <button class=""btn btn-info""
                        id=""btnEmailReceipt"">

                    <i class=""bi bi-envelope""></i>
                    Email Receipt

                </button>

                <button class=""btn btn-success""
                        id=""btnNewSale""
                        data-bs-dismiss=""modal"">

                    <i class=""bi bi-plus-circle""></i>
                    New Sale

                </button>

            </div>

        </div>

    </div>

</div>

<style>

    .quick-item-card {
        cursor: pointer;
        border: 1px solid #dee2e6;
        border-radius: 8px;
        overflow: hidden;
        background: #fff;
        transition: 0.15s;
        height: 100%;
    }

        .quick-item-card:hover {
            transform: translateY(-2px);
            box-shadow: 0 3px 10px rgba(0,0,0,0.12);
        }

        .quick-");
WriteLiteral(@"item-card img {
            width: 100%;
            height: 90px;
            object-fit: cover;
        }

    .quick-item-placeholder {
        width: 100%;
        height: 90px;
        display: flex;
        align-items: center;
        justify-content: center;
        background: #f1f3f5;
        color: #adb5bd;
        font-size: 30px;
    }

    .quick-item-name {
        font-size: 13px;
        font-weight: 600;
        padding: 7px;
        text-align: center;
        min-height: 48px;
    }

    /* =========================================
           POS ITEM SEARCH
           ========================================= */

    .pos-item-results {
        max-height: 520px;
        overflow-y: auto;
    }

        .pos-item-results .list-group-item {
            cursor: pointer;
            padding: 14px 16px;
            font-size: 15px;
        }

            .pos-item-results .list-group-item:hover {
                background-color: #f1f5f9;
            ");
// The cart list scrolls inside a 520px box, the same height as the item search results.
WriteLiteral(@"}


    /* =========================================
           POS CART
           ========================================= */

    .pos-cart {
        max-height: 520px;
        overflow-y: auto;
        padding-right: 4px;
    }


    .pos-cart-item {
        border: 1px solid #dee2e6;
        border-radius: 10px;
        padding: 14px;
        margin-bottom: 12px;
        background: #fff;
    }


        .pos-cart-item:hover {
            box-shadow: 0 2px 8px rgba(0,0,0,0.08);
        }


        .pos-cart-item label {
            margin-bottom: 4px;
        }


    /* =========================================
           TOTALS
           ========================================= */

    .pos-cart-totals {
        border-top: 1px solid #dee2e6;
        padding-top: 15px;
    }


        .pos-cart-totals > div {
            margin-bottom: 8px;
        }


    .grand-total-row {
        font-size: 22px;
    }

</style>

");
            // The script block is registered as the Scripts section for the layout to render
            // rather than written into the body here.
            DefineSection("Scripts", async() => {
// escapeHtml turns null or undefined into an empty string and escapes the five HTML-significant
// characters. Every server value placed in markup below goes through it. jsArg is for string
// arguments inside double-quoted onclick attributes. JSON.stringify makes a quoted JS literal, and
// the HTML escaping keeps it inside the attribute, which the browser unescapes before running the
// handler. For example, O'Neil becomes "O'Neil" and then &quot;O&#39;Neil&quot;. Numeric arguments
// such as ids and prices are inserted bare.
WriteLiteral(@"

    <script src=""https://unpkg.com/html5-qrcode@2.3.8/html5-qrcode.min.js""></script>

    <script>

        function escapeHtml(value) {
            return String(value ?? """")
                .replace(/&/g, ""&amp;"")
                .replace(/</g, ""&lt;"")
                .replace(/>/g, ""&gt;"")
                .replace(/""/g, ""&quot;"")
                .replace(/'/g, ""&#39;"");
        }

        function jsArg(value) {
            return escapeHtml(JSON.stringify(String(value ?? """")));
        }

        $(document).ready(function () {

            $.get('/api/pos/currency', function(currency) {

                $("".currencyLabel"").text(currency);

            });
        $.get('/api/pos/customers/search', function (data) {

        let walkInId = null;

        data.forEach(function (c) {

        let customerName =
        c.customerName || c.CustomerName;

        let customerId =
        c.customerId || c.CustomerId;

        $('#ddlCustomer').append(
        new Option(
        customerName,
        customerId
        )
        );

        if (customerName === ""Walk-In Customer"") {
        walkInId = customerId;
        }
        });

        console.log(""WalkIn:"", walkInId);
        if (walkInId) {
        $('#ddlCustomer').val(walkInId);
        }

        $('#ddlCustomer').select2({
        placeholder: 'Select Customer',
        width: '100%'
     ");
// Select2 is attached only after the options exist and the walk-in value is set. The change
// trigger makes the Select2 display show that value. PayNow is chosen by exact name; otherwise the
// first method returned is used.
WriteLiteral(@"   });

        $('#ddlCustomer').trigger('change');

        });

        $.get('/api/pos/paymentmethods', function (data) {

        console.log(data);

        data.forEach(function (p) {

        let id = p.paymentMethodId ?? p.PaymentMethodId;
        let name = p.methodName ?? p.MethodName;

        $('#ddlPaymentMethod').append(
        new Option(name, id)
        );
        });

        // Default to PayNow
        let payNow = data.find(x =>
        (x.methodName ?? x.MethodName) === ""PayNow""
        );

        if (payNow) {
        $(""#ddlPaymentMethod"").val(
        payNow.paymentMethodId ?? payNow.PaymentMethodId
        );
        }
        else if (data.length > 0) {
        $(""#ddlPaymentMethod"").val(
        data[0].paymentMethodId ?? data[0].PaymentMethodId
        );
        }

        });

        // ===============================
        // Load Sales Persons
        // ===============================
        $.get('/api/pos/salespersons', functi");
// The blank first salesperson option has value "", which the sale and return requests turn into
// null.
WriteLiteral(@"on (data) {

        console.log(""Sales Persons:"", data);

        $('#ddlSalesPerson').append(
        new Option(""-- Select Sales --"", """")
        );

        data.forEach(function (u) {

        let id = u.userId ?? u.UserId;
        let name = u.fullName ?? u.FullName;

        $('#ddlSalesPerson').append(
        new Option(name, id)
        );
        });

        });

                // ===============================
        // Load All Items - Quick Items
        // ===============================
        $.get('/api/pos/items/all', function (data) {

            console.log(""All Items:"", data);

            let html = """";

            data.forEach(function (x) {

                        let imageUrl = x.imageUrl ?? x.ImageUrl;

        let itemId = x.itemId ?? x.ItemId;
        let sku = x.sku ?? x.SKU ?? """";
        let name = x.itemName ?? x.ItemName ?? """";

        let price = parseFloat(
            x.sellingPrice ?? x.SellingPrice ?? 0
        );

      ");
// Quick item prices, tax and discount are parsed to numbers before they go into the onclick call,
// with 0 for missing values. Items with a blank or whitespace image URL get the placeholder box.
WriteLiteral(@"  let tax = parseFloat(
            x.taxPercent ?? x.TaxPercent ?? 0
        );

        let discount = parseFloat(
            x.discountPercent ?? x.DiscountPercent ?? 0
        );

        // Image placeholder until actual item images are added
        let imageHtml = """";

        if (imageUrl && imageUrl.trim() !== """") {
            imageHtml = `
                <img src=""${escapeHtml(imageUrl)}""
                     alt=""${escapeHtml(name)}"">
            `;
        }
        else {
            imageHtml = `
                <div class=""quick-item-placeholder"">
                    <i class=""bi bi-image""></i>
                </div>
            `;
        }

        html += `
            <div class=""col-6 col-md-4 col-xl-3"">
                <div class=""quick-item-card""
                     onclick=""addItem(
                         ${itemId},
                         ${jsArg(sku)},
                         ${jsArg(name)},
                         ${price},
                         ${tax}");
// State shared by all handlers. currentInvoiceId is 0 when no invoice is loaded and
// currentHoldBillId is null when the cart did not come from a held bill. The scanner button builds
// a new scanner on #reader each time, and the scanner is cleared after the first decoded value.
WriteLiteral(@",
                         ${discount}
                     )"">

                    ${imageHtml}

                    <div class=""quick-item-name"">
                        ${escapeHtml(name)}
                    </div>

                </div>
            </div>
        `;
            });

            $(""#quickItemsGrid"").html(html);

        });

        });
    
        let cart = [];
        let currentHoldBillId = null;
        let currentInvoiceId = 0;
        let isReturnMode = false;
      
        $(""#btnStartScanner"").click(function () {

        $(""#reader"").show();

        const scanner =
        new Html5QrcodeScanner(
        ""reader"",
        {
        fps: 20,
        qrbox: {
        width: 350,
        height: 200
        },
        aspectRatio: 1.7778
        });

        scanner.render(function (decodedText) {

        $(""#txtSearch"").val(decodedText);

        $(""#txtSearch"").trigger(""keyup"", [true]);

        scanner.clear();

        $(""#reader"").hide();
 ");
// A barcode scan reaches here through the triggered keyup. When a scan's search returns exactly one
// item, it is added at once and the box and list are cleared, so a scan that matches one item
// needs no click. This path reads only PascalCase field names. Each keystroke sends its own
// request.
WriteLiteral(@"       });

        });

      

        $(""#txtSearch"").keyup(function(e, fromScan){

            let term=$(this).val();

            if(term.length < 1)
            {
                $(""#searchResults"").html("""");
                return;
            }

            $.get(
                ""/api/pos/items/search?term="" + term,
                function(data){

        if($(""#txtSearch"").val() !== term)
        {
        return;
        }

        if(fromScan && data.length === 1)
        {
        addItem(
        data[0].ItemId,
        data[0].SKU,
        data[0].ItemName,
        parseFloat(data[0].SellingPrice || 0),
        parseFloat(data[0].TaxPercent || 0),
        parseFloat(data[0].DiscountPercent || 0)
        );

        $(""#txtSearch"").val("""");
        $(""#searchResults"").html("""");

        return;
        }

        let html = """";

                                   data.forEach(x=>{

            html += `
            <a href=""#""
               class=""list-group-item list-group-item-action""
                      onclick=""addItem(
${x.ItemId},
${jsArg(x.SKU)}");
// addItem merges by itemId using strict equality, so a number id and a string id count as
// different lines. A repeated add only raises qty by 1 and keeps the price, tax and discount of
// the first add, including any edits made in the cart.
WriteLiteral(@",
${jsArg(x.ItemName)},
${parseFloat(x.SellingPrice || 0)},
${parseFloat(x.TaxPercent || 0)},
${parseFloat(x.DiscountPercent || 0)}
)"">

                ${escapeHtml(x.SKU)} - ${escapeHtml(x.ItemName)}

            </a>`;
        });
        console.log(JSON.stringify(data));
                    $(""#searchResults"").html(html);

                });

        });

        function addItem(
        id,
        sku,
        name,
        price,
        taxPercent,
        discountPercent)
        {
        let existing =
        cart.find(x => x.itemId === id);

        if (existing)
        {
        existing.qty++;
        }
        else
        {
        cart.push({
        itemId: id,
        sku: sku,
        itemName: name,
        qty: 1,
        unitPrice: parseFloat(price || 0),
        taxPercent: parseFloat(taxPercent || 0),
        discountPercent: parseFloat(discountPercent || 0)
        });
        }

        renderCart();
        }

        function renderCart(){

        let ");
// Each cart line is priced with the discount first and tax on the discounted amount. For example,
// qty 2 at 10.00 with 10% discount and 9% tax gives gross 20.00, discount 2.00, taxable 18.00, tax
// 1.62 and line total 19.62. Subtotal adds up gross amounts before discount. The four running sums
// stay unrounded and are only rounded to two places when written out.
WriteLiteral(@"html = """";

        let subtotal = 0;
        let totalDiscount = 0;
        let totalTax = 0;
        let grand = 0;

        cart.forEach((x,index)=>{

        let gross =
        x.qty * x.unitPrice;

        let discountAmount =
        gross * x.discountPercent / 100;

        let taxable =
        gross - discountAmount;

        let taxAmount =
        taxable * x.taxPercent / 100;

        let total =
        taxable + taxAmount;

        subtotal += gross;

        totalDiscount += discountAmount;

        totalTax += taxAmount;

        grand += total;

                   html += `

        <div class=""pos-cart-item"">

            <!-- ITEM HEADER -->

            <div class=""d-flex justify-content-between align-items-start mb-2"">

                <div>

                    <div class=""fw-bold"">
                        ${escapeHtml(x.itemName)}
                    </div>

                    <small class=""text-muted"">
                        ${escapeHtml(x.sku)}
             ");
// Lines are removed and changed by index, matching the cart array position at render time.
WriteLiteral(@"       </small>

                </div>


                     <button
            type=""button""
            class=""btn btn-danger btn-sm""
            onclick=""removeItem(${index})""
            title=""Remove item"">

            <i class=""bi bi-trash""></i>

        </button>

            </div>


            <!-- QTY / PRICE -->

            <div class=""row g-2"">

                <div class=""col-4"">

                    <label class=""small text-muted"">
                        Qty
                    </label>

                          <div class=""input-group"">

            <button type=""button""
                    class=""btn btn-outline-secondary""
                    onclick=""decreaseQty(${index})"">
                −
            </button>

            <input type=""number""
                   value=""${x.qty}""
                   min=""1""
                   step=""1""
                   class=""form-control text-center""
                   onchange=""changeQty(${index},this.value");
// The Total field shows the line total after discount and tax, rounded to two places.
WriteLiteral(@")"">

            <button type=""button""
                    class=""btn btn-outline-secondary""
                    onclick=""increaseQty(${index})"">
                +
            </button>

        </div>

                </div>


                <div class=""col-4"">

                    <label class=""small text-muted"">
                        Price
                    </label>

                    <input type=""number""
                           value=""${x.unitPrice}""
                           step=""0.01""
                           class=""form-control""
                           onchange=""changePrice(${index},this.value)"">

                </div>


                <div class=""col-4"">

                    <label class=""small text-muted"">
                        Total
                    </label>

                    <div class=""form-control bg-light fw-bold"">

                        ${total.toFixed(2)}

                    </div>

                </div>

            </di");
// Discount and tax are per-line percentages that the user can change.
WriteLiteral(@"v>


            <!-- DISCOUNT / TAX -->

            <div class=""row g-2 mt-2"">

                <div class=""col-6"">

                    <label class=""small text-muted"">
                        Discount %
                    </label>

                    <input type=""number""
                           value=""${x.discountPercent}""
                           step=""0.01""
                           class=""form-control""
                           onchange=""changeDiscount(${index},this.value)"">

                </div>


                <div class=""col-6"">

                    <label class=""small text-muted"">
                        GST / Tax %
                    </label>

                    <input type=""number""
                           value=""${x.taxPercent}""
                           step=""0.01""
                           class=""form-control""
                           onchange=""changeTax(${index},this.value)"">

                </div>

            </div>

        </div>");
// lineTotal is written on the item objects but renderCart works out totals from qty, unitPrice,
// discountPercent and taxPercent.
WriteLiteral(@"

        `;

                
            });

                 $(""#cartTable"").html(html);

        $(""#subTotal"").text(
        subtotal.toFixed(2)
        );

        $(""#discountTotal"").text(
        totalDiscount.toFixed(2)
        );

        $(""#taxTotal"").text(
        totalTax.toFixed(2)
        );

            $(""#grandTotal"").text(
                grand.toFixed(2)
            );
        }

              function changeQty(index,qty){

            cart[index].qty = parseFloat(qty);

            cart[index].lineTotal =
                cart[index].qty *
                cart[index].unitPrice;

            renderCart();
        }

                function increaseQty(index)
        {
            let currentQty = parseFloat(cart[index].qty || 0);

            cart[index].qty = currentQty + 1;

            cart[index].lineTotal =
                cart[index].qty *
                cart[index].unitPrice;

            renderCart();
        }


        functi");
// decreaseQty never goes below 1, so a line leaves the cart only through removeItem. Cart controls
// refer to lines by array index. After splice the indexes shift, so renderCart must run to rebuild
// every handler with the new positions. Empty price, discount or tax input is stored as 0.
WriteLiteral(@"on decreaseQty(index)
        {
            let currentQty = parseFloat(cart[index].qty || 1);

            if (currentQty <= 1)
                return;

            cart[index].qty = currentQty - 1;

            cart[index].lineTotal =
                cart[index].qty *
                cart[index].unitPrice;

            renderCart();
        }

        function changePrice(index, price){

        cart[index].unitPrice =
        parseFloat(price || 0);

        cart[index].lineTotal =
        cart[index].qty *
        cart[index].unitPrice;

        renderCart();
        }

        function changeDiscount(index, value){

        cart[index].discountPercent =
        parseFloat(value || 0);

        renderCart();
        }

        function changeTax(index, value){

        cart[index].taxPercent =
        parseFloat(value || 0);

        renderCart();
        }

        function removeItem(index){

            cart.splice(index,1);

            renderCart();
  ");
// Holding posts only the customer and the cart. On success the cart is emptied and the returned
// value is shown as the hold reference. The held-bill list creates a new modal each time it opens,
// and loadHoldBill closes it through getInstance.
WriteLiteral(@"      }

        $(""#btnHold"").click(function(){

        if(cart.length === 0)
        {
        alert(""Cart empty"");
        return;
        }

        let model = {

        customerId: $(""#ddlCustomer"").val(),

        items: cart
        };

        $.ajax({

        url: '/api/pos/hold',

        method: 'POST',

        contentType: 'application/json',

        data: JSON.stringify(model),

        success: function(r){

        alert(""Bill Held : "" + r);

        cart = [];

        renderCart();
        },

        error: function(xhr){

        alert(xhr.responseText);
        }
        });

        });

        $(""#btnHeldBills"").click(function(){

        $.get('/api/pos/holds', function(data){

        let html = '';

        data.forEach(x => {

        html += `
        <tr>

        <td>${escapeHtml(x.HoldNumber)}</td>

        <td>${escapeHtml(x.TotalAmount)}</td>

        <td>

        <button
        class=""btn btn-primary btn-sm""
        onclick=""load");
// loadHoldBill records the hold id before the request, and that id is sent with the next sale or
// return. CartJson is parsed as JSON and replaces the whole cart. Either casing is accepted, a
// missing qty becomes 1, and missing price, tax or discount become 0.
WriteLiteral(@"HoldBill(${x.HoldBillId})"">

        Load

        </button>

        </td>

        </tr>`;
        });

        $(""#heldBillsBody"").html(html);

        let modal =
        new bootstrap.Modal(
        document.getElementById('heldBillsModal'));

        modal.show();
        });
        });

        function loadHoldBill(id)
        {
        currentHoldBillId = id;

        $.get('/api/pos/hold/' + id, function(data){

        let items = JSON.parse(data.CartJson);

        cart = items.map(x => ({
        itemId:
        x.itemId ?? x.ItemId,

        sku:
        x.sku ?? x.SKU ?? """",

        itemName:
        x.itemName ?? x.ItemName ?? """",

        qty:
        parseFloat(
        x.qty ?? x.Qty ?? 1),

        unitPrice:
        parseFloat(
        x.unitPrice ??
        x.UnitPrice ??
        0),

        taxPercent:
        parseFloat(
        x.taxPercent ??
        x.TaxPercent ??
        0),

        discountPercent:
        parseFloat(
 ");
// Checked before the mode split, so an empty cart stops both a sale and a return.
WriteLiteral(@"       x.discountPercent ??
        x.DiscountPercent ??
        0)
        }));

        renderCart();

        bootstrap.Modal
        .getInstance(
        document.getElementById('heldBillsModal'))
        ?.hide();

        alert(""Bill Loaded"");
        });
        }

      $(""#btnSale"").click(function(){

    if(cart.length === 0)
    {
        alert(""Cart empty"");
        return;
    }

    // ==========================================
    // RETURN FLOW
    // ==========================================

    if(isReturnMode)
    {
        let model = {

            invoiceId: currentInvoiceId,

            customerId:
                $(""#ddlCustomer"").val(),

            salesPersonId:
                $(""#ddlSalesPerson"").val() || null,

            holdBillId:
                currentHoldBillId,

            paymentMethodId:
                parseInt($(""#ddlPaymentMethod"").val()),

            amountPaid:
                parseFloat($(""#grandTotal"").text()),");
// In return mode the request goes straight to /api/pos/return without the payment modal.
// amountPaid is parsed back from the #grandTotal text, so it is the two-decimal figure on screen
// (an unrounded 19.6236 is sent as 19.62). The cart and invoice id are reset only on success, so a
// failed return keeps the loaded lines for another try.
WriteLiteral(@"

            items:
                cart
        };

        $.ajax({

            url: '/api/pos/return',

            method: 'POST',

            contentType: 'application/json',

            data: JSON.stringify(model),

            success: function(r){

                alert(
                    ""Return Completed\nReturn No : ""
                    + r.returnNumber
                );

                cart = [];

                currentInvoiceId = 0;

                renderCart();
            },

            error: function(xhr){

                console.log(xhr);

                alert(
                    xhr.responseText ||
                    ""Return failed.""
                );
            }
        });

        return;
    }


    // ==========================================
    // SALE PAYMENT CONFIRMATION
    // ==========================================

    let paymentMethodId =
        parseInt($(""#ddlPaymentMethod"").val());

    let paymentM");
// paymentMethodId goes through parseInt, so an empty or non-numeric selection gives NaN and stops
// here. The method and amount are stored on the modal element. Confirm then posts the values shown
// when the modal opened, even if the cart changes behind it.
WriteLiteral(@"ethodName =
        $(""#ddlPaymentMethod option:selected"").text();

    let amount =
        parseFloat($(""#grandTotal"").text());


    if(!paymentMethodId)
    {
        alert(""Please select a payment method."");
        return;
    }


    // Show amount in payment modal

    $(""#paymentAmount"").text(
        amount.toFixed(2)
    );


    // Show selected payment method

    $(""#paymentMethodName"").text(
        paymentMethodName
    );


    // Store selected payment method

    $(""#paymentModal"").data(
        ""paymentMethodId"",
        paymentMethodId
    );


    // Store amount

    $(""#paymentModal"").data(
        ""amount"",
        amount
    );


    // Open payment modal

    let paymentModal =
        new bootstrap.Modal(
            document.getElementById(
                ""paymentModal""
            )
        );

    paymentModal.show();

});

// ==========================================
// CONFIRM PAYMENT
// =============================");
// currentInvoiceId is sent as invoiceId, and it is 0 for a fresh sale.
WriteLiteral(@"=============

$(""#btnConfirmPayment"").click(function(){

    let paymentMethodId =
        $(""#paymentModal"").data(""paymentMethodId"");

    let amount =
        parseFloat(
            $(""#paymentModal"").data(""amount"")
        );


    if(!paymentMethodId)
    {
        alert(""Payment method is required."");
        return;
    }


    let model = {

        invoiceId:
            currentInvoiceId,

        customerId:
            $(""#ddlCustomer"").val(),

        salesPersonId:
            $(""#ddlSalesPerson"").val() || null,

        holdBillId:
            currentHoldBillId,

        paymentMethodId:
            paymentMethodId,

        amountPaid:
            amount,

        items:
            cart
    };


    let paymentModal =
        bootstrap.Modal.getInstance(
            document.getElementById(
                ""paymentModal""
            )
        );


    $.ajax({

        url: '/api/pos/create',

        method: 'POST',

        contentT");
// The confirm button is disabled while the request is in flight so a second click cannot post the
// sale twice. Both success and error restore its label and enable it again. The invoice id from
// the response is kept so Print Receipt can open that receipt.
WriteLiteral(@"ype: 'application/json',

        data: JSON.stringify(model),


        beforeSend: function(){

            $(""#btnConfirmPayment"")
                .prop(""disabled"", true)
                .html(
                    '<span class=""spinner-border spinner-border-sm""></span> Processing...'
                );

        },


        success: function(r){

            // Close payment modal

            paymentModal.hide();


            // Restore button

            $(""#btnConfirmPayment"")
                .prop(""disabled"", false)
                .html(
                    '<i class=""bi bi-check-circle""></i> Confirm Payment'
                );


            // Store invoice

            currentInvoiceId =
                r.invoiceId;


            // Show invoice number

            $(""#lblReceiptNo"")
                .text(r.invoiceNumber);


            // Show total

            $(""#lblReceiptTotal"")
                .text(
                    $("".currencyLabel"").fir");
// The receipt total uses the first currency label on the page. After success the cart and
// held-bill link are cleared, but currentInvoiceId stays set until New Sale or Clear resets it.
WriteLiteral(@"st().text()
                    + "" ""
                    + amount.toFixed(2)
                );


            // Show success modal

            let successModal =
                new bootstrap.Modal(
                    document.getElementById(
                        ""saleSuccessModal""
                    )
                );

            successModal.show();


            // Clear sale

            cart = [];

            currentHoldBillId = null;

            renderCart();

        },


        error: function(xhr){

            $(""#btnConfirmPayment"")
                .prop(""disabled"", false)
                .html(
                    '<i class=""bi bi-check-circle""></i> Confirm Payment'
                );


            console.log(xhr);

            alert(
                xhr.responseText ||
                ""Payment failed.""
            );

        }

    });

});

        $(""#btnPrintReceipt"").click(function() {

            window.open(
            ");
// Print opens the receipt for currentInvoiceId in a new tab, so it has to be clicked before New
// Sale sets that id back to 0. New Sale resets the cart, hold, invoice, search and salesperson,
// and leaves customer and payment method as they are.
WriteLiteral(@"    ""/api/pos/receipt/"" + currentInvoiceId,
                ""_blank""
            );

        });
        $(""#btnNewSale"").click(function() {

            // Clear cart
            cart = [];

            currentHoldBillId = null;

            currentInvoiceId = 0;

            // Refresh cart display
            renderCart();

            // Clear search
            $(""#txtSearch"").val("""");

            $(""#searchResults"").html("""");

            // Hide barcode scanner
            $(""#reader"").hide();

            // Reset Sales Person
            $(""#ddlSalesPerson"").val("""");

            // Keep Walk-In Customer selected
            // Keep PayNow selected

            // Focus search box
            $(""#txtSearch"").focus();

        });


        $(""#btnReturnMode"").click(function() {

            $(""#salePanel"").hide();

            $(""#returnPanel"").show();

            $(""#pageTitle"").text(""POS Return"");

            $(""#btnSaleMode"")
                .remove");
// Switching modes only changes visibility, labels and the isReturnMode flag; the cart is not
// touched. salePanel holds only the customer, salesperson and payment selects. While hidden they
// keep their values, and the return request still reads them. A blank or whitespace-only invoice
// term clears and hides the match list without a request.
WriteLiteral(@"Class(""btn-success active"")
                .addClass(""btn-outline-success"");

            $(""#btnReturnMode"")
                .removeClass(""btn-outline-danger"")
                .addClass(""btn-danger active"");

            isReturnMode = true;

            $(""#btnSale"")
                .removeClass(""btn-success"")
                .addClass(""btn-danger"")
                .text(""Complete Return"");

            $(""#btnHeldBills"").hide();
            $(""#btnHold"").hide();

            $(""#searchResults"").hide();
            $(""#reader"").hide();

        });

        $(""#btnSaleMode"").click(function() {

            $(""#salePanel"").show();

            $(""#returnPanel"").hide();

            $(""#pageTitle"").text(""POS Sale"");

            $(""#btnReturnMode"")
                .removeClass(""btn-danger active"")
                .addClass(""btn-outline-danger"");

            $(""#btnSaleMode"")
                .removeClass(""btn-outline-success"")
                .addClass(""btn-success active"");

            isReturnMode = false;

            $(""#btnSale"")
                .removeClass(""btn-danger"")
                .addClass(""btn-success"")
                .text(""Complete Sale"");

            $(""#btnHeldBills"").show();
            $(""#btnHold"").show();

            $(""#searchResults"").show();

        });

        
// ==========================================
// SEARCH RETURN INVOICE / RECEIPT MATCHES
// ==========================================

function searchReturnInvoices() {

    let term = $(""#txtReturnInvoice"").val().trim();

    if (term === """") {

        $(""#returnInvoiceResults"")
            .html("""")
            .hide();

        return;
    }

    $.get(
        ""/api/pos/return/matches"",
        {
            term: term
        },
        function(data) {

            let html = """";

            if (!data || data.length === 0) {

                html = `
                    <div class=""list-group-item text-muted"">
                       ");
// Each match button passes the id bare and the invoice number through jsArg. The grand total must
// arrive as a number for toFixed to work.
WriteLiteral(@" No matching invoice found.
                    </div>
                `;

            }
            else {

                data.forEach(function(x) {

                    html += `
                        <button type=""button""
                                class=""list-group-item list-group-item-action""
                                onclick=""loadReturnInvoice(${x.invoiceId ?? x.InvoiceId}, ${jsArg(x.invoiceNumber ?? x.InvoiceNumber)})"">

                            <div class=""d-flex justify-content-between"">

                                <strong>
                                    ${escapeHtml(x.invoiceNumber ?? x.InvoiceNumber)}
                                </strong>

                                <strong>
                                    SGD ${(x.grandTotal ?? x.GrandTotal).toFixed(2)}
                                </strong>

                            </div>

                            <small class=""text-muted"">

                                ${escapeHtml(x.cu");
// Dates are shown in en-GB order, day before month. The search runs on every input event, so each
// keystroke sends a request.
WriteLiteral(@"stomerName ?? x.CustomerName)}
                                -
                                ${new Date(
                                    x.invoiceDate ?? x.InvoiceDate
                                ).toLocaleDateString('en-GB')}

                            </small>

                        </button>
                    `;

                });

            }

            $(""#returnInvoiceResults"")
                .html(html)
                .show();

        }
    ).fail(function(xhr) {

        console.log(xhr);

        $(""#returnInvoiceResults"")
            .html(`
                <div class=""list-group-item text-danger"">
                    Search failed.
                </div>
            `)
            .show();

    });
}


// ==========================================
// SEARCH WHILE TYPING
// ==========================================

$(""#txtReturnInvoice"").on(""input"", function() {

    searchReturnInvoices();

});


// =========================");
// The chosen invoice is fetched again by invoice number, and currentInvoiceId is taken from that
// response rather than from the clicked match. The cart is emptied before the lines are added.
WriteLiteral(@"=================
// SEARCH BUTTON
// ==========================================

$(""#btnSearchReturn"").click(function() {

    searchReturnInvoices();

});


// ==========================================
// LOAD SELECTED RETURN INVOICE
// ==========================================

function loadReturnInvoice(invoiceId, invoiceNumber) {

    $(""#txtReturnInvoice"").val(invoiceNumber);

    $(""#returnInvoiceResults"")
        .html("""")
        .hide();

    $.get(
        ""/api/pos/return/search"",
        {
            invoiceNo: invoiceNumber
        },
        function(r) {

            console.log(r);

            cart = [];

            currentInvoiceId =
                r.invoiceId ?? r.InvoiceId;

            r.items.forEach(function(x) {

                let soldQty =
                    parseFloat(x.Qty ?? x.qty);

                let returnedQty =
                    parseFloat(
                        x.ReturnedQty ??
                        x.returnedQty ??");
// A line whose returned quantity already equals or exceeds the sold quantity is left out.
// Otherwise only the remainder is offered, e.g. sold 5 and returned 2 puts qty 3 in the cart.
// invoiceLineId and returnedQty travel with the item in the posted items array.
WriteLiteral(@"
                        0
                    );

                // Skip fully returned items
                if (soldQty <= returnedQty)
                    return;

                cart.push({

                    invoiceLineId:
                        x.InvoiceLineId ??
                        x.invoiceLineId,

                    itemId:
                        x.ItemId ??
                        x.itemId,

                    sku:
                        x.SKU ??
                        x.sku,

                    itemName:
                        x.ItemName ??
                        x.itemName,

                    // Remaining quantity
                    qty:
                        soldQty -
                        returnedQty,

                    returnedQty:
                        returnedQty,

                    unitPrice:
                        parseFloat(
                            x.UnitPrice ??
                            x.unitPrice
              ");
// Clear resets the return cart, invoice id and hold id. It leaves the sale and return match lists
// alone apart from #searchResults.
WriteLiteral(@"          ),

                    discountPercent:
                        parseFloat(
                            x.DiscountPercent ??
                            x.discountPercent
                        ),

                    taxPercent:
                        parseFloat(
                            x.TaxPercent ??
                            x.taxPercent
                        )

                });

            });

            renderCart();

        }
    ).fail(function(xhr) {

        alert(
            xhr.responseText ||
            ""Invoice not found.""
        );

    });

}

        // ==========================================
// CLEAR RETURN
// ==========================================

$(""#btnClearReturn"").click(function(){

    // Clear invoice number
    $(""#txtReturnInvoice"").val("""");

    // Clear cart
    cart = [];

    // Clear invoice
    currentInvoiceId = 0;

    // Clear hold bill
    currentHoldBillId = null;

    // Refresh cart");
WriteLiteral(@" / totals
    renderCart();

    // Clear search results
    $(""#searchResults"").html("""");

    // Focus invoice field
    $(""#txtReturnInvoice"").focus();

});

    </script>
");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked RazorInject are filled in by the framework when the page is activated.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<IndexModel> Html { get; private set; } = default!;
        /// <summary>
        /// Null when there is no PageContext; Model then fails with a null reference.
        /// </summary>
        public ViewDataDictionary<IndexModel> ViewData => (ViewDataDictionary<IndexModel>)PageContext?.ViewData;
        public IndexModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
