#nullable disable
#pragma warning disable 1591

namespace TalriVan.Pages.Manufacturing.Reports.Sales {
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    

    
    #line default
    #line hidden
                        using System.Data.Common;

    #line default
    #line hidden
    

    #line default
    #line hidden
                        using TalriVan.Data;

    #line default
    #line hidden
                        using TalriVan.Services;

    #line default
    #line hidden
                        using Microsoft.AspNetCore.Mvc;

    #line default
    #line hidden
                        using Microsoft.Data.SqlClient;

    #line default
    #line hidden
                        using QuestPDF.Fluent;

    #line default
    #line hidden
                        using QuestPDF.Helpers;

    #line default
    #line hidden
    
     using QuestPDF.Infrastructure;

    #line default
    #line hidden
    
     using ClosedXML.Excel;

    #line default
    #line hidden
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Manufacturing/Reports/Sales/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Manufacturing_Reports_Sales_Index : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "get", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("reportForm"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        #pragma warning restore 0169
        /// <summary>
        /// The scope manager is created on first use, because it needs this page's writing-scope
        /// methods.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// This renders the whole page in document order, so markup, attribute values and scripts
        /// are emitted strictly in sequence.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            
  
    ViewData["Title"] = "Sales Report";

    #line default
    #line hidden
            WriteLiteral(@"
<div class=""sales-report-page"">

    <!-- =========================================================
         PAGE HEADER
         ========================================================= -->

    <div class=""page-header"">

        <div>
            <h1>
                <i class=""bi bi-graph-up-arrow""></i>
                Sales Report
            </h1>

            <p>
                View and analyse sales, invoices and payment information
            </p>
        </div>

        <div class=""header-actions"">

            <button type=""button""
                    class=""btn btn-outline-primary""
                    onclick=""window.print()"">

                <i class=""bi bi-printer""></i>
                Print

            </button>

            <button type=""button""
                    class=""btn btn-success""
                    onclick=""exportExcel()"">

                <i class=""bi bi-file-earmark-excel""></i>
                Excel

            </button>

            <button type=""button""
                    class=""btn btn-danger""
                    onclick=""exportPdf()"">

                <i class=""bi bi-file-earmark-pdf""></i>
                PDF

            </button>

        </div>

    </div>


    <!-- =========================================================
         FILTER CARD
         ========================================================= -->

    <div class=""report-card"">

        <div class=""report-card-header"">

            <div>
                <h3>
                    <i class=""bi bi-funnel""></i>
                    Sales Filters
                </h3>

                <span>
                    Filter sales by customer and invoice date
                </span>
            </div>

        </div>


        <div class=""report-card-body"">

            ");
            // The form body runs as a callback when its content is requested. Every Begin must be
            // paired with the End below, because the scope manager works as a stack and nested
            // option tags are opened inside it.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "5112cc94798a3b5f931e4e5231e4b0f6cfd0c71e4f52ab3314c86d59f34ee7af6491", async() => {
                WriteLiteral(@"

                <div class=""row g-3"">


                    <!-- CUSTOMER -->

                    <div class=""col-md-4"">

                        <label for=""CustomerId""
                               class=""form-label"">

                            Customer

                        </label>

                        <select id=""CustomerId""
                                name=""CustomerId""
                                class=""form-select"">

                            ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "5112cc94798a3b5f931e4e5231e4b0f6cfd0c71e4f52ab3314c86d59f34ee7af7281", async() => {
                    WriteLiteral("\r\n                                All Customers\r\n                            ");
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
#nullable restore
// The "All Customers" option has an empty value, so choosing it submits CustomerId with no value.
// clearFilters relies on this by setting the select to "".
__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;

#line default
#line hidden
#nullable disable
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                // Default content is produced only if no tag helper already replaced it. This
                // keeps a helper's own output from being overwritten.
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                // End restores the enclosing form's execution context. Skipping it would leave
                // later code writing into the option's context.
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n\r\n");
#nullable restore
                                 // The dropdown lists customers only when ViewData holds an
                                 // IEnumerable of objects under "Customers". Otherwise only the
                                 // "All Customers" option is rendered.
                                 if (ViewData["Customers"] is IEnumerable<object> customers)
                                {
                                    // Each item is dynamic, so CustomerName and CustomerId are
                                    // looked up at run time. An item lacking either member throws
                                    // while the page renders.
                                    foreach (dynamic customer in customers)
                                    {

#line default
#line hidden
#nullable disable
                WriteLiteral("                                    ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "5112cc94798a3b5f931e4e5231e4b0f6cfd0c71e4f52ab3314c86d59f34ee7af9093", async() => {
                    WriteLiteral("\r\n\r\n                                        ");
#nullable restore
                                   Write(customer.CustomerName);

#line default
#line hidden
#nullable disable
                    WriteLiteral("\r\n\r\n                                    ");
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                BeginWriteTagHelperAttribute();
#nullable restore
                // The option's value is the customer's id as text. This is what the form submits
                // as CustomerId.
                WriteLiteral(customer.CustomerId);

#line default
#line hidden
#nullable disable
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
#nullable restore
__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;

#line default
#line hidden
#nullable disable
                __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
#nullable restore
// The selected attribute is written only when this comparison is true; a false value drops the
// attribute entirely. customer.CustomerId is bound at run time and cast to long. A customer whose
// id is null or not numeric throws here during rendering.
AddHtmlAttributeValue("", 3040, Model.CustomerId == (long)customer.CustomerId, 3040, 48, false);

#line default
#line hidden
#nullable disable
                EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n");
#nullable restore
                                    }
                                }

#line default
#line hidden
#nullable disable
                WriteLiteral(@"
                        </select>

                    </div>


                    <!-- FROM DATE -->

                    <div class=""col-md-3"">

                        <label for=""FromDate""
                               class=""form-label"">

                            From Date

                        </label>

                        <input type=""date""
                               id=""FromDate""
                               name=""FromDate""
                               class=""form-control""");
                BeginWriteAttribute("value", "\r\n                               value=\"", 3799, "\"", 3880, 1);
#nullable restore
// An input of type date only accepts a value written as year-month-day with dashes, so this format
// must not follow the display format used in the table. When FromDate is null the value attribute
// is left out and the field starts empty.
WriteAttributeValue("", 3839, Model.FromDate?.ToString("yyyy-MM-dd"), 3839, 41, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\r\n\r\n                    </div>\r\n\r\n\r\n                    <!-- TO DATE -->\r\n\r\n                    <div class=\"col-md-3\">\r\n\r\n                        <label for=\"ToDate\"\r\n                               class=\"form-label\">\r\n\r\n                            To Date\r\n\r\n                        </label>\r\n\r\n                        <input type=\"date\"\r\n                               id=\"ToDate\"\r\n                               name=\"ToDate\"\r\n                               class=\"form-control\"");
                BeginWriteAttribute("value", "\r\n                               value=\"", 4365, "\"", 4444, 1);
#nullable restore
// The same rule applies as for FromDate: year-month-day with dashes, and no attribute when ToDate
// is null.
WriteAttributeValue("", 4405, Model.ToDate?.ToString("yyyy-MM-dd"), 4405, 39, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" />

                    </div>


                    <!-- ACTIONS -->

                    <div class=""col-md-2 d-flex align-items-end"">

                        <button type=""submit""
                                class=""btn btn-primary w-100"">

                            <i class=""bi bi-search""></i>
                            Generate

                        </button>

                    </div>

                </div>


                <div class=""filter-actions mt-3"">

                    <button type=""button""
                            class=""btn btn-outline-secondary""
                            onclick=""clearFilters()"">

                        <i class=""bi bi-x-circle""></i>
                        Clear Filters

                    </button>

                </div>

            ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
#nullable restore
// A GET form puts the filters in the query string. That keeps a generated report reloadable by
// URL, and the export scripts rebuild the same query from this form.
__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_1.Value;

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            // The id reportForm is looked up by clearFilters, exportExcel and exportPdf. Renaming
            // it silently breaks all three buttons: the exports return early and clearFilters
            // throws.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_2);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n\r\n        </div>\r\n\r\n    </div>\r\n\r\n\r\n    <!-- =========================================================\r\n         SUMMARY CARDS\r\n         ========================================================= -->\r\n\r\n    <div class=\"row g-3 summary-row\">\r\n\r\n\r\n        <!-- INVOICES -->\r\n\r\n        <div class=\"col-lg-3 col-md-6\">\r\n\r\n            <div class=\"summary-card\">\r\n\r\n                <div class=\"summary-icon\">\r\n\r\n                    <i class=\"bi bi-receipt\"></i>\r\n\r\n                </div>\r\n\r\n                <div>\r\n\r\n                    <span>\r\n                        Invoices\r\n                    </span>\r\n\r\n                    <strong>\r\n                        ");
#nullable restore
                   // This counts the listed rows, so it always matches the record count badge
                   // above the table.
                   Write(Model.Rows.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                    </strong>

                </div>

            </div>

        </div>


        <!-- SALES -->

        <div class=""col-lg-3 col-md-6"">

            <div class=""summary-card"">

                <div class=""summary-icon sales-icon"">

                    <i class=""bi bi-currency-dollar""></i>

                </div>

                <div>

                    <span>
                        Total Sales
                    </span>

                    <strong>
                        ");
#nullable restore
                   // N2 gives two decimals with the culture's group separator. For example,
                   // 1234567.891 shows as 1,234,567.89 where the culture groups with commas.
                   Write(Model.TotalSales.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                    </strong>

                </div>

            </div>

        </div>


        <!-- PAID -->

        <div class=""col-lg-3 col-md-6"">

            <div class=""summary-card"">

                <div class=""summary-icon paid-icon"">

                    <i class=""bi bi-check-circle""></i>

                </div>

                <div>

                    <span>
                        Paid Amount
                    </span>

                    <strong>
                        ");
#nullable restore
                   Write(Model.TotalPaid.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                    </strong>

                </div>

            </div>

        </div>


        <!-- BALANCE -->

        <div class=""col-lg-3 col-md-6"">

            <div class=""summary-card"">

                <div class=""summary-icon balance-icon"">

                    <i class=""bi bi-hourglass-split""></i>

                </div>

                <div>

                    <span>
                        Outstanding
                    </span>

                    <strong>
                        ");
#nullable restore
                   Write(Model.TotalBalance.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                    </strong>

                </div>

            </div>

        </div>

    </div>


    <!-- =========================================================
         REPORT RESULT
         ========================================================= -->

    <div class=""report-card"">

        <div class=""report-card-header result-header"">

            <div>

                <h3>

                    <i class=""bi bi-table""></i>

                    Sales Results

                </h3>

                <span>
                    Sales / Revenue Details
                </span>

            </div>


            <span class=""record-count"">

                ");
#nullable restore
           Write(Model.Rows.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

            </span>

        </div>


        <div class=""table-responsive"">

            <table class=""table report-table"">

                <thead>

                    <tr>

                        <th>#</th>

                        <th>
                            Invoice No
                        </th>

                        <th>
                            Invoice Date
                        </th>

                        <th>
                            Customer
                        </th>

                        <th>
                            Order No
                        </th>

                        <th class=""text-end"">
                            Invoice Amount
                        </th>

                        <th class=""text-end"">
                            Paid Amount
                        </th>

                        <th class=""text-end"">
                            Balance
                        </th>

                        <th>
                            Status
                        </th>

                        <th>
                            Due Date
                        </th>

                    </tr>

                </thead>


                <tbody>

");
#nullable restore
                     // The same Any() check gates the footer further down, so an empty result
                     // shows the no-data row and no totals.
                     if (Model.Rows.Any())
                    {
                        // The row number is a 1-based display counter by list position. It is
                        // unrelated to any invoice id.
                        int sNo = 1;

                        foreach (var row in Model.Rows)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <tr>\r\n\r\n                                <td>\r\n                                    ");
#nullable restore
                               Write(sNo);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>


                                <td>

                                    <span class=""invoice-number"">

                                        ");
#nullable restore
                                   Write(row.InvoiceNo);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

                                    </span>

                                </td>


                                <td>
                                    ");
#nullable restore
                               // The "/" in a custom format is the current culture's date
                               // separator, not a literal slash. So day 5 of month 3 renders as
                               // 05/03 plus the year, or 05.03 plus the year where the culture
                               // uses a dot. A null date shows "-".
                               Write(row.InvoiceDate?.ToString("dd/MM/yyyy") ?? "-");

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>


                                <td>

                                    <strong>
                                        ");
#nullable restore
                                   // Only a null name becomes "Walk-in Customer". An empty string
                                   // still renders an empty cell.
                                   Write(row.CustomerName ?? "Walk-in Customer");

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                    </strong>

                                </td>


                                <td>
                                    ");
#nullable restore
                               Write(row.OrderNo ?? "-");

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>


                                <td class=""amount"">

                                    ");
#nullable restore
                               Write(row.InvoiceAmount.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

                                </td>


                                <td class=""amount paid"">

                                    ");
#nullable restore
                               Write(row.PaidAmount.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

                                </td>


                                <td class=""amount balance"">

                                    ");
#nullable restore
                               Write(row.Balance.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

                                </td>


                                <td>

");
#nullable restore
                                     
                                        // Matching is case-insensitive because the status is
                                        // upper-cased with the invariant culture, so "paid" and
                                        // "Paid" both get status-paid. A null status becomes ""
                                        // and falls to status-default, as does any unknown value.
                                        // Surrounding spaces are not trimmed, so " PAID" also gets
                                        // the default badge.
                                        var statusClass =
                                            (row.Status ?? "")
                                                .ToUpperInvariant()
                                               switch
                                        {
                                            "PAID" => "status-paid",
                                            "SENT" => "status-sent",
                                            "DRAFT" => "status-draft",
                                            "CANCELLED" => "status-cancelled",
                                            _ => "status-default"
                                        };

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                                    <span");
            BeginWriteAttribute("class", " class=\"", 12315, "\"", 12348, 2);
            WriteAttributeValue("", 12323, "status-badge", 12323, 12, true);
#nullable restore
// The leading space separates this class from "status-badge". The result is, for example,
// class="status-badge status-paid".
WriteAttributeValue(" ", 12335, statusClass, 12336, 12, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@">

                                        ");
#nullable restore
                                   // The raw status text is shown, not the mapped key. The badge
                                   // CSS upper-cases it visually, so "Paid" and "PAID" look the
                                   // same. Null, empty or whitespace shows "-".
                                   Write(string.IsNullOrWhiteSpace(row.Status) ? "-" : row.Status);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

                                    </span>

                                </td>


                                <td>

                                    ");
#nullable restore
                               // This uses the same culture-dependent separator as the invoice
                               // date. A missing due date shows "-".
                               Write(row.DueDate?.ToString("dd/MM/yyyy") ?? "-");

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

                                </td>

                            </tr>
");
#nullable restore
                            // The counter advances only after the row is written, so the first row
                            // shows 1.
                            sNo++;
                        }
                    }
                    else
                    {

#line default
#line hidden
#nullable disable
            // The colspan must equal the header's column count, which is ten. Adding or removing a
            // column means changing it here.
            WriteLiteral(@"                        <tr>

                            <td colspan=""10""
                                class=""no-data"">

                                <i class=""bi bi-inbox""></i>

                                <h4>
                                    No sales records found
                                </h4>

                                <p>
                                    Change the filters and generate the report again.
                                </p>

                            </td>

                        </tr>
");
#nullable restore
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                </tbody>\r\n\r\n\r\n");
#nullable restore
                 if (Model.Rows.Any())
                {

#line default
#line hidden
#nullable disable
            // The footer spans 5 + 3 + 2 = 10 columns. The first five cover # through Order No, so
            // the three totals sit under Invoice Amount, Paid Amount and Balance, and the last two
            // cover Status and Due Date.
            WriteLiteral(@"                    <tfoot>

                        <tr>

                            <th colspan=""5""
                                class=""text-end"">

                                Total

                            </th>

                            <th class=""amount"">

                                ");
#nullable restore
                           // The footer shows the model's totals rather than sums of the listed
                           // rows computed here. The same three values also feed the summary
                           // cards.
                           Write(Model.TotalSales.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

                            </th>

                            <th class=""amount"">

                                ");
#nullable restore
                           Write(Model.TotalPaid.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

                            </th>

                            <th class=""amount"">

                                ");
#nullable restore
                           Write(Model.TotalBalance.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

                            </th>

                            <th colspan=""2""></th>

                        </tr>

                    </tfoot>
");
#nullable restore
                }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
            </table>

        </div>

    </div>

</div>


<!-- =============================================================
     CSS
     ============================================================= -->

<style>

    .sales-report-page {
        padding: 25px;
        background: #f8fafc;
        min-height: calc(100vh - 80px);
    }


    .page-header {
        display: flex;
        justify-content: space-between;
        align-items: center;
        margin-bottom: 25px;
    }


        .page-header h1 {
            margin: 0;
            font-size: 28px;
            font-weight: 700;
            color: #101828;
        }


            .page-header h1 i {
                margin-right: 8px;
            }


        .page-header p {
            margin: 5px 0 0;
            color: #667085;
        }


    .header-actions {
        display: flex;
        gap: 8px;
    }


    .report-card {
        background: #ffffff;
        border: 1px solid #eaecf");
            WriteLiteral(@"0;
        border-radius: 12px;
        box-shadow: 0 2px 8px rgba(16, 24, 40, 0.04);
        margin-bottom: 20px;
        overflow: hidden;
    }


    .report-card-header {
        padding: 18px 20px;
        border-bottom: 1px solid #eaecf0;
        display: flex;
        justify-content: space-between;
        align-items: center;
    }


        .report-card-header h3 {
            margin: 0;
            font-size: 17px;
            font-weight: 700;
            color: #101828;
        }


            .report-card-header h3 i {
                margin-right: 7px;
            }


        .report-card-header span {
            color: #667085;
            font-size: 13px;
        }


    .report-card-body {
        padding: 20px;
    }


    .filter-actions {
        display: flex;
        justify-content: flex-end;
    }


    .summary-row {
        margin-bottom: 20px;
    }


    .summary-card {
        background: #ffffff;
        border: 1px solid #e");
            WriteLiteral(@"aecf0;
        border-radius: 12px;
        padding: 18px;
        display: flex;
        align-items: center;
        gap: 15px;
        height: 100%;
        box-shadow: 0 2px 8px rgba(16, 24, 40, 0.04);
    }


    .summary-icon {
        width: 48px;
        height: 48px;
        border-radius: 10px;
        display: flex;
        align-items: center;
        justify-content: center;
        background: #eef4ff;
        color: #175cd3;
        font-size: 22px;
    }


    .sales-icon {
        background: #ecfdf3;
        color: #027a48;
    }


    .paid-icon {
        background: #eff8ff;
        color: #026aa2;
    }


    .balance-icon {
        background: #fff6ed;
        color: #c4320a;
    }


    .summary-card span {
        display: block;
        color: #667085;
        font-size: 13px;
        margin-bottom: 3px;
    }


    .summary-card strong {
        display: block;
        color: #101828;
        font-size: 21px;
        font-weight: ");
            WriteLiteral(@"700;
    }


    .result-header {
        background: #fcfcfd;
    }


    .record-count {
        background: #eef4ff;
        color: #175cd3 !important;
        border-radius: 20px;
        padding: 5px 12px;
        font-weight: 600;
    }


    .table-responsive {
        overflow-x: auto;
    }


    .report-table {
        margin: 0;
        min-width: 1100px;
    }


        .report-table thead th {
            background: #f9fafb;
            color: #475467;
            font-size: 12px;
            font-weight: 700;
            text-transform: uppercase;
            white-space: nowrap;
            padding: 13px 12px;
            border-bottom: 1px solid #eaecf0;
        }


        .report-table tbody td {
            padding: 13px 12px;
            color: #344054;
            border-bottom: 1px solid #f2f4f7;
            white-space: nowrap;
        }


        .report-table tbody tr:hover {
            background: #f9fafb;
        }


        .r");
            WriteLiteral(@"eport-table tfoot th {
            background: #f9fafb;
            padding: 14px 12px;
            border-top: 2px solid #d0d5dd;
            font-weight: 700;
        }


    .amount {
        text-align: right;
        font-variant-numeric: tabular-nums;
        font-weight: 600;
    }


    .paid {
        color: #027a48 !important;
    }


    .balance {
        color: #b42318 !important;
    }


    .invoice-number {
        display: inline-block;
        background: #f2f4f7;
        color: #344054;
        padding: 5px 9px;
        border-radius: 5px;
        font-size: 12px;
        font-weight: 700;
    }


    .status-badge {
        display: inline-block;
        padding: 5px 9px;
        border-radius: 15px;
        font-size: 11px;
        font-weight: 700;
        text-transform: uppercase;
    }


    .status-paid {
        background: #ecfdf3;
        color: #027a48;
    }


    .status-sent {
        background: #eff8ff;
        color: #02");
            WriteLiteral(@"6aa2;
    }


    .status-draft {
        background: #f2f4f7;
        color: #475467;
    }


    .status-cancelled {
        background: #fef3f2;
        color: #b42318;
    }


    .status-default {
        background: #f2f4f7;
        color: #475467;
    }


    .no-data {
        text-align: center;
        padding: 70px 20px !important;
        color: #667085;
    }


        .no-data i {
            display: block;
            font-size: 45px;
            color: #98a2b3;
            margin-bottom: 10px;
        }


        .no-data h4 {
            margin: 10px 0 5px;
            color: #344054;
        }


        .no-data p {
            margin: 0;
        }


    ");
            // On narrow screens the header stacks, and the action and clear buttons stretch to
            // full width.
            WriteLiteral(@"@media (max-width: 768px) {

        .sales-report-page {
            padding: 15px;
        }

        .page-header {
            flex-direction: column;
            align-items: flex-start;
            gap: 15px;
        }

        .header-actions {
            width: 100%;
            flex-wrap: wrap;
        }

            .header-actions .btn {
                flex: 1;
            }

        .filter-actions {
            justify-content: stretch;
        }

            .filter-actions .btn {
                width: 100%;
            }
    }


    ");
            // When printing, the action buttons and summary cards are hidden, and page padding and
            // card shadows are removed so only report content goes to paper.
            WriteLiteral(@"@media print {

        .page-header .header-actions,
        .report-card:first-of-type,
        .summary-row {
            display: none !important;
        }

        .sales-report-page {
            padding: 0;
            background: white;
        }

        .report-card {
            box-shadow: none;
            border: none;
        }
    }

</style>


<!-- =============================================================
     JAVASCRIPT
     ============================================================= -->

<script>

    function clearFilters() {

        document.getElementById(""CustomerId"").value = """";
        document.getElementById(""FromDate"").value = """";
        document.getElementById(""ToDate"").value = """";

        document.getElementById(""reportForm"").submit();

    }


    function exportExcel() {

        const form =
            document.getElementById(""reportForm"");

        if (!form) {
            return;
        }

        const params =
  ");
            // Export parameters are read from the form's current field values, not from the last
            // generated report. A filter changed without pressing Generate therefore goes into the
            // export but not into the table on screen. The handler key picks the named page
            // handler, and the filter pairs follow it.
            WriteLiteral(@"          new URLSearchParams(
                new FormData(form)
            );

        window.location.href =
            ""?handler=ExportExcel&"" +
            params.toString();

    }


    function exportPdf() {

        const form =
            document.getElementById(""reportForm"");

        if (!form) {
            return;
        }

        const params =
            new URLSearchParams(
                new FormData(form)
            );

        window.location.href =
            ""?handler=ExportPdf&"" +
            params.toString();

    }

</script>");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<IndexModel> Html { get; private set; }
        /// <summary>
        /// ViewData is the page context's dictionary cast to the typed form. If PageContext is null
        /// this is null, and reading Model then throws a NullReferenceException.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel>)PageContext?.ViewData;
        public IndexModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
