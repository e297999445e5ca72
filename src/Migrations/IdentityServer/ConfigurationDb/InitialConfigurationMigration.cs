using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using IdentityServer4.EntityFramework.DbContexts;

#nullable disable

namespace Braritor.DownloadPortal.Web.Migrations.IdentityServer.ConfigurationDb
{
    /// <inheritdoc />
    [DbContext(typeof(ConfigurationDbContext))]
    [Migration("20230608224209_InitialConfigurationMigration")]
    
    public partial class InitialConfigurationMigration : Migration
    {
    }
}
