namespace TalriVan.Pages.Items
{
    /// <summary>
    /// The route only matches when the id segment parses as a long, so any other value never
    /// reaches this page and gets a 404.
    /// </summary>
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("RouteTemplate", "{id:long}")]
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Items/PrintBarcode.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Items_PrintBarcode : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            
            WriteLiteral("\r\n");
            WriteLiteral("\r\n");

  
    ViewData["Title"] = "Print Barcode";

#line default
#line hidden
            WriteLiteral(@"
<div class=""container py-4"">

    <div class=""barcode-print-area"">

        <div class=""barcode-row"">

");

  
    // The count of 2 matches the two grid columns in the print styles. A third copy would wrap
    // below the 25mm height and be cut off by overflow hidden.
    for (int i = 0; i < 2; i++)
    {

#line default
#line hidden
            WriteLiteral(@"                <div class=""barcode-label"">

                    <h4>");

   // Write HTML-encodes the value, so markup in the item name shows as text.
   Write(Model.ItemName);

#line default
#line hidden
            WriteLiteral("</h4>\r\n\r\n                    <div class=\"barcode-sku\">\r\n                        SKU: ");

   Write(Model.SKU);

#line default
#line hidden
            WriteLiteral(@"
                    </div>

                    <svg class=""barcode""
                         data-value=""");

         // The script reads this attribute back through dataset.value. An empty value is skipped,
         // which leaves the svg blank while the text below still prints.
         Write(Model.BarcodeValue);

#line default
#line hidden
            WriteLiteral(@""">
                    </svg>

                    <div class=""barcode-text"">
                        ");

           // This text is the only human-readable copy of the code, because JsBarcode is called
           // with displayValue false.
           Write(Model.BarcodeValue);

#line default
#line hidden
            WriteLiteral("\r\n                    </div>\r\n\r\n                </div>\r\n");

  
    }

#line default
#line hidden
            // If the CDN script fails to load, the page shows an alert and draws no barcodes. The
            // names, SKUs and text still render. In print, hiding everything outside the print
            // area and pinning it at 0,0 keeps the layout and buttons off the label.
            WriteLiteral(@"
        </div>

    </div>

    <div class=""mt-4 d-flex justify-content-center gap-2 no-print"">

        <button type=""button""
                class=""btn btn-primary""
                onclick=""window.print()"">
            <i class=""bi bi-printer""></i> Print
        </button>

        <button type=""button""
                class=""btn btn-secondary""
                onclick=""window.close()"">
            Close
        </button>

    </div>

</div>

<script src=""https://cdn.jsdelivr.net/npm/jsbarcode@3.11.6/dist/JsBarcode.all.min.js""></script>

<script>

    document.addEventListener(""DOMContentLoaded"", function () {

        const barcodes = document.querySelectorAll("".barcode"");

        if (typeof JsBarcode === ""undefined"") {
            alert(""Barcode library failed to load. Check your internet connection."");
            return;
        }

        barcodes.forEach(function (barcode) {

            const value = barcode.dataset.value;

            if (!value) return;

            JsBarcode(barcode, value, {
                format: ""CODE128"",
                width: 1.2,
                height: 35,
                displayValue: false,
                margin: 2
            });

        });

    });

</script>

<style>

    /* Normal screen preview */

    .barcode-print-area {
        width: 100%;
    }

    .barcode-row {
        display: grid;
        grid-template-columns: repeat(2, minmax(0, 1fr));
        gap: 2mm;
        width: 100%;
    }

    .barcode-label {
        min-width: 0;
        box-sizing: border-box;
        text-align: center;
        padding: 2mm;
        overflow: hidden;
        border: 1px dashed #ccc;
    }

    .barcode-label h4 {
        font-size: 12px;
        margin: 0 0 2px;
    }

    .barcode-sku {
        font-size: 10px;
        margin-bottom: 2px;
    }

    .barcode-label svg {
        display: block;
        width: 100%;
        height: auto;
    }

    .barcode-text {
        font-size: 9px;
        font-weight: bold;
        margin-top: 2px;
        overflow-wrap: anywhere;
    }

    /* Thermal printer */

    ");
            WriteLiteral(@"@media print {

        ");
            // With zero page margin, each label gets (100mm - 2mm gap) / 2 = 49mm, and 47mm inside
            // its 1mm padding. The svg scales to that width, so long values print with narrower
            // bars.
            WriteLiteral(@"@page {
            size: 100mm 25mm;
            margin: 0;
        }

        html,
        body {
            width: 100mm !important;
            height: 25mm !important;
            margin: 0 !important;
            padding: 0 !important;
        }

        body * {
            visibility: hidden;
        }

        .barcode-print-area,
        .barcode-print-area * {
            visibility: visible;
        }

        .barcode-print-area {
            position: absolute !important;
            left: 0 !important;
            top: 0 !important;
            width: 100mm !important;
            height: 25mm !important;
            margin: 0 !important;
            padding: 0 !important;
            overflow: hidden !important;
        }

        .barcode-row {
            display: grid !important;
            grid-template-columns: 1fr 1fr !important;
            gap: 2mm !important;
            width: 100mm !important;
            height: 25mm !important;
        }

        .barcode-label {
            width: auto !important;
            height: 25mm !important;
            min-width: 0 !important;
            padding: 1mm !important;
            border: none !important;
            box-sizing: border-box !important;
            break-inside: avoid;
        }

        .barcode-label h4 {
            font-size: 9px !important;
            margin: 0 0 1px !important;
        }

        .barcode-sku {
            font-size: 8px !important;
            margin-bottom: 1px !important;
        }

        .barcode-label svg {
            width: 100% !important;
            max-width: 100% !important;
            height: auto !important;
        }

        .barcode-text {
            font-size: 8px !important;
            margin-top: 1px !important;
        }

        .no-print {
            display: none !important;
        }

    }

</style>
");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<TalriVan.Pages.Items.PrintBarcodeModel> Html { get; private set; } = default!;
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<TalriVan.Pages.Items.PrintBarcodeModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<TalriVan.Pages.Items.PrintBarcodeModel>)PageContext?.ViewData;
        public TalriVan.Pages.Items.PrintBarcodeModel Model => ViewData.Model;
    }
}
