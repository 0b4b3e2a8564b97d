using Microsoft.Win32;
using System;

namespace VelsaNor.Classes
{
	public class RegistryHelper : IDisposable
	{
		/// <summary>
		/// Path under HKEY_CURRENT_USER, so values are kept per Windows user.
		/// </summary>
		public static readonly string KeyString = "SOFTWARE\\Example Vendor\\Attendance Sync Tool";
		private readonly RegistryKey registryKey;

		/// <summary>
		/// Initializes RegistryHelper and create subkey in registry for use.
		/// </summary>
		public RegistryHelper()
		{
			// CreateSubKey opens the key for writing and creates it if missing.
			registryKey = Registry.CurrentUser.CreateSubKey(KeyString);
		}

		/// <summary>
		/// Set registry value
		/// </summary>
		public bool SetRegistryValue(string Key, string Value)
		{
			if (registryKey != null)
			{
				registryKey.SetValue(Key, Value, RegistryValueKind.String);
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Get registry value as a trimmed string
		/// </summary>
		public string GetRegistryValue(string Key)
		{
			if (registryKey != null)
				return registryKey.GetValue(Key)?.ToString().Trim();
			else
				return null;
		}

		/// <summary>
		/// Delete one value from the application's registry key.
		/// </summary>
		public void DeleteRegistryValue(string Key)
		{
			if (registryKey != null)
				registryKey.DeleteValue(Key);
		}

		/// <summary>
		/// Delete all private registry key and sub keys in this application.
		/// </summary>
		public void ClearRegistry()
		{
			if (registryKey != null)
				Registry.CurrentUser.DeleteSubKeyTree(KeyString);
		}

		public void Dispose()
		{
			if (registryKey != null)
			{ registryKey.Close(); registryKey.Dispose(); }
		}
	}
}
