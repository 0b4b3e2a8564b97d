/*
 * Builds an OLE DB connection string for an Access database, using Jet 4.0 when use32Bit is set
 * and ACE 12.0 otherwise. Which credential fields are non-blank decides the form: none gives a
 * shared-mode string, a password alone sets the database password, username plus password adds
 * User Id, and all three also name the workgroup file. Any other mix, such as a username without a
 * password, returns an empty string.
 */
namespace VelsaNor.Classes
{
	public class ConnectionStringHelper
	{
		public static string AccessConnectionString(bool use32Bit, string mdbPath, string mdwPath, string username, string password)
		{
			if (string.IsNullOrWhiteSpace(mdwPath) && string.IsNullOrWhiteSpace(username) && string.IsNullOrWhiteSpace(password))
			{
				if (use32Bit)
					return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + mdbPath + ";Mode=Share Deny None";
				else
					return "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + mdbPath + ";Mode=Share Deny None";
			}
			else if (string.IsNullOrWhiteSpace(mdwPath) && string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
			{
				if (use32Bit)
					return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + mdbPath + ";Jet OLEDB:Database Password=" + password;
				else
					return "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + mdbPath + ";Jet OLEDB:Database Password=" + password;
			}
			else if (string.IsNullOrWhiteSpace(mdwPath) && !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
			{
				if (use32Bit)
					return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source='" + mdbPath + "';User Id=" + username + ";Jet OLEDB:Database Password=" + password;
				else
					return "Provider=Microsoft.ACE.OLEDB.12.0;Data Source='" + mdbPath + "';User Id=" + username + ";Jet OLEDB:Database Password=" + password;
			}
			else if (!string.IsNullOrWhiteSpace(mdwPath) && !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
			{
				if (use32Bit)
					return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + mdbPath + ";Jet OLEDB:System database=" + mdwPath + ";User Id=" + username + ";Password=" + password;
				else
					return "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + mdbPath + ";Jet OLEDB:System database=" + mdwPath + ";User Id=" + username + ";Password=" + password;
			}
			else
			{
				// An empty result must be checked by the caller before a connection is opened,
				// since no exception is raised.
				return "";
			}
		}
	}
}
