using Microsoft.EntityFrameworkCore.Migrations;

namespace TalriVan.Migrations
{
    public partial class InitialCreate : Migration
    {
    }
}
