/*
 * Builds the figures for a school dashboard for the company whose id is stored in the session.
 * With no company id it redirects to the login page; otherwise it opens one SQL connection and
 * runs a fixed sequence of Dapper queries over it. The academic period is resolved first, and its
 * id in CurrentBusinessPeriodId decides whether later counts are scoped to that period, widened to
 * the whole company, or left at zero. Attendance uses the database server's current date, the fee
 * figures combine invoice columns with payment allocations, and a final lookup replaces the
 * default currency code and symbol.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;

namespace TalriVan.Pages.Education
{
    /// <summary>
    /// Razor page model whose public properties are filled by OnGetAsync and then read by the page
    /// when Page() renders it.
    /// </summary>
    public class DashboardModel : PageModel
    {
        /// <summary>
        /// Used only to read the "B2BDB" connection string each time the page is requested.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Stays as this placeholder text unless an academic period row is found, in which case it
        /// takes that row's PeriodName.
        /// </summary>
        public string AcademicYear { get; set; } = "Academic Year";
        /// <summary>
        /// Default currency code, kept when the currency lookup returns no row or a null code.
        /// </summary>
        public string CurrencyCode { get; set; } = "SGD";
        /// <summary>
        /// Default symbol, kept when no currency row is found or the row's Symbol is null, empty or
        /// whitespace.
        /// </summary>
        public string CurrencySymbol { get; set; } = "$";

        /// <summary>
        /// The configuration is stored so that each request can create its own connection from it.
        /// </summary>
        public DashboardModel(
            IConfiguration configuration)
        {
            _configuration = configuration;
        }

        // --------------------------------------------------
        // DASHBOARD PROPERTIES
        // --------------------------------------------------

        public int TotalStudents { get; set; }

        /// <summary>
        /// Counts every active Staff row for the company; unlike students, it is never narrowed to
        /// the academic period.
        /// </summary>
        public int TotalTeachers { get; set; }

        /// <summary>
        /// Scoped to the resolved academic period when there is one, otherwise counts active
        /// classes across all periods.
        /// </summary>
        public int TotalClasses { get; set; }

        /// <summary>
        /// Always company-wide: sections are not filtered by period.
        /// </summary>
        public int TotalSections { get; set; }

        /// <summary>
        /// Always company-wide, like sections.
        /// </summary>
        public int TotalSubjects { get; set; }

        /// <summary>
        /// Active class-subject rows, scoped to the period when one was resolved, otherwise counted
        /// across all periods.
        /// </summary>
        public int TotalClassSubjects { get; set; }


        // Attendance

        public int TodayAttendance { get; set; }

        /// <summary>
        /// Rows for today whose trimmed, upper-cased Status is PRESENT or P.
        /// </summary>
        public int TodayPresent { get; set; }

        /// <summary>
        /// Rows for today whose trimmed, upper-cased Status is ABSENT or A.
        /// </summary>
        public int TodayAbsent { get; set; }

        /// <summary>
        /// Rows for today whose trimmed, upper-cased Status is LEAVE or L.
        /// </summary>
        public int TodayLeave { get; set; }

        /// <summary>
        /// Present rows as a percentage of all of today's attendance rows, rounded to two places,
        /// or 0 when there are none.
        /// </summary>
        public decimal AttendancePercentage { get; set; }


        // Fee

        public decimal TotalFees { get; set; }

        /// <summary>
        /// Amount received across the period's non-cancelled fee invoices, worked out per invoice
        /// from payment allocations or the invoice's own PaidAmount.
        /// </summary>
        public decimal FeeCollected { get; set; }

        /// <summary>
        /// Sum of the BalanceAmount stored on each invoice; it is read directly rather than
        /// computed as TotalFees minus FeeCollected.
        /// </summary>
        public decimal FeePending { get; set; }

        /// <summary>
        /// Invoices whose PaymentStatus is PAID. Other PaymentStatus values fall outside the paid,
        /// partial and unpaid counts, so the three need not add up to the number of invoices.
        /// </summary>
        public int PaidFeeInvoices { get; set; }

        /// <summary>
        /// Invoices whose trimmed, upper-cased PaymentStatus is PARTIAL.
        /// </summary>
        public int PartialFeeInvoices { get; set; }

        /// <summary>
        /// Invoices whose trimmed, upper-cased PaymentStatus is UNPAID.
        /// </summary>
        public int UnpaidFeeInvoices { get; set; }


        // Exams

        public int TotalExams { get; set; }

        /// <summary>
        /// Exams in the period starting today or later that are neither Cancelled nor Completed.
        /// </summary>
        public int UpcomingExams { get; set; }

        /// <summary>
        /// Exams in the period with PublishResult set to 1.
        /// </summary>
        public int PublishedExams { get; set; }


        // Current Business Period

        public long? CurrentBusinessPeriodId { get; set; }



        /// <summary>
        /// Returns the company id from session, or null when the session has no int under that key.
        /// Every query below is filtered by this value.
        /// </summary>
        private int? GetCompanyId()
        {
            // A null result here is what sends the request to the login page.
            return HttpContext.Session.GetInt32("CompanyId");
        }



        /// <summary>
        /// Handles GET. The steps must run in this order, because the period lookup sets
        /// CurrentBusinessPeriodId, which the counts, fees and exams then branch on. When no period
        /// exists, the fee and exam figures stay 0, while students, classes and class-subjects are
        /// counted company-wide.
        /// </summary>
        public async Task<IActionResult> OnGetAsync()
        {
            var companyId = GetCompanyId();

            // Checked before any connection is created, so a request without a company id costs no
            // database work.
            if (companyId == null)
            {
                return RedirectToPage("/Login");
            }

            // Disposed at the end of the method. All queries run one after another on this single
            // connection.
            using var con =
                new SqlConnection(
                    _configuration.GetConnectionString("B2BDB"));

            // Opened once here so that every query below reuses the same open connection instead
            // of Dapper opening and closing it per call.
            await con.OpenAsync();


            // --------------------------------------------------
            // GET CURRENT ACADEMIC PERIOD
            // --------------------------------------------------

            const string periodSql = @"
                SELECT TOP 1
                    BusinessPeriodId,
                    PeriodName,
                    StartDate,
                    EndDate
                FROM dbo.BusinessPeriods
                WHERE CompanyId = @CompanyId
                  AND PeriodType = 'Academic'
                  AND IsCurrent = 1
                  AND Status = 'Active'
                ORDER BY StartDate DESC;
                ";

            // Returns null when no active academic period is flagged current. If several are
            // flagged, ORDER BY StartDate DESC with TOP 1 picks the one that starts latest.
            var period =
                await con.QueryFirstOrDefaultAsync<BusinessPeriodInfo>(
                    periodSql,
                    new { CompanyId = companyId.Value });

            // When a period is found, its id drives all period-scoped queries and its name
            // replaces the placeholder heading.
            if (period != null)
            {
                CurrentBusinessPeriodId = period.BusinessPeriodId;
                AcademicYear = period.PeriodName;
            }
            else
            {
                // --------------------------------------------------
                // FALLBACK:
                // If no current period is marked,
                // use latest active academic period.
                // --------------------------------------------------

                const string fallbackPeriodSql = @"
                    SELECT TOP 1
                        BusinessPeriodId,
                        PeriodName,
                        StartDate,
                        EndDate
                    FROM dbo.BusinessPeriods
                    WHERE CompanyId = @CompanyId
                      AND PeriodType = 'Academic'
                      AND Status = 'Active'
                    ORDER BY StartDate DESC;
                    ";

                // Same query without the IsCurrent filter, so the newest active academic period by
                // StartDate is used. If this also returns null, CurrentBusinessPeriodId stays null
                // and AcademicYear keeps its default.
                period =
                    await con.QueryFirstOrDefaultAsync<BusinessPeriodInfo>(
                        fallbackPeriodSql,
                        new { CompanyId = companyId.Value });

                // Only reached through the fallback. When no row is found here, the later branches
                // take their company-wide or skip paths.
                if (period != null)
                {
                    CurrentBusinessPeriodId = period.BusinessPeriodId;
                    AcademicYear = period.PeriodName;
                }
            }


            // --------------------------------------------------
            // CORE COUNTS
            // --------------------------------------------------

            if (CurrentBusinessPeriodId != null)
            {
                // Counts active students belonging to the resolved period only.
                const string studentSql = @"
                        SELECT COUNT(*)
                        FROM dbo.Students
                        WHERE CompanyId = @CompanyId
                          AND BusinessPeriodId = @BusinessPeriodId
                          AND Status = 'Active';
                        ";

                // COUNT(*) always yields one row, so the scalar is 0 rather than null when nothing
                // matches.
                TotalStudents =
                    await con.ExecuteScalarAsync<int>(
                        studentSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            BusinessPeriodId =
                                CurrentBusinessPeriodId.Value
                        });
            }
            else
            {
                // fallback if no active year is found
                const string allStudentSql = @"
                        SELECT COUNT(*)
                        FROM dbo.Students
                        WHERE CompanyId = @CompanyId
                          AND Status = 'Active';
                        ";

                // With no period, every active student of the company is counted, whatever period
                // they belong to.
                TotalStudents =
                    await con.ExecuteScalarAsync<int>(
                        allStudentSql,
                        new
                        {
                            CompanyId = companyId.Value
                        });
            }



            // No period filter is applied, so staff are counted the same way whether or not a
            // period was resolved.
            const string teacherSql = @"
                    SELECT COUNT(*)
                    FROM dbo.Staff
                    WHERE CompanyId = @CompanyId
                      AND Status = 'Active';
                    ";

            // The same number is used whatever branch the period lookup took.
            TotalTeachers =
                await con.ExecuteScalarAsync<int>(
                    teacherSql,
                    new
                    {
                        CompanyId = companyId.Value
                    });



            // Classes
            if (CurrentBusinessPeriodId != null)
            {
                // Active classes in the resolved period.
                const string classSql = @"
                        SELECT COUNT(*)
                        FROM dbo.Classes
                        WHERE CompanyId = @CompanyId
                          AND BusinessPeriodId = @BusinessPeriodId
                          AND Status = 'Active';
                        ";

                TotalClasses =
                    await con.ExecuteScalarAsync<int>(
                        classSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            BusinessPeriodId =
                                CurrentBusinessPeriodId.Value
                        });
            }
            else
            {
                // Fallback count of active classes across all periods for the company.
                const string allClassSql = @"
                        SELECT COUNT(*)
                        FROM dbo.Classes
                        WHERE CompanyId = @CompanyId
                          AND Status = 'Active';
                        ";

                TotalClasses =
                    await con.ExecuteScalarAsync<int>(
                        allClassSql,
                        new
                        {
                            CompanyId = companyId.Value
                        });
            }



            // Sections are counted by company and Active status only.
            const string sectionSql = @"
                    SELECT COUNT(*)
                    FROM dbo.Sections
                    WHERE CompanyId = @CompanyId
                      AND Status = 'Active';
                    ";

            TotalSections =
                await con.ExecuteScalarAsync<int>(
                    sectionSql,
                    new
                    {
                        CompanyId = companyId.Value
                    });



            // Subjects are counted by company and Active status only.
            const string subjectSql = @"
                    SELECT COUNT(*)
                    FROM dbo.Subjects
                    WHERE CompanyId = @CompanyId
                      AND Status = 'Active';
                    ";

            TotalSubjects =
                await con.ExecuteScalarAsync<int>(
                    subjectSql,
                    new
                    {
                        CompanyId = companyId.Value
                    });



            // ClassSubjects
            if (CurrentBusinessPeriodId != null)
            {
                // Active class-subject links in the resolved period.
                const string classSubjectSql = @"
                        SELECT COUNT(*)
                        FROM dbo.ClassSubjects
                        WHERE CompanyId = @CompanyId
                          AND BusinessPeriodId = @BusinessPeriodId
                          AND Status = 'Active';
                        ";

                TotalClassSubjects =
                    await con.ExecuteScalarAsync<int>(
                        classSubjectSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            BusinessPeriodId =
                                CurrentBusinessPeriodId.Value
                        });
            }
            else
            {
                // Fallback count across all periods when no academic period exists.
                const string allClassSubjectSql = @"
                        SELECT COUNT(*)
                        FROM dbo.ClassSubjects
                        WHERE CompanyId = @CompanyId
                          AND Status = 'Active';
                        ";

                TotalClassSubjects =
                    await con.ExecuteScalarAsync<int>(
                        allClassSubjectSql,
                        new
                        {
                            CompanyId = companyId.Value
                        });
            }


            // --------------------------------------------------
            // ATTENDANCE
            // --------------------------------------------------

            const string attendanceTotalSql = @"
                    SELECT COUNT(*)
                    FROM dbo.Attendance
                    WHERE CompanyId = @CompanyId
                      AND AttendanceDate =
                          CONVERT(date, GETDATE());
                    ";

            // Counts today's attendance rows of any status. "Today" comes from GETDATE on the
            // database server, so it follows the server's clock and date, not the web host's.
            TodayAttendance =
                await con.ExecuteScalarAsync<int>(
                    attendanceTotalSql,
                    new
                    {
                        CompanyId = companyId.Value
                    });


            // Status is trimmed and upper-cased before comparison, so values like " present" or "p
            // " are counted as present.
            const string presentSql = @"
                    SELECT COUNT(*)
                    FROM dbo.Attendance
                    WHERE CompanyId = @CompanyId
                      AND AttendanceDate =
                          CONVERT(date, GETDATE())
                      AND UPPER(LTRIM(RTRIM(Status)))
                          IN ('PRESENT', 'P');
                    ";

            TodayPresent =
                await con.ExecuteScalarAsync<int>(
                    presentSql,
                    new
                    {
                        CompanyId = companyId.Value
                    });


            // Same normalisation as for present, matching ABSENT or A.
            const string absentSql = @"
                    SELECT COUNT(*)
                    FROM dbo.Attendance
                    WHERE CompanyId = @CompanyId
                      AND AttendanceDate =
                          CONVERT(date, GETDATE())
                      AND UPPER(LTRIM(RTRIM(Status)))
                          IN ('ABSENT', 'A');
                    ";

            TodayAbsent =
                await con.ExecuteScalarAsync<int>(
                    absentSql,
                    new
                    {
                        CompanyId = companyId.Value
                    });


            // Same normalisation as for present, matching LEAVE or L.
            const string leaveSql = @"
                    SELECT COUNT(*)
                    FROM dbo.Attendance
                    WHERE CompanyId = @CompanyId
                      AND AttendanceDate =
                          CONVERT(date, GETDATE())
                      AND UPPER(LTRIM(RTRIM(Status)))
                          IN ('LEAVE', 'L');
                    ";

            TodayLeave =
                await con.ExecuteScalarAsync<int>(
                    leaveSql,
                    new
                    {
                        CompanyId = companyId.Value
                    });


            // Guards the division below: with no rows today, the percentage is set to 0 instead of
            // dividing by zero.
            if (TodayAttendance > 0)
            {
                // Rows with a status outside the three matched sets count only in the denominator.
                // Example: 60 rows today with 45 present gives 45 * 100 / 60 = 75.00, and 2
                // present out of 3 gives 66.666… rounded to 66.67.
                AttendancePercentage =
                    Math.Round(
                        (decimal)TodayPresent * 100m /
                        TodayAttendance,
                        2
                    );
            }
            else
            {
                // Also keeps the value 0 on a day with no attendance rows.
                AttendancePercentage = 0;
            }



            // --------------------------------------------------
            // FEE STATISTICS
            // --------------------------------------------------

            if (CurrentBusinessPeriodId != null)
            {
                // ISNULL(Status, '') keeps invoices with a NULL status in the total. A bare <>
                // 'Cancelled' comparison would drop them, because a NULL comparison is not true.
                const string feeTotalSql = @"
                        SELECT ISNULL(SUM(Amount), 0)
                        FROM dbo.StudentFeeInvoices
                        WHERE CompanyId = @CompanyId
                          AND BusinessPeriodId =
                              @BusinessPeriodId
                          AND ISNULL(Status, '') <> 'Cancelled';
                        ";

                // Reading as decimal? and then calling GetValueOrDefault turns a null scalar into
                // 0. These fee queries run only when a period exists; otherwise TotalFees stays 0.
                TotalFees =
                    (await con.ExecuteScalarAsync<decimal?>(
                        feeTotalSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            BusinessPeriodId =
                                CurrentBusinessPeriodId.Value
                        })).GetValueOrDefault();
            }



            if (CurrentBusinessPeriodId != null)
            {
                // For each non-cancelled invoice in the period, when it links to an InvoiceId, the
                // amount paid is the sum of allocations to that invoice from the same company's
                // payments whose status is not CANCELLED, VOID or REVERSED; otherwise it is the
                // invoice's own PaidAmount. Example: an invoice with allocations of 300 (active
                // payment) and 200 (VOID payment) gives 300, another with no InvoiceId and
                // PaidAmount 150 gives 150, so the total is 450.
                const string feeCollectedSql = @"
                        SELECT ISNULL(SUM(PaidAmount), 0)
                        FROM
                        (
                            SELECT
                                sfi.StudentFeeInvoiceId,

                                CASE
                                    WHEN sfi.InvoiceId IS NOT NULL
                                    THEN
                                    (
                                        SELECT
                                            ISNULL(
                                                SUM(cpa.AllocatedAmount),
                                                0
                                            )
                                        FROM dbo.CustomerPaymentAllocations cpa
                                        INNER JOIN dbo.CustomerPayments cp
                                            ON cp.CustomerPaymentId =
                                               cpa.CustomerPaymentId
                                        WHERE cpa.InvoiceId =
                                              sfi.InvoiceId
                                          AND cp.CompanyId =
                                              sfi.CompanyId
                                          AND UPPER(
                                                ISNULL(cp.Status, '')
                                              )
                                              NOT IN
                                              (
                                                  'CANCELLED',
                                                  'VOID',
                                                  'REVERSED'
                                              )
                                    )

                                    ELSE
                                        ISNULL(sfi.PaidAmount, 0)
                                END AS PaidAmount

                            FROM dbo.StudentFeeInvoices sfi

                            WHERE sfi.CompanyId = @CompanyId
                              AND sfi.BusinessPeriodId =
                                  @BusinessPeriodId
                              AND ISNULL(sfi.Status, '')
                                  <> 'Cancelled'
                        ) x;
                        ";

                // An empty period yields 0 through the ISNULL in the outer SUM and
                // GetValueOrDefault here.
                FeeCollected =
                    (await con.ExecuteScalarAsync<decimal?>(
                        feeCollectedSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            BusinessPeriodId =
                                CurrentBusinessPeriodId.Value
                        })).GetValueOrDefault();
            }



            if (CurrentBusinessPeriodId != null)
            {
                // Uses the same invoice filter as the total, so pending covers exactly the
                // invoices counted in TotalFees.
                const string feePendingSql = @"
                        SELECT ISNULL(SUM(BalanceAmount), 0)
                        FROM dbo.StudentFeeInvoices
                        WHERE CompanyId = @CompanyId
                          AND BusinessPeriodId =
                              @BusinessPeriodId
                          AND ISNULL(Status, '') <> 'Cancelled';
                        ";

                FeePending =
                    (await con.ExecuteScalarAsync<decimal?>(
                        feePendingSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            BusinessPeriodId =
                                CurrentBusinessPeriodId.Value
                        })).GetValueOrDefault();
            }



            if (CurrentBusinessPeriodId != null)
            {
                // PaymentStatus is trimmed and upper-cased before comparison. A NULL PaymentStatus
                // matches none of the three counts.
                const string paidSql = @"
                        SELECT COUNT(*)
                        FROM dbo.StudentFeeInvoices
                        WHERE CompanyId = @CompanyId
                          AND BusinessPeriodId =
                              @BusinessPeriodId
                          AND UPPER(
                                LTRIM(RTRIM(PaymentStatus))
                              ) = 'PAID'
                          AND ISNULL(Status, '') <> 'Cancelled';
                        ";

                PaidFeeInvoices =
                    await con.ExecuteScalarAsync<int>(
                        paidSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            BusinessPeriodId =
                                CurrentBusinessPeriodId.Value
                        });



                // Same filters as the paid count, matching PARTIAL.
                const string partialSql = @"
                        SELECT COUNT(*)
                        FROM dbo.StudentFeeInvoices
                        WHERE CompanyId = @CompanyId
                          AND BusinessPeriodId =
                              @BusinessPeriodId
                          AND UPPER(
                                LTRIM(RTRIM(PaymentStatus))
                              ) = 'PARTIAL'
                          AND ISNULL(Status, '') <> 'Cancelled';
                        ";

                PartialFeeInvoices =
                    await con.ExecuteScalarAsync<int>(
                        partialSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            BusinessPeriodId =
                                CurrentBusinessPeriodId.Value
                        });



                // Same filters as the paid count, matching UNPAID.
                const string unpaidSql = @"
                        SELECT COUNT(*)
                        FROM dbo.StudentFeeInvoices
                        WHERE CompanyId = @CompanyId
                          AND BusinessPeriodId =
                              @BusinessPeriodId
                          AND UPPER(
                                LTRIM(RTRIM(PaymentStatus))
                              ) = 'UNPAID'
                          AND ISNULL(Status, '') <> 'Cancelled';
                        ";

                UnpaidFeeInvoices =
                    await con.ExecuteScalarAsync<int>(
                        unpaidSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            BusinessPeriodId =
                                CurrentBusinessPeriodId.Value
                        });
            }




            // --------------------------------------------------
            // EXAMS
            // --------------------------------------------------

            if (CurrentBusinessPeriodId != null)
            {
                // Counts exams in the period regardless of status or publish flag.
                const string totalExamsSql = @"
                        SELECT COUNT(*)
                        FROM dbo.Exams
                        WHERE CompanyId = @CompanyId
                          AND BusinessPeriodId =
                              @BusinessPeriodId;
                        ";

                TotalExams =
                    await con.ExecuteScalarAsync<int>(
                        totalExamsSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            BusinessPeriodId =
                                CurrentBusinessPeriodId.Value
                        });



                // An exam starting today counts as upcoming, because StartDate is compared with >=
                // against the server's current date.
                const string upcomingExamsSql = @"
                        SELECT COUNT(*)
                        FROM dbo.Exams
                        WHERE CompanyId = @CompanyId
                          AND BusinessPeriodId =
                              @BusinessPeriodId
                          AND StartDate >=
                              CONVERT(date, GETDATE())
                          AND Status NOT IN
                              ('Cancelled', 'Completed');
                        ";

                UpcomingExams =
                    await con.ExecuteScalarAsync<int>(
                        upcomingExamsSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            BusinessPeriodId =
                                CurrentBusinessPeriodId.Value
                        });



                // Counts result publication only, independent of the exam's Status or dates.
                const string publishedExamsSql = @"
                        SELECT COUNT(*)
                        FROM dbo.Exams
                        WHERE CompanyId = @CompanyId
                          AND BusinessPeriodId =
                              @BusinessPeriodId
                          AND PublishResult = 1;
                        ";

                PublishedExams =
                    await con.ExecuteScalarAsync<int>(
                        publishedExamsSql,
                        new
                        {
                            CompanyId = companyId.Value,
                            BusinessPeriodId =
                                CurrentBusinessPeriodId.Value
                        });
            }
            // --------------------------------------------------
            // COMPANY CURRENCY / COUNTRY
            // --------------------------------------------------

            const string currencySql = @"
                    SELECT TOP 1
                        c.CurrencyCode,
                        c.Symbol
                    FROM dbo.Companies co
                    INNER JOIN dbo.Currencies c
                        ON c.CountryCode = co.Country
                    WHERE co.CompanyId = @CompanyId;
                    ";

            // Finds the company's currency by matching the company's Country to
            // Currencies.CountryCode. A company without a match returns no row.
            var currency =
                await con.QueryFirstOrDefaultAsync<CurrencyInfo>(
                    currencySql,
                    new
                    {
                        CompanyId = companyId.Value
                    });

            // With no row the defaults "SGD" and "$" stay in place.
            if (currency != null)
            {
                // Falls back to the default code when the column comes back null.
                CurrencyCode = currency.CurrencyCode ?? "SGD";
                // A blank or whitespace-only symbol is treated like a missing one.
                CurrencySymbol = string.IsNullOrWhiteSpace(currency.Symbol)
                    ? "$"
                    : currency.Symbol;
            }

            // Renders the page with all properties filled. Any property whose query was skipped
            // keeps its initial value.
            return Page();
        }

        /// <summary>
        /// Row shape for both period queries, mapped by Dapper from the selected column names. Only
        /// BusinessPeriodId and PeriodName are read by the page model.
        /// </summary>
        private sealed class BusinessPeriodInfo
        {
            public long BusinessPeriodId { get; set; }
            public string PeriodName { get; set; } = string.Empty;
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
        }

        /// <summary>
        /// Row shape for the currency lookup, mapped by column name from the CurrencyCode and
        /// Symbol columns.
        /// </summary>
        private sealed class CurrencyInfo
        {
            public string CurrencyCode { get; set; } = "SGD";
            public string? Symbol { get; set; }
        }
    }
}
