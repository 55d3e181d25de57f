/*
 * Exposes the application's tables as Entity Framework DbSets on one DbContext bound to the
 * "MCMSContext" connection string. Lazy loading and proxy creation are turned off, so queried
 * entities come back as plain objects and related rows are not fetched unless a query asks for
 * them.
 */
using System.Data.Entity;

namespace MCMS.Common.Models.DbModels
{
    /// <summary>
    /// The application's database, on the "MCMSContext" connection string. The schema is created by
    /// MCMS/DAL/Schema.sql, so no initializer runs.
    /// </summary>
    public class MCMSContext : DbContext
    {
        static MCMSContext()
        {
            // Set in the static constructor so it is in place before the first instance is
            // created.
            Database.SetInitializer<MCMSContext>(null);
        }

        public MCMSContext() : base("name=MCMSContext")
        {
            // With lazy loading off, a navigation property stays unloaded unless the query uses
            // Include or the related rows are loaded separately.
            Configuration.LazyLoadingEnabled = false;
            // Without proxies, entities are plain instances and changes are found by snapshot
            // comparison when the context detects changes, as SaveChanges does.
            Configuration.ProxyCreationEnabled = false;
        }

        public DbSet<MList> Lists { get; set; }
        public DbSet<ListColumn> ListColumns { get; set; }
        public DbSet<ListRelation> ListRelations { get; set; }
        public DbSet<ListPermission> ListPermissions { get; set; }
        public DbSet<ListWorkflow> ListWorkflows { get; set; }
        public DbSet<Content> Contents { get; set; }
        public DbSet<Task> Tasks { get; set; }
        public DbSet<TaskHistory> TaskHistories { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<UserRole> UserRoles { get; set; }
        public DbSet<Module> Modules { get; set; }
        public DbSet<RoleModule> RoleModules { get; set; }
        public DbSet<SiteLanguage> SiteLanguages { get; set; }
        public DbSet<Page> Pages { get; set; }
        public DbSet<PagePlugin> PagePlugins { get; set; }
        public DbSet<PagePluginProperty> PagePluginProperties { get; set; }
        public DbSet<SiteMapLastUpdate> SiteMapLastUpdates { get; set; }
        public DbSet<Application> Applications { get; set; }
        public DbSet<DataSource> DataSources { get; set; }
        public DbSet<DataSourceParameter> DataSourceParameters { get; set; }
        public DbSet<Templates> Templates { get; set; }
        public DbSet<TemplateArea> TemplateAreas { get; set; }
        public DbSet<TemplateDatas> TemplateDatas { get; set; }
    }
}
