// Stand-in for the SmartHQ cloud: an in-process HttpListener server on 127.0.0.1 that serves one account,
// loaded from a JSON file, through the account login pages, the token endpoint, the v2 REST API and the live
// websocket. It stores, checks and answers; nothing is canned.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    /// <summary>
    /// Serves one account from a JSON file on a free loopback port, found by opening and closing a
    /// TcpListener on port 0. Each request is logged and handled on its own task, and everything
    /// but the websocket runs under one lock, so login states, codes and tokens change one request
    /// at a time. GET oauth2/authorize checks client_id and returns a form with a fresh state. POST
    /// usernamepassword/login checks that state and the password, then redirects with a one-use
    /// code. POST oauth/token, with Basic client credentials, trades that code or a known refresh
    /// token for a new access token. The v2 API requires a current bearer token. It serves paged
    /// device lists, the socket address and appliance records, and takes commands, which copy their
    /// fields into the matching service's state and push propertiesChanged, then commandResponse,
    /// to every socket. ExpireTokens and DropSockets let a caller force a token refresh and a
    /// reconnection.
    /// </summary>
    public class SmartHQCloud
    {
        /// <summary>The account: user, password, clientId, clientSecret, pageSize and its appliances.</summary>
        public readonly JObject account;
        /// <summary>Base address, "http://127.0.0.1:PORT/".</summary>
        public readonly string url;
        /// <summary>Every request taken, as "METHOD /path"; lock it to read.</summary>
        public readonly List<string> requests = new List<string>();
        /// <summary>Every websocket message taken; lock it to read.</summary>
        public readonly List<JObject> received = new List<JObject>();

        private readonly HttpListener listener = new HttpListener();
        private readonly object sync = new object();
        private readonly Dictionary<string, string> states = new Dictionary<string, string>();   // login state -> redirect_uri
        private readonly HashSet<string> codes = new HashSet<string>();
        private readonly HashSet<string> accessTokens = new HashSet<string>();
        private readonly HashSet<string> refreshTokens = new HashSet<string>();
        private readonly Dictionary<WebSocket, HttpListenerContext> sockets = new Dictionary<WebSocket, HttpListenerContext>();

        public SmartHQCloud(string accountFile)
        {
            account = JObject.Parse(File.ReadAllText(accountFile));
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(serve);
        }

        public JArray appliances => (JArray)account["appliances"];

        /// <summary>Send a message to every open websocket.</summary>
        public void Push(JObject message)
        {
            byte[] text = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            foreach (WebSocket socket in openSockets())
                lock (socket)
                    try { socket.SendAsync(new ArraySegment<byte>(text), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (Exception) { }
        }

        /// <summary>Break every open websocket.</summary>
        public void DropSockets()
        {
            lock (sync)
                foreach (HttpListenerContext context in sockets.Values)
                    context.Response.Abort();
        }

        /// <summary>Refuse every access token given so far; refresh tokens stay good.</summary>
        public void ExpireTokens()
        {
            lock (sync) accessTokens.Clear();
        }

        public void Stop()
        {
            DropSockets();
            listener.Close();
        }

        private List<WebSocket> openSockets()
        {
            lock (sync) return sockets.Keys.ToList();
        }

        private async Task serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => handle(context));
            }
        }

        private async Task handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            // the account pages may be asked with a doubled '/'
            string path = request.Url.AbsolutePath.Trim('/');
            lock (requests) requests.Add(request.HttpMethod + " /" + path);
            try
            {
                if (path == "socket" && request.IsWebSocketRequest)
                {
                    await stream(context);
                    return;
                }
                string body = new StreamReader(request.InputStream).ReadToEnd();
                lock (sync)
                {
                    if (path.StartsWith("v2/"))
                        api(context, request.HttpMethod, path.Substring(3), body);
                    else
                        accountPages(context, request.HttpMethod + " " + path, body);
                }
            }
            catch (Exception e)
            {
                answer(context, 500, e.Message);
            }
        }

        // ----- account pages and tokens

        private void accountPages(HttpListenerContext context, string route, string body)
        {
            var form = fields(body);
            switch (route)
            {
                case "GET oauth2/authorize":
                    var query = context.Request.QueryString;
                    if (query["client_id"] != (string)account["clientId"] || string.IsNullOrEmpty(query["redirect_uri"]))
                    {
                        answer(context, 400, "unknown client");
                        return;
                    }
                    string state = Guid.NewGuid().ToString("N");
                    states[state] = query["redirect_uri"];
                    answer(context, 200, "<html><body><form id=\"frmLogIn\" method=\"post\" action=\"/usernamepassword/login\">"
                        + "<input type=\"hidden\" name=\"state\" value=\"" + state + "\">"
                        + "<input type=\"text\" name=\"username\" value=\"\">"
                        + "<input type=\"password\" name=\"password\" value=\"\">"
                        + "</form></body></html>", "text/html");
                    return;

                case "POST usernamepassword/login":
                    if (!states.TryGetValue(form.GetValueOrDefault("state", string.Empty), out string redirect))
                        answer(context, 400, "unknown state");
                    else if (form.GetValueOrDefault("username") != (string)account["user"] || form.GetValueOrDefault("password") != (string)account["password"])
                        answer(context, 401, "<html><body><p class=\"wrong-email-or-password\">Wrong email or password.</p></body></html>", "text/html");
                    else
                    {
                        string code = Guid.NewGuid().ToString("N");
                        codes.Add(code);
                        context.Response.RedirectLocation = redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code;
                        answer(context, 302, string.Empty);
                    }
                    return;

                case "POST oauth/token":
                    string client = Convert.ToBase64String(Encoding.UTF8.GetBytes(account["clientId"] + ":" + account["clientSecret"]));
                    if (context.Request.Headers["Authorization"] != "Basic " + client)
                        answer(context, 401, "{\"error\":\"invalid_client\"}");
                    else if (form.GetValueOrDefault("grant_type") == "authorization_code" && codes.Remove(form.GetValueOrDefault("code", string.Empty)))
                        tokens(context, Guid.NewGuid().ToString("N"));
                    else if (form.GetValueOrDefault("grant_type") == "refresh_token" && refreshTokens.Contains(form.GetValueOrDefault("refresh_token", string.Empty)))
                        tokens(context, form["refresh_token"]);
                    else
                        answer(context, 400, "{\"error\":\"invalid_grant\"}");
                    return;
            }
            answer(context, 404, "not found");
        }

        private void tokens(HttpListenerContext context, string refresh)
        {
            string access = Guid.NewGuid().ToString("N");
            accessTokens.Add(access);
            refreshTokens.Add(refresh);
            answer(context, 200, new JObject() { ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 3600 }.ToString());
        }

        private static Dictionary<string, string> fields(string body)
        {
            return body.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=', 2))
                .ToDictionary(pair => Uri.UnescapeDataString(pair[0].Replace('+', ' ')), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : string.Empty);
        }

        // ----- v2 REST API

        private void api(HttpListenerContext context, string method, string path, string body)
        {
            string bearer = context.Request.Headers["Authorization"] ?? string.Empty;
            if (!bearer.StartsWith("Bearer ") || !accessTokens.Contains(bearer.Substring(7)))
            {
                answer(context, 401, "{\"error\":\"unauthorized\"}");
                return;
            }

            const string cAppliance = "OnDemand_Whirlpool/v1/appliances/";
            if (method == "GET" && path == "SingleComponent_EntityConfigurationWhirlpool/v1/subscriptions/me")
            {
                int page = int.TryParse(context.Request.QueryString["page"], out int asked) ? asked : 1;
                int size = (int)account["pageSize"];
                answer(context, 200, new JObject()
                {
                    ["devices"] = new JArray(appliances.Skip((page - 1) * size).Take(size).Select(a => new JObject() { ["id"] = a["id"] })),
                    ["totalCount"] = appliances.Count,
                    ["pageSize"] = size
                }.ToString());
            }
            else if (method == "GET" && path == "SingleComponent_EntityConfigurationWhirlpool/v1/socket/address")
                answer(context, 200, new JObject() { ["uri"] = "ws" + url.Substring(4) + "socket" }.ToString());
            else if (method == "GET" && path.StartsWith(cAppliance) && appliance(path.Substring(cAppliance.Length)) is JObject found)
                answer(context, 200, found.ToString());
            else if (method == "POST" && path == "data")
                command(context, JObject.Parse(body));
            else
                answer(context, 404, "{\"error\":\"not found\"}");
        }

        private JObject appliance(string id) => appliances.OfType<JObject>().FirstOrDefault(a => (string)a["id"] == id);

        /// <summary>Copy a command's fields into the state of the service that lists it, and tell the sockets.</summary>
        private void command(HttpListenerContext context, JObject request)
        {
            string id = (string)request["id"];
            JObject device = appliance(id);
            if (device == null)
            {
                answer(context, 404, "{\"error\":\"unknown device\"}");
                return;
            }
            var data = (JObject)request["data"];
            string commandType = (string)data["commandType"];
            JObject service = device["resources"].OfType<JObject>().FirstOrDefault(s =>
                   (string)s["serviceType"] == (string)request["serviceType"]
                && (string)s["domainType"] == (string)request["domainType"]
                && (string)s["serviceDeviceType"] == (string)request["serviceDeviceType"]);
            if (service == null || !service["supportedCommands"].Any(c => (string)c == commandType))
            {
                answer(context, 400, "{\"error\":\"unsupported command\"}");
                return;
            }

            var state = (JObject)service["state"];
            foreach (JProperty field in data.Properties().Where(p => p.Name != "commandType"))
                state[field.Name] = field.Value;
            service["lastStateTime"] = DateTime.UtcNow.ToString("o");
            answer(context, 200, "{}");

            Push(new JObject() { ["resource"] = "propertiesChanged", ["id"] = id, ["key"] = service["key"], ["state"] = state.DeepClone() });
            Push(new JObject() { ["resource"] = "commandResponse", ["id"] = id, ["data"] = new JObject() { ["commandType"] = commandType }, ["status"] = "success" });
        }

        // ----- websocket

        private async Task stream(HttpListenerContext context)
        {
            WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            lock (sync) sockets.Add(socket, context);
            try
            {
                var buffer = new byte[8192];
                var message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    lock (received) received.Add(JObject.Parse(Encoding.UTF8.GetString(message.ToArray())));
                    message.SetLength(0);
                }
            }
            catch (Exception) { }
            finally
            {
                lock (sync) sockets.Remove(socket);
                socket.Abort();
            }
        }

        private static void answer(HttpListenerContext context, int status, string body, string type = "application/json")
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
