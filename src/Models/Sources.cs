using System;
using System.ComponentModel.DataAnnotations;

namespace VelsaNor.Models
{
	/// <summary>
	/// An Access time-clock database read through OLE DB. The columns match the AccessSources table
	/// that DbHelper.InitializeDatabase creates.
	/// </summary>
	public class AccessSource
	{
		[Key]
		public int Id { get; set; }
		public string MdbPath { get; set; }
		public string MdwPath { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string Table { get; set; }
		public string UserIdColumn { get; set; }
		public string DateTimeColumn { get; set; }
		public string DateTimeColumnTimeIn { get; set; }
		public string DateTimeColumnTimeOut { get; set; }
		public bool Is32Bit { get; set; }
	}

	/// <summary>
	/// A SQL Server time-clock database; without both username and password it is opened with
	/// Windows integrated security.
	/// </summary>
	public class SqlSource
	{
		[Key]
		public int Id { get; set; }
		public string Server { get; set; }
		public string Database { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string Table { get; set; }
		public string UserIdColumn { get; set; }
		public string DateTimeColumn { get; set; }
	}

	public class PostgreSource
	{
		[Key]
		public int Id { get; set; }
		public string Server { get; set; }
		public string Database { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string Table { get; set; }
		public string UserIdColumn { get; set; }
		public string DateTimeColumn { get; set; }
	}

	public class ErrorLog
	{
		[Key]
		public int Id { get; set; }
		public string Message { get; set; }
		public string StackTrace { get; set; }
		public DateTime TimeStamp { get; set; }
	}
}
