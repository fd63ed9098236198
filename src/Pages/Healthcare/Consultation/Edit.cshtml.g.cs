#pragma warning disable 1591

namespace TalriVan.Pages.Healthcare.Consultation
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.ModelBinding;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using System.Net.Http;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using System.Security.Claims;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using TalriVan.Data;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using TalriVan.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using TalriVan.Models.Enums;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using TalriVan.Services;

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 10 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using TalriVan.Models.Consultation;

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using Microsoft.EntityFrameworkCore;

#line default
#line hidden
#nullable disable
#nullable restore
#line 12 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using TalriVan.Middleware;

#line default
#line hidden
#nullable disable
#nullable restore
#line 13 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using Dapper;

#line default
#line hidden
#nullable disable
#nullable restore
#line 14 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using TalriVan.Models.ViewModels.Healthcare;

#line default
#line hidden
#nullable disable
#nullable restore
#line 15 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 16 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using Microsoft.Data.SqlClient;

#line default
#line hidden
#nullable disable
#nullable restore
#line 17 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using System.Text.Json;

#line default
#line hidden
#nullable disable
#nullable restore
#line 18 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 19 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using static TalriVan.Pages.Healthcare.HealthcareLookups;

#line default
#line hidden
#nullable disable
#nullable restore
#line 20 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using TalriVan.Models.ViewModels;

#line default
#line hidden
#nullable disable
#nullable restore
#line 21 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using TalriVan.Models.ViewModels.Employees;

#line default
#line hidden
#nullable disable
#nullable restore
#line 22 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using TalriVan.Models.ViewModels.Accounts;

#line default
#line hidden
#nullable disable
#nullable restore
#line 23 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using ClosedXML.Excel;

#line default
#line hidden
#nullable disable
#nullable restore
#line 24 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using TalriVan.Helpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line 25 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using QuestPDF.Fluent;

#line default
#line hidden
#nullable disable
#nullable restore
#line 26 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using QuestPDF.Helpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line 27 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using QuestPDF.Infrastructure;

#line default
#line hidden
#nullable disable
#nullable restore
#line 28 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using Microsoft.AspNetCore.Authentication;

#line default
#line hidden
#nullable disable
#nullable restore
#line 29 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using Microsoft.AspNetCore.Http.Extensions;

#line default
#line hidden
#nullable disable
#nullable restore
#line 30 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.Rendering;

#line default
#line hidden
#nullable disable
#nullable restore
#line 31 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using Microsoft.AspNetCore.Http;

#line default
#line hidden
#nullable disable
#nullable restore
#line 32 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using System.ComponentModel.DataAnnotations;

#line default
#line hidden
#nullable disable
#nullable restore
#line 33 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 34 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using System.Collections.Generic;

#line default
#line hidden
#nullable disable
#nullable restore
#line 35 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using System.Threading.Tasks;

#line default
#line hidden
#nullable disable
#nullable restore
#line 36 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.RazorPages;

#line default
#line hidden
#nullable disable
#nullable restore
#line 1 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using TalriVan.Services.Healthcare;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using TalriVan.Models.ViewModels.Healthcare;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using TalriVan.Models.ViewModels;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using TalriVan.Models.Consultation;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using TalriVan.Models.ViewModels.CRM;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using TalriVan.Services.Shared;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using TalriVan.Services.CRM;

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using static TalriVan.Pages.Healthcare.HealthcareLookups;

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using Microsoft.AspNetCore.Mvc.Rendering;

#line default
#line hidden
#nullable disable
#nullable restore
#line 10 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using TalriVan.Models.Healthcare;

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using TalriVan.Models.Enums;

#line default
#line hidden
#nullable disable
#nullable restore
#line 12 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using TalriVan.Helpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line 13 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using Microsoft.EntityFrameworkCore;

#line default
#line hidden
#nullable disable
#nullable restore
#line 14 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using Dapper;

#line default
#line hidden
#nullable disable
#nullable restore
#line 15 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using ClosedXML.Excel;

#line default
#line hidden
#nullable disable
#nullable restore
#line 16 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using TalriVan.Services;

#line default
#line hidden
#nullable disable
#nullable restore
#line 17 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using System.Text.Json;

#line default
#line hidden
#nullable disable
#nullable restore
#line 18 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using Microsoft.AspNetCore.Authorization;

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
using TalriVan.Models;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Healthcare/Consultation/Edit.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed partial class Pages_Healthcare_Consultation_Edit : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        #line hidden

        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 1 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
  
    ViewData["Title"] = "Edit Consultation";

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n");
DefineSection("Select2CSS", async() => {
                WriteLiteral("\r\n    <link href=\"https://cdnjs.cloudflare.com/ajax/libs/select2/4.1.0-rc.0/css/select2.min.css\" rel=\"stylesheet\" />\r\n");
            }
            );
            DefineSection("Select2JS", async() => {
                WriteLiteral(@"
    <script src=""https://cdnjs.cloudflare.com/ajax/libs/select2/4.1.0-rc.0/js/select2.min.js""></script>
    <script>
        $(document).ready(function () {
            $('#consultingDoctorSelect').select2({
                placeholder: '-- Select Doctor --',
                allowClear: true,
                width: '100%',
                dropdownParent: $('#consultingDoctorSelect').parent() // ensures modal compatibility
            });
        });
    </script>
");
            }
            );
            WriteLiteral(@"
<body class=""sb-nav-fixed"">
    <main>
        <div class=""container-fluid px-4 py-3"">
            <!-- Header -->
            <div class=""mb-4"">
                <h1 class=""h3"">Edit Consultation</h1>
                <p class=""text-muted mb-0"">Update consultation details</p>
            </div>

            <!-- Edit Form Card -->
            <div class=""card shadow-sm"">
                <div class=""card-header bg-primary text-white"">
                    <h5 class=""mb-0"">
                        <i class=""fas fa-edit me-2""></i>Edit Consultation Details
                    </h5>
                </div>
                <div class=""card-body"">
");
#nullable restore
#line 42 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
                      
                        var editT = TenantHelper.GetTenantName(User);
                    

#line default
#line hidden
#nullable disable

            WriteLiteral(@"                    <form id=""consultationEditForm"" method=""post"" enctype=""multipart/form-data"">
                        <input type=""hidden"" asp-for=""Input.Id"" />
                        <input type=""hidden"" asp-for=""Input.TenantId"" />
                        <input type=""hidden"" asp-for=""Input.CreatedAt"" />

                        <div class=""row g-4"">
                            <!-- Doctor -->
                            <div class=""col-md-4"">
                                <label class=""form-label fw-semibold"">Doctor<span class=""text-danger"">*</span></label>
                                <select id=""consultingDoctorSelect"" asp-for=""Input.ConsultingDoctorId"" class=""form-select"">
                                    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "bc087634ec7ba5d124bb1bf9b4510a4efa984e9b5cb974fbfb8d549fe97cb8b130838", async() => {
                WriteLiteral("-- Select Doctor --");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_7.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_7);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n                                    ");
#nullable restore
#line 54 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
                               Write(await Component.InvokeAsync("DoctorList", new { tenant = editT, selectedCode = Model.Input.ConsultingDoctorId }));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
                                </select>
                                <span class=""text-danger small"" asp-validation-for=""Input.ConsultingDoctorId"" role=""alert""></span>
                            </div>

                            <!-- Patient (Read-Only) -->
                            <div class=""col-md-4"">
                                <label class=""form-label fw-semibold"">Patient</label>
                                <input type=""text"" class=""form-control"" value=""@Model.Input.MRNumber - @Model.Input.PatientName"" disabled />
                            </div>

                            <!-- Status -->
                            <div class=""col-md-4"">
                                <label class=""form-label fw-semibold"">Status</label>
                                <select asp-for=""Input.Status"" class=""form-select"">
                                    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "bc087634ec7ba5d124bb1bf9b4510a4efa984e9b5cb974fbfb8d549fe97cb8b138296", async() => {
                WriteLiteral("Scheduled");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_10.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_10);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n                                    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "bc087634ec7ba5d124bb1bf9b4510a4efa984e9b5cb974fbfb8d549fe97cb8b139633", async() => {
                WriteLiteral("In Progress");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_11.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_11);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n                                    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "bc087634ec7ba5d124bb1bf9b4510a4efa984e9b5cb974fbfb8d549fe97cb8b140972", async() => {
                WriteLiteral("Completed");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_12.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_12);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n                                    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "bc087634ec7ba5d124bb1bf9b4510a4efa984e9b5cb974fbfb8d549fe97cb8b142309", async() => {
                WriteLiteral("Cancelled");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_13.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_13);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n                                </select>\r\n                                <span class=\"text-danger small\" asp-validation-for=\"Input.Status\" role=\"alert\"></span>\r\n                            </div>\r\n\r\n                            <!-- Date -->\r\n                            <div class=\"col-md-4\">\r\n                                <label class=\"form-label fw-semibold\">\r\n                                    Consultation Date\r\n                                    <span class=\"text-danger\">*</span>\r\n                                </label>\r\n                                <input asp-for=\"Input.ConsultingDate\" type=\"date\" class=\"form-control\" />\r\n                                <span class=\"text-danger small\" asp-validation-for=\"Input.ConsultingDate\" role=\"alert\"></span>\r\n                            </div>\r\n\r\n                            <!-- Time -->\r\n                            <div class=\"col-md-4\">\r\n                                <label class=\"form-label fw-semibold\">\r\n                                    Consultation Time\r\n                                    <span class=\"text-danger\">*</span>\r\n ");
            WriteLiteral(@"                               </label>
                                <input asp-for=""Input.ConsultingTime"" type=""time"" class=""form-control"" />
                                <span class=""text-danger small"" asp-validation-for=""Input.ConsultingTime"" role=""alert""></span>
                            </div>

                            <!-- Chief Complaint -->
                            <div class=""col-md-6"">
                                <label class=""form-label fw-semibold"">
                                    Chief Complaint
                                    <span class=""text-danger"">*</span>
                                </label>

                                ");
#nullable restore
#line 102 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
                           Write(await Component.InvokeAsync("ClinicalTemplateModalTrigger", new { category = HandlingHelper.ChiefComplaint }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n                                <textarea asp-for=\"Input.ChiefComplaint\" class=\"form-control\" rows=\"4\"></textarea>\r\n                                <span class=\"text-danger small\" asp-validation-for=\"Input.ChiefComplaint\" role=\"alert\"></span>\r\n                            </div>\r\n\r\n                            <!-- Symptoms -->\r\n                            <div class=\"col-md-6\">\r\n                                ");
            WriteLiteral("\r\n\r\n                                <label class=\"form-label fw-semibold\">\r\n\r\n                                    Symptoms\r\n\r\n                                </label>\r\n                                ");
#nullable restore
#line 119 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
                           Write(await Component.InvokeAsync("ClinicalTemplateModalTrigger", new { category = HandlingHelper.Symptoms }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n                                <textarea asp-for=\"Input.Symptoms\" class=\"form-control\" rows=\"4\"></textarea>\r\n                                <span class=\"text-danger small\" asp-validation-for=\"Input.Symptoms\" role=\"alert\"></span>\r\n                            </div>\r\n\r\n                            <!-- Examination -->\r\n                            <div class=\"col-md-6\">\r\n                                ");
            WriteLiteral("\r\n\r\n                                <label class=\"form-label fw-semibold\">\r\n\r\n                                    Examination\r\n\r\n                                </label>\r\n                                ");
#nullable restore
#line 135 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
                           Write(await Component.InvokeAsync("ClinicalTemplateModalTrigger", new { category = HandlingHelper.Examination }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n                                <textarea asp-for=\"Input.Examination\" class=\"form-control\" rows=\"4\"></textarea>\r\n                                <span class=\"text-danger small\" asp-validation-for=\"Input.Examination\" role=\"alert\"></span>\r\n                            </div>\r\n\r\n                            <!-- Diagnosis -->\r\n                            <div class=\"col-md-6\">\r\n                                ");
            WriteLiteral("\r\n\r\n                                <label class=\"form-label fw-semibold\">\r\n\r\n                                    Diagnosis\r\n\r\n                                </label>\r\n                                ");
#nullable restore
#line 151 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
                           Write(await Component.InvokeAsync("ClinicalTemplateModalTrigger", new { category = HandlingHelper.Diagnosis }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n                                <textarea asp-for=\"Input.Diagnosis\" class=\"form-control\" rows=\"4\"></textarea>\r\n                                <span class=\"text-danger small\" asp-validation-for=\"Input.Diagnosis\" role=\"alert\"></span>\r\n                            </div>\r\n\r\n                            <!-- Treatment Plan -->\r\n                            <div class=\"col-md-6\">\r\n                                ");
            WriteLiteral("\r\n\r\n                                <label class=\"form-label fw-semibold\">\r\n\r\n                                    Treatment Plan\r\n\r\n                                </label>\r\n                                ");
#nullable restore
#line 167 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
                           Write(await Component.InvokeAsync("ClinicalTemplateModalTrigger", new { category = HandlingHelper.TreatmentPlan }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n                                <textarea asp-for=\"Input.TreatmentPlan\" class=\"form-control\" rows=\"4\"></textarea>\r\n                                <span class=\"text-danger small\" asp-validation-for=\"Input.TreatmentPlan\" role=\"alert\"></span>\r\n                            </div>\r\n\r\n                            <!-- Advice -->\r\n                            <div class=\"col-md-6\">\r\n                                ");
            WriteLiteral("\r\n\r\n                                <label class=\"form-label fw-semibold\">\r\n\r\n                                    Advice\r\n\r\n                                </label>\r\n                                ");
#nullable restore
#line 183 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
                           Write(await Component.InvokeAsync("ClinicalTemplateModalTrigger", new { category = HandlingHelper.Advice }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n                                <textarea asp-for=\"Input.Advice\" class=\"form-control\" rows=\"4\"></textarea>\r\n                                <span class=\"text-danger small\" asp-validation-for=\"Input.Advice\" role=\"alert\"></span>\r\n                            </div>\r\n\r\n                            <!-- Notes -->\r\n                            <div class=\"col-md-6\">\r\n                                ");
            WriteLiteral("\r\n\r\n                                <label class=\"form-label fw-semibold\">\r\n\r\n                                    Notes\r\n\r\n                                </label>\r\n                                ");
#nullable restore
#line 199 "D:\Projects\Talrivan_Healthcare\TalriVan\TalriVan\Pages\Healthcare\Consultation\Edit.cshtml"
                           Write(await Component.InvokeAsync("ClinicalTemplateModalTrigger", new { category = HandlingHelper.Notes }));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

                                <textarea asp-for=""Input.Notes"" class=""form-control"" rows=""4""></textarea>
                                <span class=""text-danger small"" asp-validation-for=""Input.Notes"" role=""alert""></span>
                            </div>

                            <!-- Hidden PatientId -->
                            <input type=""hidden"" asp-for=""Input.PatientId"" />
                        </div>

                        <!-- Form Actions -->
                        <div class=""mt-4 d-flex gap-2 flex-wrap"">
                            <a id=""back-editconsultation"" class=""btn btn-outline-secondary"" asp-page=""Index"">
                                <i class=""fas fa-arrow-left me-2""></i>Back to List
                            </a>
                            <a id=""view-editconsultation"" class=""btn btn-success"" asp-page=""Details"" asp-route-id=""@Model.Input.Id"">
                                <i class=""fas fa-eye me-2""></i>View Details
                            </a>
                            <button id=""clear-editconsultation"" type=""reset"" class=""btn btn-secondary"">
                                <i class=""fas fa");
            WriteLiteral("-eraser me-2\"></i>Clear Changes\r\n                            </button>\r\n                            <button id=\"save-editconsultation\" type=\"submit\" class=\"btn btn-primary\">\r\n                                <i class=\"fas fa-save me-2\"></i>Save Changes\r\n                            </button>\r\n                        </div>\r\n                    </form>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </main>\r\n");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("div", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "bc087634ec7ba5d124bb1bf9b4510a4efa984e9b55280", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_1.Value;
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = (object)(new SuccessErrorModel
{
    SuccessMessage = Model.SuccessMessage,
    ErrorMessage = Model.ErrorMessage
});
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<EditModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
