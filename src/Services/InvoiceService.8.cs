using ClosedXML.Excel;
using Dapper;
using Microsoft.Data.SqlClient;

namespace TalriVan.Services
{
    public partial class InvoiceService
    {
    }
}
