using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Synchronous HTTP session on one linked address. Redirects are never followed on their own: getString
    /// and landed follow them while they stay on the linked host.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        public const string cGet = "GET";
        public const string cPost = "POST";
        public const string cApplicationJson = "application/json";
        public const string cEmpty = "";

        /// <summary>Feedback handler(s)</summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>The last response; null when the last request got none.</summary>
        public HttpResponseMessage Response { get; private set; }

        private readonly HttpClientHandler handler;
        private readonly HttpClient client;
        private Uri linked;
        private string contentType;

        /// <param name="cookies">keep the cookies the server sets</param>
        /// <param name="keepAlive">keep the connection open between requests</param>
        public SOLNOTECHttp(bool cookies, bool keepAlive)
        {
            handler = new HttpClientHandler() { AllowAutoRedirect = false, UseCookies = cookies };
            client = new HttpClient(handler);
            client.DefaultRequestHeaders.ConnectionClose = !keepAlive;
        }

        /// <summary>Set the base for relative addresses, the timeout and the default body type.</summary>
        public void Link(string url, int timeoutSeconds, string contentType = null)
        {
            onConsole?.Invoke("SOLNOTECHttp.Link: " + url);
            linked = new Uri(url);
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            this.contentType = contentType;
        }

        public void AddAcceptHeader(string type)
        {
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(type));
        }

        /// <summary>Send this bearer token from now on, in place of the last one.</summary>
        public void AddBearerAuthentication(string token)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        public void AddCookie(string name, string value)
        {
            handler.CookieContainer.Add(linked, new Cookie(name, value));
        }

        /// <summary>GET a page, following up to followRedirects redirects on the linked host.</summary>
        /// <returns>the body whatever the status; null when no response came</returns>
        public string getString(string url, int followRedirects = 0)
        {
            string page = send(new HttpRequestMessage(HttpMethod.Get, new Uri(linked, url)));
            landed(ref page, followRedirects);
            return page;
        }

        /// <summary>POST a body; a "content-type" header sets its type. Redirects are not followed.</summary>
        /// <returns>the body whatever the status; null when no response came</returns>
        public string postString(string url, string body, Dictionary<string, string> headers, string contentType)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(linked, url));
            string type = contentType ?? this.contentType;
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                if (header.Key.Equals("content-type", StringComparison.OrdinalIgnoreCase))
                    type = header.Value;
                else
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            request.Content = new StringContent(body ?? cEmpty, Encoding.UTF8);
            if (type != null)
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(type);
            return send(request);
        }

        /// <summary>
        /// While the last response redirects, fetch its location on the linked host into page. A location on
        /// another host (the app's redirect address) is returned without fetching it.
        /// </summary>
        /// <returns>where the browser landed; null when there was no response</returns>
        public Uri landed(ref string page, int followRedirects)
        {
            for (int index = 0; index < followRedirects && Response?.Headers.Location != null; index++)
            {
                var location = new Uri(Response.RequestMessage.RequestUri, Response.Headers.Location);
                if (!location.Host.Equals(linked.Host, StringComparison.OrdinalIgnoreCase))
                    return location;
                page = send(new HttpRequestMessage(HttpMethod.Get, location));
            }
            return Response?.RequestMessage.RequestUri;
        }

        private string send(HttpRequestMessage request)
        {
            onConsole?.Invoke("SOLNOTECHttp: " + request.Method + " " + request.RequestUri);
            Response = null;
            try
            {
                Response = client.SendAsync(request).GetAwaiter().GetResult();
                return Response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHttp: " + request.Method + " " + request.RequestUri, e);
            }
            return null;
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
