/*
 * EF Core context over a SQLite file. OnConfiguring takes the database path from the
 * DownloadManagerDatabase connection string, or from a default under program data, makes sure the
 * folder and file exist, and opens the file. OnModelCreating builds the model from every mapping
 * class it finds by reflection. Migrate applies the schema and then switches the journal mode.
 */
using Microsoft.EntityFrameworkCore;
using System.IO;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using RenneTo.DownloadManager.Common;
using RenneTo.DownloadManager.Repository.Configurations.Base;
using RenneTo.DownloadManager.Domain.Entities.Base;

namespace RenneTo.DownloadManager.Repository.EntityFramework.Base
{
    public class DownloadManagerContext : DbContext, IContext
    {
        private readonly IConfiguration _configuration;

        /// <summary>
        /// With this constructor _configuration stays null, so the default database path is used.
        /// </summary>
        public DownloadManagerContext()
        {
        }

        public DownloadManagerContext(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            var databaseFilePath = _configuration?.GetConnectionString("DownloadManagerDatabase") ?? "%programdata%\\RenneTo\\Range\\DownloadManager\\DownloadManagerDB.db";

            // The path is passed through FilePaths.ProcessFilePath before any directory or file
            // check uses it.
            databaseFilePath = FilePaths.ProcessFilePath(databaseFilePath);

            var directory = Path.GetDirectoryName(databaseFilePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The file is created empty when it is missing, because Mode=ReadWrite in
            // Microsoft.Data.Sqlite opens only an existing file and fails otherwise.
            if (!File.Exists(databaseFilePath))
            {
                using (File.Create(databaseFilePath)) { }
            }

            // The path is quoted so that characters such as spaces or semicolons do not break the
            // connection string.
            var connectionString = $"Data Source=\"{databaseFilePath}\";Mode=ReadWrite;";

            optionsBuilder.UseSqlite(connectionString);
        }

        public Task<int> SaveChangesAsync()
        {
            // Passing true accepts all changes on success, so tracked entities return to Unchanged
            // after the save.
            return SaveChangesAsync(true);
        }

        public void Migrate()
        {
            Database.Migrate();
            // The queue loop and the TCP thread write at once; in WAL mode a reader never blocks them.
            Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            var configTypes = typeof(IEntityConfiguration);
            // Scans only the assemblies already loaded in the AppDomain. Each concrete
            // IEntityConfiguration is built through its parameterless constructor, so a mapping
            // class without one makes CreateInstance throw.
            var configurations = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(s => s.GetTypes())
                .Where(p => p.IsClass && !p.IsAbstract && configTypes.IsAssignableFrom(p))
                .Select(t => Activator.CreateInstance(t) as IEntityConfiguration);

            foreach (var configuration in configurations)
            {
                configuration?.AddConfiguration(modelBuilder);
            }
        }
    }
}
