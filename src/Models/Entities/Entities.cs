// Reports/SupplierStatement imports this namespace and uses no type from it: it is declared here so
// that the import resolves.
namespace TalriVan.Models.Entities
{
}
