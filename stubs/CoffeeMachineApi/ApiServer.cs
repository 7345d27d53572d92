// Stand-in for the coffee machine vendor's API server, written from its callers (ApiClient and
// GetSalesResp): a login that issues bearer tokens, and the export of a device's sales from a
// JSON file that is read on each request.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace CoffeeMachineApi
{
    public sealed class ApiServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly string salesPath;
        private readonly string login;
        private readonly string password;

        public ApiServer(string prefix, string salesPath, string login, string password)
        {
            if (!new Uri(prefix).IsLoopback)
            {
                throw new ArgumentException("The server listens on loopback only, not at " + prefix);
            }
            this.salesPath = salesPath;
            this.login = login;
            this.password = password;
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose() => listener.Close();

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var request = context.Request;
                (int, string) answer;
                try
                {
                    answer = Answer(request);
                }
                catch (Exception err)
                {
                    answer = (400, err.Message);
                }
                var (status, body) = answer;
                Console.WriteLine($"{request.HttpMethod} {request.Url} -> {status}");
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        private (int, string) Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/api/login")
            {
                var credentials = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd());
                if ((string)credentials?["username"] != login || (string)credentials?["password"] != password)
                {
                    return (401, "");
                }
                var token = Guid.NewGuid().ToString("N");
                lock (tokens)
                {
                    tokens.Add(token);
                }
                return (200, new JsonObject { ["token"] = token }.ToJsonString());
            }
            if (request.HttpMethod == "GET" && path == "/api/data/beverages/export1s_extended/")
            {
                var header = request.Headers["Authorization"] ?? "";
                lock (tokens)
                {
                    if (!header.StartsWith("Bearer ") || !tokens.Contains(header.Substring(7)))
                    {
                        return (401, "");
                    }
                }
                var query = request.QueryString;
                if (!DateTime.TryParse(query["device_date__gte"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
                    || !DateTime.TryParse(query["device_date__lte"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var to)
                    || !int.TryParse(query["device__id"], out var deviceId))
                {
                    return (400, "");
                }
                var sales = JsonNode.Parse(File.ReadAllText(salesPath)).AsArray()
                    .Where(s => (int?)s["machine_id"] == deviceId && (DateTime?)s["date"] >= from && (DateTime?)s["date"] <= to)
                    .Select(s => s.DeepClone());
                return (200, new JsonArray(sales.ToArray()).ToJsonString());
            }
            return (404, "");
        }
    }
}
