// Namespaces named by the usings that the compiled POS view (Pages/POS/Index.cshtml.g.cs) carries over from
// its _ViewImports; it uses no type from them.
namespace TalriVan.Globalization { }
namespace TalriVan.Pages.Masters { }
namespace TalriVan.Pages.SalesReports { }
