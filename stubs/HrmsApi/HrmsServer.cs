// Stand-in for the HRMS attendance service, which can't be had here. It serves the two calls
// that ApiHelper makes, on HttpListener at 127.0.0.1, for the activation codes it is given:
//   POST /api/attsync/add?code=C   a known code gets its client name, an auth key and a date
//   POST /api/attsync/data         punches for a known device code are kept and printed
// A request without an Authorization header gets 401.
// Command line: HrmsApi.exe PORT CODE=CLIENTNAME [CODE=CLIENTNAME ...]
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace HrmsApi
{
    public class HrmsServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> clients;

        /// <summary>
        /// The punch_log of each accepted upload, in the order received.
        /// </summary>
        public readonly List<JArray> Batches = new List<JArray>();

        /// <summary>
        /// Starts serving at once; clients maps each known activation code to its client name.
        /// </summary>
        public HrmsServer(int port, IDictionary<string, string> clients)
        {
            this.clients = new Dictionary<string, string>(clients);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: HrmsApi.exe PORT CODE=CLIENTNAME [CODE=CLIENTNAME ...]");
                Environment.ExitCode = 2;
                return;
            }
            var clients = args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : a[0]);
            using (new HrmsServer(port, clients))
            {
                Console.WriteLine("HRMS stand-in listening on http://127.0.0.1:" + port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(context); }
                catch (Exception ex) { Reply(context, 400, ex.Message); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            if (string.IsNullOrEmpty(request.Headers["Authorization"])) { Reply(context, 401, "Authorization header is missing"); return; }
            if (request.HttpMethod != "POST") { Reply(context, 405, "Only POST is served"); return; }

            if (request.Url.AbsolutePath == "/api/attsync/add")
            {
                string code = request.QueryString["code"];
                if (code == null || !clients.TryGetValue(code, out string client)) { Reply(context, 404, "Invalid activation code"); return; }
                var body = new JObject { ["clientname"] = client, ["authkey"] = Guid.NewGuid().ToString("N"), ["validtill"] = DateTime.Today.AddYears(1) };
                Reply(context, 200, body.ToString());
            }
            else if (request.Url.AbsolutePath == "/api/attsync/data")
            {
                JObject data;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    data = JObject.Parse(reader.ReadToEnd());
                var codes = data["device_code"] as JArray;
                var punches = data["punch_log"] as JArray;
                if (codes == null || codes.Count == 0 || punches == null) { Reply(context, 400, "device_code and punch_log are required"); return; }
                var unknown = codes.Select(c => (string)c).FirstOrDefault(c => !clients.ContainsKey(c));
                if (unknown != null) { Reply(context, 403, "Unknown device code: " + unknown); return; }
                lock (Batches) Batches.Add(punches);
                foreach (var punch in punches)
                    Console.WriteLine("{0}\t{1}\t{2:yyyy-MM-dd HH:mm:ss}", codes[0], punch["userid"], (DateTime)punch["punchtime"]);
                Reply(context, 200, new JObject { ["received"] = punches.Count }.ToString());
            }
            else Reply(context, 404, "Not found");
        }

        private static void Reply(HttpListenerContext context, int status, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
