/*
 * Builds a per-company healthcare dashboard for a signed-in user on each GET request. OnGetAsync
 * first resolves the company id, taking a claim first and the session second. It then opens one
 * SQL Server connection and runs, in order, a currency lookup, a single-row KPI query, an
 * appointment-status breakdown and two daily series, each filtered by that company id. Every date
 * window comes from the server's local DateTime.Today and is passed as a query parameter. The
 * results are copied into the public properties the page renders, including zero-filled 30-day
 * revenue and 7-day appointment series, while a missing company id, connection string or currency
 * stops the request with an exception.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Data;

namespace TalriVan.Pages.Healthcare
{
    /// <summary>
    /// Requires an authenticated user, because GetCurrentCompanyId reads its first choice of
    /// company id from the User claims.
    /// </summary>
    [Authorize]
    public class DashboardModel : PageModel
    {
        /// <summary>
        /// Injected through the constructor and read only in CreateConnection to find the named
        /// connection string.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Country of the current company as stored on its company row; set to empty when that
        /// column is null.
        /// </summary>
        public string CountryCode { get; set; } = string.Empty;
        /// <summary>
        /// Currency of the current company, trimmed and upper-cased in OnGetAsync; a blank value
        /// throws instead of being stored, so after a successful GET it is never empty.
        /// </summary>
        public string CurrencyCode { get; set; } = string.Empty;

        // ==================================================
        // KPI PROPERTIES
        // ==================================================

        public int TotalPatients { get; set; }

        /// <summary>
        /// Like TotalPatients, this counts only rows flagged IsActive = 1 and has no date filter,
        /// so it is a running total rather than today's figure.
        /// </summary>
        public int TotalDoctors { get; set; }

        /// <summary>
        /// Counts the same rows that the status query splits into buckets (same company,
        /// AppointmentDate equal to today), so the five bucket totals below add up to this number.
        /// </summary>
        public int TodayAppointments { get; set; }

        /// <summary>
        /// Admissions whose trimmed, upper-cased Status is ADMITTED, with no date filter, so a
        /// patient admitted days ago still counts while the status stays unchanged.
        /// </summary>
        public int CurrentAdmissions { get; set; }

        /// <summary>
        /// Prescriptions whose CreatedAt falls on today; the SQL casts CreatedAt to date so any
        /// time of day matches.
        /// </summary>
        public int TodayPrescriptions { get; set; }

        /// <summary>
        /// Lab results and surgeries are matched by plain equality of their date column with
        /// today's midnight value, with no cast.
        /// </summary>
        public int TodayLabResults { get; set; }

        public int TodaySurgeries { get; set; }

        /// <summary>
        /// Non-cancelled invoices dated today; cancelled ones are removed in the WHERE clause,
        /// whereas the money totals keep them as rows but add 0 for them inside the SUM.
        /// </summary>
        public int TodayInvoices { get; set; }

        // ==================================================
        // TODAY FINANCIALS
        // ==================================================

        public decimal TodayRevenue { get; set; }

        /// <summary>
        /// Sum of PaidAmount for non-cancelled invoices whose PaymentDate, or InvoiceDate when
        /// PaymentDate is null, falls today, so an invoice issued earlier but paid today counts
        /// here.
        /// </summary>
        public decimal TodayCollected { get; set; }

        /// <summary>
        /// Unpaid BalanceAmount of non-cancelled invoices issued today only, not of every open
        /// invoice.
        /// </summary>
        public decimal TodayOutstanding { get; set; }

        /// <summary>
        /// Line-level margin for today's non-cancelled invoices: LineTotal minus Qty times the
        /// item's CostPrice. For example, LineTotal 100, Qty 2 and CostPrice 30 give 40; a line
        /// whose ItemCode is not numeric gets NULL from TRY_CONVERT, joins no item and adds the
        /// full 100.
        /// </summary>
        public decimal TodayGrossProfit { get; set; }

        // ==================================================
        // MONTH FINANCIALS
        // ==================================================

        public decimal MonthRevenue { get; set; }

        /// <summary>
        /// Paid amounts whose payment date, or invoice date when that is null, lies between the
        /// first of the month and today inclusive.
        /// </summary>
        public decimal MonthCollected { get; set; }

        /// <summary>
        /// Balance still owed on non-cancelled invoices issued from monthStart up to the end of
        /// today.
        /// </summary>
        public decimal MonthOutstanding { get; set; }

        /// <summary>
        /// Uses the same margin formula as TodayGrossProfit, applied over the month-to-date window.
        /// </summary>
        public decimal MonthGrossProfit { get; set; }

        // ==================================================
        // APPOINTMENT STATISTICS
        // ==================================================

        public int ScheduledAppointments { get; set; }

        public int CompletedAppointments { get; set; }

        public int CancelledAppointments { get; set; }

        public int NoShowAppointments { get; set; }

        /// <summary>
        /// Catches every status the switch in OnGetAsync does not list, including null or blank
        /// statuses.
        /// </summary>
        public int OtherAppointments { get; set; }

        // ==================================================
        // CHART DATA
        // ==================================================

        public List<DailyRevenueModel> RevenueChart { get; set; }
            = new();

        /// <summary>
        /// Always holds seven points ending today, one per day, with 0 for days that have no
        /// appointments.
        /// </summary>
        public List<DailyAppointmentModel> AppointmentChart { get; set; }
            = new();

        /// <summary>
        /// Server local time, set after all queries have finished.
        /// </summary>
        public DateTime LastUpdated { get; set; }

        public DashboardModel(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Runs every query in sequence over one open connection and fills the properties before
        /// returning the page. An exception from the company lookup, the currency check or any
        /// query propagates, so Page() is not reached.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            // Resolved before the connection is created, so a user without a company id fails
            // without touching the database.
            long companyId = GetCurrentCompanyId();

            // The using declaration disposes the connection, which closes it, when the method
            // exits, including when an exception is thrown.
            using var db = CreateConnection();

            // IDbConnection has no async open method. The cast always succeeds because
            // CreateConnection builds a SqlConnection.
            await ((SqlConnection)db).OpenAsync();

            // =====================================================
            // COMPANY CURRENCY
            // =====================================================

            var company = await db.QueryFirstOrDefaultAsync<CompanyCurrencyModel>(
            @"

                SELECT TOP 1

                    c.Country AS CountryCode,

                    cur.CurrencyCode

                FROM dbo.Companies c

                INNER JOIN dbo.Currencies cur
                    ON c.Country = cur.CountryCode

                WHERE c.CompanyId = @CompanyId;

            ",
            new { CompanyId = companyId });

            // Because of the inner join, a company with no matching Currencies row yields null
            // here; a blank currency code is rejected as well.
            if (company == null ||
                string.IsNullOrWhiteSpace(company.CurrencyCode))
            {
                throw new InvalidOperationException(
                    "Currency is not configured for the current company.");
            }

            // Null country becomes empty so the page never renders a null value.
            CountryCode = company.CountryCode ?? string.Empty;

            // Normalized so that a stored value such as " usd " becomes "USD".
            CurrencyCode =
                company.CurrencyCode.Trim().ToUpperInvariant();
            // Local midnight of the server's current day. Every window below is built from it, so
            // day boundaries follow the server clock, not the user's.
            var today = DateTime.Today;

            // First day of the current month at midnight; used as the inclusive lower bound of the
            // month-to-date totals.
            var monthStart =
                new DateTime(today.Year, today.Month, 1);

            // Exclusive upper bound. Comparing with < tomorrow includes every time of day today on
            // datetime columns.
            var tomorrow =
                today.AddDays(1);

            // 29 days back plus today gives a 30-day window, and the chart offsets 0 to 29 map
            // back onto it.
            var chartStart =
                today.AddDays(-29);

            // 6 days back plus today gives the 7-day appointment window.
            var appointmentChartStart =
                today.AddDays(-6);

            // =====================================================
            // MAIN KPI QUERY
            // =====================================================

            var kpi =
                await db.QuerySingleAsync<DashboardKpiModel>(
                @"

                SELECT

                    -- ==================================================
                    -- PATIENTS
                    -- ==================================================

                    (
                        SELECT COUNT(1)
                        FROM dbo.Patients
                        WHERE CompanyId = @CompanyId
                          AND IsActive = 1
                    ) AS TotalPatients,


                    -- ==================================================
                    -- DOCTORS
                    -- ==================================================

                    (
                        SELECT COUNT(1)
                        FROM dbo.Doctors
                        WHERE CompanyId = @CompanyId
                          AND IsActive = 1
                    ) AS TotalDoctors,


                    -- ==================================================
                    -- TODAY APPOINTMENTS
                    -- ==================================================

                    (
                        SELECT COUNT(1)
                        FROM dbo.Appointments
                        WHERE CompanyId = @CompanyId
                          AND AppointmentDate = @Today
                    ) AS TodayAppointments,


                    -- ==================================================
                    -- CURRENT ADMISSIONS
                    -- ==================================================

                    (
                        SELECT COUNT(1)
                        FROM dbo.PatientAdmissions
                        WHERE CompanyId = @CompanyId
                          AND UPPER(LTRIM(RTRIM(Status))) = 'ADMITTED'
                    ) AS CurrentAdmissions,


                    -- ==================================================
                    -- TODAY PRESCRIPTIONS
                    -- ==================================================

                    (
                        SELECT COUNT(1)
                        FROM dbo.Prescriptions
                        WHERE CompanyId = @CompanyId
                          AND CAST(CreatedAt AS date) = @Today
                    ) AS TodayPrescriptions,


                    -- ==================================================
                    -- TODAY LAB RESULTS
                    -- ==================================================

                    (
                        SELECT COUNT(1)
                        FROM dbo.LabResults
                        WHERE CompanyId = @CompanyId
                          AND ResultDate = @Today
                    ) AS TodayLabResults,


                    -- ==================================================
                    -- TODAY SURGERIES
                    -- ==================================================

                    (
                        SELECT COUNT(1)
                        FROM dbo.Surgeries
                        WHERE CompanyId = @CompanyId
                          AND SurgeryDate = @Today
                    ) AS TodaySurgeries,


                    -- ==================================================
                    -- TODAY INVOICES
                    -- ==================================================

                    (
                        SELECT COUNT(1)
                        FROM dbo.InvoiceHeaders
                        WHERE CompanyId = @CompanyId
                          AND CAST(InvoiceDate AS date) = @Today
                          AND UPPER(LTRIM(RTRIM(Status))) <> 'CANCELLED'
                    ) AS TodayInvoices,


                    -- ==================================================
                    -- TODAY REVENUE
                    -- ==================================================

                    (
                        SELECT ISNULL(
                            SUM(
                                CASE
                                    WHEN UPPER(LTRIM(RTRIM(Status))) <> 'CANCELLED'
                                    THEN GrandTotal
                                    ELSE 0
                                END
                            ),
                            0
                        )

                        FROM dbo.InvoiceHeaders

                        WHERE CompanyId = @CompanyId

                          AND CAST(InvoiceDate AS date) = @Today
                    ) AS TodayRevenue,


                    -- ==================================================
                    -- TODAY COLLECTION
                    -- ==================================================

                    (
                        SELECT ISNULL(
                            SUM(
                                CASE
                                    WHEN UPPER(LTRIM(RTRIM(Status))) <> 'CANCELLED'
                                    THEN PaidAmount
                                    ELSE 0
                                END
                            ),
                            0
                        )

                        FROM dbo.InvoiceHeaders

                        WHERE CompanyId = @CompanyId

                          AND
                          (
                              CAST(
                                  ISNULL(
                                      PaymentDate,
                                      InvoiceDate
                                  ) AS date
                              ) = @Today
                          )

                    ) AS TodayCollected,


                    -- ==================================================
                    -- TODAY OUTSTANDING
                    -- ==================================================

                    (
                        SELECT ISNULL(
                            SUM(
                                CASE
                                    WHEN UPPER(LTRIM(RTRIM(Status))) <> 'CANCELLED'
                                    THEN BalanceAmount
                                    ELSE 0
                                END
                            ),
                            0
                        )

                        FROM dbo.InvoiceHeaders

                        WHERE CompanyId = @CompanyId

                          AND CAST(InvoiceDate AS date) = @Today

                    ) AS TodayOutstanding,


                    -- ==================================================
                    -- TODAY GROSS PROFIT
                    -- ==================================================

                    (
                        SELECT ISNULL(
                            SUM(
                                il.LineTotal
                                -
                                (
                                    il.Qty
                                    *
                                    ISNULL(i.CostPrice, 0)
                                )
                            ),
                            0
                        )

                        FROM dbo.InvoiceHeaders ih

                        INNER JOIN dbo.InvoiceLines il
                            ON il.InvoiceId = ih.InvoiceId

                        LEFT JOIN dbo.Items i
                            ON TRY_CONVERT(bigint, il.ItemCode)
                               = i.ItemId
                           AND i.CompanyId = ih.CompanyId

                        WHERE ih.CompanyId = @CompanyId

                          AND CAST(ih.InvoiceDate AS date) = @Today

                          AND UPPER(
                                  LTRIM(
                                      RTRIM(
                                          ih.Status
                                      )
                                  )
                              ) <> 'CANCELLED'

                    ) AS TodayGrossProfit,


                    -- ==================================================
                    -- MONTH REVENUE
                    -- ==================================================

                    (
                        SELECT ISNULL(
                            SUM(
                                CASE
                                    WHEN UPPER(LTRIM(RTRIM(Status))) <> 'CANCELLED'
                                    THEN GrandTotal
                                    ELSE 0
                                END
                            ),
                            0
                        )

                        FROM dbo.InvoiceHeaders

                        WHERE CompanyId = @CompanyId

                          AND InvoiceDate >= @MonthStart

                          AND InvoiceDate < @Tomorrow

                    ) AS MonthRevenue,


                    -- ==================================================
                    -- MONTH COLLECTION
                    -- ==================================================

                    (
                        SELECT ISNULL(
                            SUM(
                                CASE
                                    WHEN UPPER(LTRIM(RTRIM(Status))) <> 'CANCELLED'
                                    THEN PaidAmount
                                    ELSE 0
                                END
                            ),
                            0
                        )

                        FROM dbo.InvoiceHeaders

                        WHERE CompanyId = @CompanyId

                          AND CAST(
                                  ISNULL(
                                      PaymentDate,
                                      InvoiceDate
                                  ) AS date
                              ) >= @MonthStart

                          AND CAST(
                                  ISNULL(
                                      PaymentDate,
                                      InvoiceDate
                                  ) AS date
                              ) < @Tomorrow

                    ) AS MonthCollected,


                    -- ==================================================
                    -- MONTH OUTSTANDING
                    -- ==================================================

                    (
                        SELECT ISNULL(
                            SUM(
                                CASE
                                    WHEN UPPER(LTRIM(RTRIM(Status))) <> 'CANCELLED'
                                    THEN BalanceAmount
                                    ELSE 0
                                END
                            ),
                            0
                        )

                        FROM dbo.InvoiceHeaders

                        WHERE CompanyId = @CompanyId

                          AND InvoiceDate >= @MonthStart

                          AND InvoiceDate < @Tomorrow

                    ) AS MonthOutstanding,


                    -- ==================================================
                    -- MONTH GROSS PROFIT
                    -- ==================================================

                    (
                        SELECT ISNULL(
                            SUM(
                                il.LineTotal
                                -
                                (
                                    il.Qty
                                    *
                                    ISNULL(i.CostPrice, 0)
                                )
                            ),
                            0
                        )

                        FROM dbo.InvoiceHeaders ih

                        INNER JOIN dbo.InvoiceLines il
                            ON il.InvoiceId = ih.InvoiceId

                        LEFT JOIN dbo.Items i
                            ON TRY_CONVERT(bigint, il.ItemCode)
                               = i.ItemId

                           AND i.CompanyId = ih.CompanyId

                        WHERE ih.CompanyId = @CompanyId

                          AND ih.InvoiceDate >= @MonthStart

                          AND ih.InvoiceDate < @Tomorrow

                          AND UPPER(
                                  LTRIM(
                                      RTRIM(
                                          ih.Status
                                      )
                                  )
                              ) <> 'CANCELLED'

                    ) AS MonthGrossProfit;

            ",
            new
            {
                CompanyId = companyId,
                Today = today,
                MonthStart = monthStart,
                Tomorrow = tomorrow
            });

            // =====================================================
            // APPOINTMENT STATUS
            // =====================================================

            var appointmentStatuses =
                await db.QueryAsync<AppointmentStatusModel>(
                @"

                SELECT

                    UPPER(LTRIM(RTRIM(Status))) AS Status,

                    COUNT(1) AS Total

                FROM dbo.Appointments

                WHERE CompanyId = @CompanyId

                  AND AppointmentDate = @Today

                GROUP BY
                    UPPER(LTRIM(RTRIM(Status)));

            ",
            new
            {
                CompanyId = companyId,
                Today = today
            });

            // Each row is one status group for today, already trimmed and upper-cased by the SQL;
            // a NULL status forms its own group.
            foreach (var item in appointmentStatuses)
            {
                // Normalized again so the switch compares exact upper-case labels; a null status
                // becomes the empty string and falls to the default bucket.
                var status =
                    item.Status?.Trim().ToUpperInvariant() ?? "";

                // Several spellings feed one bucket, and totals are added rather than assigned.
                // For example, BOOKED with 3 and PENDING with 2 give ScheduledAppointments 5; the
                // buckets start at 0 on a fresh model.
                switch (status)
                {
                    case "SCHEDULED":
                    case "BOOKED":
                    case "PENDING":

                        ScheduledAppointments += item.Total;

                        break;

                    case "COMPLETED":
                    case "DONE":

                        CompletedAppointments += item.Total;

                        break;

                    // Both the double-L and the single-L spelling count as cancelled.
                    case "CANCELLED":
                    case "CANCELED":

                        CancelledAppointments += item.Total;

                        break;

                    // Three forms of the same outcome are accepted: no separator, a space or a
                    // hyphen.
                    case "NOSHOW":
                    case "NO SHOW":
                    case "NO-SHOW":

                        NoShowAppointments += item.Total;

                        break;

                    // Any label not listed above, including the empty string from a null status,
                    // is counted as other.
                    default:

                        OtherAppointments += item.Total;

                        break;
                }
            }

            // =====================================================
            // REVENUE CHART
            // =====================================================

            var revenue =
                await db.QueryAsync<RevenueDbModel>(
                @"

                SELECT

                    CAST(InvoiceDate AS date) AS ReportDate,

                    ISNULL(
                        SUM(
                            CASE
                                WHEN UPPER(LTRIM(RTRIM(Status))) <> 'CANCELLED'
                                THEN GrandTotal
                                ELSE 0
                            END
                        ),
                        0
                    ) AS Revenue,

                    ISNULL(
                        SUM(
                            CASE
                                WHEN UPPER(LTRIM(RTRIM(Status))) <> 'CANCELLED'
                                THEN PaidAmount
                                ELSE 0
                            END
                        ),
                        0
                    ) AS Collected

                FROM dbo.InvoiceHeaders

                WHERE CompanyId = @CompanyId

                  AND InvoiceDate >= @StartDate

                  AND InvoiceDate < @Tomorrow

                GROUP BY
                    CAST(InvoiceDate AS date)

                ORDER BY
                    ReportDate;

            ",
            new
            {
                CompanyId = companyId,
                StartDate = chartStart,
                Tomorrow = tomorrow
            });

            // The revenue SQL groups by the cast calendar date, so each date occurs once and the
            // keys are unique. Taking .Date keeps the keys at midnight so they match the dates
            // generated below.
            var revenueDictionary =
                revenue.ToDictionary(
                    x => x.ReportDate.Date,
                    x => x);

            // Builds exactly 30 entries, one per day, and fills days without invoices with zeros
            // so the chart has no gaps. For example, i = 0 gives chartStart and i = 29 gives
            // chartStart plus 29 days, which is today.
            RevenueChart =
                Enumerable.Range(0, 30)
                .Select(i =>
                {
                    var date =
                        chartStart.AddDays(i);

                    // Leaves value null when the day had no invoices; the null-conditional reads
                    // below then fall back to 0.
                    revenueDictionary.TryGetValue(
                        date,
                        out var value);

                    // Date is only a display label: a two-digit day and an abbreviated month name
                    // in the current culture.
                    return new DailyRevenueModel
                    {
                        Date =
                            date.ToString("dd MMM"),

                        Revenue =
                            value?.Revenue ?? 0,

                        Collected =
                            value?.Collected ?? 0
                    };

                })
                .ToList();

            // =====================================================
            // APPOINTMENT CHART
            // =====================================================

            var appointments =
                await db.QueryAsync<AppointmentDbModel>(
                @"

                SELECT

                    AppointmentDate AS ReportDate,

                    COUNT(1) AS Total

                FROM dbo.Appointments

                WHERE CompanyId = @CompanyId

                  AND AppointmentDate >= @StartDate

                  AND AppointmentDate < @Tomorrow

                GROUP BY
                    AppointmentDate

                ORDER BY
                    ReportDate;

            ",
            new
            {
                CompanyId = companyId,
                StartDate = appointmentChartStart,
                Tomorrow = tomorrow
            });

            // Maps each appointment date to its count, using .Date so the keys line up with the
            // midnight dates generated below.
            var appointmentDictionary =
                appointments.ToDictionary(
                    x => x.ReportDate.Date,
                    x => x.Total);

            // Seven entries at offsets 0 to 6 from appointmentChartStart, the last one being
            // today; days missing from the query get 0.
            AppointmentChart =
                Enumerable.Range(0, 7)
                .Select(i =>
                {
                    var date =
                        appointmentChartStart.AddDays(i);

                    return new DailyAppointmentModel
                    {
                        Date =
                            date.ToString("dd MMM"),

                        Total =
                            appointmentDictionary
                            .TryGetValue(
                                date,
                                out var total)

                            ? total
                            : 0
                    };

                })
                .ToList();

            // =====================================================
            // MAP VALUES
            // =====================================================

            TotalPatients = kpi.TotalPatients;
            // These values come from the KPI query, which always returns exactly one row because
            // its SELECT holds only scalar subqueries. ISNULL turns a sum over no rows into 0, so
            // a quiet day shows 0 rather than a null error during mapping.
            TotalDoctors = kpi.TotalDoctors;

            TodayAppointments =
                kpi.TodayAppointments;

            CurrentAdmissions =
                kpi.CurrentAdmissions;

            TodayPrescriptions =
                kpi.TodayPrescriptions;

            TodayLabResults =
                kpi.TodayLabResults;

            TodaySurgeries =
                kpi.TodaySurgeries;

            TodayInvoices =
                kpi.TodayInvoices;

            TodayRevenue =
                kpi.TodayRevenue;

            TodayCollected =
                kpi.TodayCollected;

            TodayOutstanding =
                kpi.TodayOutstanding;

            TodayGrossProfit =
                kpi.TodayGrossProfit;

            MonthRevenue =
                kpi.MonthRevenue;

            MonthCollected =
                kpi.MonthCollected;

            MonthOutstanding =
                kpi.MonthOutstanding;

            MonthGrossProfit =
                kpi.MonthGrossProfit;

            // Local time, matching the local date windows used by the queries.
            LastUpdated =
                DateTime.Now;

            // Renders the page with every property filled.
            return Page();
        }

        // ==================================================
        // DATABASE CONNECTION
        // ==================================================

        private IDbConnection CreateConnection()
        {
            // Read on every call, and each call returns a new connection object that the caller
            // must dispose.
            var connectionString =
                _configuration
                .GetConnectionString("B2BDB");

            // A null or blank setting fails here with a clear message instead of a less specific
            // error when the connection opens.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(
                    "Connection string 'B2BDB' was not found.");
            }

            return new SqlConnection(connectionString);
        }

        // ==================================================
        // CURRENT COMPANY ID
        // ==================================================

        private long GetCurrentCompanyId()
        {
            // A claim on the signed-in identity takes priority over the session value.
            var claimValue =
                User.FindFirst("CompanyId")?.Value;

            // Accepts only a positive whole number; a missing, non-numeric, zero or negative claim
            // falls through to the session.
            if (long.TryParse(
                claimValue,
                out var claimCompanyId)
                && claimCompanyId > 0)
            {
                return claimCompanyId;
            }

            // Fallback for identities without a usable claim. HttpContext.Session throws when
            // session middleware is not configured.
            var sessionValue =
                HttpContext.Session.GetString("CompanyId");

            if (long.TryParse(
                sessionValue,
                out var sessionCompanyId)
                && sessionCompanyId > 0)
            {
                return sessionCompanyId;
            }

            // Neither source gave a positive id, so the request stops here before any query runs.
            throw new InvalidOperationException(
                "CompanyId was not found for the current user.");
        }

        // ==================================================
        // INTERNAL MODELS
        // ==================================================

        private sealed class DashboardKpiModel
        {
            /// <summary>
            /// Dapper maps columns by name, so these property names must match the column aliases
            /// of the KPI query; a renamed alias would leave its property at the default 0.
            /// </summary>
            public int TotalPatients { get; set; }
            public int TotalDoctors { get; set; }
            public int TodayAppointments { get; set; }
            public int CurrentAdmissions { get; set; }
            public int TodayPrescriptions { get; set; }
            public int TodayLabResults { get; set; }
            public int TodaySurgeries { get; set; }
            public int TodayInvoices { get; set; }

            public decimal TodayRevenue { get; set; }
            public decimal TodayCollected { get; set; }
            public decimal TodayOutstanding { get; set; }
            public decimal TodayGrossProfit { get; set; }

            public decimal MonthRevenue { get; set; }
            public decimal MonthCollected { get; set; }
            public decimal MonthOutstanding { get; set; }
            public decimal MonthGrossProfit { get; set; }
        }

        /// <summary>
        /// Receives the currency lookup row; CountryCode is filled from the aliased c.Country
        /// column.
        /// </summary>
        private sealed class CompanyCurrencyModel
        {
            public string CountryCode { get; set; }

            public string CurrencyCode { get; set; }
        }


        /// <summary>
        /// One row per normalized appointment status for today, with its count.
        /// </summary>
        private sealed class AppointmentStatusModel
        {
            public string Status { get; set; }

            public int Total { get; set; }
        }

        /// <summary>
        /// One row per invoice day in the 30-day window; days without invoices have no row and are
        /// filled with zeros when the chart is built.
        /// </summary>
        private sealed class RevenueDbModel
        {
            public DateTime ReportDate { get; set; }

            public decimal Revenue { get; set; }

            public decimal Collected { get; set; }
        }

        /// <summary>
        /// One row per appointment date in the 7-day window, carrying that date's count.
        /// </summary>
        private sealed class AppointmentDbModel
        {
            public DateTime ReportDate { get; set; }

            public int Total { get; set; }
        }

        /// <summary>
        /// Public shape of a revenue chart point; Date holds the preformatted label, not a
        /// DateTime.
        /// </summary>
        public sealed class DailyRevenueModel
        {
            public string Date { get; set; } = "";

            public decimal Revenue { get; set; }

            public decimal Collected { get; set; }
        }

        /// <summary>
        /// Public shape of an appointment chart point: a preformatted day label and that day's
        /// count.
        /// </summary>
        public sealed class DailyAppointmentModel
        {
            public string Date { get; set; } = "";

            public int Total { get; set; }
        }
    }
}
