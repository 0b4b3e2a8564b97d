/*
 * Talks to the attendance host over HTTP: it registers a sync code, posts punch records, and
 * reports exceptions to a fixed logging endpoint. Both request methods reuse one static
 * HttpClient, clearing its default headers and setting Authorization before each call. They never
 * throw, returning an ApiResult with success false instead. A registered code is also stored as a
 * SyncCode row, and HandleExceptionAsync reads the first such row to tag its reports.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelsaNor.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity.Validation;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace VelsaNor.Classes
{
	public class ApiHelper
	{
		private static readonly HttpClient httpClient = new HttpClient();
		private static string HrmsApiAuthKey = "YOUR_HRMS_API_AUTH_KEY";
		/// <summary>
		/// On failure, message holds either the server's response body or the exception text.
		/// </summary>
		public class ApiResult { public bool success; public string message; }

		public static async Task<ApiResult> AddCodeAsync(string host_url, string code)
		{
			try
			{
				var regHelper = new RegistryHelper();
				httpClient.DefaultRequestHeaders.Clear();
				httpClient.DefaultRequestHeaders.Add("Authorization", HrmsApiAuthKey);
				// The code is escaped, so characters such as & or # reach the service as typed.
				HttpResponseMessage hrm = await httpClient.PostAsync(host_url + "/api/attsync/add?code=" + Uri.EscapeDataString(code), null);
				// Only a success status records the code locally; the new row starts with all
				// three source ids at 0, matching the column defaults DbHelper creates.
				if (hrm.IsSuccessStatusCode)
				{
					using (AppDbContext db = new AppDbContext())
					{
						db.SyncCodes.Add(new SyncCode() { HostUrl = host_url, Code = code, AccessSourceId = 0, SqlSourceId = 0, PostgreSourceId = 0 });
						db.SaveChanges();
					}
					// The body is parsed after SaveChanges, so if parsing fails the catch returns
					// success false while the SyncCode row stays saved.
					var response = await hrm.Content.ReadAsStringAsync();
					var data = JObject.Parse(response).ToObject<ResponseDTO>();
					return new ApiResult() { success = true, message = "Code successfully added. \nClient Name: " + data.clientname };
				}
				else
				{
					var message = await hrm.Content.ReadAsStringAsync();
					return new ApiResult() { success = false, message = message };
				}
			}
			catch (Exception ex)
			{
				// Network, database and JSON errors all land here with the same connection hint.
				return new ApiResult() { success = false, message = "An error occurred while sending request. Please check internet connection and try again. \n" + ex.Message };
			}
		}

		public static async Task<ApiResult> SyncDataAsync(string host_url, string deviceCode, List<SyncDataDTO> items)
		{
			try
			{
				var regHelper = new RegistryHelper();
				// Serialized as
				// {"device_code":["D1"],"punch_log":[{"userid":"7","punchtime":...}]}, with names
				// taken from the anonymous type and the public fields of SyncDataDTO.
				var data = new { device_code = new string[] { deviceCode }, punch_log = items };
				httpClient.DefaultRequestHeaders.Clear();
				httpClient.DefaultRequestHeaders.Add("Authorization", HrmsApiAuthKey);
				HttpContent content = new StringContent(JObject.FromObject(data).ToString());
				// Set explicitly because StringContent otherwise sends text/plain.
				content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
				HttpResponseMessage hrm = await httpClient.PostAsync(host_url + "/api/attsync/data", content);
				if (hrm.IsSuccessStatusCode) { return new ApiResult() { success = true, message = "Data synced" }; }
				else
				{
					var message = await hrm.Content.ReadAsStringAsync();
					return new ApiResult() { success = false, message = message };
				}
			}
			catch (Exception ex)
			{
				return new ApiResult() { success = false, message = "An error occurred while sending request. Please check internet connection and try again. \n" + ex.Message };
			}
		}

		/// <summary>
		/// AddCodeAsync reads only clientname from this.
		/// </summary>
		private class ResponseDTO
		{
			public string clientname { get; set; }
			public string authkey { get; set; }
			public DateTime validtill { get; set; }
		}

		public class SyncDataDTO
		{
			public string userid;
			public DateTime punchtime;
		}

		/// <summary>
		/// Returns the summary at once; the upload runs on a task that is not awaited, so callers
		/// neither wait for it nor see its failures. Parts join with " | ": an exception "X" with
		/// inner "Y" yields "X | X | Y", because the outer message is appended twice.
		/// </summary>
		public static string HandleExceptionAsync(Exception exception, string error_tag)
		{
			try
			{
				string message = "none";
				string stackTrace = "none";
				var syncCode = "";

				if (exception != null)
				{
					message = exception.Message;
					stackTrace = exception.StackTrace ?? "none";
					// Exact type match, so subclasses take the else branch; only the first error
					// of the first failing entity is appended.
					if (exception.GetType() == typeof(DbEntityValidationException))
					{
						message += " | " + ((DbEntityValidationException)exception).EntityValidationErrors.First().ValidationErrors.First().ErrorMessage;
					}
					else
					{
						message += " | " + (exception.Message ?? "None");
						if (exception.InnerException != null && !string.IsNullOrWhiteSpace(exception.InnerException.Message)) message += " | " + exception.InnerException.Message;
						if (exception.InnerException != null && exception.InnerException.InnerException != null && !string.IsNullOrWhiteSpace(exception.InnerException.InnerException.Message)) message += " | " + exception.InnerException.InnerException.Message;
					}
				}

				using (var db = new AppDbContext())
				{
					// With no stored code this is null, and OtherInfo ends up as "Sync Code: "
					// with nothing after it.
					syncCode = db.SyncCodes.Select(a => a.Code).FirstOrDefault();
				}

				Task.Run(async () =>
				{
					var data = new { Message = message, StackTrace = stackTrace, Tag = error_tag, TimeStamp = DateTime.UtcNow, AppName = "VelsaNor", AppVersion = EnVar.AppVersion, OtherInfo = "Sync Code: " + syncCode, InnerExceptionMessage = "" };
					using (var logHttpClient = new HttpClient())
					{
						logHttpClient.DefaultRequestHeaders.Clear();
						var content = new StringContent(JObject.FromObject(data).ToString());
						content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
						using (var response = await logHttpClient.PostAsync("https://admin.vendor.example/bridge/log/error", content))
						{
							var responseString = await response.Content.ReadAsStringAsync();
						}
					}
				});

				return message;
			}
			catch (Exception e)
			{
				// If building the report itself fails, the caller receives that failure's message
				// instead.
				return e.Message;
			}
		}
	}
}
