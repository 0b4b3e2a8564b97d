/*
 * Tests ApiHelper against an in-process HrmsServer that maps a fixed set of activation codes to
 * client names, each test on a fresh database. One checks that adding a code stores a row only
 * when the service accepts it; the other checks how an exception chain becomes the text shown to
 * the user.
 */
using HrmsApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelsaNor.Classes;
using VelsaNor.Models;
using Xunit;

namespace VelsaNor.Tests
{
    public class ApiHelperTests
    {
        [Fact]
        public async Task AddCodeAsync_StoresOnlyACodeTheServiceAccepts()
        {
            TestApp.InitializeNewDatabase();
            int port = TestApp.FreePort();
            var host = "http://127.0.0.1:" + port;
            ApiHelper.ApiResult added, refused;
            // The server accepts only ACME-1, so UNKNOWN-9 is refused; the server is disposed
            // before the database is read.
            using (new HrmsServer(port, new Dictionary<string, string> { ["ACME-1"] = "Acme Ltd" }))
            {
                added = await ApiHelper.AddCodeAsync(host, "ACME-1");
                refused = await ApiHelper.AddCodeAsync(host, "UNKNOWN-9");
            }

            Assert.True(added.success, added.message);
            Assert.EndsWith("Client Name: Acme Ltd", added.message);
            Assert.False(refused.success);
            Assert.Equal("Invalid activation code", refused.message);
            using (var db = new AppDbContext())
            {
                // Only the accepted code is stored, with its three source ids left at zero.
                var code = Assert.Single(db.SyncCodes.ToList());
                Assert.Equal((host, "ACME-1", 0, 0, 0), (code.HostUrl, code.Code, code.AccessSourceId, code.SqlSourceId, code.PostgreSourceId));
            }
        }

        [Fact]
        public void HandleExceptionAsync_ReturnsTheMessagesShownToTheUser()
        {
            TestApp.InitializeNewDatabase();
            var exception = new Exception("outer", new Exception("inner", new Exception("root")));

            // The outer message comes first, then each message down the InnerException chain
            // starting again at the outer one, joined by " | ".
            Assert.Equal("outer | outer | inner | root", ApiHelper.HandleExceptionAsync(exception, "test"));
        }
    }
}
