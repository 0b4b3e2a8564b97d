/*
 * EF6 context bound to the connection string named ConStr in the configuration file, with one set
 * for each table DbHelper creates.
 */
using System.Data.Entity;

namespace VelsaNor.Models
{
	public class AppDbContext : DbContext
	{
		public AppDbContext() : base("name=ConStr") { }

		public virtual DbSet<SyncCode> SyncCodes { get; set; }
		public virtual DbSet<AccessSource> AccessSources { get; set; }
		public virtual DbSet<SqlSource> SqlSources { get; set; }
		public virtual DbSet<PostgreSource> PostgreSources { get; set; }
		public virtual DbSet<Setting> Settings { get; set; }
		public virtual DbSet<ErrorLog> ErrorLogs { get; set; }
	}
}
