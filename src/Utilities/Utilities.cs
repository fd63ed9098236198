// The namespace that the RestaurantTables pages (and Settings/ChangePassword) import; none of its types is used.
namespace TalriVan.Utilities
{
}
