using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Razor.Internal;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.Hosting;

[assembly: RazorCompiledItem(
    typeof(TalriVan.Pages.Healthcare.DashboardPage),
    "mvc.1.0.razor-page",
    "/Pages/Healthcare/Dashboard.cshtml")]

namespace TalriVan.Pages.Healthcare
{
    /// <summary>
    /// Together with the assembly attribute, this ties the class to
    /// /Pages/Healthcare/Dashboard.cshtml. The identifier has to match that path for the page to be
    /// found, and by Razor Pages convention the route is /Healthcare/Dashboard.
    /// </summary>
    [RazorCompiledItemMetadata("Identifier", "/Pages/Healthcare/Dashboard.cshtml")]
    internal sealed class DashboardPage : Page
    {
        /// <summary>
        /// Assigned by the framework because of RazorInject before ExecuteAsync runs. Only its Raw
        /// method is used, for the JSON written into the script.
        /// </summary>
        [RazorInject]
        public IHtmlHelper<DashboardModel> Html { get; private set; }

        /// <summary>
        /// The cast needs the page context to hold a ViewDataDictionary typed for DashboardModel,
        /// otherwise it throws InvalidCastException. With no PageContext the property is null and
        /// Model throws NullReferenceException, so both are only usable while the page is
        /// executing.
        /// </summary>
        public ViewDataDictionary<DashboardModel> ViewData =>
            (ViewDataDictionary<DashboardModel>)PageContext?.ViewData;

        /// <summary>
        /// Every Write below dereferences Model with no null check, so the handler must set a model
        /// before the page renders.
        /// </summary>
        public DashboardModel Model => ViewData.Model;

        /// <summary>
        /// Puts the company currency code in front of an amount with two decimals and the current
        /// culture's group separator. For example, 1234.5 with code "EUR" under en-US renders "EUR
        /// 1,234.50". A null code leaves only a leading space before the number.
        /// </summary>
        private string FormatAmount(decimal value)
        {
            return $"{Model.CurrencyCode} {value:N2}";
        }

        /// <summary>
        /// Writes the page in document order. Each WriteLiteral emits markup unchanged and each
        /// Write HTML-encodes its value, so the order of the calls is the order of the response
        /// body. Nothing is awaited, so the work finishes synchronously.
        /// </summary>
        public override Task ExecuteAsync()
        {
            // Set before any output, so anything that reads the Title entry later in the request
            // finds it.
            ViewData["Title"] =
                "Healthcare Dashboard";

            WriteLiteral("""


<div class="container-fluid py-3">

    <!-- ========================================================= -->
    <!-- PAGE HEADER -->
    <!-- ========================================================= -->

    <div class="d-flex justify-content-between align-items-center mb-4">

        <div>

            <h2 class="fw-bold mb-1">

                <i class="bi bi-hospital me-2"></i>

                Healthcare Dashboard

            </h2>

            <small class="text-muted">

                Overview of hospital operations and financial performance

            </small>

        </div>


        <div class="text-end">

            <div class="small text-muted">

                Last Updated

            </div>

            <div class="fw-semibold">

""");
            // hh is the 12-hour clock and tt the AM/PM designator, so 14:05:09 shows as 02:05:09
            // PM. The month abbreviation and the designator follow the server's current culture.
            Write(Model.LastUpdated.ToString("dd MMM yyyy, hh:mm:ss tt"));
            // The "Auto refresh every 60 seconds" text here is only a label. The real interval is
            // the setTimeout value at the end of the script.
            WriteLiteral("""


            </div>

            <div class="small text-success mt-1">

                <i class="bi bi-arrow-repeat me-1"></i>

                Auto refresh every 60 seconds

            </div>

        </div>

    </div>



    <!-- ========================================================= -->
    <!-- OPERATIONAL KPI CARDS -->
    <!-- ========================================================= -->

    <div class="row g-4">


        <!-- ===================================================== -->
        <!-- PATIENTS -->
        <!-- ===================================================== -->

        <div class="col-xl-3 col-lg-4 col-md-6">

            <div class="card shadow-sm border-0 h-100">

                <div class="card-body">

                    <div class="d-flex justify-content-between align-items-start">

                        <div>

                            <div class="text-muted small mb-2">

                                Patients

                            </div>

                            <div class="display-6 fw-bold">

""");
            // Counts go through Write with no format string, so they are converted with the
            // current culture and shown without group separators.
            Write(Model.TotalPatients);
            WriteLiteral("""


                            </div>

                            <div class="small text-muted mt-2">

                                Active patients

                            </div>

                        </div>


                        <div class="fs-2">

                            <i class="bi bi-people"></i>

                        </div>

                    </div>

                </div>

            </div>

        </div>



        <!-- ===================================================== -->
        <!-- DOCTORS -->
        <!-- ===================================================== -->

        <div class="col-xl-3 col-lg-4 col-md-6">

            <div class="card shadow-sm border-0 h-100">

                <div class="card-body">

                    <div class="d-flex justify-content-between align-items-start">

                        <div>

                            <div class="text-muted small mb-2">

                                Doctors

                            </div>

                            <div class="display-6 fw-bold">

""");
            Write(Model.TotalDoctors);
            WriteLiteral("""


                            </div>

                            <div class="small text-muted mt-2">

                                Active doctors

                            </div>

                        </div>


                        <div class="fs-2">

                            <i class="bi bi-person-badge"></i>

                        </div>

                    </div>

                </div>

            </div>

        </div>



        <!-- ===================================================== -->
        <!-- TODAY APPOINTMENTS -->
        <!-- ===================================================== -->

        <div class="col-xl-3 col-lg-4 col-md-6">

            <div class="card shadow-sm border-0 h-100">

                <div class="card-body">

                    <div class="d-flex justify-content-between align-items-start">

                        <div>

                            <div class="text-muted small mb-2">

                                Today's Appointments

                            </div>

                            <div class="display-6 fw-bold">

""");
            Write(Model.TodayAppointments);
            WriteLiteral("""


                            </div>

                            <div class="small text-muted mt-2">

                                Appointments today

                            </div>

                        </div>


                        <div class="fs-2">

                            <i class="bi bi-calendar-check"></i>

                        </div>

                    </div>

                </div>

            </div>

        </div>



        <!-- ===================================================== -->
        <!-- CURRENT ADMISSIONS -->
        <!-- ===================================================== -->

        <div class="col-xl-3 col-lg-4 col-md-6">

            <div class="card shadow-sm border-0 h-100">

                <div class="card-body">

                    <div class="d-flex justify-content-between align-items-start">

                        <div>

                            <div class="text-muted small mb-2">

                                Current Admissions

                            </div>

                            <div class="display-6 fw-bold">

""");
            Write(Model.CurrentAdmissions);
            WriteLiteral("""


                            </div>

                            <div class="small text-muted mt-2">

                                Currently admitted

                            </div>

                        </div>


                        <div class="fs-2">

                            <i class="bi bi-hospital"></i>

                        </div>

                    </div>

                </div>

            </div>

        </div>


    </div>



    <!-- ========================================================= -->
    <!-- FINANCIAL KPI CARDS -->
    <!-- ========================================================= -->

    <div class="row g-4 mt-1">


        <!-- ===================================================== -->
        <!-- TODAY REVENUE -->
        <!-- ===================================================== -->

        <div class="col-xl-3 col-lg-6 col-md-6">

            <div class="card shadow-sm border-0 h-100">

                <div class="card-body">

                    <div class="d-flex justify-content-between align-items-start">

                        <div>

                            <div class="text-muted small mb-2">

                                Today's Revenue

                            </div>

                            <div class="fs-3 fw-bold">

""");
            // The four amounts for today and the four for the month all pass through FormatAmount,
            // so they share one format and one culture. Changing FormatAmount changes all eight
            // cards.
            Write(FormatAmount(Model.TodayRevenue));
            WriteLiteral("""


                            </div>

                            <div class="small text-muted mt-2">

                                Invoice value today

                            </div>

                        </div>


                        <div class="fs-2">

                            <i class="bi bi-cash-stack"></i>

                        </div>

                    </div>

                </div>

            </div>

        </div>



        <!-- ===================================================== -->
        <!-- TODAY COLLECTION -->
        <!-- ===================================================== -->

        <div class="col-xl-3 col-lg-6 col-md-6">

            <div class="card shadow-sm border-0 h-100">

                <div class="card-body">

                    <div class="d-flex justify-content-between align-items-start">

                        <div>

                            <div class="text-muted small mb-2">

                                Today's Collection

                            </div>

                            <div class="fs-3 fw-bold">

""");
            Write(FormatAmount(Model.TodayCollected));
            WriteLiteral("""


                            </div>

                            <div class="small text-muted mt-2">

                                Amount collected

                            </div>

                        </div>


                        <div class="fs-2">

                            <i class="bi bi-wallet2"></i>

                        </div>

                    </div>

                </div>

            </div>

        </div>



        <!-- ===================================================== -->
        <!-- TODAY OUTSTANDING -->
        <!-- ===================================================== -->

        <div class="col-xl-3 col-lg-6 col-md-6">

            <div class="card shadow-sm border-0 h-100">

                <div class="card-body">

                    <div class="d-flex justify-content-between align-items-start">

                        <div>

                            <div class="text-muted small mb-2">

                                Today's Outstanding

                            </div>

                            <div class="fs-3 fw-bold">

""");
            Write(FormatAmount(Model.TodayOutstanding));
            WriteLiteral("""


                            </div>

                            <div class="small text-muted mt-2">

                                Receivable amount

                            </div>

                        </div>


                        <div class="fs-2">

                            <i class="bi bi-exclamation-circle"></i>

                        </div>

                    </div>

                </div>

            </div>

        </div>



        <!-- ===================================================== -->
        <!-- TODAY GROSS PROFIT -->
        <!-- ===================================================== -->

        <div class="col-xl-3 col-lg-6 col-md-6">

            <div class="card shadow-sm border-0 h-100">

                <div class="card-body">

                    <div class="d-flex justify-content-between align-items-start">

                        <div>

                            <div class="text-muted small mb-2">

                                Today's Gross Profit

                            </div>

                            <div class="fs-3 fw-bold">

""");
            Write(FormatAmount(Model.TodayGrossProfit));
            WriteLiteral("""


                            </div>

                            <div class="small text-muted mt-2">

                                Revenue less item cost

                            </div>

                        </div>


                        <div class="fs-2">

                            <i class="bi bi-graph-up-arrow"></i>

                        </div>

                    </div>

                </div>

            </div>

        </div>


    </div>



    <!-- ========================================================= -->
    <!-- CURRENT MONTH FINANCIAL SUMMARY -->
    <!-- ========================================================= -->

    <div class="card shadow-sm border-0 mt-4">

        <div class="card-body">


            <div class="d-flex justify-content-between align-items-center mb-4">

                <div>

                    <h5 class="fw-bold mb-1">

                        <i class="bi bi-bar-chart-line me-2"></i>

                        Current Month Financial Summary

                    </h5>

                    <div class="small text-muted">

                        Healthcare billing performance for the current month

                    </div>

                </div>

            </div>


            <div class="row g-4">


                <!-- MONTH REVENUE -->

                <div class="col-xl-3 col-md-6">

                    <div class="border rounded p-3 h-100">

                        <div class="small text-muted mb-1">

                            Month Revenue

                        </div>

                        <div class="fs-4 fw-bold">

""");
            Write(FormatAmount(Model.MonthRevenue));
            WriteLiteral("""


                        </div>

                    </div>

                </div>



                <!-- MONTH COLLECTION -->

                <div class="col-xl-3 col-md-6">

                    <div class="border rounded p-3 h-100">

                        <div class="small text-muted mb-1">

                            Month Collected

                        </div>

                        <div class="fs-4 fw-bold">

""");
            Write(FormatAmount(Model.MonthCollected));
            WriteLiteral("""


                        </div>

                    </div>

                </div>



                <!-- MONTH OUTSTANDING -->

                <div class="col-xl-3 col-md-6">

                    <div class="border rounded p-3 h-100">

                        <div class="small text-muted mb-1">

                            Month Outstanding

                        </div>

                        <div class="fs-4 fw-bold">

""");
            Write(FormatAmount(Model.MonthOutstanding));
            WriteLiteral("""


                        </div>

                    </div>

                </div>



                <!-- MONTH GROSS PROFIT -->

                <div class="col-xl-3 col-md-6">

                    <div class="border rounded p-3 h-100">

                        <div class="small text-muted mb-1">

                            Month Gross Profit

                        </div>

                        <div class="fs-4 fw-bold">

""");
            Write(FormatAmount(Model.MonthGrossProfit));
            // The canvas ids revenueChart and appointmentChart are looked up by these exact
            // strings in the script further down. Renaming one side only makes the lookup return
            // null, and that chart is skipped without an error.
            WriteLiteral("""


                        </div>

                    </div>

                </div>


            </div>

        </div>

    </div>



    <!-- ========================================================= -->
    <!-- CHARTS -->
    <!-- ========================================================= -->

    <div class="row g-4 mt-1">


        <!-- ===================================================== -->
        <!-- 30 DAY REVENUE -->
        <!-- ===================================================== -->

        <div class="col-xl-8">

            <div class="card shadow-sm border-0 h-100">

                <div class="card-body">


                    <div class="mb-3">

                        <h5 class="fw-bold mb-1">

                            <i class="bi bi-graph-up me-2"></i>

                            Revenue — Last 30 Days

                        </h5>

                        <div class="small text-muted">

                            Revenue versus amount collected

                        </div>

                    </div>


                    <div style="height:330px;">

                        <canvas id="revenueChart"></canvas>

                    </div>


                </div>

            </div>

        </div>



        <!-- ===================================================== -->
        <!-- 7 DAY APPOINTMENTS -->
        <!-- ===================================================== -->

        <div class="col-xl-4">

            <div class="card shadow-sm border-0 h-100">

                <div class="card-body">


                    <div class="mb-3">

                        <h5 class="fw-bold mb-1">

                            <i class="bi bi-calendar3 me-2"></i>

                            Appointments — 7 Days

                        </h5>

                        <div class="small text-muted">

                            Daily appointment volume

                        </div>

                    </div>


                    <div style="height:330px;">

                        <canvas id="appointmentChart"></canvas>

                    </div>


                </div>

            </div>

        </div>


    </div>



    <!-- ========================================================= -->
    <!-- TODAY OPERATIONS -->
    <!-- ========================================================= -->

    <div class="row g-4 mt-1">


        <!-- ===================================================== -->
        <!-- APPOINTMENT STATUS -->
        <!-- ===================================================== -->

        <div class="col-xl-5">

            <div class="card shadow-sm border-0 h-100">

                <div class="card-body">


                    <h5 class="fw-bold mb-4">

                        <i class="bi bi-calendar-check me-2"></i>

                        Today's Appointment Status

                    </h5>


                    <div class="row g-3">


                        <!-- SCHEDULED -->

                        <div class="col-6">

                            <div class="border rounded p-3">

                                <div class="small text-muted">

                                    Scheduled

                                </div>

                                <div class="fs-3 fw-bold mt-1">

""");
            Write(Model.ScheduledAppointments);
            WriteLiteral("""


                                </div>

                            </div>

                        </div>



                        <!-- COMPLETED -->

                        <div class="col-6">

                            <div class="border rounded p-3">

                                <div class="small text-muted">

                                    Completed

                                </div>

                                <div class="fs-3 fw-bold mt-1">

""");
            Write(Model.CompletedAppointments);
            WriteLiteral("""


                                </div>

                            </div>

                        </div>



                        <!-- CANCELLED -->

                        <div class="col-6">

                            <div class="border rounded p-3">

                                <div class="small text-muted">

                                    Cancelled

                                </div>

                                <div class="fs-3 fw-bold mt-1">

""");
            Write(Model.CancelledAppointments);
            WriteLiteral("""


                                </div>

                            </div>

                        </div>



                        <!-- NO SHOW -->

                        <div class="col-6">

                            <div class="border rounded p-3">

                                <div class="small text-muted">

                                    No Show

                                </div>

                                <div class="fs-3 fw-bold mt-1">

""");
            Write(Model.NoShowAppointments);
            WriteLiteral("""


                                </div>

                            </div>

                        </div>


                    </div>


                </div>

            </div>

        </div>



        <!-- ===================================================== -->
        <!-- HEALTHCARE ACTIVITY -->
        <!-- ===================================================== -->

        <div class="col-xl-7">

            <div class="card shadow-sm border-0 h-100">

                <div class="card-body">


                    <h5 class="fw-bold mb-4">

                        <i class="bi bi-activity me-2"></i>

                        Today's Healthcare Activity

                    </h5>


                    <div class="row g-3">


                        <!-- PRESCRIPTIONS -->

                        <div class="col-md-3 col-6">

                            <div class="border rounded p-3 text-center h-100">

                                <div class="fs-3 fw-bold">

""");
            Write(Model.TodayPrescriptions);
            WriteLiteral("""


                                </div>

                                <div class="small text-muted mt-1">

                                    Prescriptions

                                </div>

                            </div>

                        </div>



                        <!-- LAB RESULTS -->

                        <div class="col-md-3 col-6">

                            <div class="border rounded p-3 text-center h-100">

                                <div class="fs-3 fw-bold">

""");
            Write(Model.TodayLabResults);
            WriteLiteral("""


                                </div>

                                <div class="small text-muted mt-1">

                                    Lab Results

                                </div>

                            </div>

                        </div>



                        <!-- SURGERIES -->

                        <div class="col-md-3 col-6">

                            <div class="border rounded p-3 text-center h-100">

                                <div class="fs-3 fw-bold">

""");
            Write(Model.TodaySurgeries);
            WriteLiteral("""


                                </div>

                                <div class="small text-muted mt-1">

                                    Surgeries

                                </div>

                            </div>

                        </div>



                        <!-- INVOICES -->

                        <div class="col-md-3 col-6">

                            <div class="border rounded p-3 text-center h-100">

                                <div class="fs-3 fw-bold">

""");
            Write(Model.TodayInvoices);
            // This literal loads Chart.js ahead of the inline script. The order matters because
            // the inline script calls the global Chart as soon as it runs.
            WriteLiteral("""


                                </div>

                                <div class="small text-muted mt-1">

                                    Invoices

                                </div>

                            </div>

                        </div>


                    </div>


                    <!-- INFORMATION -->

                    <div class="alert alert-light border mt-4 mb-0">

                        <i class="bi bi-info-circle me-2"></i>

                        Dashboard information is filtered by the current company
                        and automatically refreshed every 60 seconds.

                    </div>


                </div>

            </div>

        </div>


    </div>


</div>



<!-- ============================================================= -->
<!-- CHART.JS -->
<!-- ============================================================= -->

<script src="https://cdn.jsdelivr.net/npm/chart.js"></script>


<script>

    // =============================================================
    // COMPANY CURRENCY
    //
    // This comes from DashboardModel.CurrencyCode.
    // It is NOT hard-coded.
    // =============================================================

    const dashboardCurrency =
        
""");
            // Html.Raw is needed because Write would HTML-encode the JSON and turn its quotes into
            // &quot;. A browser does not decode entities inside a script block, so the constant
            // would hold broken script. Serializing the code gives a quoted JavaScript string
            // literal. A null CurrencyCode becomes the bare literal null, which the tooltips and
            // axis ticks then print as the text "null".
            Write(
                Html.Raw(
                    JsonSerializer.Serialize(
                        Model.CurrencyCode
                    )
                )
            );
            WriteLiteral("""
;


    // =============================================================
    // REVENUE CHART DATA
    // =============================================================

    const revenueLabels =
        
""");
            // Labels, revenue and collected amounts are read from RevenueChart in three separate
            // passes. Chart.js pairs them only by array position, so the sequence must yield the
            // same items in the same order every time it is enumerated. An empty sequence gives []
            // and an empty chart. A null RevenueChart makes Select throw ArgumentNullException, so
            // the rest of the script is never written.
            Write(
                Html.Raw(
                    JsonSerializer.Serialize(
                        Model.RevenueChart.Select(
                            x => x.Date
                        )
                    )
                )
            );
            WriteLiteral("""
;


    const revenueData =
        
""");
            // Decimal amounts serialize as JSON numbers and become JavaScript doubles. Amounts
            // with more than about 15 significant digits lose precision in the chart only, since
            // the cards above format the decimal itself.
            Write(
                Html.Raw(
                    JsonSerializer.Serialize(
                        Model.RevenueChart.Select(
                            x => x.Revenue
                        )
                    )
                )
            );
            WriteLiteral("""
;


    const collectedData =
        
""");
            // Must stay aligned with revenueData: the Collected point at index i is drawn against
            // the label at index i.
            Write(
                Html.Raw(
                    JsonSerializer.Serialize(
                        Model.RevenueChart.Select(
                            x => x.Collected
                        )
                    )
                )
            );
            // The tooltip formats with the browser's locale, while FormatAmount uses the server's
            // current culture, so the same amount can show different separators on the cards and in
            // the chart. The y-axis ticks call toLocaleString without fixed fractions, so 1500 shows
            // as the code followed by 1,500 in en-US, not 1,500.00. The canvas check lets the
            // script carry on without this chart, so the appointment chart and the refresh timer
            // still run.
            WriteLiteral("""
;



    // =============================================================
    // REVENUE CHART
    // =============================================================

    const revenueCanvas =
        document.getElementById("revenueChart");


    if (revenueCanvas)
    {

        new Chart(
            revenueCanvas,
            {
                type: "line",

                data:
                {
                    labels: revenueLabels,

                    datasets:
                    [
                        {
                            label: "Revenue",

                            data: revenueData,

                            borderWidth: 3,

                            tension: 0.35,

                            fill: false,

                            pointRadius: 2,

                            pointHoverRadius: 5
                        },

                        {
                            label: "Collected",

                            data: collectedData,

                            borderWidth: 3,

                            tension: 0.35,

                            fill: false,

                            pointRadius: 2,

                            pointHoverRadius: 5
                        }
                    ]
                },

                options:
                {
                    responsive: true,

                    maintainAspectRatio: false,

                    interaction:
                    {
                        intersect: false,

                        mode: "index"
                    },

                    plugins:
                    {
                        legend:
                        {
                            position: "bottom"
                        },

                        tooltip:
                        {
                            callbacks:
                            {
                                label:
                                    function(context)
                                    {
                                        const value =
                                            Number(context.raw)
                                                .toLocaleString(
                                                    undefined,
                                                    {
                                                        minimumFractionDigits: 2,
                                                        maximumFractionDigits: 2
                                                    }
                                                );

                                        return context.dataset.label
                                            + ": "
                                            + dashboardCurrency
                                            + " "
                                            + value;
                                    }
                            }
                        }
                    },

                    scales:
                    {
                        x:
                        {
                            ticks:
                            {
                                maxTicksLimit: 10
                            }
                        },

                        y:
                        {
                            beginAtZero: true,

                            ticks:
                            {
                                callback:
                                    function(value)
                                    {
                                        return dashboardCurrency
                                            + " "
                                            + Number(value)
                                                .toLocaleString();
                                    }
                            }
                        }
                    }
                }
            }
        );

    }



    // =============================================================
    // APPOINTMENT CHART DATA
    // =============================================================

    const appointmentLabels =
        
""");
            // The same alignment rule as the revenue chart applies here: labels and totals are two
            // separate passes over AppointmentChart, matched by position.
            Write(
                Html.Raw(
                    JsonSerializer.Serialize(
                        Model.AppointmentChart.Select(
                            x => x.Date
                        )
                    )
                )
            );
            WriteLiteral("""
;


    const appointmentData =
        
""");
            Write(
                Html.Raw(
                    JsonSerializer.Serialize(
                        Model.AppointmentChart.Select(
                            x => x.Total
                        )
                    )
                )
            );
            // precision: 0 keeps the y-axis ticks at whole numbers, because the totals are
            // appointment counts. The 60000 ms timer at the end of this block reloads the whole
            // page as a new request, which runs the page handler again. The "60 seconds" texts in
            // the header and in the information alert are plain text and must be changed along
            // with it. If the Chart.js script fails to load, the first new Chart throws a
            // ReferenceError and the rest of the inline script stops, so the timer is never set.
            WriteLiteral("""
;



    // =============================================================
    // APPOINTMENT CHART
    // =============================================================

    const appointmentCanvas =
        document.getElementById("appointmentChart");


    if (appointmentCanvas)
    {

        new Chart(
            appointmentCanvas,
            {
                type: "bar",

                data:
                {
                    labels: appointmentLabels,

                    datasets:
                    [
                        {
                            label: "Appointments",

                            data: appointmentData,

                            borderWidth: 1
                        }
                    ]
                },

                options:
                {
                    responsive: true,

                    maintainAspectRatio: false,

                    plugins:
                    {
                        legend:
                        {
                            display: false
                        }
                    },

                    scales:
                    {
                        x:
                        {
                            grid:
                            {
                                display: false
                            }
                        },

                        y:
                        {
                            beginAtZero: true,

                            ticks:
                            {
                                precision: 0
                            }
                        }
                    }
                }
            }
        );

    }



    // =============================================================
    // AUTO REFRESH
    // =============================================================

    setTimeout(
        function()
        {
            window.location.reload();
        },
        60000
    );

</script>
""");

            return Task.CompletedTask;
        }
    }
}
