/*
 * Checks the Access connection strings that ConnectionStringHelper builds from a 32-bit flag, a
 * file path, a system database, a user and a password, and runs every case with both provider
 * choices.
 */
using VelsaNor.Classes;
using Xunit;

namespace VelsaNor.Tests
{
    public class ConnectionStringHelperTests
    {
        [Fact]
        public void AccessConnectionString_PicksItsFormByTheFieldsGiven()
        {
            const string ace = "Provider=Microsoft.ACE.OLEDB.12.0;", jet = "Provider=Microsoft.Jet.OLEDB.4.0;";
            foreach (var use32Bit in new[] { false, true })
            {
                // The flag picks Jet 4.0 when set and ACE 12.0 otherwise; the rest of each
                // expected string is the same for both.
                var provider = use32Bit ? jet : ace;
                // With no system database, a whitespace user and an empty password, the helper
                // gives a plain string in shared mode.
                Assert.Equal(provider + "Data Source=C:\\tc.mdb;Mode=Share Deny None",
                    ConnectionStringHelper.AccessConnectionString(use32Bit, "C:\\tc.mdb", null, " ", ""));
                Assert.Equal(provider + "Data Source=C:\\tc.mdb;Jet OLEDB:Database Password=pw",
                    ConnectionStringHelper.AccessConnectionString(use32Bit, "C:\\tc.mdb", null, null, "pw"));
                Assert.Equal(provider + "Data Source='C:\\tc.mdb';User Id=admin;Jet OLEDB:Database Password=pw",
                    ConnectionStringHelper.AccessConnectionString(use32Bit, "C:\\tc.mdb", "", "admin", "pw"));
                Assert.Equal(provider + "Data Source=C:\\tc.mdb;Jet OLEDB:System database=C:\\sys.mdw;User Id=admin;Password=pw",
                    ConnectionStringHelper.AccessConnectionString(use32Bit, "C:\\tc.mdb", "C:\\sys.mdw", "admin", "pw"));
                // A user without a password, or a system database without a user, gives an empty
                // string rather than a partial one.
                Assert.Equal("", ConnectionStringHelper.AccessConnectionString(use32Bit, "C:\\tc.mdb", null, "admin", null));
                Assert.Equal("", ConnectionStringHelper.AccessConnectionString(use32Bit, "C:\\tc.mdb", "C:\\sys.mdw", null, "pw"));
            }
        }
    }
}
