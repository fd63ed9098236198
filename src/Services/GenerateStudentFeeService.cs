/*
 * Creates per-student fee rows for one class, optionally narrowed to one section and one fee
 * category, and then asks InvoiceService to build invoices from those rows. GenerateAsync reads
 * the active students and the active fee structures. For each student and fee pair, it either
 * skips the pair because a matching row already exists or inserts an unpaid pending row due in the
 * current month. All reads, deletes and inserts share one connection and one transaction, and
 * invoicing runs only after the commit, once for each student collected in a set. GenerateResult
 * carries the counts and a message back to the caller.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace TalriVan.Services
{
    public class GenerateStudentFeeService
    {
        /// <summary>
        /// Used to read the "B2BDB" connection string on every call.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Called only after the fee rows are committed, once for each collected student.
        /// </summary>
        private readonly InvoiceService _invoiceService;

        public GenerateStudentFeeService(
            IConfiguration configuration,
            InvoiceService invoiceService)
        {
            _configuration = configuration;
            _invoiceService = invoiceService;
        }

        /// <summary>
        /// A generateMode of "Regenerate", compared case-insensitively, deletes the existing rows
        /// for each pair before the checks; any other value keeps them. A null sectionId or
        /// feeCategoryId means no filter on that column. Failures surface as a wrapped Exception
        /// that keeps the cause as its inner exception.
        /// </summary>
        public async Task<GenerateResult> GenerateAsync(
            long companyId,
            long businessPeriodId,
            long classId,
            long? sectionId,
            long? feeCategoryId,
            string generateMode,
            long userId)
        {
            // A new connection is made for each call and disposed when the method ends, after the
            // invoice step.
            using var con = new SqlConnection(
                _configuration.GetConnectionString("B2BDB"));

            await con.OpenAsync();

            var result = new GenerateResult();
            // A set, so a student with several new or pending fee rows is invoiced once rather
            // than once per fee.
            var studentsToInvoice = new HashSet<long>();

            // Every command below passes tran, because SqlClient rejects a command on a connection
            // that has an open local transaction unless the command is enlisted in it.
            using var tran = con.BeginTransaction();

            try
            {
                // The "@SectionId IS NULL" branch makes the section optional, and the ORDER BY
                // fixes the order in which students are processed.
                var studentSql = @"
            SELECT
                StudentId
            FROM Students
            WHERE CompanyId = @CompanyId
              AND BusinessPeriodId = @BusinessPeriodId
              AND ClassId = @ClassId
              AND Status = 'Active'
              AND
              (
                  @SectionId IS NULL
                  OR SectionId = @SectionId
              )
            ORDER BY StudentId
            ";

                var studentRows = await con.QueryAsync<Student>(
                    studentSql,
                    new
                    {
                        CompanyId = companyId,
                        BusinessPeriodId = businessPeriodId,
                        ClassId = classId,
                        SectionId = sectionId
                    },
                    tran);

                var students = studentRows.ToList();
                // Both counts are recorded before the empty checks, so the caller still sees them
                // on an early return.
                result.StudentCount = students.Count;

                // FeeCategoryId is made optional the same way as SectionId is in the student
                // query.
                var feeSql = @"
            SELECT
                FeeStructureId,
                FeeCategoryId,
                Amount,
                DueDay,
                LateFeeType,
                LateFeeValue
            FROM FeeStructures
            WHERE CompanyId = @CompanyId
              AND BusinessPeriodId = @BusinessPeriodId
              AND ClassId = @ClassId
              AND IsActive = 1
              AND
              (
                  @FeeCategoryId IS NULL
                  OR FeeCategoryId = @FeeCategoryId
              )
            ORDER BY FeeCategoryId
            ";

                var feeRows = await con.QueryAsync<FeeStructure>(
                    feeSql,
                    new
                    {
                        CompanyId = companyId,
                        BusinessPeriodId = businessPeriodId,
                        ClassId = classId,
                        FeeCategoryId = feeCategoryId
                    },
                    tran);

                var feeStructures = feeRows.ToList();
                result.FeeStructureCount = feeStructures.Count;

                // Nothing has been written yet, so the rollback just ends the transaction;
                // GeneratedCount stays 0 and no invoicing runs.
                if (!students.Any())
                {
                    await tran.RollbackAsync();
                    result.Message = "No active students found.";
                    return result;
                }

                if (!feeStructures.Any())
                {
                    await tran.RollbackAsync();
                    result.Message = "No fee structures found.";
                    return result;
                }

                foreach (var student in students)
                {
                    foreach (var fee in feeStructures)
                    {
                        // Regenerate deletes every row for the pair, including rows already linked
                        // to an invoice, so both checks below then find nothing and a fresh row is
                        // always inserted.
                        if (string.Equals(
                                generateMode,
                                "Regenerate",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            await con.ExecuteAsync(@"
                        DELETE FROM StudentFeeInvoices
                        WHERE CompanyId = @CompanyId
                          AND StudentId = @StudentId
                          AND FeeStructureId = @FeeStructureId
                        ",
                                new
                                {
                                    CompanyId = companyId,
                                    StudentId = student.StudentId,
                                    FeeStructureId = fee.FeeStructureId
                                },
                                tran);
                        }

                        // ExecuteScalar returns the first column of the first row. That is null
                        // both when no row exists and when that row's InvoiceId is NULL, so
                        // HasValue is true only when a matching row carries an invoice.
                        var sameExists = await con.ExecuteScalarAsync<long?>(@"
    SELECT TOP 1 InvoiceId
    FROM StudentFeeInvoices
    WHERE CompanyId = @CompanyId
      AND StudentId = @StudentId
      AND FeeStructureId = @FeeStructureId
    ",
                            new
                            {
                                CompanyId = companyId,
                                StudentId = student.StudentId,
                                FeeStructureId = fee.FeeStructureId
                            },
                            tran);

                        if (sameExists.HasValue)
                        {
                            result.SkippedCount++;
                            continue;
                        }

                        // Rows that exist but are not yet invoiced are not duplicated. Their
                        // student is still collected, so the invoice step picks those rows up.
                        var existingOldFee = await con.ExecuteScalarAsync<int>(@"
    SELECT COUNT(*)
    FROM StudentFeeInvoices
    WHERE CompanyId = @CompanyId
      AND StudentId = @StudentId
      AND FeeStructureId = @FeeStructureId
      AND InvoiceId IS NULL
    ",
                            new
                            {
                                CompanyId = companyId,
                                StudentId = student.StudentId,
                                FeeStructureId = fee.FeeStructureId
                            },
                            tran);

                        if (existingOldFee > 0)
                        {
                            studentsToInvoice.Add(student.StudentId);
                            result.SkippedCount++;
                            continue;
                        }

                        // DateTime.Today is the server's local date, so the due date always falls
                        // in the current calendar month whatever the business period is.
                        var today = DateTime.Today;
                        var dueDay = fee.DueDay ?? 1;

                        var daysInMonth =
                            DateTime.DaysInMonth(today.Year, today.Month);

                        // In a 30-day month a DueDay of 31 becomes 30. Without this clamp, the
                        // DateTime constructor would throw ArgumentOutOfRangeException and fail
                        // the whole run through the catch below.
                        var safeDueDay = Math.Min(dueDay, daysInMonth);

                        var dueDate = new DateTime(
                            today.Year,
                            today.Month,
                            safeDueDay);

                        // A new row starts with PaidAmount 0, BalanceAmount equal to Amount,
                        // 'Unpaid', 'Pending' and no InvoiceId. Both timestamps come from the
                        // database server's clock, and userId fills both GeneratedBy and
                        // CreatedBy.
                        await con.ExecuteAsync(@"
                    INSERT INTO StudentFeeInvoices
                    (
                        CompanyId,
                        StudentId,
                        BusinessPeriodId,
                        FeeStructureId,
                        FeeCategoryId,
                        Amount,
                        DueDate,
                        LateFeeType,
                        LateFeeValue,
                        PaidAmount,
                        BalanceAmount,
                        PaymentStatus,
                        InvoiceId,
                        Status,
                        Remarks,
                        GeneratedBy,
                        GeneratedAt,
                        CreatedBy,
                        CreatedAt
                    )
                    VALUES
                    (
                        @CompanyId,
                        @StudentId,
                        @BusinessPeriodId,
                        @FeeStructureId,
                        @FeeCategoryId,
                        @Amount,
                        @DueDate,
                        @LateFeeType,
                        @LateFeeValue,
                        0,
                        @Amount,
                        'Unpaid',
                        NULL,
                        'Pending',
                        NULL,
                        @GeneratedBy,
                        SYSDATETIME(),
                        @CreatedBy,
                        SYSDATETIME()
                    )
                    ",
                            new
                            {
                                CompanyId = companyId,
                                StudentId = student.StudentId,
                                BusinessPeriodId = businessPeriodId,
                                FeeStructureId = fee.FeeStructureId,
                                FeeCategoryId = fee.FeeCategoryId,
                                Amount = fee.Amount,
                                DueDate = dueDate,
                                LateFeeType = fee.LateFeeType,
                                LateFeeValue = fee.LateFeeValue,
                                GeneratedBy = userId,
                                CreatedBy = userId
                            },
                            tran);

                        // Only inserted rows count here, and each pair adds to exactly one of
                        // GeneratedCount or SkippedCount.
                        result.GeneratedCount++;
                        studentsToInvoice.Add(student.StudentId);
                    }
                }

                // The commit happens before invoicing, so the fee rows stay saved even if the
                // invoice step below fails.
                await tran.CommitAsync();
            }
            catch (Exception ex)
            {
                // Rollback errors, such as those from a broken connection, are swallowed so they
                // cannot hide the original exception, which is rethrown wrapped below.
                try
                {
                    await tran.RollbackAsync();
                }
                catch
                {
                }

                throw new Exception(
                    "Fee generation failed. " + ex.Message,
                    ex);
            }

            try
            {
                // This runs outside the transaction, as separate calls. If one call throws,
                // invoices already made for earlier students remain and the remaining students are
                // not attempted.
                foreach (var studentId in studentsToInvoice)
                {
                    await _invoiceService.GenerateInvoiceFromStudentFees(
                        companyId,
                        studentId,
                        businessPeriodId);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(
                    "Student fees were generated successfully, but invoice generation failed. "
                    + ex.Message,
                    ex);
            }

            // N0 uses the current culture's group separator, so 1250 prints as "1,250" under
            // en-US. Skipped pairs are not mentioned in the message.
            result.Message =
                $"{result.GeneratedCount:N0} fee invoice(s) generated successfully.";

            return result;
        }

        /// <summary>
        /// Dapper mapping target for the student query, which returns only StudentId.
        /// </summary>
        private class Student
        {
            public long StudentId { get; set; }
        }

        /// <summary>
        /// Mirrors the columns of the fee query. LateFeeType and LateFeeValue are copied unchanged
        /// onto every inserted row.
        /// </summary>
        private class FeeStructure
        {
            public long FeeStructureId { get; set; }
            public long FeeCategoryId { get; set; }
            public decimal Amount { get; set; }
            /// <summary>
            /// A null DueDay falls back to day 1 of the current month.
            /// </summary>
            public byte? DueDay { get; set; }
            public string LateFeeType { get; set; }
            public decimal? LateFeeValue { get; set; }
        }

        /// <summary>
        /// StudentCount and FeeStructureCount are the query sizes, not the number of pairs. When
        /// the loop completes, GeneratedCount plus SkippedCount equals their product, for example
        /// 40 students times 3 fees gives 120.
        /// </summary>
        public class GenerateResult
        {
            public int StudentCount { get; set; }
            public int FeeStructureCount { get; set; }
            public int GeneratedCount { get; set; }
            /// <summary>
            /// Counts both skip reasons: a row already linked to an invoice, and a row still
            /// waiting for one.
            /// </summary>
            public int SkippedCount { get; set; }
            public string Message { get; set; } = string.Empty;
        }
    }
}
