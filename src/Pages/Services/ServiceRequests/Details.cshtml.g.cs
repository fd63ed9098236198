using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor.Internal;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.TagHelpers;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.Hosting;
using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace TalriVan.Pages.Services.ServiceRequests
{
    /// <summary>
    /// The route only matches an integer id, so a non-numeric id never reaches this page and ends
    /// as a 404.
    /// </summary>
    [RazorCompiledItemMetadata("RouteTemplate", "{id:int}")]
    [RazorCompiledItemMetadata("Identifier", "/Pages/Services/ServiceRequests/Details.cshtml")]
    internal sealed class Pages_Services_ServiceRequests_Details : Page
    {
        /// <summary>
        /// These attributes are shared by every render of the page, so they must stay unchanged
        /// after creation.
        /// </summary>
        private static readonly TagHelperAttribute IndexPageAttribute = new TagHelperAttribute("asp-page", "Index", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute BackButtonClass = new TagHelperAttribute("class", new HtmlString("btn btn-outline-secondary"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute BackButtonTitle = new TagHelperAttribute("title", new HtmlString("Back"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute HiddenType = new TagHelperAttribute("type", "hidden", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute AlertClass = new TagHelperAttribute("class", new HtmlString("alert alert-danger"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute AlertRole = new TagHelperAttribute("role", new HtmlString("alert"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute EmptyValue = new TagHelperAttribute("value", "", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute FormSelectClass = new TagHelperAttribute("class", new HtmlString("form-select"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute TextDangerClass = new TagHelperAttribute("class", new HtmlString("text-danger"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute DateTimeLocalType = new TagHelperAttribute("type", "datetime-local", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute FormControlClass = new TagHelperAttribute("class", new HtmlString("form-control"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute UrgentValue = new TagHelperAttribute("value", "URGENT", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute HighValue = new TagHelperAttribute("value", "HIGH", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute MediumValue = new TagHelperAttribute("value", "MEDIUM", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute LowValue = new TagHelperAttribute("value", "LOW", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute NewValue = new TagHelperAttribute("value", "NEW", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute ConvertedValue = new TagHelperAttribute("value", "CONVERTED", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute CancelledValue = new TagHelperAttribute("value", "CANCELLED", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute DescriptionClass = new TagHelperAttribute("class", new HtmlString("form-control description-box"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute DescriptionRows = new TagHelperAttribute("rows", new HtmlString("6"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute DescriptionMaxLength = new TagHelperAttribute("maxlength", new HtmlString("500"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute DescriptionPlaceholder = new TagHelperAttribute("placeholder", new HtmlString("Enter problem / service description"), HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute PostMethod = new TagHelperAttribute("method", "post", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute ValidationScriptsPartialName = new TagHelperAttribute("name", "_ValidationScriptsPartial", HtmlAttributeValueStyle.DoubleQuotes);

        /// <summary>
        /// Holds the innermost open element. Nested tags overwrite it, and the scope manager
        /// restores the outer one when a tag ends.
        /// </summary>
        private TagHelperExecutionContext _tagHelperContext;
        private string _tagHelperValueBuffer;
        private TagHelperScopeManager _backingScopeManager;
        private readonly TagHelperRunner _tagHelperRunner = new TagHelperRunner();

        public Pages_Services_ServiceRequests_Details()
        {
        }

        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        [RazorInject]
        public IHtmlHelper<DetailsModel> Html { get; private set; }

        public ViewDataDictionary<DetailsModel> ViewData
        {
            get { return (ViewDataDictionary<DetailsModel>)PageContext?.ViewData; }
        }

        public DetailsModel Model
        {
            get { return ViewData.Model; }
        }

        /// <summary>
        /// Created on first use because it binds to this instance's writing-scope methods.
        /// </summary>
        private TagHelperScopeManager TagHelperScope
        {
            get
            {
                if (_backingScopeManager == null)
                {
                    _backingScopeManager = new TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return _backingScopeManager;
            }
        }

        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            // Checked once, ignoring case and allowing a null request. Every field and the Save
            // button below use this one flag.
            bool isLocked = string.Equals(Model.ServiceRequest?.Status, "COMPLETED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Model.ServiceRequest?.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase);
            WriteLiteral("\r\n<style>\r\n\r\n    .details-card {\r\n        background: white;\r\n        border-radius: 14px;\r\n        box-shadow: 0 4px 18px rgba(0,0,0,0.08);\r\n        overflow: hidden;\r\n    }\r\n\r\n    .details-header {\r\n        padding: 22px 28px;\r\n        border-bottom: 1px solid #e5e7eb;\r\n    }\r\n\r\n    .details-body {\r\n        padding: 28px;\r\n    }\r\n\r\n  .detail-label {\r\n    font-weight: 600;\r\n    color: #6b7280;\r\n    margin-bottom: 6px;\r\n}\r\n\r\n    .readonly-box {\r\n        background: #f8fafc;\r\n        border: 1px solid #e5e7eb;\r\n        border-radius: 6px;\r\n        padding: 10px 12px;\r\n        min-height: 42px;\r\n    }\r\n\r\n    .description-box {\r\n        min-height: 130px;\r\n        resize: vertical;\r\n    }\r\n\r\n  .request-code {\r\n    font-weight: 700;\r\n    color: #111827;\r\n}\r\n\r\n</style>\r\n\r\n\r\n<!-- =========================================================\r\n     PAGE HEADER\r\n     ========================================================= -->\r\n\r\n<div class=\"d-flex align-items-center gap-3 mb-4\">\r\n\r\n    ");

            BeginTag("a", TagMode.StartTagAndEndTag, "299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a713948", Literal("\r\n\r\n        <i class=\"bi bi-arrow-left\"></i>\r\n\r\n    "));
            var anchor = AddTagHelper<AnchorTagHelper>();
            anchor.Page = (string)IndexPageAttribute.Value;
            _tagHelperContext.AddTagHelperAttribute(IndexPageAttribute);
            _tagHelperContext.AddHtmlAttribute(BackButtonClass);
            _tagHelperContext.AddHtmlAttribute(BackButtonTitle);
            await EndTagAsync();

            WriteLiteral("\r\n\r\n    <div>\r\n\r\n        <h3 class=\"mb-0\">\r\n            Service Request Details\r\n        </h3>\r\n\r\n    </div>\r\n\r\n</div>\r\n\r\n\r\n");
            // Everything inside the form reads Model.ServiceRequest without null checks, so it
            // must stay inside this guard.
            if (Model.ServiceRequest != null)
            {
                WriteLiteral("    ");
                // The child content runs only when the form's tag helpers render it, not here.
                // isLocked is captured for that later call.
                BeginTag("form", TagMode.StartTagAndEndTag, "299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a715750", () => RenderFormContentAsync(isLocked));
                var form = AddTagHelper<FormTagHelper>();
                // Writes inputs that other tag helpers deferred to just before the closing form
                // tag. FormTagHelper also adds the antiforgery token for a post form.
                AddTagHelper<RenderAtEndOfFormTagHelper>();
                form.Method = (string)PostMethod.Value;
                _tagHelperContext.AddTagHelperAttribute(PostMethod);
                await EndTagAsync();
                WriteLiteral("\r\n");
            }
            WriteLiteral("\r\n\r\n");
            // Defined even when no request exists. The layout has to render a Scripts section, or
            // Razor throws for a defined but unrendered section.
            DefineSection("Scripts", RenderScriptsSectionAsync);
        }

        private async Task RenderFormContentAsync(bool isLocked)
        {
            WriteLiteral("\r\n\r\n        <!-- =================================================\r\n             HIDDEN VALUES\r\n             ================================================= -->\r\n\r\n        ");
            // The ids are carried back as hidden fields because nothing on the page lets the user
            // edit them.
            await RenderHiddenInputAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a716215", model => model.Input.ServiceRequestId);
            WriteLiteral("\r\n\r\n        ");
            await RenderHiddenInputAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a718025", model => model.Input.ServiceRequestCode);
            WriteLiteral("\r\n               ");
            await RenderHiddenInputAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a719840", model => model.Input.CustomerId);

            WriteLiteral("\r\n\r\n\r\n        <div class=\"details-card\">\r\n\r\n            <!-- =================================================\r\n                 HEADER\r\n                 ================================================= -->\r\n\r\n            <div class=\"details-header\">\r\n\r\n                <div class=\"d-flex justify-content-between align-items-center\">\r\n\r\n                    <div>\r\n\r\n                        <div class=\"request-code\">\r\n                            ");
            Write(Model.ServiceRequest.ServiceRequestCode);
            WriteLiteral("\r\n                        </div>\r\n\r\n                      \r\n                    </div>\r\n\r\n\r\n                    <!-- CURRENT STATUS -->\r\n\r\n");
            // The badge reads Input.Status, while the lock and the Status field read
            // ServiceRequest.Status. When the two differ, the badge shows the Input value.
            // COMPLETED has no branch here and falls to the grey badge with the raw text.
            if (string.Equals(Model.Input.Status, "NEW", StringComparison.OrdinalIgnoreCase))
            {
                WriteLiteral("                        <span class=\"badge bg-primary fs-6\">\r\n                            NEW\r\n                        </span>\r\n");
            }
            else if (string.Equals(Model.Input.Status, "CONVERTED", StringComparison.OrdinalIgnoreCase))
            {
                WriteLiteral("                        <span class=\"badge bg-success fs-6\">\r\n                            CONVERTED\r\n                        </span>\r\n");
            }
            else if (string.Equals(Model.Input.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase))
            {
                WriteLiteral("                        <span class=\"badge bg-danger fs-6\">\r\n                            CANCELLED\r\n                        </span>\r\n");
            }
            else
            {
                WriteLiteral("                        <span class=\"badge bg-secondary fs-6\">\r\n                            ");
                Write(Model.Input.Status);
                WriteLiteral("\r\n                        </span>\r\n");
            }
            WriteLiteral("\r\n                </div>\r\n\r\n            </div>\r\n\r\n\r\n            <!-- =================================================\r\n                 BODY\r\n                 ================================================= -->\r\n\r\n            <div class=\"details-body\">\r\n\r\n                ");

            BeginTag("div", TagMode.StartTagAndEndTag, "299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a725468", Literal("\r\n                "));
            var summary = AddTagHelper<ValidationSummaryTagHelper>();
            summary.ValidationSummary = ValidationSummary.ModelOnly;
            _tagHelperContext.AddTagHelperAttribute("asp-validation-summary", summary.ValidationSummary, HtmlAttributeValueStyle.DoubleQuotes);
            _tagHelperContext.AddHtmlAttribute(AlertClass);
            _tagHelperContext.AddHtmlAttribute(AlertRole);
            await EndTagAsync();

            WriteLiteral("\r\n\r\n\r\n                <div class=\"row g-4\">\r\n\r\n                    <!-- =================================================\r\n                         CUSTOMER\r\n                         ================================================= -->\r\n\r\n              <div class=\"col-md-4\">\r\n\r\n    <label class=\"detail-label\">\r\n        Customer <span class=\"text-danger\">*</span>\r\n    </label>\r\n\r\n    <div class=\"readonly-box\">\r\n        ");
            Write(Model.ServiceRequest.CustomerName);
            WriteLiteral("\r\n        (");
            Write(Model.ServiceRequest.CustomerCode);
            WriteLiteral(")\r\n    </div>\r\n\r\n</div>\r\n\r\n\r\n                    <!-- =================================================\r\n                         SERVICE / ITEM\r\n                         ================================================= -->\r\n\r\n                  <div class=\"col-md-4\">\r\n\r\n    <label class=\"detail-label\">\r\n        Service / Item\r\n    </label>\r\n\r\n");
            if (isLocked)
            {
                WriteLiteral("    <div class=\"readonly-box\">\r\n        ");
                // A blank ItemName shows "-". string.Concat turns a null SKU into empty text, so
                // "Pump" with SKU "P-1" shows "Pump (P-1)", and with no SKU it shows "Pump ()".
                Write(string.IsNullOrWhiteSpace(Model.ServiceRequest.ItemName) ? "-" : string.Concat(Model.ServiceRequest.ItemName, " (", Model.ServiceRequest.SKU, ")"));
                WriteLiteral("\r\n    </div>\r\n");
                WriteLiteral("    ");
                // The visible box has no name, so this hidden field is what posts the value while
                // the request is locked. The same holds for the other locked fields.
                await RenderHiddenInputAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a729460", model => model.Input.ItemId);
                WriteLiteral("\r\n");
            }
            else
            {
                WriteLiteral("    ");
                BeginTag("select", TagMode.StartTagAndEndTag, "299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a731484", RenderItemOptionsAsync);
                var itemSelect = AddTagHelper<SelectTagHelper>();
                itemSelect.For = ModelExpressionProvider.CreateModelExpression(ViewData, model => model.Input.ItemId);
                _tagHelperContext.AddTagHelperAttribute("asp-for", itemSelect.For, HtmlAttributeValueStyle.DoubleQuotes);
                // SelectTagHelper appends these options after the child content, so the
                // empty-value placeholder always comes first.
                itemSelect.Items = Model.ServiceItems;
                _tagHelperContext.AddTagHelperAttribute("asp-items", itemSelect.Items, HtmlAttributeValueStyle.DoubleQuotes);
                _tagHelperContext.AddHtmlAttribute(FormSelectClass);
                await EndTagAsync();
                WriteLiteral("\r\n");
            }
            WriteLiteral("\r\n                        ");
            await RenderValidationMessageAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a735358", model => model.Input.ItemId, "\r\n                        ");

            WriteLiteral("\r\n\r\n                      \r\n                    </div>\r\n\r\n                                       \r\n\r\n\r\n                    <!-- =================================================\r\n                         REQUEST DATE\r\n                         ================================================= -->\r\n\r\n                    <div class=\"col-md-4\">\r\n\r\n                        <label class=\"detail-label\">\r\n                            Request Date <span class=\"text-danger\">*</span>\r\n                        </label>\r\n\r\n");
            if (isLocked)
            {
                // The value is shown as held in Input, with no time zone conversion, unlike the
                // created and updated times. "hh ... tt" is a 12-hour clock, so 14:05 shows as
                // "02:05 PM". The designator comes from the current culture.
                WriteReadonlyInput(Model.Input.RequestDate.ToString("dd/MM/yyyy hh:mm tt"), 6648, 6724, 6668, 56);
                WriteLiteral("    ");
                await RenderHiddenInputAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a738538", model => model.Input.RequestDate);
                WriteLiteral("\r\n");
            }
            else
            {
                WriteLiteral("    ");
                BeginTag("input", TagMode.SelfClosing, "299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a740567", NoContent);
                var dateInput = AddTagHelper<InputTagHelper>();
                dateInput.For = ModelExpressionProvider.CreateModelExpression(ViewData, model => model.Input.RequestDate);
                _tagHelperContext.AddTagHelperAttribute("asp-for", dateInput.For, HtmlAttributeValueStyle.DoubleQuotes);
                dateInput.InputTypeName = (string)DateTimeLocalType.Value;
                _tagHelperContext.AddTagHelperAttribute(DateTimeLocalType);
                _tagHelperContext.AddHtmlAttribute(FormControlClass);
                await EndTagAsync();
                WriteLiteral("\r\n");
            }
            WriteLiteral("\r\n                        ");
            await RenderValidationMessageAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a742699", model => model.Input.RequestDate, "\r\n                        ");

            WriteLiteral("\r\n\r\n                    </div>\r\n\r\n\r\n                    <!-- =================================================\r\n                         PRIORITY\r\n                         ================================================= -->\r\n\r\n                    <div class=\"col-md-4\">\r\n\r\n                        <label class=\"detail-label\">\r\n                            Priority\r\n                        </label>\r\n\r\n");
            if (isLocked)
            {
                WriteReadonlyInput(Model.Input.Priority, 7603, 7644, 7623, 21);
                WriteLiteral("    ");
                await RenderHiddenInputAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a745737", model => model.Input.Priority);
                WriteLiteral("\r\n");
            }
            else
            {
                WriteLiteral("    ");
                await RenderSelectAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a747763", model => model.Input.Priority, RenderPriorityOptionsAsync);
                WriteLiteral("\r\n");
            }
            WriteLiteral("\r\n                        ");
            await RenderValidationMessageAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a755149", model => model.Input.Priority, "\r\n                        ");

            WriteLiteral("\r\n\r\n                    </div>\r\n\r\n                    <!-- =================================================\r\n     TECHNICIAN\r\n     ================================================= -->\r\n\r\n<div class=\"col-md-4\">\r\n\r\n    <label class=\"detail-label\">\r\n        Technician\r\n    </label>\r\n\r\n");
            if (isLocked)
            {
                // A technician is found by comparing each option's Value text with the id's
                // ToString(). If nothing matches, the name is null and the box shows no name.
                // Model.Technicians must not be null here.
                string technicianName = Model.Input.TechnicianId.HasValue
                    ? Model.Technicians.FirstOrDefault(x => x.Value == Model.Input.TechnicianId.Value.ToString())?.Text
                    : "-- Unassigned --";
                WriteReadonlyInput(technicianName, 8644, 8898, 8664, 234);
                WriteLiteral("    ");
                await RenderHiddenInputAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a758277", model => model.Input.TechnicianId);
                WriteLiteral("\r\n");
            }
            else
            {
                WriteLiteral("    ");
                await RenderSelectAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a763340", model => model.Input.TechnicianId, RenderTechnicianOptionsAsync);
                WriteLiteral("\r\n");
            }
            WriteLiteral("\r\n    ");
            await RenderValidationMessageAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a769498", model => model.Input.TechnicianId, "\r\n    ");

            WriteLiteral("\r\n\r\n</div>\r\n\r\n\r\n                    <!-- =================================================\r\n                         STATUS\r\n                         ================================================= -->\r\n\r\n                    <div class=\"col-md-4\">\r\n\r\n                        <label class=\"detail-label\">\r\n                            Status\r\n                        </label>\r\n\r\n");
            // This match is exact and case-sensitive. Any status other than these three renders
            // the editable select. CONVERTED fixes the status while the other fields stay
            // editable, because isLocked is false for it.
            if (Model.ServiceRequest.Status == "CANCELLED")
            {
                await RenderLockedStatusAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a771943", "Cancelled");
            }
            else if (Model.ServiceRequest.Status == "COMPLETED")
            {
                await RenderLockedStatusAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a774175", "Completed");
            }
            else if (Model.ServiceRequest.Status == "CONVERTED")
            {
                await RenderLockedStatusAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a776407", "Converted");
            }
            else
            {
                WriteLiteral("    ");
                // Only NEW, CONVERTED and CANCELLED are offered. Saving CANCELLED makes the whole
                // request read-only on its next display.
                await RenderSelectAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a778591", model => model.Input.Status, RenderStatusOptionsAsync);
                WriteLiteral("\r\n");
            }
            WriteLiteral("\r\n                        ");
            await RenderValidationMessageAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a784629", model => model.Input.Status, "\r\n                        ");

            WriteLiteral("\r\n\r\n                    </div>\r\n\r\n\r\n                    <!-- =================================================\r\n                         PROBLEM / SERVICE DESCRIPTION\r\n                         ================================================= -->\r\n\r\n                    <div class=\"col-12\">\r\n\r\n                        <label class=\"detail-label\">\r\n\r\n                            Problem / Service Description\r\n\r\n                            <span class=\"text-danger\">*</span>\r\n\r\n                        </label>\r\n\r\n                       ");
            BeginTag("textarea", TagMode.StartTagAndEndTag, "299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a786972", NoContent);
            var textArea = AddTagHelper<TextAreaTagHelper>();
            textArea.For = ModelExpressionProvider.CreateModelExpression(ViewData, model => model.Input.ProblemDescription);
            _tagHelperContext.AddTagHelperAttribute("asp-for", textArea.For, HtmlAttributeValueStyle.DoubleQuotes);
            _tagHelperContext.AddHtmlAttribute(DescriptionClass);
            _tagHelperContext.AddHtmlAttribute(DescriptionRows);
            _tagHelperContext.AddHtmlAttribute(DescriptionMaxLength);
            _tagHelperContext.AddHtmlAttribute(DescriptionPlaceholder);
            // The readonly attribute is a boolean: true writes it and false leaves it out. The
            // textarea keeps its name, so its text still posts when locked, because readonly
            // fields are submitted and disabled ones are not.
            BeginAddHtmlAttributeValues(_tagHelperContext, "readonly", 1, HtmlAttributeValueStyle.DoubleQuotes);
            AddHtmlAttributeValue("", 12253, isLocked, 12253, 9, false);
            EndAddHtmlAttributeValues(_tagHelperContext);
            await EndTagAsync();

            WriteLiteral("\r\n\r\n                        <div class=\"form-text\">\r\n                            Maximum 500 characters.\r\n                        </div>\r\n\r\n                        ");
            await RenderValidationMessageAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a789636", model => model.Input.ProblemDescription, "\r\n                        ");

            WriteLiteral("\r\n\r\n                    </div>\r\n\r\n\r\n                   \r\n\r\n                </div>\r\n\r\n\r\n                <!-- =================================================\r\n                     FOOTER\r\n                     ================================================= -->\r\n\r\n                <div class=\"border-top p-3 d-flex gap-2\">\r\n\r\n                   \r\n                    <!-- SAVE -->\r\n\r\n");
            // A locked request renders no submit button, but the form and its hidden fields are
            // still written.
            if (!isLocked)
            {
                WriteLiteral("    <button type=\"submit\"\r\n            class=\"btn btn-success\">\r\n\r\n        <i class=\"bi bi-check-lg\"></i>\r\n\r\n        Save\r\n\r\n    </button>\r\n");
            }
            WriteLiteral("\r\n                </div>\r\n\r\n                 <!-- =================================================\r\n     CREATED / UPDATED INFORMATION\r\n     ================================================= -->\r\n\r\n");

            // Without a session value the times show in UTC. FindSystemTimeZoneById throws for an
            // id the host does not know.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(HttpContext.Session.GetString("TimeZoneId") ?? "UTC");
            // The stored time is marked UTC before conversion, because ConvertTimeFromUtc throws
            // on a Local-kind value. For example, 10:00 UTC in a +05:30 zone shows "03:30:00 PM".
            var createdAt = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(Model.ServiceRequest.CreatedAt, DateTimeKind.Utc), timeZone);
            // Stays null when the request has never been updated, and then "on -" is shown.
            DateTime? updatedAt = null;
            if (Model.ServiceRequest.UpdatedAt.HasValue)
            {
                updatedAt = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(Model.ServiceRequest.UpdatedAt.Value, DateTimeKind.Utc), timeZone);
            }

            WriteLiteral("\r\n<div class=\"border-top mt-4 pt-3\">\r\n\r\n    <div class=\"text-muted\">\r\n\r\n        <div>\r\n            Created by:\r\n\r\n            <b>\r\n                ");
            // Blank or null names show "-".
            Write(string.IsNullOrWhiteSpace(Model.ServiceRequest.CreatedByName) ? "-" : Model.ServiceRequest.CreatedByName);
            WriteLiteral("\r\n            </b>\r\n\r\n            on\r\n\r\n            <b>\r\n                ");
            Write(createdAt.ToString("dd/MM/yyyy hh:mm:ss tt"));
            WriteLiteral("\r\n            </b>\r\n        </div>\r\n\r\n\r\n        <div>\r\n            Last updated by:\r\n\r\n            <b>\r\n                ");
            Write(string.IsNullOrWhiteSpace(Model.ServiceRequest.UpdatedByName) ? "-" : Model.ServiceRequest.UpdatedByName);
            WriteLiteral("\r\n            </b>\r\n\r\n");
            if (updatedAt.HasValue)
            {
                WriteLiteral("                <span>\r\n\r\n                    on\r\n\r\n                    <b>\r\n                        ");
                Write(updatedAt.Value.ToString("dd/MM/yyyy hh:mm:ss tt"));
                WriteLiteral("\r\n                    </b>\r\n\r\n                </span>\r\n");
            }
            else
            {
                WriteLiteral("                <span>\r\n                    on -\r\n                </span>\r\n");
            }
            WriteLiteral("\r\n        </div>\r\n\r\n    </div>\r\n\r\n</div>\r\n\r\n\r\n            </div>\r\n\r\n        </div>\r\n\r\n    ");
        }

        private async Task RenderItemOptionsAsync()
        {
            WriteLiteral("\r\n\r\n        ");
            await RenderOptionAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a731789", EmptyValue, "\r\n            -- Select Service / Item --\r\n        ");
            WriteLiteral("\r\n\r\n    ");
        }

        private async Task RenderPriorityOptionsAsync()
        {
            WriteLiteral("\r\n\r\n        ");
            await RenderOptionAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a748068", UrgentValue, "\r\n            Urgent\r\n        ");
            WriteLiteral("\r\n\r\n        ");
            await RenderOptionAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a749422", HighValue, "\r\n            High\r\n        ");
            WriteLiteral("\r\n\r\n        ");
            await RenderOptionAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a750774", MediumValue, "\r\n            Medium\r\n        ");
            WriteLiteral("\r\n\r\n        ");
            await RenderOptionAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a752128", LowValue, "\r\n            Low\r\n        ");
            WriteLiteral("\r\n\r\n    ");
        }

        private async Task RenderTechnicianOptionsAsync()
        {
            WriteLiteral("\r\n\r\n        ");
            await RenderOptionAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a763645", EmptyValue, "\r\n            -- Unassigned --\r\n        ");
            WriteLiteral("\r\n\r\n");
            // Each technician is an option tag helper, so the one matching Input.TechnicianId is
            // marked selected by the enclosing select.
            foreach (var technician in Model.Technicians)
            {
                WriteLiteral("            ");
                BeginTag("option", TagMode.StartTagAndEndTag, "299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a765292", () =>
                {
                    WriteLiteral("\r\n                ");
                    Write(technician.Text);
                    WriteLiteral("\r\n            ");
                    return Task.CompletedTask;
                });
                var option = AddTagHelper<OptionTagHelper>();
                // The value is buffered as text and then handed to the option tag helper, which
                // compares it with the select's current value.
                BeginWriteTagHelperAttribute();
                WriteLiteral(technician.Value);
                _tagHelperValueBuffer = EndWriteTagHelperAttribute();
                option.Value = _tagHelperValueBuffer;
                _tagHelperContext.AddTagHelperAttribute("value", option.Value, HtmlAttributeValueStyle.DoubleQuotes);
                await EndTagAsync();
                WriteLiteral("\r\n");
            }
            WriteLiteral("\r\n    ");
        }

        private async Task RenderStatusOptionsAsync()
        {
            WriteLiteral("\r\n\r\n        ");
            await RenderOptionAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a778896", NewValue, "\r\n            New\r\n        ");
            WriteLiteral("\r\n\r\n        ");
            await RenderOptionAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a780247", ConvertedValue, "\r\n            Converted\r\n        ");
            WriteLiteral("\r\n\r\n        ");
            await RenderOptionAsync("299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a781604", CancelledValue, "\r\n            Cancelled\r\n        ");
            WriteLiteral("\r\n\r\n    ");
        }

        private async Task RenderScriptsSectionAsync()
        {
            WriteLiteral("\r\n    ");
            // Loads the client-side validation scripts. The validation message spans and maxlength
            // above rely on them for checks before posting.
            BeginTag("partial", TagMode.SelfClosing, "299b96a6bf38828a887056eaddef58ea1572f400ec060ea7e274ae9085c6b1a798103", NoContent);
            var partial = AddTagHelper<PartialTagHelper>();
            partial.Name = (string)ValidationScriptsPartialName.Value;
            _tagHelperContext.AddTagHelperAttribute(ValidationScriptsPartialName);
            await EndTagAsync();
            WriteLiteral("\r\n");
        }

        /// <summary>
        /// The hidden field posts the stored status, and the text box only displays the label.
        /// </summary>
        private async Task RenderLockedStatusAsync(string uniqueId, string label)
        {
            WriteLiteral("    ");
            await RenderHiddenInputAsync(uniqueId, model => model.Input.Status);
            WriteLiteral("\r\n");
            // The label is written as raw markup without encoding. Each caller passes a fixed
            // word.
            WriteLiteral("    <input type=\"text\"\r\n           class=\"form-control\"\r\n           value=\"" + label + "\"\r\n           readonly />\r\n");
        }

        /// <summary>
        /// The box has no name attribute, so it is display only and never posts. A null value
        /// leaves out the value attribute entirely.
        /// </summary>
        private void WriteReadonlyInput(object value, int prefixOffset, int suffixOffset, int valueOffset, int valueLength)
        {
            WriteLiteral("    <input type=\"text\"\r\n           class=\"form-control\"");
            BeginWriteAttribute("value", "\r\n           value=\"", prefixOffset, "\"", suffixOffset, 1);
            WriteAttributeValue("", valueOffset, value, valueOffset, valueLength, false);
            EndWriteAttribute();
            WriteLiteral("\r\n           readonly />\r\n");
        }

        /// <summary>
        /// The expression supplies the field's name, id and current value, for example
        /// "Input.ItemId". That name is what binding reads back on post.
        /// </summary>
        private async Task RenderHiddenInputAsync<TValue>(string uniqueId, Expression<Func<DetailsModel, TValue>> expression)
        {
            BeginTag("input", TagMode.SelfClosing, uniqueId, NoContent);
            var input = AddTagHelper<InputTagHelper>();
            input.InputTypeName = (string)HiddenType.Value;
            _tagHelperContext.AddTagHelperAttribute(HiddenType);
            input.For = ModelExpressionProvider.CreateModelExpression(ViewData, expression);
            _tagHelperContext.AddTagHelperAttribute("asp-for", input.For, HtmlAttributeValueStyle.DoubleQuotes);
            await EndTagAsync();
        }

        /// <summary>
        /// The options delegate becomes the select's child content, so fixed options come before
        /// any asp-items options.
        /// </summary>
        private async Task RenderSelectAsync<TValue>(string uniqueId, Expression<Func<DetailsModel, TValue>> expression, Func<Task> options)
        {
            BeginTag("select", TagMode.StartTagAndEndTag, uniqueId, options);
            var select = AddTagHelper<SelectTagHelper>();
            select.For = ModelExpressionProvider.CreateModelExpression(ViewData, expression);
            _tagHelperContext.AddTagHelperAttribute("asp-for", select.For, HtmlAttributeValueStyle.DoubleQuotes);
            _tagHelperContext.AddHtmlAttribute(FormSelectClass);
            await EndTagAsync();
        }

        /// <summary>
        /// The content is only whitespace. It is replaced by the message when ModelState holds an
        /// error for the expression's key.
        /// </summary>
        private async Task RenderValidationMessageAsync<TValue>(string uniqueId, Expression<Func<DetailsModel, TValue>> expression, string content)
        {
            BeginTag("span", TagMode.StartTagAndEndTag, uniqueId, Literal(content));
            var message = AddTagHelper<ValidationMessageTagHelper>();
            message.For = ModelExpressionProvider.CreateModelExpression(ViewData, expression);
            _tagHelperContext.AddTagHelperAttribute("asp-validation-for", message.For, HtmlAttributeValueStyle.DoubleQuotes);
            _tagHelperContext.AddHtmlAttribute(TextDangerClass);
            await EndTagAsync();
        }

        /// <summary>
        /// The option's Value must be set before EndTagAsync, because selection is decided when the
        /// tag helper runs.
        /// </summary>
        private async Task RenderOptionAsync(string uniqueId, TagHelperAttribute valueAttribute, string content)
        {
            BeginTag("option", TagMode.StartTagAndEndTag, uniqueId, Literal(content));
            var option = AddTagHelper<OptionTagHelper>();
            option.Value = (string)valueAttribute.Value;
            _tagHelperContext.AddTagHelperAttribute(valueAttribute);
            await EndTagAsync();
        }

        private static Task NoContent()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Wraps fixed text as child content so that it is written only when the element renders
        /// its content.
        /// </summary>
        private Func<Task> Literal(string text)
        {
            return () =>
            {
                WriteLiteral(text);
                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// Every BeginTag must be paired with one EndTagAsync, in nested order, because this single
        /// field is swapped and restored through the scope stack.
        /// </summary>
        private void BeginTag(string tagName, TagMode tagMode, string uniqueId, Func<Task> childContent)
        {
            _tagHelperContext = TagHelperScope.Begin(tagName, tagMode, uniqueId, childContent);
        }

        /// <summary>
        /// Call only between BeginTag and EndTagAsync, so the helper joins the element currently
        /// open.
        /// </summary>
        private TTagHelper AddTagHelper<TTagHelper>() where TTagHelper : ITagHelper
        {
            var tagHelper = CreateTagHelper<TTagHelper>();
            _tagHelperContext.Add(tagHelper);
            return tagHelper;
        }

        /// <summary>
        /// The output is written before End() restores the outer element, since End() replaces
        /// _tagHelperContext. Child content is rendered here only when no tag helper has already
        /// set it.
        /// </summary>
        private async Task EndTagAsync()
        {
            await _tagHelperRunner.RunAsync(_tagHelperContext);
            if (!_tagHelperContext.Output.IsContentModified)
            {
                await _tagHelperContext.SetOutputContentAsync();
            }
            Write(_tagHelperContext.Output);
            _tagHelperContext = TagHelperScope.End();
        }
    }
}
