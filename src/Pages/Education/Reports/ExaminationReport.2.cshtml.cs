/*
 * Builds an examination results report page from the exam results in the database. The GET handler
 * first fills four dropdown lists, then queries non-deleted results with their schedule, exam,
 * class, section, subject and student loaded, and narrows them by whichever optional IDs arrived
 * in the query string. The filtered rows are fetched once. Every summary count, percentage,
 * grouped tally and the flat result list are then computed in memory from that same list, so all
 * parts of the page describe the same rows.
 */
using TalriVan.Data;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace TalriVan.Pages.Education.Reports
{

    /// <summary>
    /// The page model has one GET handler. The filter properties use SupportsGet, so a plain GET
    /// form or link can set them from the query string. Every output property is recomputed on each
    /// request.
    /// </summary>
    public class ExaminationReportModel
        :
        PageModel
    {

        /// <summary>
        /// Both the dropdown queries and the result query use this context. Each call is awaited
        /// before the next starts, which matters because a DbContext does not support concurrent
        /// operations.
        /// </summary>
        private readonly AppDbContext _context;

        public ExaminationReportModel(
            AppDbContext context)
        {

            _context = context;

        }


        // =====================================================
        // FILTERS
        // =====================================================

        [BindProperty(SupportsGet = true)]
        public string ReportType { get; set; } = "SUMMARY";

        /// <summary>
        /// A null ID applies no filter. Each ID that has a value adds another Where, so the filters
        /// combine with AND.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public long? ExamId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? ClassId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? SectionId { get; set; }

        [BindProperty(SupportsGet = true)]
        public long? SubjectId { get; set; }


        // =====================================================
        // DROPDOWN
        // =====================================================

        public
            List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>?
            Exams
        { get; set; }

        /// <summary>
        /// Like Exams, these lists hold every row of their table. The section list is not narrowed
        /// by the chosen class.
        /// </summary>
        public
            List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>?
            Classes
        { get; set; }

        public
            List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>?
            Sections
        { get; set; }

        public
            List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>?
            Subjects
        { get; set; }


        // =====================================================
        // SUMMARY
        // =====================================================

        public int TotalResults { get; set; }

        /// <summary>
        /// Matches the exact string "PASS" in memory, so it is case-sensitive and "Pass" would not
        /// count.
        /// </summary>
        public int PassCount { get; set; }

        public int FailCount { get; set; }

        /// <summary>
        /// A row counts as absent if any one of three markers is set. A row with Result "FAIL" and
        /// IsAbsent true is counted in both FailCount and AbsentCount, so pass, fail and absent
        /// need not sum to TotalResults.
        /// </summary>
        public int AbsentCount { get; set; }

        /// <summary>
        /// The denominator is every filtered result, absent ones included.
        /// </summary>
        public double PassPercentage { get; set; }


        // =====================================================
        // REPORT DATA
        // =====================================================

        public
            List<ReportItem>
            ExamReports
        { get; set; }
            = new();

        /// <summary>
        /// Each report list holds one item per distinct name, counting the filtered results that
        /// fall under it, sorted by name.
        /// </summary>
        public
            List<ReportItem>
            ClassReports
        { get; set; }
            = new();

        public
            List<ReportItem>
            SubjectReports
        { get; set; }
            = new();

        /// <summary>
        /// Rows with a null or blank grade are left out, so these counts can total less than
        /// TotalResults. Grade keys are compared case-sensitively, so "a" and "A" form separate
        /// groups.
        /// </summary>
        public
            List<ReportItem>
            GradeReports
        { get; set; }
            = new();


        // =====================================================
        // RESULT LIST
        // =====================================================

        public
            List<ResultVM>
            Results
        { get; set; }
            = new();


        // =====================================================
        // LOAD
        // =====================================================

        public async Task OnGetAsync()
        {

            // The dropdowns are loaded before the results and do not depend on the filters, so
            // every option stays selectable whatever is chosen.
            await LoadDropdownsAsync();


            // The Includes load the schedule's navigations and the student, so the in-memory
            // grouping and projection below can read names without further queries. Soft-deleted
            // results are excluded here, before any filter.
            var query =
                from r in _context.ExamResults
                    .Include(x => x.ExamSchedule)
                    .ThenInclude(x => x.Exam)

                    .Include(x => x.ExamSchedule)
                    .ThenInclude(x => x.ClassMaster)

                    .Include(x => x.ExamSchedule)
                    .ThenInclude(x => x.Section)

                    .Include(x => x.ExamSchedule)
                    .ThenInclude(x => x.Subject)

                    .Include(x => x.Admission)
                    .ThenInclude(x => x.Student)

                where !r.IsDeleted

                select r;


            // =================================================
            // FILTERS
            // =================================================

            if (ExamId.HasValue)
            {

                // This Where is added to the IQueryable before execution, so it runs in SQL. The
                // comparison of a long with a long? is lifted, and it only applies when ExamId has
                // a value.
                query =
                    query.Where(x =>
                        x.ExamSchedule.ExamId == ExamId);

            }


            if (ClassId.HasValue)
            {

                query =
                    query.Where(x =>
                        x.ExamSchedule.ClassMasterId == ClassId);

            }


            if (SectionId.HasValue)
            {

                query =
                    query.Where(x =>
                        x.ExamSchedule.SectionId == SectionId);

            }


            if (SubjectId.HasValue)
            {

                query =
                    query.Where(x =>
                        x.ExamSchedule.SubjectId == SubjectId);

            }


            // This is the only database round trip for results. Everything after it is LINQ to
            // Objects over this list.
            var dbList =
                await query
                .ToListAsync();


            // =================================================
            // SUMMARY
            // =================================================

            TotalResults =
                dbList.Count;


            PassCount =
                dbList.Count(x =>
                    x.Result == "PASS");


            FailCount =
                dbList.Count(x =>
                    x.Result == "FAIL");


            // Example: of 10 rows, 2 with IsAbsent true and 1 more with Grade "AB" give
            // AbsentCount 3.
            AbsentCount =
                dbList.Count(x =>
                    x.IsAbsent == true
                    || x.Grade == "AB"
                    || x.Result == "ABSENT");


            // The zero check matters because 0.0/0 yields NaN rather than throwing. Example: 7
            // passes of 9 results gives 77.777…, which rounds to 77.78.
            PassPercentage =
                TotalResults == 0
                ? 0
                :
                Math.Round(
                    (double)PassCount /
                    TotalResults * 100,
                    2);


            // =================================================
            // EXAM WISE
            // =================================================

            ExamReports =
                dbList
                .Where(x =>
                    x.ExamSchedule != null)

                .GroupBy(x =>
                    x.ExamSchedule!.Exam!.Name)

                .Select(g =>
                    new ReportItem
                    {
                        Name = g.Key,
                        Count = g.Count()
                    })

                .OrderBy(x => x.Name)

                .ToList();


            // =================================================
            // CLASS WISE
            // =================================================

            ClassReports =
                dbList
                .Where(x =>
                    x.ExamSchedule != null)

                .GroupBy(x =>
                    x.ExamSchedule!.ClassMaster!.Name)

                .Select(g =>
                    new ReportItem
                    {
                        Name = g.Key,
                        Count = g.Count()
                    })

                .OrderBy(x => x.Name)

                .ToList();


            // =================================================
            // SUBJECT WISE
            // =================================================

            SubjectReports =
                dbList
                .Where(x =>
                    x.ExamSchedule != null)

                .GroupBy(x =>
                    x.ExamSchedule!.Subject!.Name)

                .Select(g =>
                    new ReportItem
                    {
                        Name = g.Key,
                        Count = g.Count()
                    })

                .OrderBy(x => x.Name)

                .ToList();


            // =================================================
            // GRADE WISE
            // =================================================

            GradeReports =
                dbList
                .Where(x =>
                    !string.IsNullOrWhiteSpace(
                        x.Grade))

                .GroupBy(x =>
                    x.Grade!)

                .Select(g =>
                    new ReportItem
                    {
                        Name = g.Key,
                        Count = g.Count()
                    })

                .OrderBy(x => x.Name)

                .ToList();


            // =================================================
            // RESULT LIST
            // =================================================

            Results =
                dbList

                .OrderByDescending(x =>
                    x.MarksObtained)

                .Select(x =>

                    new ResultVM
                    {

                        ExamName =
                        x.ExamSchedule!.Exam!.Name,


                        StudentName =
                        x.Admission!
                        .Student!
                        .FirstName,


                        ClassName =
                        x.ExamSchedule!
                        .ClassMaster!
                        .Name,


                        SectionName =
                        x.ExamSchedule!
                        .Section!
                        .Name,


                        SubjectName =
                        x.ExamSchedule!
                        .Subject!
                        .Name,


                        MarksObtained =
                        x.MarksObtained,


                        Grade =
                        x.Grade,


                        Result =
                        x.Result
                    })

                .ToList();

        }


        // =====================================================
        // DROPDOWNS
        // =====================================================

        private async Task LoadDropdownsAsync()
        {

            // The ID is sent as a string, so a selected option posts back a value that binds to
            // the long? filter properties. No ordering is applied, so options appear in the order
            // the database returns them.
            Exams =
                await _context.Exams

                .Select(x =>
                    new
                        Microsoft.AspNetCore.Mvc.Rendering.SelectListItem
                    {
                        Value = x.Id.ToString(),
                        Text = x.Name
                    })

                .ToListAsync();


            Classes =
                await _context.ClassMasters

                .Select(x =>
                    new
                        Microsoft.AspNetCore.Mvc.Rendering.SelectListItem
                    {
                        Value = x.Id.ToString(),
                        Text = x.Name
                    })

                .ToListAsync();


            Sections =
                await _context.Sections

                .Select(x =>
                    new
                        Microsoft.AspNetCore.Mvc.Rendering.SelectListItem
                    {
                        Value = x.Id.ToString(),
                        Text = x.Name
                    })

                .ToListAsync();


            Subjects =
                await _context.Subjects

                .Select(x =>
                    new
                        Microsoft.AspNetCore.Mvc.Rendering.SelectListItem
                    {
                        Value = x.Id.ToString(),
                        Text = x.Name
                    })

                .ToListAsync();

        }


        // =====================================================
        // INNER CLASSES
        // =====================================================

        public class ReportItem
        {

            /// <summary>
            /// Holds the group key, that is, the exam, class or subject name or the grade.
            /// </summary>
            public string? Name { get; set; }

            /// <summary>
            /// The number of filtered results in the group.
            /// </summary>
            public int Count { get; set; }

        }


        /// <summary>
        /// A flattened row for the result table, built from a result and its loaded navigations.
        /// </summary>
        public class ResultVM
        {

            public string? ExamName { get; set; }


            /// <summary>
            /// Only the student's first name is copied.
            /// </summary>
            public string? StudentName { get; set; }


            public string? ClassName { get; set; }


            public string? SectionName { get; set; }


            public string? SubjectName { get; set; }


            /// <summary>
            /// The result list is sorted by this value in descending order. OrderByDescending is
            /// stable, so rows with equal marks keep the order they had in the fetched list.
            /// </summary>
            public decimal MarksObtained { get; set; }


            public string? Grade { get; set; }


            public string? Result { get; set; }

        }

    }

}
