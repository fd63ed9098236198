/*
 * Writes the four option elements of a select list on the admissions edit page, with fixed
 * whitespace between them. WriteSelectOptionsAsync passes each option's display text and value
 * attribute to WriteOptionAsync. WriteOptionAsync opens a tag-helper scope, runs an
 * OptionTagHelper in it and writes the output. Each call opens and closes its own scope, so the
 * shared execution-context field refers to one option only between Begin and End.
 */
#pragma warning disable 1591

namespace TalriVan.Pages.Healthcare.Admissions
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Healthcare/Admissions/Edit.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed partial class Pages_Healthcare_Admissions_Edit : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        private async global::System.Threading.Tasks.Task WriteSelectOptionsAsync()
        {
            WriteLiteral("\r\n\r\n                            ");
            // Options are written in the order Select, New, Follow-up, Review, and each unique id
            // string keys its own scope.
            await WriteOptionAsync("e896dc03e85321b0ae2ae715f378822c4ac0afc4c425fe8f0fd846ac1aa912b652619", "Select", __tagHelperAttribute_10);
            WriteLiteral("\r\n\r\n                            ");
            await WriteOptionAsync("e896dc03e85321b0ae2ae715f378822c4ac0afc4c425fe8f0fd846ac1aa912b654033", "New", __tagHelperAttribute_17);
            WriteLiteral("\r\n\r\n                            ");
            await WriteOptionAsync("e896dc03e85321b0ae2ae715f378822c4ac0afc4c425fe8f0fd846ac1aa912b655444", "Follow-up", __tagHelperAttribute_18);
            WriteLiteral("\r\n\r\n                            ");
            await WriteOptionAsync("e896dc03e85321b0ae2ae715f378822c4ac0afc4c425fe8f0fd846ac1aa912b656861", "Review", __tagHelperAttribute_19);
            WriteLiteral("\r\n\r\n                        ");
        }

        private async global::System.Threading.Tasks.Task WriteOptionAsync(string uniqueId, string text, global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute valueAttribute)
        {
            // The lambda is the option's body, which writes the text padded with a line break and
            // indentation.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, uniqueId, () =>
            {
                WriteLiteral("\r\n                                " + text + "\r\n                            ");
                return global::System.Threading.Tasks.Task.CompletedTask;
            });
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            // The value is cast to string, so an attribute holding another type throws
            // InvalidCastException here.
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)valueAttribute.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(valueAttribute);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper replaced the content, the body lambda runs now to fill it.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End closes this scope and returns the enclosing context, if any, so the next option
            // does not nest inside this one.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
        }
    }
}
#pragma warning restore 1591
