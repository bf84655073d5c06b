using System;
using System.IO;
using Microsoft.EntityFrameworkCore;

namespace SecondScreen.Database
{
    /// <summary>
    /// The local SQLite database, a file beside the program that is created on first use.
    /// </summary>
    public class EFDBContext : DbContext
    {
        /// <summary>
        /// Foreign keys are not enforced: a promotion is saved before its data file is downloaded.
        /// </summary>
        public static readonly string ConnectionString = "Data Source=" + Path.Combine(AppContext.BaseDirectory, "SecondScreen.db") + ";Foreign Keys=False";

        public DbSet<Promotion> Promotions { get; set; }
        public DbSet<DataFile> DataFiles { get; set; }
        public DbSet<Message> Messages { get; set; }
        public DbSet<Setting> Settings { get; set; }

        private static bool created;

        /// <summary>
        /// The database is made, when it is missing, by the first context of the process only.
        /// </summary>
        public EFDBContext()
        {
            if (!created)
            {
                Database.EnsureCreated();
                created = true;
            }
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(ConnectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Promotion>().HasOne(p => p.DataFile).WithMany().HasForeignKey(p => p.DataFileGuid);
            modelBuilder.Entity<Setting>().HasKey(s => s.Name);
        }
    }
}
