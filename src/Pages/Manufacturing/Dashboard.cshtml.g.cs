#pragma warning disable 1591

namespace TalriVan.Pages.Manufacturing {
    using System;
    using System.Threading.Tasks;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
using TalriVan;
using TalriVan.Models;
    /// <summary>
    /// Razor page for the manufacturing dashboard. Every figure, list and chart series comes from
    /// DashboardModel through Model. The markup is written top to bottom, and the chart script is
    /// handed to the layout as the "Scripts" section.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Manufacturing/Dashboard.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Manufacturing_Dashboard : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        /// <summary>
        /// Emits the whole page in order: styles, header, two KPI rows, five chart canvases, the
        /// two tables, and then the Scripts section that draws into those canvases.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
  
    // Only stored in ViewData. Nothing in this page reads it back.
    ViewData["Title"] = "Manufacturing Dashboard";

            WriteLiteral(@"
<style>

    .dashboard-card {
        border: none;
        border-radius: 16px;
        background: #ffffff;
        box-shadow: 0 4px 18px rgba(15, 23, 42, 0.07);
        height: 100%;
    }

    .kpi-card {
        padding: 22px;
        min-height: 145px;
    }

    .kpi-title {
        font-size: 15px;
        color: #64748b;
        margin-bottom: 12px;
        font-weight: 500;
    }

    .kpi-value {
        font-size: 32px;
        font-weight: 700;
        color: #0f172a;
        line-height: 1.1;
    }

    .kpi-subtitle {
        font-size: 13px;
        color: #94a3b8;
        margin-top: 8px;
    }

    .dashboard-section {
        border: none;
        border-radius: 16px;
        background: #ffffff;
        box-shadow: 0 4px 18px rgba(15, 23, 42, 0.07);
        overflow: hidden;
    }

    .dashboard-section-header {
        padding: 18px 22px;
        border-bottom: 1px solid #e2e8f0;
        font-size: 18px;
        font-weight: 700;
        color: #0f172a;
    }

    .dashboard-section-body {
        padding: 20px;
    }

    .chart-wrapper {
        position: relative;
        width: 100%;
        height: 320px;
    }

    .chart-wrapper-small {
        position: relative;
        width: 100%;
        height: 280px;
    }

    .dashboard-table {
        width: 100%;
        margin: 0;
    }

    .dashboard-table th {
        background: #f8fafc;
        color: #475569;
        font-size: 13px;
        font-weight: 700;
        padding: 13px;
        white-space: nowrap;
    }

    .dashboard-table td {
        padding: 13px;
        font-size: 14px;
        vertical-align: middle;
    }

    .status-badge {
        display: inline-block;
        padding: 5px 10px;
        border-radius: 999px;
        font-size: 11px;
        font-weight: 700;
        text-transform: uppercase;
    }

    .status-completed {
        background: #dcfce7;
        color: #15803d;
    }

    .status-in-progress {
        background: #dbeafe;
        color: #1d4ed8;
    }

    .status-open {
        background: #f1f5f9;
        color: #475569;
    }

    .status-cancelled,
    .status-rejected {
        background: #fee2e2;
        color: #b91c1c;
    }

    .status-draft {
        background: #fef3c7;
        color: #92400e;
    }

    .stock-warning {
        color: #dc2626;
        font-weight: 700;
    }

    .dashboard-title {
        font-size: 40px;
        font-weight: 700;
        color: #17233c;
    }

    .dashboard-date {
        font-size: 24px;
        font-weight: 600;
        color: #17233c;
    }

    .progress {
        height: 8px;
        border-radius: 20px;
        background: #e2e8f0;
    }

    .progress-bar {
        border-radius: 20px;
    }

    @media (max-width: 768px) {

        .dashboard-title {
            font-size: 30px;
        }

        .dashboard-date {
            font-size: 18px;
        }

        .chart-wrapper {
            height: 260px;
        }

        .chart-wrapper-small {
            height: 240px;
        }
    }

</style>


<div class=""container-fluid py-4"">

    <!-- =========================================================
         HEADER
         ========================================================= -->

    <div class=""d-flex justify-content-between align-items-center mb-4"">

        <div>
            <div class=""dashboard-title"">
                Manufacturing Dashboard
            </div>

            <div class=""text-muted mt-1"">
                Production overview and manufacturing performance
            </div>
        </div>

        <div class=""dashboard-date"">
            ");
       // Uses server local time, not the viewer's. "MMM" gives the current culture's abbreviated
       // month name.
       Write(DateTime.Now.ToString("dd MMM yyyy"));

            WriteLiteral(@"
        </div>

    </div>


    <!-- =========================================================
         KPI ROW 1
         ========================================================= -->

    <div class=""row g-3 mb-3"">

        <div class=""col-12 col-md-6 col-xl-2"">
            <div class=""dashboard-card kpi-card"">

                <div class=""kpi-title"">
                    Products
                </div>

                <div class=""kpi-value"">
                    ");
               // Write HTML-encodes the value. Counts print as plain integers with no grouping or
               // decimals.
               Write(Model.TotalProducts);

            WriteLiteral(@"
                </div>

                <div class=""kpi-subtitle"">
                    Active products
                </div>

            </div>
        </div>


        <div class=""col-12 col-md-6 col-xl-2"">
            <div class=""dashboard-card kpi-card"">

                <div class=""kpi-title"">
                    Raw Materials
                </div>

                <div class=""kpi-value"">
                    ");
               Write(Model.TotalRawMaterials);

            WriteLiteral(@"
                </div>

                <div class=""kpi-subtitle"">
                    Active raw materials
                </div>

            </div>
        </div>


        <div class=""col-12 col-md-6 col-xl-2"">
            <div class=""dashboard-card kpi-card"">

                <div class=""kpi-title"">
                    BOMs
                </div>

                <div class=""kpi-value"">
                    ");
               Write(Model.TotalBOMs);

            WriteLiteral(@"
                </div>

                <div class=""kpi-subtitle"">
                    Active BOMs
                </div>

            </div>
        </div>


        <div class=""col-12 col-md-6 col-xl-2"">
            <div class=""dashboard-card kpi-card"">

                <div class=""kpi-title"">
                    Open Production Orders
                </div>

                <div class=""kpi-value"">
                    ");
               Write(Model.TotalProductionOrders);

            WriteLiteral(@"
                </div>

                <div class=""kpi-subtitle"">
                    Not completed / cancelled
                </div>

            </div>
        </div>


        <div class=""col-12 col-md-6 col-xl-2"">
            <div class=""dashboard-card kpi-card"">

                <div class=""kpi-title"">
                    Open Work Orders
                </div>

                <div class=""kpi-value"">
                    ");
               Write(Model.TotalWorkOrders);

            WriteLiteral(@"
                </div>

                <div class=""kpi-subtitle"">
                    Active work orders
                </div>

            </div>
        </div>


        <div class=""col-12 col-md-6 col-xl-2"">
            <div class=""dashboard-card kpi-card"">

                <div class=""kpi-title"">
                    Finished Goods
                </div>

                <div class=""kpi-value"">
                    ");
               Write(Model.TotalFinishedGoods);

            WriteLiteral(@"
                </div>

                <div class=""kpi-subtitle"">
                    Production records
                </div>

            </div>
        </div>

    </div>


    <!-- =========================================================
         KPI ROW 2
         ========================================================= -->

    <div class=""row g-3 mb-4"">

        <div class=""col-12 col-md-6 col-xl-3"">

            <div class=""dashboard-card kpi-card"">

                <div class=""kpi-title"">
                    Finished Goods Stock
                </div>

                <div class=""kpi-value"">
                    ");
               // "N3" adds group separators and exactly three decimals, so 1234.5 becomes
               // "1,234.500" under an English culture. The separators follow the current culture.
               Write(Model.FinishedGoodsStock.ToString("N3"));

            WriteLiteral(@"
                </div>

                <div class=""kpi-subtitle"">
                    Available quantity
                </div>

            </div>

        </div>


        <div class=""col-12 col-md-6 col-xl-3"">

            <div class=""dashboard-card kpi-card"">

                <div class=""kpi-title"">
                    Today's Planned Qty
                </div>

                <div class=""kpi-value"">
                    ");
               // Same "N3" rule as the stock figure, so the planned and produced cards line up
               // digit for digit.
               Write(Model.TodayPlannedQuantity.ToString("N3"));

            WriteLiteral(@"
                </div>

                <div class=""kpi-subtitle"">
                    Production orders
                </div>

            </div>

        </div>


        <div class=""col-12 col-md-6 col-xl-3"">

            <div class=""dashboard-card kpi-card"">

                <div class=""kpi-title"">
                    Today's Produced Qty
                </div>

                <div class=""kpi-value"">
                    ");
               Write(Model.TodayProducedQuantity.ToString("N3"));

            WriteLiteral(@"
                </div>

                <div class=""kpi-subtitle"">
                    Completed finished goods
                </div>

            </div>

        </div>


        <div class=""col-12 col-md-6 col-xl-3"">

            <div class=""dashboard-card kpi-card"">

                <div class=""kpi-title"">
                    Rejection Rate
                </div>

                <div class=""kpi-value"">
                    ");
               // "N2" does not scale the number. The literal "%" follows it, so RejectionRate must
               // already be a percentage: 12.5 shows as "12.50%", while 0.125 would show as
               // "0.13%".
               Write(Model.RejectionRate.ToString("N2"));

            WriteLiteral(@"%
                </div>

                <div class=""kpi-subtitle"">
                    Completed production
                </div>

            </div>

        </div>

    </div>


    <!-- =========================================================
         PRODUCTION TREND + ORDER STATUS
         ========================================================= -->

    <div class=""row g-4 mb-4"">

        <div class=""col-12 col-xl-8"">

            <div class=""dashboard-section"">

                <div class=""dashboard-section-header"">
                    Production Trend — Last 7 Days
                </div>

                <div class=""dashboard-section-body"">

                    <div class=""chart-wrapper"">
                        <canvas id=""productionTrendChart""></canvas>
                    </div>

                </div>

            </div>

        </div>


        <div class=""col-12 col-xl-4"">

            <div class=""dashboard-section"">

                <div class=");
            WriteLiteral(@"""dashboard-section-header"">
                    Production Order Status
                </div>

                <div class=""dashboard-section-body"">

                    <div class=""chart-wrapper-small"">
                        <canvas id=""productionStatusChart""></canvas>
                    </div>

                </div>

            </div>

        </div>

    </div>


    <!-- =========================================================
         WORK ORDER STATUS + PRODUCTION BY LINE
         ========================================================= -->

    <div class=""row g-4 mb-4"">

        <div class=""col-12 col-xl-4"">

            <div class=""dashboard-section"">

                <div class=""dashboard-section-header"">
                    Work Order Status
                </div>

                <div class=""dashboard-section-body"">

                    <div class=""chart-wrapper-small"">
                        <canvas id=""workOrderStatusChart""></canvas>
                   ");
            WriteLiteral(@" </div>

                </div>

            </div>

        </div>


        <div class=""col-12 col-xl-8"">

            <div class=""dashboard-section"">

                <div class=""dashboard-section-header"">
                    Production by Line
                </div>

                <div class=""dashboard-section-body"">

                    <div class=""chart-wrapper"">
                        <canvas id=""productionLineChart""></canvas>
                    </div>

                </div>

            </div>

        </div>

    </div>


    <!-- =========================================================
         MATERIAL CONSUMPTION
         ========================================================= -->

    <div class=""row g-4 mb-4"">

        <div class=""col-12"">

            <div class=""dashboard-section"">

                <div class=""dashboard-section-header"">
                    Material Consumption — Last 7 Days
                </div>

                <div cla");
            WriteLiteral(@"ss=""dashboard-section-body"">

                    <div class=""chart-wrapper"">
                        <canvas id=""consumptionChart""></canvas>
                    </div>

                </div>

            </div>

        </div>

    </div>


    <!-- =========================================================
         LOW STOCK + RECENT PRODUCTION ORDERS
         ========================================================= -->

    <div class=""row g-4"">

        <!-- LOW STOCK -->

        <div class=""col-12 col-xl-5"">

            <div class=""dashboard-section"">

                <div class=""dashboard-section-header"">
                    Low Stock
                </div>

                <div class=""dashboard-section-body p-0"">

");
                     // An empty list shows a one-line message instead of a table with headers and
                     // no rows.
                     if (Model.LowStockItems.Count == 0)
                    {

            WriteLiteral(@"                        <div class=""p-4 text-center text-muted"">
                            No low-stock items.
                        </div>
");
                    }
                    else
                    {

            WriteLiteral(@"                        <div class=""table-responsive"">

                            <table class=""table dashboard-table"">

                                <thead>
                                    <tr>
                                        <th>Item</th>
                                        <th>Warehouse</th>
                                        <th>Available</th>
                                        <th>Reorder</th>
                                    </tr>
                                </thead>

                                <tbody>

");
                                     // Each row is drawn in the order LowStockItems gives it.
                                     // There is no sorting or filtering here.
                                     foreach (var row in Model.LowStockItems)
                                    {

            WriteLiteral(@"                                        <tr>

                                            <td>
                                                <strong>
                                                    ");
                                               // Item name, code and warehouse all go through
                                               // Write, so any markup in them is HTML-encoded
                                               // rather than rendered.
                                               Write(row.ItemName);

            WriteLiteral(@"
                                                </strong>

                                                <div class=""small text-muted"">
                                                    ");
                                               Write(row.ItemCode);

            WriteLiteral(@"
                                                </div>
                                            </td>

                                            <td>
                                                ");
                                           Write(row.WarehouseName);

            WriteLiteral(@"
                                            </td>

                                            <td class=""stock-warning"">
                                                ");
                                           // The warning style is applied to every row
                                           // unconditionally, since this list holds only low-stock
                                           // items.
                                           Write(row.AvailableQty.ToString("N2"));

            WriteLiteral(@"
                                            </td>

                                            <td>
                                                ");
                                           Write(row.ReorderLevel.ToString("N2"));

            WriteLiteral("\r\n                                            </td>\r\n\r\n                                        </tr>\r\n");
                                    }

            WriteLiteral(@"
                                </tbody>

                            </table>

                        </div>
");
                    }

            WriteLiteral(@"
                </div>

            </div>

        </div>


        <!-- RECENT PRODUCTION ORDERS -->

        <div class=""col-12 col-xl-7"">

            <div class=""dashboard-section"">

                <div class=""dashboard-section-header"">
                    Recent Production Orders
                </div>

                <div class=""dashboard-section-body p-0"">

");
                     // Same empty-list rule as the low-stock table.
                     if (Model.RecentProductionOrders.Count == 0)
                    {

            WriteLiteral(@"                        <div class=""p-4 text-center text-muted"">
                            No production orders found.
                        </div>
");
                    }
                    else
                    {

            WriteLiteral(@"                        <div class=""table-responsive"">

                            <table class=""table dashboard-table"">

                                <thead>
                                    <tr>
                                        <th>Order</th>
                                        <th>Product</th>
                                        <th>Planned</th>
                                        <th>Due Date</th>
                                        <th>Status</th>
                                    </tr>
                                </thead>

                                <tbody>

");
                                     foreach (var row in Model.RecentProductionOrders)
                                    {

                                        // Normalises the status into a CSS-style key. Null becomes
                                        // "", surrounding spaces are dropped, text is lower-cased
                                        // with the invariant culture, and inner spaces become
                                        // hyphens. For example, " In Progress " becomes
                                        // "in-progress".
                                        var statusClass =
                                            (row.Status ?? "")
                                                .Trim()
                                                .ToLowerInvariant()
                                                .Replace(" ", "-");

            WriteLiteral(@"                                        <tr>

                                            <td>
                                                <strong>
                                                    ");
                                               Write(row.ProductionOrderCode);

            WriteLiteral(@"
                                                </strong>
                                            </td>

                                            <td>
                                                ");
                                           Write(row.ProductName);

            WriteLiteral(@"
                                            </td>

                                            <td>
                                                ");
                                           // "N3" and then the unit, so 25 with UOM "KG" shows as
                                           // "25.000" followed by "KG" on the next text line.
                                           Write(row.PlannedQuantity.ToString("N3"));

            WriteLiteral("\r\n                                                ");
                                           Write(row.UOM);

            WriteLiteral(@"
                                            </td>

                                            <td>
                                                ");
                                           // A null DueDate prints "-". The "/" in the format is
                                           // replaced by the current culture's date separator, so
                                           // it is not always a slash.
                                           Write(row.DueDate.HasValue ? row.DueDate.Value.ToString("dd/MM/yyyy") : "-");

            WriteLiteral(@"
                                            </td>

                                            <td>

                                                <span class=""status-badge
                                                    ");
                                               // Only the five keys listed get their own colour.
                                               // Anything else falls back to the grey open style,
                                               // including an empty or null status and spellings
                                               // such as "in_progress" or "canceled".
                                               Write(statusClass == "completed"
                                                    ? "status-completed"
                                                    : statusClass == "in-progress"
                                                    ? "status-in-progress"
                                                    : statusClass == "cancelled"
                                                    ? "status-cancelled"
                                                    : statusClass == "rejected"
                                                    ? "status-rejected"
                                                    : statusClass == "draft"
                                                    ? "status-draft"
                                                    : "status-open");

            WriteLiteral("\">\r\n\r\n                                                    ");
                                               // The badge shows the status text as stored, not the
                                               // normalised key. Casing and spacing therefore
                                               // appear exactly as given.
                                               Write(row.Status);

            WriteLiteral(@"

                                                </span>

                                            </td>

                                        </tr>
");
                                    }

            WriteLiteral(@"
                                </tbody>

                            </table>

                        </div>
");
                    }

            WriteLiteral(@"
                </div>

            </div>

        </div>

    </div>

</div>


");
            // The layout must render a section named "Scripts". ASP.NET Core fails the request
            // when a page defines a section that the layout never renders.
            DefineSection("Scripts", async() => {
                WriteLiteral(@"
    <script>

        // =========================================================
        // DATA FROM SERVER
        // =========================================================

        const productionData =
            ");
       // The server data becomes a JavaScript literal. Html.Raw stops a second HTML encoding of
       // the JSON, and System.Text.Json's default encoder already escapes characters such as < and
       // >. The lower-case names date, planned and produced are the exact keys the trend chart
       // reads. "dd/MM" uses the culture date separator, like the table dates.
       Write(Html.Raw(JsonSerializer.Serialize(
            Model.DailyProductionData.Select(x => new
            {
                date = x.ProductionDate.ToString("dd/MM"),
                planned = x.PlannedQuantity,
                produced = x.ProducedQuantity
            })
        )));

                WriteLiteral(";\r\n\r\n\r\n        const productionStatuses =\r\n            ");
       // Serialised with default options, so property names keep their C# casing. The donut code
       // reads x.Status and x.Count, and a camelCase naming policy would leave both undefined.
       Write(Html.Raw(JsonSerializer.Serialize(Model.ProductionOrderStatuses)));

                WriteLiteral(";\r\n\r\n\r\n        const workOrderStatuses =\r\n            ");
       Write(Html.Raw(JsonSerializer.Serialize(Model.WorkOrderStatuses)));

                WriteLiteral(";\r\n\r\n\r\n        const productionLines =\r\n            ");
       // Also default casing. The bar chart reads ProductionLineName and ProducedQuantity by those
       // exact names.
       Write(Html.Raw(JsonSerializer.Serialize(Model.ProductionByLine)));

                WriteLiteral(";\r\n\r\n\r\n        const consumptionData =\r\n            ");
       // date and consumed are the only two keys the consumption chart reads.
       Write(Html.Raw(JsonSerializer.Serialize(
            Model.DailyConsumptionData.Select(x => new
            {
                date = x.ConsumptionDate.ToString("dd/MM"),
                consumed = x.ConsumedQuantity
            })
        )));

                // getChartColors cycles through eight colours. With ten slices, the ninth and
                // tenth reuse the first two colours. drawLineChart does nothing when the canvas is
                // missing, so a removed canvas id just skips that chart.
                WriteLiteral(";\r\n\r\n\r\n        // =========================================================\r\n        // GENERIC CHART HELPERS\r\n        // =========================================================\r\n\r\n        function getChartColors(count) {\r\n\r\n            const colors = [\r\n                \"#2563eb\",\r\n                \"#16a34a\",\r\n                \"#f59e0b\",\r\n                \"#dc2626\",\r\n                \"#7c3aed\",\r\n                \"#0891b2\",\r\n                \"#db2777\",\r\n                \"#475569\"\r\n            ];\r\n\r\n            const result = [];\r\n\r\n            for (let i = 0; i < count; i++) {\r\n                result.push(colors[i % colors.length]);\r\n            }\r\n\r\n            return result;\r\n        }\r\n\r\n\r\n        // =========================================================\r\n        // SIMPLE CANVAS BAR / LINE CHART\r\n        // =========================================================\r\n\r\n        function drawLineChart(canvas, labels, datasets) {\r\n\r\n            if (!canvas) {\r\n                return;\r\n            }\r\n\r\n           ");
                // The canvas takes its pixel size from its parent. The fixed heights of
                // .chart-wrapper and .chart-wrapper-small are what give the parent a height.
                // Assigning width and height also resets the canvas, which is why every redraw
                // starts from a blank surface.
                WriteLiteral(@" const ctx = canvas.getContext(""2d"");

            const width =
                canvas.parentElement.clientWidth;

            const height =
                canvas.parentElement.clientHeight;

            canvas.width = width;
            canvas.height = height;

            ctx.clearRect(0, 0, width, height);

            const paddingLeft = 55;
            const paddingRight = 20;
            const paddingTop = 25;
            const paddingBottom = 45;

            const chartWidth =
                width - paddingLeft - paddingRight;

            const chartHeight =
                height - paddingTop - paddingBottom;

            let maxValue = 0;

            datasets.forEach(dataset => {

                dataset.values.forEach(value => {

                    if (Number(value) > maxValue) {
                        maxValue = Number(value);
                    }

                });

            });

            if (maxValue <= 0) {
                maxValue = 1;
 ");
                // The grid has five lines at 0, 25, 50, 75 and 100 percent of the largest value,
                // each labelled with toFixed(0). With a maximum of 400, the labels read 0, 100,
                // 200, 300, 400. The earlier floor of 1 keeps all-zero or all-negative data from
                // dividing by zero, and then every point sits on the bottom line.
                WriteLiteral(@"           }

            // GRID

            ctx.font = ""12px Arial"";
            ctx.textAlign = ""right"";
            ctx.fillStyle = ""#64748b"";

            for (let i = 0; i <= 4; i++) {

                const value =
                    maxValue * (i / 4);

                const y =
                    paddingTop +
                    chartHeight -
                    (chartHeight * (i / 4));

                ctx.strokeStyle = ""#e2e8f0"";
                ctx.beginPath();
                ctx.moveTo(paddingLeft, y);
                ctx.lineTo(
                    width - paddingRight,
                    y
                );
                ctx.stroke();

                ctx.fillText(
                    value.toFixed(0),
                    paddingLeft - 8,
                    y + 4
                );
            }

            // X LABELS

            ctx.textAlign = ""center"";

            labels.forEach((label, index) => {

                const x =
             ");
                // Points are spread evenly across the full width. Seven labels over a 600 px plot
                // area gives 100 px steps. Math.max(..., 1) stops a single label from dividing by
                // zero and places it at the left edge.
                WriteLiteral(@"       paddingLeft +
                    (chartWidth *
                        (index /
                            Math.max(
                                labels.length - 1,
                                1
                            )));

                ctx.fillStyle = ""#64748b"";

                ctx.fillText(
                    label,
                    x,
                    height - 15
                );

            });


            // DATA LINES

            datasets.forEach((dataset, datasetIndex) => {

                ctx.beginPath();

                dataset.values.forEach((value, index) => {

                    const x =
                        paddingLeft +
                        (chartWidth *
                            (
                                index /
                                Math.max(
                                    labels.length - 1,
                                    1
                                )
                        ");
                // Vertical scale runs from 0 at the bottom to maxValue at the top. Negative values
                // plot below the axis. Values are positioned by index against the label count, so
                // each dataset must have the same length as labels: extra values land past the
                // right edge.
                WriteLiteral(@"    ));

                    const y =
                        paddingTop +
                        chartHeight -
                        (
                            chartHeight *
                            (
                                Number(value) /
                                maxValue
                            )
                        );

                    if (index === 0) {
                        ctx.moveTo(x, y);
                    }
                    else {
                        ctx.lineTo(x, y);
                    }

                });

                ctx.strokeStyle =
                    dataset.color;

                ctx.lineWidth = 3;

                ctx.stroke();


                // POINTS

                dataset.values.forEach((value, index) => {

                    const x =
                        paddingLeft +
                        (chartWidth *
                            (
                                index /
         ");
                // The point pass repeats the line's x and y formulas exactly, so each dot sits on
                // its line. Changing one formula without the other separates them.
                WriteLiteral(@"                       Math.max(
                                    labels.length - 1,
                                    1
                                )
                            ));

                    const y =
                        paddingTop +
                        chartHeight -
                        (
                            chartHeight *
                            (
                                Number(value) /
                                maxValue
                            )
                        );

                    ctx.beginPath();

                    ctx.arc(
                        x,
                        y,
                        4,
                        0,
                        Math.PI * 2
                    );

                    ctx.fillStyle =
                        dataset.color;

                    ctx.fill();

                });

            });


            // LEGEND

            let legendX = paddingLef");
                // Legend entries sit 110 px apart from the left padding, and a longer label
                // overruns the next entry.
                WriteLiteral(@"t;

            datasets.forEach(dataset => {

                ctx.fillStyle =
                    dataset.color;

                ctx.fillRect(
                    legendX,
                    5,
                    12,
                    12
                );

                ctx.fillStyle =
                    ""#475569"";

                ctx.textAlign =
                    ""left"";

                ctx.fillText(
                    dataset.label,
                    legendX + 18,
                    15
                );

                legendX += 110;

            });

        }


        // =========================================================
        // PRODUCTION TREND
        // =========================================================

        function renderProductionTrend() {

            const canvas =
                document.getElementById(
                    ""productionTrendChart""
                );

            drawLineChart(
                c");
                // Planned and Produced share one y scale, taken from the larger of the two series.
                WriteLiteral(@"anvas,

                productionData.map(x => x.date),

                [
                    {
                        label: ""Planned"",
                        color: ""#2563eb"",
                        values:
                            productionData.map(
                                x => x.planned
                            )
                    },
                    {
                        label: ""Produced"",
                        color: ""#16a34a"",
                        values:
                            productionData.map(
                                x => x.produced
                            )
                    }
                ]
            );

        }


        // =========================================================
        // CONSUMPTION TREND
        // =========================================================

        function renderConsumptionChart() {

            const canvas =
                document.getElementById(
             ");
                WriteLiteral(@"       ""consumptionChart""
                );

            drawLineChart(
                canvas,

                consumptionData.map(
                    x => x.date
                ),

                [
                    {
                        label: ""Consumed"",
                        color: ""#dc2626"",
                        values:
                            consumptionData.map(
                                x => x.consumed
                            )
                    }
                ]
            );

        }


        // =========================================================
        // DONUT CHART
        // =========================================================

        function drawDonutChart(
            canvas,
            labels,
            values
        ) {

            if (!canvas) {
                return;
            }

            const ctx =
                canvas.getContext(""2d"");

            const width =
                c");
                // A total of zero or less draws "No data" and stops. This also avoids dividing
                // each slice by zero.
                WriteLiteral(@"anvas.parentElement.clientWidth;

            const height =
                canvas.parentElement.clientHeight;

            canvas.width = width;
            canvas.height = height;

            ctx.clearRect(
                0,
                0,
                width,
                height
            );

            const total =
                values.reduce(
                    (a, b) =>
                        a + Number(b),
                    0
                );

            if (total <= 0) {

                ctx.fillStyle =
                    ""#94a3b8"";

                ctx.font =
                    ""14px Arial"";

                ctx.textAlign =
                    ""center"";

                ctx.fillText(
                    ""No data"",
                    width / 2,
                    height / 2
                );

                return;
            }

            const colors =
                getChartColors(
                    values.length
     ");
                // The donut sits left of centre, at 38% of the width, leaving room for the legend
                // at 68%. The radius is 30% of the smaller side. Slices start at twelve o'clock
                // and run clockwise. For values [3, 1], the slices take 270 and 90 degrees.
                WriteLiteral(@"           );

            const centerX =
                width * 0.38;

            const centerY =
                height * 0.5;

            const radius =
                Math.min(
                    width,
                    height
                ) * 0.30;

            let startAngle =
                -Math.PI / 2;


            values.forEach(
                (value, index) => {

                    const slice =
                        (
                            Number(value) /
                            total
                        ) *
                        Math.PI *
                        2;

                    ctx.beginPath();

                    ctx.moveTo(
                        centerX,
                        centerY
                    );

                    ctx.arc(
                        centerX,
                        centerY,
                        radius,
                        startAngle,
                        startAngle + sli");
                // startAngle carries each slice on from the end of the previous one, so the slices
                // always add up to a full circle.
                WriteLiteral(@"ce
                    );

                    ctx.closePath();

                    ctx.fillStyle =
                        colors[index];

                    ctx.fill();

                    startAngle += slice;

                }
            );


            // HOLE

            ctx.beginPath();

            ctx.arc(
                centerX,
                centerY,
                radius * 0.55,
                0,
                Math.PI * 2
            );

            ctx.fillStyle =
                ""#ffffff"";

            ctx.fill();


            // LEGEND

            let legendY = 30;

            labels.forEach(
                (label, index) => {

                    ctx.fillStyle =
                        colors[index];

                    ctx.fillRect(
                        width * 0.68,
                        legendY,
                        12,
                        12
                    );

                    ctx.fillStyle =
        ");
                // The legend steps down 30 px per entry from y = 30. In the 280 px wrapper, only
                // about eight entries fit, and later ones fall off the canvas. Each entry shows
                // the raw count in brackets.
                WriteLiteral(@"                ""#475569"";

                    ctx.font =
                        ""12px Arial"";

                    ctx.textAlign =
                        ""left"";

                    ctx.fillText(
                        label +
                        "" ("" +
                        values[index] +
                        "")"",
                        width * 0.68 + 18,
                        legendY + 10
                    );

                    legendY += 30;

                }
            );

        }


        // =========================================================
        // PRODUCTION ORDER STATUS
        // =========================================================

        function renderProductionStatus() {

            const canvas =
                document.getElementById(
                    ""productionStatusChart""
                );

            drawDonutChart(
                canvas,

                productionStatuses.map(
                    x");
                // Labels and values come from the same array in the same order, so colours and
                // legend entries stay paired.
                WriteLiteral(@" => x.Status
                ),

                productionStatuses.map(
                    x => x.Count
                )
            );

        }


        // =========================================================
        // WORK ORDER STATUS
        // =========================================================

        function renderWorkOrderStatus() {

            const canvas =
                document.getElementById(
                    ""workOrderStatusChart""
                );

            drawDonutChart(
                canvas,

                workOrderStatuses.map(
                    x => x.Status
                ),

                workOrderStatuses.map(
                    x => x.Count
                )
            );

        }


        // =========================================================
        // PRODUCTION BY LINE
        // =========================================================

        function renderProductionLines() {

         ");
                // Horizontal bars, one row per production line. There is a 150 px left gutter for
                // the names, which are right-aligned and cut off visually when longer.
                WriteLiteral(@"   const canvas =
                document.getElementById(
                    ""productionLineChart""
                );

            if (!canvas) {
                return;
            }

            const ctx =
                canvas.getContext(""2d"");

            const width =
                canvas.parentElement.clientWidth;

            const height =
                canvas.parentElement.clientHeight;

            canvas.width = width;
            canvas.height = height;

            ctx.clearRect(
                0,
                0,
                width,
                height
            );

            if (productionLines.length === 0) {

                ctx.fillStyle =
                    ""#94a3b8"";

                ctx.font =
                    ""14px Arial"";

                ctx.textAlign =
                    ""center"";

                ctx.fillText(
                    ""No production data"",
                    width / 2,
                    height / 2
  ");
                // Each row is at least 40 px high. Above roughly seven lines in the 320 px
                // wrapper, the last rows are drawn below the visible canvas. With three lines,
                // each row gets (320 - 25 - 20) / 3 ≈ 92 px.
                WriteLiteral(@"              );

                return;
            }

            const left = 150;
            const right = 30;
            const top = 25;

            const rowHeight =
                Math.max(
                    40,
                    (
                        height - top - 20
                    ) /
                    productionLines.length
                );

            let maxValue = 0;

            productionLines.forEach(
                line => {

                    maxValue =
                        Math.max(
                            maxValue,
                            Number(
                                line.ProducedQuantity
                            )
                        );

                }
            );

            if (maxValue <= 0) {
                maxValue = 1;
            }

            productionLines.forEach(
                (line, index) => {

                    const y =
                        top +
             ");
                // Bar length is proportional to the largest ProducedQuantity, with maxValue
                // floored to 1 for all-zero data. A zero line still shows a 2 px sliver, but its
                // value text is placed from the unfloored width.
                WriteLiteral(@"           index * rowHeight;

                    const barWidth =
                        (
                            Number(
                                line.ProducedQuantity
                            ) /
                            maxValue
                        ) *
                        (
                            width -
                            left -
                            right
                        );

                    ctx.fillStyle =
                        ""#16a34a"";

                    ctx.fillRect(
                        left,
                        y + 5,
                        Math.max(
                            barWidth,
                            2
                        ),
                        20
                    );

                    ctx.fillStyle =
                        ""#334155"";

                    ctx.font =
                        ""13px Arial"";

                    ctx.textAlign =
                        ");
                WriteLiteral(@"""right"";

                    ctx.fillText(
                        line.ProductionLineName,
                        left - 10,
                        y + 19
                    );

                    ctx.textAlign =
                        ""left"";

                    ctx.fillStyle =
                        ""#0f172a"";

                    ctx.fillText(
                        Number(
                            line.ProducedQuantity
                        ).toFixed(2),
                        left + barWidth + 8,
                        y + 19
                    );

                }
            );

        }


        // =========================================================
        // INITIALIZE
        // =========================================================

        function renderAllCharts() {

            renderProductionTrend();

            renderProductionStatus();

            renderWorkOrderStatus();

            renderProductionLines();

      ");
                // Charts draw once the DOM is parsed, so the canvases above already exist. Every
                // resize event redraws all five charts, because the canvases are sized in pixels
                // from their parents and resizing them clears them.
                WriteLiteral(@"      renderConsumptionChart();

        }


        document.addEventListener(
            ""DOMContentLoaded"",
            function () {

                renderAllCharts();

                window.addEventListener(
                    ""resize"",
                    function () {
                        renderAllCharts();
                    }
                );

            }
        );

    </script>
");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Injected by the Razor runtime when the page is activated, not by hand.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DashboardModel> Html { get; private set; } = default!;
        /// <summary>
        /// Typed view of the page's ViewData. It is null when there is no PageContext.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<DashboardModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<DashboardModel>)PageContext?.ViewData;
        /// <summary>
        /// Page model for this view. Every figure, list and chart series on the page is read
        /// through it.
        /// </summary>
        public DashboardModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
