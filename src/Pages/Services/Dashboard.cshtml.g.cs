#pragma warning disable 1591

namespace TalriVan.Pages.Services
{
    #line 5 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
    using System;

    #line default
    #line hidden
    #line 8 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"

    #line default
    #line hidden
    #line 1 "C:\vs code files\TalriVan\Pages\_ViewImports.cshtml"
    using System.Linq;

    #line default
    #line hidden
    #line 2 "C:\vs code files\TalriVan\Pages\_ViewImports.cshtml"
    using System.Threading.Tasks;

    #line default
    #line hidden
    #line 3 "C:\vs code files\TalriVan\Pages\_ViewImports.cshtml"
    using Microsoft.AspNetCore.Mvc;

    #line default
    #line hidden
    #line 4 "C:\vs code files\TalriVan\Pages\_ViewImports.cshtml"
    using Microsoft.AspNetCore.Mvc.RazorPages;

    #line default
    #line hidden
    #line 5 "C:\vs code files\TalriVan\Pages\_ViewImports.cshtml"
    using Microsoft.AspNetCore.Mvc.Rendering;

    #line default
    #line hidden
    #line 5 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
    using System.Text.Json;

    #line default
    #line hidden
    #line 6 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
    using Microsoft.AspNetCore.Mvc.TagHelpers;

    #line default
    #line hidden
    // Page class for /Pages/Services/Dashboard.cshtml, rendered against DashboardModel. The
    // CreateNewOnMetadataUpdate attribute makes hot reload build a fresh type instead of patching
    // this one.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Services/Dashboard.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Pages_Services_Dashboard : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        /// <summary>
        /// Target page for every "View Job" link. It is static and shared by all renders because
        /// its value never changes.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page", "/Services/JobSchedule/Edit", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Button classes added unchanged to each "View Job" anchor.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-sm btn-outline-primary"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        /// <summary>
        /// Holds the rendered job id between EndWriteTagHelperAttribute and the RouteValues
        /// assignment for each row.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning disable 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The scope manager is created on first use because its constructor needs this instance's
        /// StartTagHelperWritingScope and EndTagHelperWritingScope.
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
        /// <summary>
        /// Reassigned for every pending-invoice row, so it only refers to the current row's anchor
        /// helper.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            WriteLiteral("\r\n");
#nullable restore
#line (1, 4) - (2, 1) 6 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
 
    // The body runs before any layout, so a layout can read this Title when it renders afterwards.
    ViewData["Title"] = "Services Dashboard";

    // Each chart array is serialized once here and written raw into the script further down. A
    // string list such as ["Scheduled","Completed"] becomes ["Scheduled","Completed"], and decimal
    // values such as 1200.5 and 0 become [1200.5,0]. A null list serializes as the literal null,
    // not an empty array.
    string jobStatusLabels = JsonSerializer.Serialize(Model.JobStatusLabels);
    // Values pair with JobStatusLabels by index, so both lists must have the same length and
    // order. The same rule holds for the technician, revenue and payment pairs below.
    string jobStatusValues = JsonSerializer.Serialize(Model.JobStatusValues);

    string technicianLabels = JsonSerializer.Serialize(Model.TechnicianLabels);
    string technicianValues = JsonSerializer.Serialize(Model.TechnicianValues);

    string revenueLabels = JsonSerializer.Serialize(Model.RevenueLabels);
    string revenueValues = JsonSerializer.Serialize(Model.RevenueValues);

    string paymentLabels = JsonSerializer.Serialize(Model.PaymentStatusLabels);
    string paymentValues = JsonSerializer.Serialize(Model.PaymentStatusValues);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

<style>

    /* =========================================================
           PAGE
           ========================================================= */

    .services-dashboard {
        padding: 28px 0 50px;
    }

    .dashboard-title {
        font-size: 2rem;
        font-weight: 750;
        color: #17233c;
    }

    .dashboard-subtitle {
        color: #667085;
        font-size: .95rem;
    }


    /* =========================================================
           KPI CARDS
           ========================================================= */

    .kpi-card {
        border: 0;
        border-radius: 18px;
        background: #fff;
        box-shadow: 0 5px 20px rgba(16, 24, 40, .06);
        height: 100%;
        transition: .2s ease;
    }

        .kpi-card:hover {
            transform: translateY(-3px);
            box-shadow: 0 10px 28px rgba(16, 24, 40, .10);
        }

    .kpi-body {
        padding: 22px;
    }

    .kpi-icon {");
            WriteLiteral(@"
        width: 48px;
        height: 48px;
        border-radius: 14px;
        display: flex;
        align-items: center;
        justify-content: center;
        font-size: 1.35rem;
        margin-bottom: 18px;
    }

    .kpi-label {
        color: #667085;
        font-size: .9rem;
        font-weight: 600;
        margin-bottom: 8px;
    }

    .kpi-value {
        color: #17233c;
        font-size: 1.85rem;
        line-height: 1.2;
        font-weight: 750;
    }

    .icon-blue {
        background: #e8f1ff;
        color: #0d6efd;
    }

    .icon-green {
        background: #e8f8ef;
        color: #198754;
    }

    .icon-orange {
        background: #fff3dc;
        color: #f59e0b;
    }

    .icon-purple {
        background: #f0eaff;
        color: #6f42c1;
    }

    .icon-teal {
        background: #e5f7f3;
        color: #0f9d8a;
    }

    .icon-red {
        background: #fff0f1;
        color: #dc3545;
    }


    /* ================");
            // The chart container has position: relative and a fixed height because every chart
            // sets maintainAspectRatio: false. With that setting Chart.js sizes the canvas to its
            // parent, so without a height the chart collapses or grows. The height is 300px here
            // and 260px at 768px width and below.
            WriteLiteral(@"=========================================
           REPORT CARDS
           ========================================================= */

    .report-card {
        border: 0;
        border-radius: 18px;
        background: #fff;
        box-shadow: 0 5px 20px rgba(16, 24, 40, .06);
        height: 100%;
    }

    .report-card-header {
        padding: 20px 22px;
        border-bottom: 1px solid #edf0f5;
    }

    .report-card-title {
        font-size: 1.05rem;
        font-weight: 750;
        color: #17233c;
        margin: 0;
    }

    .report-card-subtitle {
        color: #667085;
        font-size: .82rem;
        margin-top: 4px;
    }

    .report-card-body {
        padding: 20px;
    }

    .chart-container {
        position: relative;
        height: 300px;
    }


    /* =========================================================
           FINANCIAL MINI CARDS
           ========================================================= */

    .financial-");
            WriteLiteral(@"card {
        border-radius: 16px;
        border: 1px solid #edf0f5;
        background: #fff;
        padding: 18px;
        height: 100%;
    }

    .financial-label {
        font-size: .82rem;
        color: #667085;
        font-weight: 600;
    }

    .financial-value {
        font-size: 1.35rem;
        font-weight: 750;
        margin-top: 6px;
    }

    .financial-invoiced {
        color: #0d6efd;
    }

    .financial-collected {
        color: #198754;
    }

    .financial-outstanding {
        color: #dc3545;
    }


    /* =========================================================
           TABLES
           ========================================================= */

    .dashboard-table {
        margin-bottom: 0;
    }

        .dashboard-table th {
            background: #f8f9fc;
            color: #475467;
            font-size: .78rem;
            font-weight: 700;
            white-space: nowrap;
            border-bottom: 1px solid #e4");
            // Badge colours pair with the class names picked by the status switch in the Recent
            // Jobs loop. A new status needs both a CSS class here and a case there.
            WriteLiteral(@"e7ec;
        }

        .dashboard-table td {
            color: #344054;
            font-size: .84rem;
            vertical-align: middle;
            white-space: nowrap;
        }

        .dashboard-table tbody tr:hover {
            background: #f9fafb;
        }


    /* =========================================================
           STATUS BADGES
           ========================================================= */

    .status-badge {
        display: inline-flex;
        align-items: center;
        padding: 5px 10px;
        border-radius: 999px;
        font-size: .72rem;
        font-weight: 700;
        text-transform: uppercase;
    }

    .status-completed {
        background: #e8f8ef;
        color: #198754;
    }

    .status-in-progress {
        background: #fff4df;
        color: #b76e00;
    }

    .status-scheduled {
        background: #e8f1ff;
        color: #0d6efd;
    }

    .status-cancelled {
        background: #fff0f1;
    ");
            WriteLiteral(@"    color: #dc3545;
    }

    .status-default {
        background: #eef1f5;
        color: #475467;
    }


        /* =========================================================
           EMPTY STATE
           ========================================================= */

    .empty-state {
        text-align: center;
        padding: 45px 20px;
        color: #98a2b3;
    }

        .empty-state i {
            font-size: 2.2rem;
            display: block;
            margin-bottom: 10px;
        }


    /* =========================================================
           RESPONSIVE
           ========================================================= */

    ");
            WriteLiteral(@"@media (max-width: 768px) {

        .dashboard-title {
            font-size: 1.55rem;
        }

        .kpi-value {
            font-size: 1.55rem;
        }

        .chart-container {
            height: 260px;
        }
    }

</style>


<div class=""container-fluid services-dashboard"">

    <!-- =====================================================
         HEADER
         ====================================================== -->

    <div class=""d-flex justify-content-between
        align-items-center mb-4"">

        <div>

            <h1 class=""dashboard-title mb-1"">
                Services Dashboard
            </h1>

            <div class=""dashboard-subtitle"">
                Service operations, technician performance and revenue
            </div>

        </div>

        <div class=""text-end d-none d-md-block"">

            <div class=""text-muted small"">
                Dashboard Date
            </div>

            <strong>
                ");
#nullable restore
#line (437, 17) - (437, 52) 18 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
           // DateTime.Today is the server's local date, not the viewer's. The format gives a
           // two-digit day, the culture's abbreviated month name and a four-digit year.
           Write(DateTime.Today.ToString("dd MMM yyyy"));

#line default
#line hidden
#nullable disable
            // Each of the six KPI cards is col-xl-2. Six times two fills the 12-column row on
            // extra-large screens. On large screens they wrap three per row (12 / 4) and on small
            // screens two per row (12 / 6).
            WriteLiteral(@"
            </strong>

        </div>

    </div>


    <!-- =====================================================
         KPI CARDS
         ====================================================== -->

    <div class=""row g-4 mb-4"">


        <!-- CUSTOMERS -->

        <div class=""col-12 col-sm-6 col-lg-4 col-xl-2"">

            <div class=""card kpi-card"">

                <div class=""kpi-body"">

                    <div class=""kpi-icon icon-blue"">
                        <i class=""bi bi-people""></i>
                    </div>

                    <div class=""kpi-label"">
                        Total Customers
                    </div>

                    <div class=""kpi-value"">
                        ");
#nullable restore
#line (484, 25) - (484, 48) 26 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                   Write(Model.TotalCustomers);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                    </div>

                </div>

            </div>

        </div>


        <!-- REQUESTS -->

        <div class=""col-12 col-sm-6 col-lg-4 col-xl-2"">

            <div class=""card kpi-card"">

                <div class=""kpi-body"">

                    <div class=""kpi-icon icon-green"">
                        <i class=""bi bi-headset""></i>
                    </div>

                    <div class=""kpi-label"">
                        Service Requests
                    </div>

                    <div class=""kpi-value"">
                        ");
#nullable restore
#line (523, 25) - (523, 48) 26 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                   Write(Model.TotalRequests);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                    </div>

                </div>

            </div>

        </div>


        <!-- WORK ORDERS -->

        <div class=""col-12 col-sm-6 col-lg-4 col-xl-2"">

            <div class=""card kpi-card"">

                <div class=""kpi-body"">

                    <div class=""kpi-icon icon-orange"">
                        <i class=""bi bi-clipboard-check""></i>
                    </div>

                    <div class=""kpi-label"">
                        Work Orders
                    </div>

                    <div class=""kpi-value"">
                        ");
#nullable restore
#line (562, 25) - (562, 52) 26 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                   Write(Model.TotalWorkOrders);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                    </div>

                </div>

            </div>

        </div>


        <!-- TECHNICIANS -->

        <div class=""col-12 col-sm-6 col-lg-4 col-xl-2"">

            <div class=""card kpi-card"">

                <div class=""kpi-body"">

                    <div class=""kpi-icon icon-purple"">
                        <i class=""bi bi-person-gear""></i>
                    </div>

                    <div class=""kpi-label"">
                        Technicians
                    </div>

                    <div class=""kpi-value"">
                        ");
#nullable restore
#line (601, 25) - (601, 53) 26 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                   Write(Model.TotalTechnicians);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                    </div>

                </div>

            </div>

        </div>


        <!-- COMPLETED -->

        <div class=""col-12 col-sm-6 col-lg-4 col-xl-2"">

            <div class=""card kpi-card"">

                <div class=""kpi-body"">

                    <div class=""kpi-icon icon-teal"">
                        <i class=""bi bi-check2-circle""></i>
                    </div>

                    <div class=""kpi-label"">
                        Completed Jobs
                    </div>

                    <div class=""kpi-value"">
                        ");
#nullable restore
#line (640, 25) - (640, 50) 26 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                   Write(Model.CompletedJobs);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                    </div>

                </div>

            </div>

        </div>


        <!-- REVENUE -->

        <div class=""col-12 col-sm-6 col-lg-4 col-xl-2"">

            <div class=""card kpi-card"">

                <div class=""kpi-body"">

                    <div class=""kpi-icon icon-blue"">
                        <i class=""bi bi-currency-exchange""></i>
                    </div>

                    <div class=""kpi-label"">
                        Invoiced Revenue
                    </div>

                    <div class=""kpi-value"">

                        ");
#nullable restore
#line (679, 25) - (679, 50) 26 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                   // The currency text and the amount are written with a line break between them,
                   // which HTML collapses to one space. Currency "USD" and 1234.5 show as "USD
                   // 1,234.50" under a culture using comma grouping. "N2" always gives two
                   // decimals and the current culture's group and decimal separators.
                   Write(Model.Currency);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                        ");
#nullable restore
#line (680, 25) - (680, 69) 26 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                   Write(Model.TotalInvoicedRevenue.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

                    </div>

                </div>

            </div>

        </div>

    </div>


    <!-- =====================================================
         FINANCIAL SUMMARY
         ====================================================== -->

    <div class=""row g-4 mb-4"">

        <div class=""col-md-4"">

            <div class=""financial-card"">

                <div class=""financial-label"">
                    Total Invoiced
                </div>

                <div class=""financial-value financial-invoiced"">
                    ");
#nullable restore
#line (719, 21) - (719, 46) 22 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
               // Total Invoiced shows the same TotalInvoicedRevenue value as the Invoiced Revenue
               // KPI card.
               Write(Model.Currency);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                    ");
#nullable restore
#line (720, 21) - (720, 65) 22 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
               Write(Model.TotalInvoicedRevenue.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                </div>

            </div>

        </div>


        <div class=""col-md-4"">

            <div class=""financial-card"">

                <div class=""financial-label"">
                    Collected Revenue
                </div>

                <div class=""financial-value financial-collected"">
                    ");
#nullable restore
#line (736, 21) - (736, 46) 22 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
               Write(Model.Currency);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                    ");
#nullable restore
#line (737, 21) - (737, 65) 22 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
               Write(Model.TotalCollectedRevenue.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                </div>

            </div>

        </div>


        <div class=""col-md-4"">

            <div class=""financial-card"">

                <div class=""financial-label"">
                    Outstanding Amount
                </div>

                <div class=""financial-value financial-outstanding"">
                    ");
#nullable restore
#line (753, 21) - (753, 46) 22 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
               // Outstanding is shown exactly as supplied by the model; this page does no
               // subtraction of collected from invoiced.
               Write(Model.Currency);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                    ");
#nullable restore
#line (754, 21) - (754, 58) 22 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
               Write(Model.TotalOutstanding.ToString("N2"));

#line default
#line hidden
#nullable disable
            // Each chart row adds up to 12 columns on large screens. Job Status (4) sits beside
            // Technician Performance (8).
            WriteLiteral(@"
                </div>

            </div>

        </div>

    </div>


    <!-- =====================================================
         CHART ROW 1
         ====================================================== -->

    <div class=""row g-4 mb-4"">


        <!-- JOB STATUS -->

        <div class=""col-lg-4"">

            <div class=""card report-card"">

                <div class=""report-card-header"">

                    <h5 class=""report-card-title"">
                        Job Status
                    </h5>

                    <div class=""report-card-subtitle"">
                        Current job distribution
                    </div>

                </div>

                <div class=""report-card-body"">

                    <div class=""chart-container"">
                        <canvas id=""jobStatusChart""></canvas>
                    </div>

                </div>

            </div>

        </div>


        <!-- TECHNICIAN PERFORMANCE -->

");
            // The second row mirrors the first with Revenue Trend (8) beside Payment Status (4).
            // Below the lg breakpoint every chart card takes the full width.
            WriteLiteral(@"        <div class=""col-lg-8"">

            <div class=""card report-card"">

                <div class=""report-card-header"">

                    <h5 class=""report-card-title"">
                        Technician Performance
                    </h5>

                    <div class=""report-card-subtitle"">
                        Number of jobs handled by technician
                    </div>

                </div>

                <div class=""report-card-body"">

                    <div class=""chart-container"">
                        <canvas id=""technicianChart""></canvas>
                    </div>

                </div>

            </div>

        </div>

    </div>


    <!-- =====================================================
         CHART ROW 2
         ====================================================== -->

    <div class=""row g-4 mb-4"">


        <!-- REVENUE TREND -->

        <div class=""col-lg-8"">

            <div class=""card report-card"">

     ");
            // The subtitle says six months, but the line chart draws however many points
            // RevenueLabels and RevenueValues hold.
            WriteLiteral(@"           <div class=""report-card-header"">

                    <h5 class=""report-card-title"">
                        Revenue Trend
                    </h5>

                    <div class=""report-card-subtitle"">
                        Invoice revenue for the last 6 months
                    </div>

                </div>

                <div class=""report-card-body"">

                    <div class=""chart-container"">
                        <canvas id=""revenueChart""></canvas>
                    </div>

                </div>

            </div>

        </div>


        <!-- PAYMENT STATUS -->

        <div class=""col-lg-4"">

            <div class=""card report-card"">

                <div class=""report-card-header"">

                    <h5 class=""report-card-title"">
                        Invoice Payment Status
                    </h5>

                    <div class=""report-card-subtitle"">
                        Invoice value by payment status
             ");
            WriteLiteral(@"       </div>

                </div>

                <div class=""report-card-body"">

                    <div class=""chart-container"">
                        <canvas id=""paymentChart""></canvas>
                    </div>

                </div>

            </div>

        </div>

    </div>


    <!-- =====================================================
         RECENT JOBS
         ====================================================== -->

    <div class=""card report-card mb-4"">

        <div class=""report-card-header"">

            <h5 class=""report-card-title"">
                Recent Jobs
            </h5>

            <div class=""report-card-subtitle"">
                Latest service jobs
            </div>

        </div>

        <div class=""table-responsive"">

");
#nullable restore
#line (996, 12) - (996, 60) 14 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
             // RecentJobs must not be null, because Any() would throw. An empty list shows the "No
             // jobs found." panel instead of the table.
             if (Model.RecentJobs.Any())
            {

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                <table class=""table dashboard-table"">

                    <thead>

                        <tr>

                            <th>Job Schedule</th>

                            <th>Work Order</th>

                            <th>Customer</th>

                            <th>Service / Item</th>

                            <th>Technician</th>

                            <th>Scheduled Start</th>

                            <th>Status</th>

                            <th>Priority</th>

                            <th>Invoice</th>

                        </tr>

                    </thead>

                    <tbody>

");
#nullable restore
#line (1046, 32) - (1076, 33) 25 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                        foreach (var row in Model.RecentJobs)
                        {
                            // Status is upper-cased before matching, so "In Progress" and "IN
                            // PROGRESS" get the same badge class. A null Status short-circuits
                            // through ?. to null and falls to status-default. So does any spelling
                            // not listed, such as "In-Progress".
                            var statusClass =
                                row.Status?.ToUpper() switch
                                {
                                    "COMPLETED" => "status-completed",
                                    "IN PROGRESS" => "status-in-progress",
                                    "SCHEDULED" => "status-scheduled",
                                    "CANCELLED" => "status-cancelled",
                                    _ => "status-default"
                                };

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                            <tr>

                                <td class=""fw-semibold"">
                                    ");
#nullable restore
#line (1080, 37) - (1080, 58) 38 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                               // Write HTML-encodes every row value, so customer and item names
                               // appear as text even when they contain markup. A null value writes
                               // nothing.
                               Write(row.JobScheduleCode);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>

                                <td>
                                    ");
#nullable restore
#line (1085, 37) - (1085, 57) 38 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                               Write(row.WorkOrderCode);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>

                                <td>
                                    ");
#nullable restore
#line (1090, 37) - (1090, 58) 38 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                               Write(row.CustomerName);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>

                                <td>
                                    ");
#nullable restore
#line (1095, 37) - (1095, 53) 38 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                               Write(row.ItemName);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>

                                <td>
                                    ");
#nullable restore
#line (1100, 37) - (1100, 62) 38 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                               Write(row.TechnicianName);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>

                                <td>
                                    ");
#nullable restore
#line (1105, 37) - (1105, 112) 38 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                               // In .NET custom formats "/" and ":" are the current culture's date
                               // and time separators, not fixed characters. "hh" is a 12-hour
                               // clock and "tt" is the culture's AM/PM designator, which writes
                               // nothing in cultures that have none. A null ScheduledStart shows
                               // "-".
                               Write(row.ScheduledStart.HasValue ? row.ScheduledStart.Value.ToString("dd/MM/yyyy hh:mm tt") : "-");

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>

                                <td>

                                    <span");
            // The class attribute is built from the fixed "status-badge" plus the row's
            // statusClass with a space before it. For Status "Completed" this gives
            // class="status-badge status-completed".
            BeginWriteAttribute("class", " class=\"", 19760, "\"", 19793, 2);
            WriteAttributeValue("", 19768, "status-badge", 19768, 12, true);
#nullable restore
#line (1110, 78) - (1110, 88) 33 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
WriteAttributeValue(" ", 19780, statusClass, 19781, 12, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@">
                                        ");
#nullable restore
#line (1111, 41) - (1111, 59) 42 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                                   // The badge shows the stored Status text. The CSS
                                   // text-transform upper-cases it on screen, and a null Status
                                   // shows an empty badge.
                                   Write(row.Status);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                    </span>

                                </td>

                                <td>
                                    ");
#nullable restore
#line (1117, 37) - (1117, 57) 38 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                               Write(row.Priority);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>

                                <td>

");
#nullable restore
#line (1122, 37) - (1132, 38) 37 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                                    // A job counts as invoiced whenever InvoiceId is non-null.
                                    // Otherwise it shows Pending.
                                    if (row.InvoiceId != null)
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                                        <span class=""text-success fw-semibold"">
                                            Invoiced
                                        </span>
");
#nullable restore
#line (1126, 41) - (1130, 42) 37 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                                    }
                                    else
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                                        <span class=""text-danger fw-semibold"">
                                            Pending
                                        </span>
");
#nullable restore
#line (1133, 39) - (1134, 32) 37 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                                    }

                                    

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>

                            </tr>
");
#nullable restore
#line (1138, 30) - (1138, 31) 25 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                    </tbody>

                </table>
");
#nullable restore
#line (1143, 12) - (1143, 19) 13 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
            }
            else
            {

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                <div class=""empty-state"">

                    <i class=""bi bi-clipboard-x""></i>

                    No jobs found.

                </div>
");
#nullable restore
#line (1155, 12) - (1155, 13) 13 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
        </div>

    </div>


    <!-- =====================================================
         PENDING INVOICES
         ====================================================== -->

    <div class=""card report-card mb-4"">

        <div class=""report-card-header"">

            <h5 class=""report-card-title"">
                Pending Invoice Jobs
            </h5>

            <div class=""report-card-subtitle"">
                Completed jobs that have not yet been invoiced
            </div>

        </div>

        <div class=""table-responsive"">

");
#nullable restore
#line (1199, 12) - (1199, 78) 14 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
             // PendingInvoiceJobs must not be null. An empty list shows the "All completed jobs
             // are invoiced." panel.
             if (Model.PendingInvoiceJobs.Any())
            {

#line default
#line hidden
#nullable disable
            // This table has seven columns against nine in Recent Jobs. Each row below must emit
            // one cell per header.
            WriteLiteral(@"                <table class=""table dashboard-table"">

                    <thead>

                        <tr>

                            <th>Job Schedule</th>

                            <th>Work Order</th>

                            <th>Customer</th>

                            <th>Service / Item</th>

                            <th>Technician</th>

                            <th>Completed At</th>

                            <th>Action</th>

                        </tr>

                    </thead>

                    <tbody>

");
#nullable restore
#line (1249, 32) - (1283, 33) 25 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                        // One table row and one "View Job" link is emitted per pending job, in the
                        // order the model supplies.
                        foreach (var row in Model.PendingInvoiceJobs)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <tr>\r\n\r\n                                <td class=\"fw-semibold\">\r\n                                    ");
#nullable restore
#line (1255, 37) - (1255, 58) 38 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                               Write(row.JobScheduleCode);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>

                                <td>
                                    ");
#nullable restore
#line (1260, 37) - (1260, 57) 38 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                               Write(row.WorkOrderCode);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>

                                <td>
                                    ");
#nullable restore
#line (1265, 37) - (1265, 58) 38 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                               Write(row.CustomerName);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>

                                <td>
                                    ");
#nullable restore
#line (1270, 37) - (1270, 53) 38 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                               Write(row.ItemName);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>

                                <td>
                                    ");
#nullable restore
#line (1275, 37) - (1275, 62) 38 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                               Write(row.TechnicianName);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </td>

                                <td>

                                    ");
#nullable restore
#line (1280, 37) - (1280, 139) 38 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                               // Same format and culture rules as Scheduled Start above, with "-"
                               // when CompletedAt is null.
                               Write(row.CompletedAt.HasValue ? row.CompletedAt.Value.ToString("dd/MM/yyyy hh:mm tt") : "-");

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

                                </td>

                                <td>

                                    ");
            // Opens a tag-helper scope for the "View Job" link. Every step up to End must run in
            // this order for each row. The helper is created, its page and route id are set, it
            // runs, its output is written, and then End restores the outer scope. Writing the
            // output after End would attach it to the wrong scope.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "d544197219cb0a1bacc817addbf6f218324710e4cc6f179da776639afb8d95b236865", async() => {
                WriteLiteral("\r\n\r\n                                        View Job\r\n\r\n                                    ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Page = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // An indexer assignment to asp-route-id needs a non-null RouteValues dictionary.
            // Without one, this throws InvalidOperationException naming the attribute instead of a
            // NullReferenceException.
            if (__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues == null)
            {
                throw new InvalidOperationException(InvalidTagHelperIndexerAssignment("asp-route-id", "Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper", "RouteValues"));
            }
            // The job id is rendered into a string buffer instead of the page output.
            // EndWriteTagHelperAttribute then returns that text as the route value.
            BeginWriteTagHelperAttribute();
#nullable restore
#line (1289, 77) - (1289, 95) 26 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
            WriteLiteral(row.JobScheduleId);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            // The link targets /Services/JobSchedule/Edit with this row's JobScheduleId as "id".
            // That page's route decides whether the id becomes a path segment or a query string.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"] = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("asp-route-id", __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.RouteValues["id"], global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // The anchor's body ("View Job") is rendered only if the helper did not already
            // replace its content.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Output must be written before End below, while this row's scope is still current.
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral(@"

                                </td>

                            </tr>
");
#nullable restore
#line (1295, 30) - (1295, 31) 25 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                    </tbody>

                </table>
");
#nullable restore
#line (1300, 12) - (1300, 19) 13 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
            }
            else
            {

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                <div class=""empty-state"">

                    <i class=""bi bi-check2-circle""></i>

                    All completed jobs are invoiced.

                </div>
");
#nullable restore
#line (1312, 12) - (1312, 13) 13 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
            }

#line default
#line hidden
#nullable disable
            // The Chart.js script tag comes before the inline script because the inline code uses
            // the global Chart at parse time. The canvas elements above must already be in the
            // page when getElementById runs.
            WriteLiteral(@"
        </div>

    </div>


   
<!-- =========================================================
     CHART.JS
     ========================================================== -->

<script src=""https://cdn.jsdelivr.net/npm/chart.js""></script>


<script>

    // =========================================================
    // DATA FROM SERVER
    // =========================================================

    const jobStatusLabels =
            ");
#nullable restore
#line (1357, 13) - (1357, 35) 14 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
       Write(Html.Raw(jobStatusLabels));

#line default
#line hidden
#nullable disable
            WriteLiteral(";\r\n\r\n    const jobStatusValues =\r\n            ");
#nullable restore
#line (1360, 13) - (1360, 35) 14 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
       Write(Html.Raw(jobStatusValues));

#line default
#line hidden
#nullable disable
            WriteLiteral(";\r\n\r\n\r\n    const technicianLabels =\r\n            ");
#nullable restore
#line (1363, 13) - (1363, 35) 14 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
       Write(Html.Raw(technicianLabels));

#line default
#line hidden
#nullable disable
            WriteLiteral(";\r\n\r\n    const technicianValues =\r\n            ");
#nullable restore
#line (1366, 13) - (1366, 35) 14 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
       Write(Html.Raw(technicianValues));

#line default
#line hidden
#nullable disable
            WriteLiteral(";\r\n\r\n\r\n    const revenueLabels =\r\n            ");
#nullable restore
#line (1369, 13) - (1369, 31) 14 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
       Write(Html.Raw(revenueLabels));

#line default
#line hidden
#nullable disable
            WriteLiteral(";\r\n\r\n    const revenueValues =\r\n            ");
#nullable restore
#line (1372, 13) - (1372, 31) 14 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
       Write(Html.Raw(revenueValues));

#line default
#line hidden
#nullable disable
            WriteLiteral(";\r\n\r\n\r\n    const paymentLabels =\r\n            ");
#nullable restore
#line (1375, 13) - (1375, 32) 14 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
       Write(Html.Raw(paymentLabels));

#line default
#line hidden
#nullable disable
            WriteLiteral(";\r\n\r\n    const paymentValues =\r\n            ");
#nullable restore
#line (1378, 13) - (1378, 32) 14 "C:\vs code files\TalriVan\Pages\Services\Dashboard.cshtml"
       Write(Html.Raw(paymentValues));

#line default
#line hidden
#nullable disable
            // Font and colour defaults are set before any chart is built so every chart below
            // picks them up. Each chart is created only if its canvas id is found, so a renamed
            // canvas id silently drops that chart.
            WriteLiteral(@";


    // =========================================================
    // COMMON SETTINGS
    // =========================================================

    Chart.defaults.font.family =
        ""Arial, Helvetica, sans-serif"";

    Chart.defaults.color = ""#667085"";


    // =========================================================
    // JOB STATUS CHART
    // =========================================================

    const jobStatusCanvas =
        document.getElementById(""jobStatusChart"");

    if (jobStatusCanvas) {

        new Chart(
            jobStatusCanvas,
            {
                type: ""doughnut"",

                data: {
                    labels: jobStatusLabels,

                    datasets: [
                        {
                            data: jobStatusValues,

                            borderWidth: 2
                        }
                    ]
                },

                options: {

                    responsive: ");
            WriteLiteral(@"true,

                    maintainAspectRatio: false,

                    cutout: ""65%"",

                    plugins: {

                        legend: {
                            position: ""bottom""
                        }

                    }
                }
            }
        );

    }


    // =========================================================
    // TECHNICIAN PERFORMANCE
    // =========================================================

    const technicianCanvas =
        document.getElementById(""technicianChart"");

    if (technicianCanvas) {

        new Chart(
            technicianCanvas,
            {
                type: ""bar"",

                data: {

                    labels: technicianLabels,

                    datasets: [
                        {
                            label: ""Jobs"",

                            data: technicianValues,

                            borderRadius: 7
                        }
          ");
            // Job counts are whole numbers, so precision 0 keeps the y-axis ticks from showing
            // fractions such as 0.5.
            WriteLiteral(@"          ]

                },

                options: {

                    responsive: true,

                    maintainAspectRatio: false,

                    scales: {

                        y: {
                            beginAtZero: true,

                            ticks: {
                                precision: 0
                            }
                        }

                    },

                    plugins: {

                        legend: {
                            display: false
                        }

                    }

                }
            }
        );

    }


    // =========================================================
    // REVENUE TREND
    // =========================================================

    const revenueCanvas =
        document.getElementById(""revenueChart"");

    if (revenueCanvas) {

        new Chart(
            revenueCanvas,
            {
                type: ""line"",");
            // Y ticks use the browser's toLocaleString. The money cards use the server culture's
            // "N2". The two can show different separators for the same amount.
            WriteLiteral(@"

                data: {

                    labels: revenueLabels,

                    datasets: [
                        {
                            label: ""Revenue"",

                            data: revenueValues,

                            tension: 0.35,

                            fill: true,

                            pointRadius: 4
                        }
                    ]

                },

                options: {

                    responsive: true,

                    maintainAspectRatio: false,

                    scales: {

                        y: {

                            beginAtZero: true,

                            ticks: {

                                callback: function(value) {

                                    return value.toLocaleString();

                                }

                            }

                        }

                    }

                }
            }
        );
");
            // The payment doughnut uses a 60% cutout and the job-status doughnut a 65% one. Both
            // keep the legend at the bottom.
            WriteLiteral(@"
    }


    // =========================================================
    // PAYMENT STATUS
    // =========================================================

    const paymentCanvas =
        document.getElementById(""paymentChart"");

    if (paymentCanvas) {

        new Chart(
            paymentCanvas,
            {
                type: ""doughnut"",

                data: {

                    labels: paymentLabels,

                    datasets: [
                        {
                            data: paymentValues,

                            borderWidth: 2
                        }
                    ]

                },

                options: {

                    responsive: true,

                    maintainAspectRatio: false,

                    cutout: ""60%"",

                    plugins: {

                        legend: {
                            position: ""bottom""
                        }

             ");
            WriteLiteral("   }\r\n\r\n                }\r\n            }\r\n        );\r\n\r\n    }\r\n\r\n</script>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Injected properties are filled by the page activator after construction and before
        /// ExecuteAsync. The default! initialisers only keep the nullable checker quiet until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Typed to DashboardModel. Its Raw method is what lets the chart JSON through unencoded.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DashboardModel> Html { get; private set; } = default!;
        #nullable disable
        /// <summary>
        /// ViewData is null whenever PageContext is unset. Model then throws, so both are only
        /// usable while the page is executing.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<DashboardModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<DashboardModel>)PageContext?.ViewData;
        /// <summary>
        /// Every Model read in ExecuteAsync goes through this cast of the current ViewData.
        /// </summary>
        public DashboardModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
