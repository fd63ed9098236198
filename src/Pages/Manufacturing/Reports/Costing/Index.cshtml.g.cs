#pragma warning disable 1591

namespace TalriVan.Pages.Manufacturing.Reports.Costing
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.AspNetCore.Mvc;

    // Renders the costing report for IndexModel. The filter lists come from ViewData "Projects"
    // and "Sites", and every figure and table row comes from the model.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Pages/Manufacturing/Reports/Costing/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Pages_Manufacturing_Reports_Costing_Index : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page top to bottom: header and actions, filter form, summary cards, results
        /// table, then styles and script. Each tag helper block opens and closes its own scope in
        /// that order.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");

    ViewData["Title"] = "Costing Report";

            // The PDF button only opens the browser's print dialog. No file is produced on the
            // server.
            WriteLiteral("\r\n<div class=\"costing-page\">\r\n\r\n    <!-- =========================================================\r\n         PAGE HEADER\r\n         ========================================================= -->\r\n\r\n    <div class=\"page-header\">\r\n\r\n        <div>\r\n            <h1>\r\n                <i class=\"bi bi-calculator\"></i>\r\n                Costing Report\r\n            </h1>\r\n\r\n            <p>\r\n                Project BOQ budget and costing details\r\n            </p>\r\n        </div>\r\n\r\n        <div class=\"header-actions\">\r\n\r\n            <button type=\"button\"\r\n                    class=\"btn btn-outline-secondary\"\r\n                    onclick=\"clearFilters()\">\r\n\r\n                <i class=\"bi bi-x-circle\"></i>\r\n                Clear\r\n\r\n            </button>\r\n\r\n            <button type=\"button\"\r\n                    class=\"btn btn-success\"\r\n                    onclick=\"exportExcel()\">\r\n\r\n                <i class=\"bi bi-file-earmark-excel\"></i>\r\n                Excel\r\n\r\n            </button>\r\n\r\n            <button type=\"button\"\r\n  ");
            WriteLiteral("                  class=\"btn btn-danger\"\r\n                    onclick=\"window.print()\">\r\n\r\n                <i class=\"bi bi-file-earmark-pdf\"></i>\r\n                PDF\r\n\r\n            </button>\r\n\r\n        </div>\r\n\r\n    </div>\r\n\r\n\r\n    <!-- =========================================================\r\n         FILTER CARD\r\n         ========================================================= -->\r\n\r\n    <div class=\"report-card filter-card\">\r\n\r\n        <div class=\"report-card-header\">\r\n\r\n            <div>\r\n\r\n                <h3>\r\n                    <i class=\"bi bi-funnel\"></i>\r\n                    Report Filters\r\n                </h3>\r\n\r\n                <span>\r\n                    Select project and site\r\n                </span>\r\n\r\n            </div>\r\n\r\n        </div>\r\n\r\n\r\n        <div class=\"report-card-body\">\r\n\r\n            ");
__tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "529c0fd03468f8eeb779711dfb2a7f754746b7aede27103bc7b6f39b74ad9a606490", async() => {
                WriteLiteral(@"

                <div class=""row g-3"">


                    <!-- PROJECT -->

                    <div class=""col-md-4"">

                        <label for=""ProjectId""
                               class=""form-label"">

                            Project

                        </label>

                        <select id=""ProjectId""
                                name=""ProjectId""
                                class=""form-select""
                                onchange=""loadSites()"">

                            ");
__tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "529c0fd03468f8eeb779711dfb2a7f754746b7aede27103bc7b6f39b74ad9a607333", async() => {
                    WriteLiteral("\r\n                                All Projects\r\n                            ");
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                // Run first, then render the child body only if no helper replaced it, then write,
                // then End. The body lambda above is what fills the option text.
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                // End pops back to the enclosing form's context. Without it the next attributes
                // and output would attach to this option instead of the form.
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n\r\n");
                     // Projects comes from ViewData as a sequence of dynamic items. Anything
                     // missing or of another type falls back to an empty list, leaving only "All
                     // Projects". Each item must expose ProjectId and ProjectName at run time, or
                     // rendering fails on the first one.
                     foreach (var project in (ViewData["Projects"] as IEnumerable<dynamic> ?? new List<dynamic>()))
                    {

                WriteLiteral("                                    ");
__tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "529c0fd03468f8eeb779711dfb2a7f754746b7aede27103bc7b6f39b74ad9a609109", async() => {
                        WriteLiteral("\r\n\r\n                                        ");
                                   // Write HTML-encodes the name before it goes into the option
                                   // text.
                                   Write(project.ProjectName);

                        WriteLiteral("\r\n\r\n                                    ");
                    }
                    );
                    __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                    __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                    // Output between Begin and EndWriteTagHelperAttribute goes into a string
                    // buffer instead of the page. That string becomes the option's value, so the
                    // option helper sees the id as text.
                    BeginWriteTagHelperAttribute();
                              WriteLiteral(project.ProjectId);

                    __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                    __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                    __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                    BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                    // Selected when the model's ProjectId equals this option's id. The dynamic id
                    // is cast to long before comparing. A false result drops the selected
                    // attribute entirely and true renders it, so at most the matching option is
                    // preselected.
                    AddHtmlAttributeValue("", 3036, Model.ProjectId == (long)project.ProjectId, 3036, 45, false);
                    
                    EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                    await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                    if (!__tagHelperExecutionContext.Output.IsContentModified)
                    {
                        await __tagHelperExecutionContext.SetOutputContentAsync();
                    }
                    Write(__tagHelperExecutionContext.Output);
                    __tagHelperExecutionContext = __tagHelperScopeManager.End();
                    WriteLiteral("\r\n");
                    }

                WriteLiteral("\r\n                        </select>\r\n\r\n                    </div>\r\n\r\n\r\n                    <!-- SITE -->\r\n\r\n                    <div class=\"col-md-4\">\r\n\r\n                        <label for=\"SiteId\"\r\n                               class=\"form-label\">\r\n\r\n                            Site\r\n\r\n                        </label>\r\n\r\n                        <select id=\"SiteId\"\r\n                                name=\"SiteId\"\r\n                                class=\"form-select\">\r\n\r\n                            ");
__tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "529c0fd03468f8eeb779711dfb2a7f754746b7aede27103bc7b6f39b74ad9a6012575", async() => {
                    WriteLiteral("\r\n                                All Sites\r\n                            ");
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n\r\n");
                     // Sites follows the same contract as Projects: a missing entry gives only
                     // "All Sites". Each item needs SiteId and SiteName.
                     foreach (var site in (ViewData["Sites"] as IEnumerable<dynamic> ?? new List<dynamic>()))
                    {

                WriteLiteral("                                    ");
__tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "529c0fd03468f8eeb779711dfb2a7f754746b7aede27103bc7b6f39b74ad9a6014337", async() => {
                        WriteLiteral("\r\n\r\n                                        ");
                                   Write(site.SiteName);

                        WriteLiteral("\r\n\r\n                                    ");
                    }
                    );
                    __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                    __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                    BeginWriteTagHelperAttribute();
                              WriteLiteral(site.SiteId);

                    __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                    __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                    __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                    BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "selected", 1, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                    // Same rule as the project list: the dynamic SiteId is cast to long and
                    // compared with Model.SiteId, and only a true result renders selected.
                    AddHtmlAttributeValue("", 4198, Model.SiteId == (long)site.SiteId, 4198, 36, false);
                    
                    EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                    await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                    if (!__tagHelperExecutionContext.Output.IsContentModified)
                    {
                        await __tagHelperExecutionContext.SetOutputContentAsync();
                    }
                    Write(__tagHelperExecutionContext.Output);
                    __tagHelperExecutionContext = __tagHelperScopeManager.End();
                    WriteLiteral("\r\n");
                    }

                WriteLiteral("\r\n                        </select>\r\n\r\n                    </div>\r\n\r\n\r\n                    <!-- ACTION -->\r\n\r\n                    <div class=\"col-md-4 d-flex align-items-end\">\r\n\r\n                        <button type=\"submit\"\r\n                                class=\"btn btn-primary w-100\">\r\n\r\n                            <i class=\"bi bi-search\"></i>\r\n\r\n                            Generate Report\r\n\r\n                        </button>\r\n\r\n                    </div>\r\n\r\n                </div>\r\n\r\n            ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            // With method get the form tag helper adds no antiforgery token. This helper still has
            // to be registered so content deferred to the end of the form is flushed inside it.
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_2);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n\r\n        </div>\r\n\r\n    </div>\r\n\r\n\r\n    <!-- =========================================================\r\n         SUMMARY CARDS\r\n         ========================================================= -->\r\n\r\n    <div class=\"row g-3 summary-row\">\r\n\r\n\r\n        <!-- RECORDS -->\r\n\r\n        <div class=\"col-lg-3 col-md-6\">\r\n\r\n            <div class=\"summary-card\">\r\n\r\n                <div class=\"summary-icon\">\r\n                    <i class=\"bi bi-list-ul\"></i>\r\n                </div>\r\n\r\n                <div>\r\n\r\n                    <span>\r\n                        Cost Lines\r\n                    </span>\r\n\r\n                    <strong>\r\n                        ");
                   // RecordCount comes from the model and is not recounted from Rows here. The
                   // same value is shown again in the result header.
                   Write(Model.RecordCount);

            WriteLiteral("\r\n                    </strong>\r\n\r\n                </div>\r\n\r\n            </div>\r\n\r\n        </div>\r\n\r\n\r\n        <!-- BUDGET -->\r\n\r\n        <div class=\"col-lg-3 col-md-6\">\r\n\r\n            <div class=\"summary-card\">\r\n\r\n                <div class=\"summary-icon budget-icon\">\r\n                    <i class=\"bi bi-wallet2\"></i>\r\n                </div>\r\n\r\n                <div>\r\n\r\n                    <span>\r\n                        Total Budget\r\n                    </span>\r\n\r\n                    <strong>\r\n                        ");
                   // "N2" uses the current culture with group separators and two decimals. For
                   // example, 1234567.891 shows as 1,234,567.89 under en-US. Totals are read from
                   // the model, not summed from the visible rows.
                   Write(Model.TotalBudget.ToString("N2"));

            WriteLiteral("\r\n                    </strong>\r\n\r\n                </div>\r\n\r\n            </div>\r\n\r\n        </div>\r\n\r\n\r\n        <!-- ACTUAL -->\r\n\r\n        <div class=\"col-lg-3 col-md-6\">\r\n\r\n            <div class=\"summary-card\">\r\n\r\n                <div class=\"summary-icon actual-icon\">\r\n                    <i class=\"bi bi-cash-stack\"></i>\r\n                </div>\r\n\r\n                <div>\r\n\r\n                    <span>\r\n                        Actual Cost\r\n                    </span>\r\n\r\n                    <strong>\r\n                        ");
                   Write(Model.TotalActualCost.ToString("N2"));

            WriteLiteral("\r\n                    </strong>\r\n\r\n                </div>\r\n\r\n            </div>\r\n\r\n        </div>\r\n\r\n\r\n        <!-- VARIANCE -->\r\n\r\n        <div class=\"col-lg-3 col-md-6\">\r\n\r\n            <div class=\"summary-card\">\r\n\r\n                <div class=\"summary-icon variance-icon\">\r\n                    <i class=\"bi bi-graph-up-arrow\"></i>\r\n                </div>\r\n\r\n                <div>\r\n\r\n                    <span>\r\n                        Variance\r\n                    </span>\r\n\r\n                    <strong>\r\n                        ");
                   // Variance is shown exactly as the model holds it. No sign or colour is chosen
                   // here, so negative values appear with the culture's minus sign.
                   Write(Model.TotalVariance.ToString("N2"));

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

                    Report Results

                </h3>

                <span id=""reportTitle"">
                    Cost Reports
                </span>

            </div>


            <span class=""record-count"">

                ");
           Write(Model.RecordCount);

            WriteLiteral(@"

            </span>

        </div>


        <div class=""table-responsive"">

            <table class=""table report-table"">

                <thead>

                    <tr>

                        <th>#</th>

                        <th>
                            Project
                        </th>

                        <th>
                            Site
                        </th>

                        <th>
                            BOQ
                        </th>

                        <th>
                            Item
                        </th>

                        <th>
                            Item Code
                        </th>

                        <th>
                            UOM
                        </th>

                        <th class=""text-end"">
                            Quantity
                        </th>

                        <th class=""text-end"">
                            Rate
     ");
            WriteLiteral(@"                   </th>

                        <th class=""text-end"">
                            Budget
                        </th>

                        <th class=""text-end"">
                            Actual Cost
                        </th>

                        <th class=""text-end"">
                            Variance
                        </th>

                    </tr>

                </thead>


                <tbody>

");
                     // Rows must not be null. It is walked up to three times here: Any, the row
                     // loop and the footer check.
                     if (Model.Rows.Any())
                    {
                        // A 1-based running number for the # column. It counts rows as shown and
                        // is not taken from any record id.
                        int i = 1;

                        foreach (var row in Model.Rows)
                        {

            WriteLiteral("                            <tr>\r\n\r\n                                <td>\r\n                                    ");
                               Write(i);

            WriteLiteral(@"
                                </td>


                                <td>

                                    <strong>
                                        ");
                                   Write(row.ProjectName);

            WriteLiteral(@"
                                    </strong>

                                </td>


                                <td>
                                    ");
                               // Only the site name falls back to a dash when null. The other text
                               // columns print whatever the row holds.
                               Write(row.SiteName ?? "—");

            WriteLiteral(@"
                                </td>


                                <td>

                                    <span class=""boq-number"">
                                        ");
                                   Write(row.BOQNumber);

            WriteLiteral(@"
                                    </span>

                                </td>


                                <td>

                                    <strong>
                                        ");
                                   Write(row.ItemName);

            WriteLiteral(@"
                                    </strong>

                                </td>


                                <td>
                                    ");
                               Write(row.ItemCode);

            WriteLiteral(@"
                                </td>


                                <td>
                                    ");
                               Write(row.UnitOfMeasure);

            WriteLiteral(@"
                                </td>


                                <td class=""amount"">
                                    ");
                               Write(row.Quantity.ToString("N2"));

            WriteLiteral(@"
                                </td>


                                <td class=""amount"">
                                    ");
                               Write(row.UnitRate.ToString("N2"));

            WriteLiteral(@"
                                </td>


                                <td class=""amount budget"">
                                    ");
                               Write(row.BudgetAmount.ToString("N2"));

            WriteLiteral(@"
                                </td>


                                <td class=""amount actual"">
                                    ");
                               Write(row.ActualCost.ToString("N2"));

            WriteLiteral(@"
                                </td>


                                <td class=""amount variance"">

                                    ");
                               Write(row.Variance.ToString("N2"));

            WriteLiteral(@"

                                </td>

                            </tr>
");
                            i++;
                        }
                    }
                    else
                    {

            // colspan 12 must equal the header count: #, Project, Site, BOQ, Item, Item Code, UOM,
            // Quantity, Rate, Budget, Actual Cost, Variance. Adding or removing a column means
            // changing this and the footer's colspan.
            WriteLiteral(@"                        <tr>

                            <td colspan=""12""
                                class=""no-data"">

                                <i class=""bi bi-inbox""></i>

                                <h4>
                                    No costing records found
                                </h4>

                                <p>
                                    Select a project or site and generate the report.
                                </p>

                            </td>

                        </tr>
");
                    }

            WriteLiteral(@"
                </tbody>


");
                     if (Model.Rows.Any())
                    {

            // colspan 9 covers # through Rate, so the three totals land under Budget, Actual Cost
            // and Variance (9 + 3 = 12). The footer is emitted only when Rows has items, so an
            // empty report shows no totals row.
            WriteLiteral(@"                    <tfoot>

                        <tr>

                            <th colspan=""9""
                                class=""text-end"">

                                Total

                            </th>

                            <th class=""amount"">

                                ");
                           Write(Model.TotalBudget.ToString("N2"));

            WriteLiteral(@"

                            </th>

                            <th class=""amount"">

                                ");
                           Write(Model.TotalActualCost.ToString("N2"));

            WriteLiteral(@"

                            </th>

                            <th class=""amount"">

                                ");
                           Write(Model.TotalVariance.ToString("N2"));

            WriteLiteral(@"

                            </th>

                        </tr>

                    </tfoot>
");
                    }

            WriteLiteral(@"
            </table>

        </div>

    </div>

</div>


<!-- =============================================================
     STYLES
     ============================================================= -->

<style>

    .costing-page {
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
        background: white;
        border: 1px solid #eaecf0;
");
            WriteLiteral(@"        border-radius: 12px;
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


    .summary-row {
        margin-bottom: 20px;
    }


    .summary-card {
        background: white;
        border: 1px solid #eaecf0;
        border-radius: 12px;
        padding: 18px;
        display: flex;
        align-");
            WriteLiteral(@"items: center;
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


    .budget-icon {
        background: #ecfdf3;
        color: #027a48;
    }


    .actual-icon {
        background: #fff6ed;
        color: #c4320a;
    }


    .variance-icon {
        background: #f4f3ff;
        color: #6938ef;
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
        font-weight: 700;
    }


    .result-header {
        background: #fcfcfd;
    }


    .record-coun");
            // The table keeps at least 1200px and its cells do not wrap, so on narrow screens the
            // wrapper scrolls sideways instead of squeezing twelve columns.
            WriteLiteral(@"t {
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
        min-width: 1200px;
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


        .report-table tfoot th {
            background: #f9fafb;
            padding: 14px 12px;
     ");
            WriteLiteral(@"       border-top: 2px solid #d0d5dd;
            font-weight: 700;
        }


    .amount {
        text-align: right;
        font-variant-numeric: tabular-nums;
    }


    .budget {
        font-weight: 600;
    }


    .actual {
        font-weight: 600;
    }


    .variance {
        font-weight: 700;
    }


    .boq-number {
        display: inline-block;
        background: #f2f4f7;
        padding: 4px 8px;
        border-radius: 5px;
        font-size: 12px;
        font-weight: 600;
        color: #344054;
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
            // Below 768px the header stacks and the action buttons share the row width equally.
            WriteLiteral(@"@media (max-width: 768px) {

        .costing-page {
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
    }


    ");
            // Printing hides the header buttons, the filter card and the summary cards, so the
            // browser's print or PDF output holds only the results table. The totals then appear
            // only in the table footer, which is absent when there are no rows.
            WriteLiteral(@"@media print {

        .page-header .header-actions,
        .filter-card,
        .summary-row {
            display: none !important;
        }

        .costing-page {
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

        window.location.href =
            '");
           // Clearing navigates to the bare page URL, so both filters reset to their "All"
           // defaults.
           Write(Url.Page("./Index"));

            WriteLiteral("';\r\n\r\n    }\r\n\r\n\r\n    function exportExcel() {\r\n\r\n        const projectId =\r\n            document.getElementById(\"ProjectId\").value;\r\n\r\n        const siteId =\r\n            document.getElementById(\"SiteId\").value;\r\n\r\n        let url =\r\n            \'");
           // Export reads the dropdowns as they stand now, not the last submitted filters. A
           // selection made without pressing Generate Report still reaches the export.
           Write(Url.Page("./Index", "ExportExcel"));

            WriteLiteral(@"';

        const params = new URLSearchParams();


        if (projectId) {
            params.append(""ProjectId"", projectId);
        }


        if (siteId) {
            params.append(""SiteId"", siteId);
        }


        if (params.toString()) {

            url += ""?"" + params.toString();

        }


        window.location.href = url;

    }


    function loadSites() {

        /*
         * The current Costing report already loads the
         * available sites server-side based on ProjectId.
         *
         * Submit the form so the site list is refreshed.
         */

        const projectId =
            document.getElementById(""ProjectId"").value;

        if (!projectId) {
            return;
        }

        const url =
            '");
           // Choosing a project reloads the page with only ProjectId in the query, so any site
           // already chosen is not carried over. Picking "All Projects" does nothing, and the site
           // list keeps its current contents.
           Write(Url.Page("./Index"));

            WriteLiteral("\' +\r\n            \'?ProjectId=\' +\r\n            encodeURIComponent(projectId);\r\n\r\n        window.location.href = url;\r\n\r\n    }\r\n\r\n</script>");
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
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel> ViewData
        {
            get
            {
                // Before a page context exists this yields null, and Model then cannot be read.
                return (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel>)PageContext?.ViewData;
            }
        }
        public IndexModel Model
        {
            get
            {
                return ViewData.Model;
            }
        }
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // Created on first use and bound to this page's writing scopes, so nested tag
                // helpers stack correctly.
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
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager;
        /// <summary>
        /// The "All" options for both lists carry an empty value. exportExcel leaves empty values
        /// out of the query, and loadSites returns early on them, so "All" means no filter rather
        /// than an id.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The form submits with GET, so Generate Report puts ProjectId and SiteId in the query
        /// string. These are the same names exportExcel and loadSites build by hand, and Clear
        /// works by loading the page with no query at all.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "get", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("costingForm"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
#pragma warning restore 1591
