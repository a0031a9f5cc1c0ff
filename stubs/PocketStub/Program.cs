// Stand-in for the GetPocket v3 service (oauth/request, auth/authorize, oauth/authorize, get, send)
// and for the web sites the saved articles live on, for machines without internet.
// Usage: PocketStub <port> <folder>. The saved list is <folder>/items.json; any other GET
// serves the file of that path under <folder>. State is kept in memory.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace PocketStub
{
    class Program
    {
        static readonly object _lock = new object();
        static readonly HashSet<string> _requestTokens = new HashSet<string>();
        static readonly HashSet<string> _approvedTokens = new HashSet<string>();
        static readonly HashSet<string> _accessTokens = new HashSet<string>();
        static List<JObject> _items;
        static string _folder;
        static Uri _self;

        static void Main(string[] args)
        {
            _self = new Uri("http://127.0.0.1:" + args[0] + "/");
            _folder = Path.GetFullPath(args[1]);
            _items = JArray.Parse(File.ReadAllText(Path.Combine(_folder, "items.json"))).Cast<JObject>().ToList();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(_self.ToString());
            listener.Start();
            Console.WriteLine("Listening on {0}", _self);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            Console.WriteLine("{0} {1}", request.HttpMethod, request.Url.AbsolutePath);
            int status = 200;
            byte[] body;
            string contentType = "text/plain";
            try
            {
                lock (_lock)
                {
                    body = Answer(request, ref status, ref contentType);
                }
            }
            catch (Exception e)
            {
                status = 400;
                body = Encoding.UTF8.GetBytes(e.Message);
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        static byte[] Answer(HttpListenerRequest request, ref int status, ref string contentType)
        {
            string path = request.Url.AbsolutePath;
            JObject json = new JObject();
            if (request.HttpMethod == "POST")
            {
                using (StreamReader reader = new StreamReader(request.InputStream))
                {
                    json = JObject.Parse(reader.ReadToEnd());
                }
            }
            string answer;
            switch (request.HttpMethod + " " + path)
            {
                // Unlike the real service, the consumer key and redirect address in the body are
                // never checked. The code is always sent form-encoded, whatever the X-Accept
                // header asks for.
                case "POST /v3/oauth/request":
                    answer = "code=" + NewToken(_requestTokens);
                    break;
                // Merely loading this page approves the request token, while the real site has the
                // user log in and confirm and then sends the browser to the redirect address.
                case "GET /auth/authorize":
                    string requestToken = request.QueryString["request_token"];
                    if (!_requestTokens.Contains(requestToken))
                    {
                        status = 403;
                        return Encoding.UTF8.GetBytes("Unknown request token.");
                    }
                    _approvedTokens.Add(requestToken);
                    contentType = "text/html";
                    answer = "<html><body>Authorized.</body></html>";
                    break;
                case "POST /v3/oauth/authorize":
                    if (!_approvedTokens.Remove((string)json["code"]))
                    {
                        status = 403;
                        return Encoding.UTF8.GetBytes("Request token not approved.");
                    }
                    _requestTokens.Remove((string)json["code"]);
                    answer = "access_token=" + NewToken(_accessTokens) + "&username=reader";
                    break;
                case "POST /v3/get":
                    if (!_accessTokens.Contains((string)json["access_token"]))
                    {
                        status = 401;
                        return Encoding.UTF8.GetBytes("Unknown access token.");
                    }
                    // Any state but archive lists only unread items here, so "all" returns no
                    // archived ones. Other get options, such as count or sort, are ignored.
                    string wanted = (string)json["state"] == "archive" ? "1" : "0";
                    JObject list = new JObject();
                    foreach (JObject item in _items.Where(i => (string)i["status"] == wanted))
                    {
                        JObject listed = (JObject)item.DeepClone();
                        listed["resolved_url"] = new Uri(_self, (string)item["given_url"]).ToString();
                        list[(string)item["item_id"]] = listed;
                    }
                    contentType = "application/json";
                    answer = new JObject(new JProperty("status", 1), new JProperty("complete", 1), new JProperty("list", list),
                        new JProperty("since", DateTimeOffset.UtcNow.ToUnixTimeSeconds())).ToString(Formatting.None);
                    break;
                case "GET /v3/send":
                    if (!_accessTokens.Contains(request.QueryString["access_token"]))
                    {
                        status = 401;
                        return Encoding.UTF8.GetBytes("Unknown access token.");
                    }
                    JArray results = new JArray();
                    foreach (JObject action in JArray.Parse(request.QueryString["actions"]))
                    {
                        JObject item = _items.FirstOrDefault(i => (string)i["item_id"] == action["item_id"].ToString());
                        // Only archive changes anything here. Every other action, such as add or
                        // delete, is left undone and reported false, unlike the real send call.
                        bool done = item != null && (string)action["action"] == "archive";
                        if (done)
                        {
                            item["status"] = "1";
                        }
                        results.Add(done);
                    }
                    contentType = "application/json";
                    answer = new JObject(new JProperty("status", 1), new JProperty("action_results", results)).ToString(Formatting.None);
                    break;
                default:
                    string file = Path.GetFullPath(Path.Combine(_folder, HttpUtility.UrlDecode(path).TrimStart('/')));
                    if (request.HttpMethod != "GET" || !File.Exists(file))
                    {
                        status = 404;
                        return Encoding.UTF8.GetBytes("Not found.");
                    }
                    contentType = MimeType(Path.GetExtension(file));
                    return File.ReadAllBytes(file);
            }
            return Encoding.UTF8.GetBytes(answer);
        }

        static string NewToken(HashSet<string> tokens)
        {
            string token = Guid.NewGuid().ToString();
            tokens.Add(token);
            return token;
        }

        static string MimeType(string extension)
        {
            switch (extension)
            {
                case ".html": return "text/html; charset=utf-8";
                case ".css": return "text/css";
                case ".js": return "text/javascript";
                case ".png": return "image/png";
                default: return "application/octet-stream";
            }
        }
    }
}
