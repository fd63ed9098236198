// Joins the project's views that stand in compiled C# form (classes deriving from Page with
// RazorCompiledItemMetadata("Identifier", ...)): one [assembly: RazorCompiledItem(...)] line each,
// with the page's route metadata where it has a route template. Each module adds its lines here.
using Microsoft.AspNetCore.Razor.Hosting;
