/*
 * Obtains and caches an OAuth2 access token for a cloud account, either by trading a stored
 * refresh token or by walking the hosted login pages with a username and password and then
 * exchanging the authorization code they return. Link must be called first to supply the account;
 * access is then the entry point, which returns the cached token until its adjusted expiry and
 * otherwise tries tryRefresh and then tryLogin. Both paths end in post and handleExchangeResult,
 * which store the token, its expiry and any new refresh token while access holds the shared lock.
 * The static form helpers pull input fields out of returned HTML so each login page can be
 * resubmitted with its hidden values. Progress, errors and exceptions are reported only through
 * the callback fields.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

using Newtonsoft.Json.Linq;

using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    #region Authorization for SmartHQ cloud service

    /// <summary>
    /// Cloud account authorization
    /// </summary>
    public class SmartHQAuth : IDisposable
    {
        /// <summary>
        /// Null arguments become empty strings; tryLogin refuses to start while the client id or
        /// secret is empty, and the redirect URI is sent unchanged in every request.
        /// </summary>
        public SmartHQAuth(string clientId, string clientSecret, string redirectUri)
        {
            _clientId = clientId ?? string.Empty;
            _clientSecret = clientSecret ?? string.Empty;
            _redirectUri = redirectUri ?? string.Empty;
        }

        /// <summary>Get or set the timeout</summary>
        public int timeout { get => _timeout; set => _timeout = value; }

        /// <summary>Get or set the region</summary>
        public string region { get => _region; set => _region = value; }

        /// <summary>Get the current access token, if any</summary>
        public string accessToken { get => _accessToken; }

        /// <summary>
        /// The setter is private, so the token changes only inside this class: under mLock
        /// everywhere except Dispose.
        /// </summary>
        private void setAccessToken(string value) => _accessToken = value;

        /// <summary>Get the expiration time of the access token</summary>
        public DateTime expires { get => _expires; }

        /// <summary>
        /// Holds a time about a minute before the server's stated expiry; DateTime.MinValue makes
        /// the next access call renew.
        /// </summary>
        private void setExpires(DateTime value) => _expires = value;

        /// <summary>Get the current refresh token</summary>
        public string token => _refresh;

        /// <summary>Authorization URL - the cloud that handles the account</summary>
        public static string cAuthUrl = "https://accounts.brillion.geappliances.com/";
        /// <summary>
        /// Content type passed with every form POST, both to the token endpoint and to the login
        /// pages.
        /// </summary>
        public const string cForm = "application/x-www-form-urlencoded";
        /// <summary>
        /// Cookie name that createHttp sets on each new client, with the current region as its
        /// value.
        /// </summary>
        public const string cRegionCookie = "abgea_region";
        public const string cRegion = "us-east-1";

        /// <summary>Feedback handler(s)</summary>
        public Action<string> onConsole, onError, onToken;
        /// <summary>
        /// Receives a method name and the caught exception from tryLogin and from the HTTP clients.
        /// </summary>
        public Action<string, Exception> onException;
        /// <summary>
        /// Raised after onError only when account credentials are missing or rejected, not for
        /// client-credential, network or unrecognized-page failures.
        /// </summary>
        public Action onInvalidLogin;

        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _redirectUri;
        /// <summary>
        /// Serializes Link, access and invalidate, so only one caller at a time can run a refresh
        /// or login sequence.
        /// </summary>
        private readonly object mLock = new object();
        private string _username = string.Empty;
        private string _password = string.Empty;
        /// <summary>
        /// An empty refresh token makes access skip tryRefresh and go straight to tryLogin.
        /// </summary>
        private string _refresh = string.Empty;
        /// <summary>
        /// Passed to the HTTP client's Link each time createHttp builds one, so a change only
        /// affects later requests.
        /// </summary>
        private int _timeout = 20;
        private string _region = cRegion;
        private string _accessToken = string.Empty;
        private DateTime _expires = DateTime.MinValue;

        /// <summary>
        /// Only the access token is cleared; the refresh token and credentials remain, so the next
        /// access call will try to refresh.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke(nameof(Dispose));
            setAccessToken(string.Empty);
        }

        /// <summary>
        /// Set up the account
        /// </summary>
        /// <param name="username">For the account</param>
        /// <param name="password">Account login password</param>
        /// <param name="saved">Saved token, if any</param>
        public void Link(string username, string password, string saved = "")
        {
            onConsole?.Invoke($"{nameof(Link)}: <{username}> saved={!string.IsNullOrEmpty(saved)}");
            lock (mLock)
            {
                _username = (username ?? string.Empty).Trim();
                _password = password ?? string.Empty;
                // A saved refresh token lets the first access call try tryRefresh before falling
                // back to a password login.
                _refresh = (saved ?? string.Empty).Trim();
                // Clearing the token and expiry forces the next access call to renew for the new
                // account instead of reusing a token from the previous one.
                setAccessToken(string.Empty);
                setExpires(DateTime.MinValue);
            }
        }

        /// <summary>
        /// Get access token
        /// </summary>
        /// <returns></returns>
        public string access()
        {
            onConsole?.Invoke(nameof(access));
            // The whole renewal runs under the lock, so concurrent callers wait for a single
            // refresh or login instead of starting their own; an empty string means every path
            // failed.
            lock (mLock)
            {
                // 1| don't refresh until close-enough to expiration
                if (accessToken.Length > 0 && DateTime.UtcNow < expires)
                    return accessToken;

                // 2| if we have a token, try to refresh it to get an access token
                if (_refresh.Length > 0 && tryRefresh())
                    return accessToken;

                // 3| we didn't have a refresh token, or that didn't work
                if (tryLogin())
                    return accessToken;

                // xx| couldn't do it
                return string.Empty;
            }
        }

        /// <summary>
        /// Invalidate the access token
        /// </summary>
        public void invalidate()
        {
            onConsole?.Invoke(nameof(invalidate));
            lock(mLock)
            {
                // Only the expiry is reset: the next access call skips the cached token but keeps
                // the refresh token and tries tryRefresh first.
                setExpires(DateTime.MinValue);
            }
        }

        /// <summary>
        /// Get access token
        /// </summary>
        /// <param name="content">Result of token request call</param>
        /// <returns>True if an access token was received</returns>
        private bool handleExchangeResult(string content)
        {
            onConsole?.Invoke(nameof(handleExchangeResult));

            JObject? jobject = null;
            // A body that is not JSON, including an empty error response, leaves jobject null, so
            // the method returns false.
            try { jobject = JObject.Parse(content ?? string.Empty); }
            catch { }
            var at = (string?)jobject?[cAccessToken] ?? string.Empty;
            if (at.Length == 0) return false;
            // A missing expires_in counts as one hour; for example, 3600 gives an expiry 3540
            // seconds from now, while 90 gives max(60, 30) = 60 seconds.
            var secs = jobject?["expires_in"] != null ? jobject["expires_in"].Value<int>() : 60 * 60;
            setAccessToken(at);
            setExpires(DateTime.UtcNow.AddSeconds(Math.Max(60, secs - 60))); // renew a minute early, but no sooner than a minute from now
            var s = (string?)jobject[cRefreshToken] ?? string.Empty;
            // The refresh token is replaced, and onToken raised, only when a non-empty and
            // different value arrives; the caller can keep that value and later hand it back as
            // Link's saved argument.
            if (s.Length > 0 && s != _refresh)
            {
                _refresh = s;
                onToken?.Invoke(_refresh);
            }
            return true;
        }

        /// <summary>
        /// Post form to URL endpoint
        /// </summary>
        /// <param name="http">HTTP</param>
        /// <param name="fields">Form</param>
        /// <returns>Result from service</returns>
        private string post(SOLNOTECHttp http, string[] fields)
        {
            // fields[1] is the grant type value, so the log shows whether this call is a refresh
            // or a code exchange.
            onConsole?.Invoke($"{nameof(post)}:{fields[1]}");

            // The caller's entries are read as name, value pairs, and client id, secret and
            // redirect URI are appended the same way.
            var form = new List<string>(fields)
            {
                cClientId, _clientId,
                cClientSecret, _clientSecret,
                cRedirectUri, _redirectUri
            };

            // basic credentials are "{client id}:{client secret}", base64 encoded
            var basicCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_clientId}:{_clientSecret}"));

            // headers to the standard post object
            var headers = new Dictionary<string, string>()
            {
                { cAccept /* key */ , cFormValue /* value */ },
                { cAuthorization /* key */ , $"{cBasic} {basicCredentials}" /* value */ }
            };
            // with headers
            return http.postString(cOAuth2Token, SOLNOTECAuth0.form(form.ToArray()), headers, cForm);
        }

        /// <summary>
        /// Try to refresh the token
        /// </summary>
        /// <returns>True if we got a token</returns>
        private bool tryRefresh()
        {
            onConsole?.Invoke(nameof(tryRefresh));

            {
                // The client is disposed when this block ends, on success and on failure.
                using var http = createHttp();
                // Sends grant_type=refresh_token and refresh_token set to the stored token.
                var result = post(http, new[] { cGrantType, cRefreshToken, cRefreshToken, _refresh });
                if (handleExchangeResult(result)) return true;

                // handle various responses
                var statusCode = (int?)http.Response?.StatusCode ?? 0;
                // Only 400, 401 or 403 clears the refresh and access tokens here; either way a
                // false return makes access go on to tryLogin.
                if (statusCode == 400 || statusCode == 401 || statusCode == 403)
                {
                    onConsole?.Invoke($"bad response {statusCode}: {result}");
                    _refresh = string.Empty;
                    setAccessToken(string.Empty);
                }
                return false; 
            }
        }

        /// <summary>
        /// Gather up query or post form inputs
        /// </summary>
        /// <param name="page">From page load</param>
        /// <param name="formId">The id of the form</param>
        /// <returns>Map of input field name to its default value</returns>
        public static Dictionary<string, string> inputs(string page, string formId)
        {
            var result = new Dictionary<string, string>();

            // get the form body
            var form = Regex.Match(page ?? string.Empty,
                $"<form(?=(?:[^>]*{Regex.Escape(formId)}))[^>]*>(.+?)</form[^>]*>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // With no matching form, the result is an empty map.
            if (!form.Success) return result;

            // get inputs
            foreach (Match input in Regex.Matches(form.Groups[1].Value, "<input[^>]*>", RegexOptions.IgnoreCase))
            {
                // The name must be quoted and contain no whitespace; inputs without such a name
                // are skipped.
                var name = Regex.Match(input.Value, @"\s*name=['""](\S+)['""]", RegexOptions.IgnoreCase);
                if (!name.Success || name.Groups[1].Value.Length == 0) continue;
                // A value that is absent, unquoted or contains whitespace yields an empty string,
                // and a later input with the same name overwrites an earlier one; for example,
                // <input name="state" value="abc"> adds state mapped to abc.
                var value = Regex.Match(input.Value, @"\s*value=['""](\S*)['""]", RegexOptions.IgnoreCase);
                result[WebUtility.HtmlDecode(name.Groups[1].Value)] = value.Success ? WebUtility.HtmlDecode(value.Groups[1].Value) : string.Empty;
            }
            return result;

        }
        private static Dictionary<string, string> formPost(string page)
        {
            // Uses the attribute text of the first form tag to select that same form in inputs.
            var m = Regex.Match(page ?? string.Empty, @"<form\s([^>]+)>", RegexOptions.IgnoreCase);
            // A page with no form yields an empty map, so callers can still add their own fields
            // to it.
            return m.Success ? inputs(page, m.Groups[1].Value) : new Dictionary<string, string>();
        }
        private static string form(Dictionary<string, string> inputs)
        {
            var result = new List<string>();
            // Flattens the map into name, value pairs in dictionary enumeration order for
            // SOLNOTECAuth0.form.
            foreach(var input in inputs) result.AddRange(new[] { input.Key, input.Value });
            return SOLNOTECAuth0.form(result.ToArray());
        }
        private static string formPostUri(string page)
        {
            // Takes the action attribute of the first form tag that has one, then strips embedded
            // tags, decodes entities and trims; tryLogin uses this only as text for an error
            // message.
            var m = Regex.Match(page ?? string.Empty,
                @"<form[^>]+action=['""]([^'""]+)['""]",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) return string.Empty;
            return WebUtility.HtmlDecode(Regex.Replace(m.Groups[1].Value, @"<[^>]+>", string.Empty)).Trim();
        }

        private static string queryParam(Uri uri, string key)
        {
            // Finds the key after ? or &, takes the value up to the next & or #, then unescapes
            // it; for example, ?code=a%2Fb&state=x with key code gives a/b, and a null uri or
            // absent key gives an empty string.
            var m = Regex.Match(uri?.Query ?? string.Empty, $"(?:\\?|&){key}=([^&#]*)");
            if (!m.Success) return string.Empty;
            return Uri.UnescapeDataString(m.Groups[1].Value);
        }

        /// <summary>
        /// Each call builds a new client that the caller owns and must dispose: tryRefresh does so
        /// with using, tryLogin in its finally block.
        /// </summary>
        private SOLNOTECHttp createHttp()
        {
            var http = new SOLNOTECHttp(true, false)
            {
                 onConsole = onConsole
                 , onException = onException
            };
            http.Link(cAuthUrl, timeout);
            // The cookie is set on every new client, so a change to region applies from the next
            // renewal.
            http.AddCookie(cRegionCookie, region); // mark cookies like the web app
            return http;
        }

        private string auth0(SOLNOTECHttp http, string url, Dictionary<string, string> inputs)
        {
            onConsole?.Invoke($"{nameof(auth0)}: {url}");
            // Posts the map as a URL-encoded form to the given path after cAuthUrl, with an Origin
            // header equal to cAuthUrl minus its trailing slash, and returns the response body.
            return http.postString(cAuthUrl + url, form(inputs), new Dictionary<string, string>()
            {
                { "Origin", cAuthUrl.TrimEnd('/') }
                , { "content-type", SOLNOTECAuth0.cForm }
            }, cForm);

        }

        private bool invalidLogin(string reason)
        {
            onError?.Invoke(reason);
            onInvalidLogin?.Invoke();
            // Always returns false so callers can report the failure and leave in one statement.
            return false;
        }

        /// <summary>
        /// Try to log in
        /// </summary>
        private bool tryLogin()
        {
            onConsole?.Invoke($"{nameof(tryLogin)}:{_username}");

            try
            {
                // Clearing the state first means a failed login leaves no token, so access returns
                // an empty string.
                _refresh = string.Empty;
                setAccessToken(string.Empty);
                setExpires(DateTime.MinValue);

                // check credentials
                if (_clientId.Length == 0 || _clientSecret.Length == 0)
                {onError?.Invoke("Instance credentials required"); return false; }
                // Missing client credentials only raise onError, while missing account credentials
                // also raise onInvalidLogin through invalidLogin.
                if (_username.Length == 0 || _password.Length == 0)
                {return invalidLogin("Username and password required");}

                var http = createHttp();
                try
                {
                    // Opens the authorize endpoint with response_type=code and
                    // login_hint=password, following one redirect.
                    var page = http.getString(cOAuth2Auth + SOLNOTECAuth0.form(new[] {
                                cClientId, _clientId,
                                cResponseType, cCode,
                                cLoginHint, cPassword,
                                cRedirectUri, _redirectUri })
                                , followRedirects: 1);
                    var landing = http.landed(ref page, 10);
                    Dictionary<string,string> firstReq = inputs(page, cLoginForm);
                    // A null landing URI or a page without the login form's fields stops the login
                    // with the status code and path.
                    if (landing == null || firstReq.Count == 0)
                    {
                        onError?.Invoke($"failed with {(int?)http.Response?.StatusCode} at {landing?.AbsolutePath ?? "/"}");
                        return false;
                    }
                    // The login form's own fields, hidden ones included, are posted back with the
                    // username and password filled in.
                    firstReq["username"] = _username;
                    firstReq["password"] = _password;

                    page = auth0(http, cUsernamePassword, firstReq);
                    landing = http.landed(ref page, followRedirects: 10);

                   
                    // Auth0 stretches through several pages
                    for (int index = 0; index < 5; index++)
                    {
                        // A code on a URI outside the auth host means the flow has reached the
                        // redirect URI, so that code is exchanged for tokens; a code on the auth
                        // host itself is ignored.
                        var code = queryParam(landing, cCode);
                        if (code.Length > 0 && !landing.Host.Equals(new Uri(cAuthUrl).Host, StringComparison.OrdinalIgnoreCase))
                                return exchangeCode(http, code);
                        if (landing == null) { onError?.Invoke("abrupt auth termination"); return false; }
                        // stop attempts when login failed
                        var current = page ?? string.Empty;
                        // Both error markers end the loop at once as a rejected login rather than
                        // letting it retry.
                        if (current.Contains("wrong-email-or-password") || current.Contains("wrong-email-or-pass"))
                        {
                            return invalidLogin("Invalid username or password");
                        }
                                
                        // advance to appropriate form
                        if (current.Contains("email-verification"))
                        {
                            onConsole?.Invoke("email-verification");
                            // The email verification page is resubmitted with its own fields
                            // unchanged.
                            var required = inputs(current, "email-verification");
                            page = auth0(http, cEmailVerification, required);
                            landing = http.landed(ref page, followRedirects: 10);
                            continue;
                        }
                        if (current.Contains("consent_submit"))
                        {
                            onConsole?.Invoke("consent");
                            // The consent page is answered by posting the first form's fields plus
                            // action=consent_submit and consent_submit=Agree.
                            var consent = formPost(current);
                            consent["action"] = "consent_submit";
                            consent["consent_submit"] = "Agree";
                            page = auth0(http, cConsentSubmit, consent);
                            landing = http.landed(ref page, followRedirects: 10);
                            continue;
                        }
                        var form = inputs(current, cLoginForm);
                        // A page whose login form asks for a password gets the stored password
                        // again.
                        if (form.ContainsKey("password"))
                        {
                            onConsole?.Invoke("password");
                            form["password"] = _password;
                            page = auth0(http, cPasswordUrl, form);
                            landing = http.landed(ref page, followRedirects: 10);
                            continue;
                        }

                        // detect and report a problem
                        var reason = formPostUri(current);
                        if (reason.Length > 0 || form.ContainsKey("password"))
                            return invalidLogin("Login not accepted" + (reason.Length > 0 ? " by '" + reason + "'" : string.Empty));
                        
                        // unfamiliar page
                        onError?.Invoke($"Our program doesn't recognize the Auth0 page at '{landing.AbsolutePath}'");
                        return false;
                    }

                    // Five page steps without reaching a code end here, and the method returns
                    // false after the finally block.
                    onError?.Invoke("Our program made excessive Auth0 page advance attempts");

                }
                finally
                {
                    // Runs on every exit, including the return from exchangeCode, so the client
                    // outlives the exchange.
                    http?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any exception is reported through onException and the method returns false.
                onException?.Invoke("tryLogin", ex);
            }
            return false;
        }

        private bool exchangeCode(SOLNOTECHttp http, string code)
        {
            onConsole?.Invoke($"{nameof(exchangeCode)}: ");
            // Sends grant_type=authorization_code and the code on the same client the login pages
            // used.
            var result = post(http, new[] { cGrantType, cAuthorizationCode, cCode, code });
            if (handleExchangeResult(result)) return true; // got it

            // Reports the status code and raw response body when no access token came back.
            onError?.Invoke($"OAuth2 error (code {(int?)http.Response?.StatusCode}): {result}");
            return false;
        }

        // basic credentials header
        private const string cAuthorization = "Authorization";
        private const string cBasic = "Basic";

        private const string cAccept = "Accept";
        /// <summary>
        /// Used as the Accept header value on token requests.
        /// </summary>
        private const string cFormValue = "application/x-www-form-urlencoded"; // core data return form post

        #region urls used with Auth0 account integration

        private const string cOAuth2Auth = "/oauth2/authorize?";
        /// <summary>
        /// Text that must appear in a form tag's attributes for inputs to treat it as the login
        /// form.
        /// </summary>
        private const string cLoginForm = "frmLogIn";
        private const string cUsernamePassword = "/usernamepassword/login";
        private const string cEmailVerification = "/email-verification";
        private const string cConsentSubmit = "/consent";
        private const string cPasswordUrl = "/login/password";
        private const string cOAuth2Token = "/oauth/token";

        #endregion urls used with Auth0 account integration

        #region form values for authorization and token requests

        private const string cClientId = "client_id";
        private const string cClientSecret = "client_secret";
        private const string cRedirectUri = "redirect_uri";

        // builds the form for token request POST body
        private const string cGrantType = "grant_type";
        private const string cAuthorizationCode = "authorization_code";
        private const string cRefreshToken = "refresh_token";

        /// <summary>
        /// Sent in the authorize request with the value "password".
        /// </summary>
        private const string cLoginHint = "login_hint";
        private const string cResponseType = "response_type";
        private const string cCode = "code";

        private const string cPassword = "password";

        private const string cAccessToken = "access_token";

        #endregion form values for authorization and token requests

    }

    #endregion Authorization for SmartHQ cloud service
}
