using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VelsaNor.Classes;
using Xunit;

// The tests share the app's static state (EnVar, the AppDomain's DataDirectory), so they run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelsaNor.Tests
{
    internal static class TestApp
    {
        /// <summary>
        /// Points app.db at a new empty folder, as winSplash points it at the program's folder:
        /// EnVar.AppWorkingPath for DbHelper and |DataDirectory| for ConStr.
        /// </summary>
        public static string UseNewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "velsanor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            AppDomain.CurrentDomain.SetData("DataDirectory", folder);
            EnVar.AppWorkingPath = folder;
            return folder;
        }

        public static void InitializeNewDatabase()
        {
            UseNewFolder();
            var result = DbHelper.InitializeDatabase();
            Assert.True(result.Success, result.Message);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
