#pragma warning disable 1591

using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor.Internal;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.Hosting;

namespace TalriVan.Pages.Healthcare.SurgeryOperations
{
    [RazorCompiledItemMetadata("Identifier", "/Pages/Healthcare/SurgeryOperations/Index.cshtml")]
    internal sealed class Pages_Healthcare_SurgeryOperations_Index : Page
    {
        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        [RazorInject]
        public IHtmlHelper<IndexModel> Html { get; private set; }

        public ViewDataDictionary<IndexModel> ViewData
        {
            get { return (ViewDataDictionary<IndexModel>)PageContext?.ViewData; }
        }

        public IndexModel Model
        {
            get { return ViewData.Model; }
        }

        public override Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            ViewData["Title"] = "Surgery / Operations";
            int startPage = Math.Max(1, Model.PageNumber - 2);
            int endPage = Math.Min(Model.TotalPages, Model.PageNumber + 2);

            WriteLiteral(@"
<div class=""container-fluid px-4 py-4"">

    <!-- ========================================================= -->
    <!-- PAGE HEADER -->
    <!-- ========================================================= -->

   <div class=""d-flex justify-content-between align-items-start mb-3"">
    <h3 class=""mb-0"">
        Surgery / Operations (");
            Write(Model.TotalRecords);
            WriteLiteral(@")
    </h3>
</div>


    <!-- ========================================================= -->
    <!-- SEARCH / FILTER CARD -->
    <!-- ========================================================= -->

    <form method=""get"">

    <input type=""hidden""
           name=""PageNumber""
           value=""1"" />

    <div class=""row g-2 align-items-center mb-3"">

        <!-- SEARCH -->
        <div class=""col"">

            <input type=""text""
                   name=""Search""");
            WriteOptionalAttribute("value", Model.Search);
            WriteLiteral(@"
                   class=""form-control form-control-sm""
                   placeholder=""Search patient / admission / doctor / surgery..."" />

        </div>

        <!-- FROM DATE -->
        <div class=""col-auto"">

            <input type=""date""
                   name=""FromDate""");
            WriteOptionalAttribute("value", Model.FromDate?.ToString("yyyy-MM-dd"));
            WriteLiteral(@"
                   class=""form-control form-control-sm""
                   title=""From Date"" />

        </div>

        <!-- TO DATE -->
        <div class=""col-auto"">

            <input type=""date""
                   name=""ToDate""");
            WriteOptionalAttribute("value", Model.ToDate?.ToString("yyyy-MM-dd"));
            WriteLiteral(@"
                   class=""form-control form-control-sm""
                   title=""To Date"" />

        </div>

        <!-- STATUS -->
        <div class=""col-auto"">

            <select name=""Status""
                    class=""form-select form-select-sm"">

                <option value="""">
                    All Status
                </option>

                ");
            WriteStatusOption("Scheduled");
            WriteLiteral("\r\n\r\n                ");
            WriteStatusOption("In Progress");
            WriteLiteral("\r\n\r\n                ");
            WriteStatusOption("Completed");
            WriteLiteral("\r\n\r\n                ");
            WriteStatusOption("Cancelled");
            WriteLiteral(@"

            </select>

        </div>

        <!-- BUTTONS -->
        <div class=""col-auto d-flex gap-1"">

            <button type=""submit""
                    class=""btn btn-primary btn-sm""
                    title=""Search"">

                <i class=""bi bi-search""></i>

            </button>

            <a class=""btn btn-secondary btn-sm"" title=""Clear"" href=""");
            Write(Url.Page("./Index"));
            WriteLiteral(@""">

                <i class=""bi bi-x-circle""></i>

            </a>

            <a class=""btn btn-success btn-sm"" title=""New Surgery"" href=""");
            Write(Url.Page("./Create"));
            WriteLiteral(@""">

                <i class=""bi bi-plus-lg""></i>

            </a>

        </div>

    </div>

    </form>


    <!-- ========================================================= -->
    <!-- SURGERY TABLE -->
    <!-- ========================================================= -->

 <div class=""table-responsive"">

    <table class=""table table-bordered table-hover align-middle surgery-table"">

                <thead>
    <tr>
        <th>Surgery</th>
        <th>Date &amp; Time</th>
        <th>Patient</th>
        <th>Admission</th>
        <th>Surgeon</th>
        <th>Procedure</th>
        <th>OT</th>
        <th>Status</th>
        <th class=""text-center"">Action</th>
    </tr>
</thead>


                <tbody>

");

            if (Model.Surgeries != null && Model.Surgeries.Any())
            {
                foreach (var surgery in Model.Surgeries)
                {
                    WriteLiteral(@"                            <tr>

                                <!-- Surgery Number -->

                            <td class=""wrap-text"">

    <strong class=""text-primary"">
        ");
                    Write(surgery.SurgeryNo);
                    WriteLiteral(@"
    </strong>

</td>


                                <!-- Date & Time -->

                            <td>

    <strong>
        ");
                    Write(surgery.SurgeryDate.ToString("dd/MM/yyyy"));
                    WriteLiteral(@"
    </strong>

    <br />

    <small class=""text-muted"">
");
                    if (surgery.StartTime != null)
                    {
                        Write(surgery.StartTime.Value.ToString(@"hh\:mm"));
                    }
                    WriteLiteral(@"    </small>

</td>


                                <!-- Patient -->

                           <td class=""wrap-text"">

    <strong>
        ");
                    Write(surgery.PatientName);
                    WriteLiteral(@"
    </strong>

    <br />

    <small class=""text-muted"">
        ");
                    Write(surgery.PatientCode);
                    WriteLiteral(@"
    </small>

</td>


                                <!-- Admission -->

                                <td>

");
                    if (!string.IsNullOrWhiteSpace(surgery.AdmissionNo))
                    {
                        WriteLiteral("        <span>\r\n            ");
                        Write(surgery.AdmissionNo);
                        WriteLiteral("\r\n        </span>\r\n");
                    }
                    else
                    {
                        WriteLiteral(@"        <span class=""text-muted"">
            Outpatient
        </span>
");
                    }
                    WriteLiteral(@"
</td>


                                <!-- Surgeon -->

                             <td class=""wrap-text"">

    <strong>
        ");
                    Write(surgery.SurgeonName);
                    WriteLiteral(@"
    </strong>

</td>


                                <!-- Procedure -->

                               <td class=""wrap-text"">

    <strong>
        ");
                    Write(surgery.ProcedureName);
                    WriteLiteral("\r\n    </strong>\r\n\r\n");
                    if (!string.IsNullOrWhiteSpace(surgery.Diagnosis))
                    {
                        WriteLiteral("        <br />\r\n");
                        WriteLiteral("        <small class=\"text-muted\">\r\n            ");
                        Write(surgery.Diagnosis);
                        WriteLiteral("\r\n        </small>\r\n");
                    }
                    WriteLiteral(@"
</td>


                                <!-- OT -->

                               <td>

");
                    if (!string.IsNullOrWhiteSpace(surgery.OperationTheatre))
                    {
                        WriteLiteral("        <span>\r\n            ");
                        Write(surgery.OperationTheatre);
                        WriteLiteral("\r\n        </span>\r\n");
                    }
                    else
                    {
                        WriteLiteral(@"        <span class=""text-muted"">
            —
        </span>
");
                    }
                    WriteLiteral(@"
</td>


                                <!-- STATUS -->

                                <td>

");
                    var badgeClass = surgery.Status switch
                    {
                        "Scheduled" => "bg-primary",
                        "In Progress" => "bg-warning text-dark",
                        "Completed" => "bg-success",
                        "Cancelled" => "bg-danger",
                        _ => "bg-secondary"
                    };

                    WriteLiteral("\r\n                                   <span class=\"badge ");
                    Write(badgeClass);
                    WriteLiteral("\">\r\n    ");
                    Write(surgery.Status);
                    WriteLiteral(@"
</span>

                                </td>


                                <!-- ACTION -->

                            <td class=""text-center"">

    <a class=""btn btn-sm btn-outline-primary"" title=""Edit Surgery"" href=""");
                    Write(Url.Page("./Edit", new { id = surgery.SurgeryId }));
                    WriteLiteral(@""">

        <i class=""bi bi-pencil-square""></i>

    </a>

</td>

                            </tr>
");
                }
            }
            else
            {
                WriteLiteral(@"                        <!-- ================================================= -->
                        <!-- EMPTY STATE -->
                        <!-- ================================================= -->
");
                WriteLiteral(@"                       <tr>
    <td colspan=""9""
        class=""text-center py-4 text-muted"">

        <i class=""bi bi-heart-pulse display-6 d-block mb-2""></i>

        <div class=""fw-semibold mb-1"">
            No surgeries found.
        </div>

        <small>
            Try changing your search or date filters.
        </small>

    </td>
</tr>
");
            }

            WriteLiteral(@"
                </tbody>

            </table>

        </div>


        <!-- ========================================================= -->
        <!-- PAGINATION -->
        <!-- ========================================================= -->

");

            if (Model.TotalRecords > 0)
            {
                WriteLiteral(@"     <div class=""d-flex justify-content-between align-items-center mt-3"">

                <div class=""d-flex justify-content-between align-items-center flex-wrap gap-3"">

                    <!-- Record information -->

                    <div class=""text-muted small"">

                        Showing

                        <strong>
                            ");
                Write((Model.PageNumber - 1) * Model.PageSize + 1);
                WriteLiteral(@"
                        </strong>

                        to

                        <strong>
                            ");
                Write(Math.Min(Model.PageNumber * Model.PageSize, Model.TotalRecords));
                WriteLiteral(@"
                        </strong>

                        of

                        <strong>
                            ");
                Write(Model.TotalRecords);
                WriteLiteral(@"
                        </strong>

                        surgeries

                    </div>


                    <!-- Page navigation -->

");

                if (Model.TotalPages > 1)
                {
                    WriteLiteral(@"                        <nav aria-label=""Surgery pagination"">

                            <ul class=""pagination mb-0"">

                                <!-- Previous -->

                                <li class=""page-item ");
                    Write(Model.PageNumber == 1 ? "disabled" : "");
                    WriteLiteral("\">\r\n\r\n");

                    if (Model.PageNumber > 1)
                    {
                        WriteLiteral("                                        <a class=\"page-link\" href=\"");
                        Write(IndexPageLink(Model.PageNumber - 1));
                        WriteLiteral(@""">

                                            <i class=""bi bi-chevron-left""></i>

                                        </a>
");
                    }
                    else
                    {
                        WriteLiteral(@"                                        <span class=""page-link"">
                                            <i class=""bi bi-chevron-left""></i>
                                        </span>
");
                    }

                    WriteLiteral(@"
                                </li>


                                <!-- Page Numbers -->

");

                    for (int i = startPage; i <= endPage; i++)
                    {
                        WriteLiteral("                                    <li class=\"page-item ");
                        Write(i == Model.PageNumber ? "active" : "");
                        WriteLiteral("\">\r\n\r\n                                        <a class=\"page-link\" href=\"");
                        Write(IndexPageLink(i));
                        WriteLiteral("\">\r\n\r\n                                            ");
                        Write(i);
                        WriteLiteral(@"

                                        </a>

                                    </li>
");
                    }

                    WriteLiteral(@"

                                <!-- Next -->

                                <li class=""page-item ");
                    Write(Model.PageNumber == Model.TotalPages ? "disabled" : "");
                    WriteLiteral("\">\r\n\r\n");

                    if (Model.PageNumber < Model.TotalPages)
                    {
                        WriteLiteral("                                        <a class=\"page-link\" href=\"");
                        Write(IndexPageLink(Model.PageNumber + 1));
                        WriteLiteral(@""">

                                            <i class=""bi bi-chevron-right""></i>

                                        </a>
");
                    }
                    else
                    {
                        WriteLiteral(@"                                        <span class=""page-link"">
                                            <i class=""bi bi-chevron-right""></i>
                                        </span>
");
                    }

                    WriteLiteral(@"
                                </li>

                            </ul>

                        </nav>
");
                }

                WriteLiteral(@"
                </div>

            </div>
");
            }

            WriteLiteral(@"
    </div>

</div>


<!-- ============================================================= -->
<!-- PAGE STYLES -->
<!-- ============================================================= -->

<style>

    .surgery-table td,
    .surgery-table th {
        vertical-align: middle;
    }

    .surgery-table th {
        white-space: nowrap;
    }

    .wrap-text {
        white-space: normal !important;
        word-break: break-word;
        overflow-wrap: anywhere;
    }

    .surgery-table .badge {
        font-size: 12px;
        font-weight: 600;
        border-radius: 6px;
        padding: 5px 8px;
    }

</style>");

            return Task.CompletedTask;
        }

        private void WriteOptionalAttribute(string name, string value)
        {
            if (value == null)
            {
                return;
            }

            WriteLiteral("\r\n                   " + name + "=\"");
            Write(value);
            WriteLiteral("\"");
        }

        private void WriteStatusOption(string status)
        {
            WriteLiteral("<option value=\"");
            Write(status);
            WriteLiteral("\"");
            if (Model.Status == status)
            {
                WriteLiteral(" selected=\"selected\"");
            }
            WriteLiteral(">\r\n                    ");
            Write(status);
            WriteLiteral("\r\n                </option>");
        }

        private string IndexPageLink(int pageNumber)
        {
            return Url.Page("./Index", new
            {
                Search = Model.Search,
                FromDate = Model.FromDate?.ToString("yyyy-MM-dd"),
                ToDate = Model.ToDate?.ToString("yyyy-MM-dd"),
                Status = Model.Status,
                PageNumber = pageNumber
            });
        }
    }
}
#pragma warning restore 1591
