/*
 * Entities for the SyncCodes and Settings tables; property names match the columns DbHelper
 * creates, and Id is the autoincrement key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelsaNor.Models
{
	public class SyncCode
	{
		[Key]
		public int Id { get; set; }
		public string HostUrl { get; set; }
		public string Code { get; set; }
		public int AccessSourceId { get; set; }
		public int SqlSourceId { get; set; }
		public int PostgreSourceId { get; set; }
	}

	public class Setting
	{
		[Key]
		public int Id { get; set; }
		public int DbVersion { get; set; }
		/// <summary>
		/// A new database seeds this to the first day of the current month.
		/// </summary>
		public DateTime LastSynced { get; set; }
		public bool ShowNotifications { get; set; }
	}
}
