// Joins the project's views that stand in compiled C# form (classes deriving from Page with
// RazorCompiledItemMetadata("Identifier", ...)): one [assembly: RazorCompiledItem(...)] line each,
// with the page's route metadata where it has a route template. Each module adds its lines here.
using Microsoft.AspNetCore.Razor.Hosting;

// The item barcode label (route template "{id:long}" is read from the class's own RazorCompiledItemMetadata).
[assembly: RazorCompiledItem(typeof(TalriVan.Pages.Items.Pages_Items_PrintBarcode), "mvc.1.0.razor-page", "/Pages/Items/PrintBarcode.cshtml")]
// The POS sale and return screen (its page model is Pages/POS/Index.cshtml.cs).
[assembly: RazorCompiledItem(typeof(TalriVan.Pages.POS.Pages_POS_Index), "mvc.1.0.razor-page", "/Pages/POS/Index.cshtml")]

// The field-services dashboard and the service request details page (route template "{id:int}").
[assembly: RazorCompiledItem(typeof(TalriVan.Pages.Services.Pages_Services_Dashboard), "mvc.1.0.razor-page", "/Pages/Services/Dashboard.cshtml")]
[assembly: RazorCompiledItem(typeof(TalriVan.Pages.Services.ServiceRequests.Pages_Services_ServiceRequests_Details), "mvc.1.0.razor-page", "/Pages/Services/ServiceRequests/Details.cshtml")]

// The surgery list (Healthcare/Dashboard.cshtml.g.cs carries its own line).
[assembly: RazorCompiledItem(typeof(TalriVan.Pages.Healthcare.SurgeryOperations.Pages_Healthcare_SurgeryOperations_Index), "mvc.1.0.razor-page", "/Pages/Healthcare/SurgeryOperations/Index.cshtml")]
// The manufacturing dashboard and the costing and sales reports.
[assembly: RazorCompiledItem(typeof(TalriVan.Pages.Manufacturing.Pages_Manufacturing_Dashboard), "mvc.1.0.razor-page", "/Pages/Manufacturing/Dashboard.cshtml")]
[assembly: RazorCompiledItem(typeof(TalriVan.Pages.Manufacturing.Reports.Costing.Pages_Manufacturing_Reports_Costing_Index), "mvc.1.0.razor-page", "/Pages/Manufacturing/Reports/Costing/Index.cshtml")]
[assembly: RazorCompiledItem(typeof(TalriVan.Pages.Manufacturing.Reports.Sales.Pages_Manufacturing_Reports_Sales_Index), "mvc.1.0.razor-page", "/Pages/Manufacturing/Reports/Sales/Index.cshtml")]
