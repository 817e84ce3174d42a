/*
 * Keeps the player's sign-in session with the game's auth backend. Every request goes through
 * Call, which adds the public key, an optional bearer token and a schema header, and turns failed
 * responses into AuthException. The session holds the tokens, the expiry in unix ms and the user
 * object; it lives in one static field and SetSession and Save mirror it to PlayerPrefs. Init must
 * run first: it restores the saved session, refreshes it when less than a minute remains, falls
 * back to an anonymous sign-up, then ensures a player profile. The email-code and OAuth flows
 * either upgrade the anonymous user or switch to another account, and return the old token when
 * the user changed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Mibera.Client
{
    public static class Auth
    {
        // -auth points a run at another sign-in host, such as one on this machine.
        public static string Url => GameApp.Arg("-auth") ?? "https://api.service.example";
        /// <summary>
        /// Sent as the apikey header on every request, whether or not a user token is also sent.
        /// </summary>
        const string AnonKey = "YOUR_ANON_KEY";
        /// <summary>
        /// PlayerPrefs key holding the JSON of the current session; it is deleted when there is
        /// none.
        /// </summary>
        const string PrefKey = "mibera.auth";

        /// <summary>
        /// Code carries the server's error code or a local one such as network, timeout or
        /// http_&lt;status&gt;. Status is the HTTP status, or 0 when no response was used.
        /// </summary>
        public sealed class AuthException : Exception
        {
            public readonly long Status;
            public readonly string Code;
            public AuthException(string code, long status) : base(code) { Code = code; Status = status; }
        }

        /// <summary>
        /// Json.NET stores this as is in PlayerPrefs, so the field names form the saved format;
        /// renamed fields would load as null from older saves.
        /// </summary>
        sealed class Session
        {
            public string access, refresh;
            public long expires;              // unix ms
            public JObject user;
        }

        static Session _s;
        /// <summary>
        /// Pending refresh shared by concurrent callers. DoRefresh clears it when it ends, so the
        /// next expiry starts a new attempt.
        /// </summary>
        static Task<bool> _refreshing;

        /// <summary>
        /// When either switch is set, Init returns at once, so _s stays null and Token yields null.
        /// </summary>
        public static bool Disabled => GameApp.Has("-noauth") || !string.IsNullOrEmpty(GameApp.Arg("-profile"));
        public static bool HasSession => _s != null;
        static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // client name and active language, sent with sign-up and email requests
        static object Metadata => new { client = "Mibera", lang = Loc.Code ?? "en" };

        // — HTTP —
        static async Task<JToken> Call(string method, string path, object body = null, string token = null, string profile = null)
        {
            // The 15 s timeout covers the whole request, and failures surface through the status
            // checks below.
            using var req = new UnityWebRequest(Url + path, method);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.timeout = 15;
            req.SetRequestHeader("apikey", AnonKey);
            req.SetRequestHeader("Content-Type", "application/json");
            if (token != null) req.SetRequestHeader("Authorization", "Bearer " + token);
            if (profile != null) req.SetRequestHeader("Content-Profile", profile);     // Mibera's own player schema
            if (body != null)
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)));
            var op = req.SendWebRequest();
            while (!op.isDone) await Task.Yield();

            string text = req.downloadHandler.text;
            JToken data = null;
            // A body that is not JSON is ignored rather than thrown, so the status checks still
            // decide the outcome.
            try { data = string.IsNullOrEmpty(text) ? null : JToken.Parse(text); } catch (Exception) {}
            // Connection failures get status 0, which DoRefresh treats as temporary and so keeps
            // the session.
            if (req.result == UnityWebRequest.Result.ConnectionError) throw new AuthException("network", 0);
            // The first of error_code, code, error or msg in the body names the error. With none,
            // a bare 502 for example becomes http_502.
            if (req.responseCode >= 400 || req.result != UnityWebRequest.Result.Success)
                throw new AuthException((string)(data?["error_code"] ?? data?["code"] ?? data?["error"] ?? data?["msg"])
                                        ?? "http_" + req.responseCode, req.responseCode);
            return data;
        }

        static void SetSession(JToken s)
        {
            // A response without an access token leaves the current session as it is.
            if (s == null || s["access_token"] == null) return;
            // expires_at is in seconds and is scaled to ms; otherwise expires_in counts from now
            // and defaults to 3600 s. For example, expires_in 3600 at now 1,000,000 ms gives
            // 4,600,000.
            long exp = s["expires_at"] != null ? (long)s["expires_at"] * 1000
                     : NowMs + (long)(s["expires_in"] ?? 3600) * 1000;
            _s = new Session { access = (string)s["access_token"], refresh = (string)s["refresh_token"],
                               expires = exp, user = (s["user"] as JObject) ?? _s?.user };
            Save();
        }

        static void Save()
        {
            if (_s == null) PlayerPrefs.DeleteKey(PrefKey);
            else PlayerPrefs.SetString(PrefKey, JsonConvert.SerializeObject(_s));
            PlayerPrefs.Save();
        }

        // Call once at startup. Failures never block the game.
        public static async Task Init()
        {
            if (Disabled) return;
            try {
                var saved = PlayerPrefs.GetString(PrefKey, "");
                // A corrupt saved value lands in the catch and counts as no session.
                _s = string.IsNullOrEmpty(saved) ? null : JsonConvert.DeserializeObject<Session>(saved);
            } catch (Exception) { _s = null; }
            try {
                // A rejected refresh token clears _s, so the next line signs up a new anonymous
                // user instead.
                if (_s != null && _s.expires - NowMs < 60000) await Refresh();
                if (_s == null) await Anonymous();
                await EnsureProfile();
            } catch (Exception e) { Debug.LogWarning("[Mibera] Comptes indisponibles : " + e.Message); }
        }

        static async Task Anonymous()
        {
            // A sign-up with no credentials creates an anonymous user and stores its session.
            SetSession(await Call("POST", "/auth/v1/signup", new { data = Metadata }));
        }

        static async Task EnsureProfile()
        {
            var t = await Token();
            if (t == null) return;
            // Errors are swallowed so sign-in flows continue; the mibera profile header selects
            // the player schema.
            try { await Call("POST", "/rest/v1/rpc/ensure_profile", new { lang = Loc.Code ?? "en" }, t, "mibera"); }
            catch (Exception) { }
        }

        // — Tokens —

        // Returns whether a new session exists. A single shared attempt: parallel requests must not race.
        static Task<bool> Refresh()
        {
            if (_s == null || string.IsNullOrEmpty(_s.refresh)) return Task.FromResult(false);
            // Callers arriving while a refresh runs get the same task instead of sending a second
            // request with the same refresh token.
            return _refreshing ?? (_refreshing = DoRefresh());
        }

        static async Task<bool> DoRefresh()
        {
            try {
                SetSession(await Call("POST", "/auth/v1/token?grant_type=refresh_token", new { refresh_token = _s.refresh }));
                return true;
            } catch (AuthException e) when (e.Status >= 400 && e.Status < 500) {
                _s = null; Save();              // session revoked or orphaned: rebuild it
                return false;
            } catch (Exception) { return false; }  // network error: keep the session, retry later
            finally { _refreshing = null; }
        }

        /// <summary>
        /// With no session this returns null. Near expiry it refreshes first: after a rejected
        /// refresh it returns null, and after a network failure it returns the old token, possibly
        /// expired.
        /// </summary>
        public static async Task<string> Token()
        {
            if (_s == null) return null;
            if (_s.expires - NowMs < 60000) await Refresh();
            return _s?.access;
        }

        /// <summary>
        /// Refreshes regardless of expiry, joining any running attempt, and returns the resulting
        /// token or null.
        /// </summary>
        public static async Task<string> ForceRefresh()
        {
            await Refresh();
            return _s?.access;
        }

        // — Account state —
        public static AccountInfo User
        {
            get {
                var u = _s?.user;
                if (u == null) return null;
                // A missing is_anonymous counts as not anonymous.
                var info = new AccountInfo { Id = (string)u["id"], Email = (string)u["email"], Anonymous = (bool?)u["is_anonymous"] == true };
                if (string.IsNullOrEmpty(info.Email)) info.Email = null;
                // Each provider name is listed once, even when the user has several identities
                // from the same provider.
                if (u["identities"] is JArray ids)
                    foreach (var id in ids) { var p = (string)id["provider"]; if (p != null && !info.Providers.Contains(p)) info.Providers.Add(p); }
                return info;
            }
        }
        public static async Task<AccountInfo> ReloadUser()
        {
            var t = await Token();
            if (t == null) return null;
            // Replaces the stored user with the server's current copy and persists it.
            _s.user = (JObject)await Call("GET", "/auth/v1/user", null, t);
            Save();
            return User;
        }

        // — Account linking (anonymous player → recoverable account) —
        //   Returns "link" when the current (anonymous) user's email is being updated,
        //   or "login" once a one-time code has been sent for signing in.
        public static async Task<string> SendEmailCode(string email)
        {
            var u = User;
            // Only an anonymous user is upgraded by setting its email. If the server reports the
            // address as taken, this falls through to a sign-in code for that existing account.
            if (u != null && u.Anonymous)
            {
                try
                {
                    await Call("PUT", "/auth/v1/user", new { email, data = Metadata }, await Token());
                    return "link";
                }
                catch (AuthException e) when (e.Code.Contains("exists") || e.Code.Contains("registered") || e.Code.Contains("already")) { }
            }
            // create_user lets the code also register an address that has no account yet.
            await Call("POST", "/auth/v1/otp", new { email, create_user = true, data = Metadata });
            return "login";
        }

        // Returns the previous access token when the signed-in user has changed.
        public static async Task<string> VerifyEmailCode(string email, string code, string mode)   // mode: "link" (email_change upgrade) or "login"
        {
            string previousToken = _s?.access, previousUser = User?.Id;
            var s = await Call("POST", "/auth/v1/verify",
                new { email, token = code.Trim(), type = mode == "link" ? "email_change" : "email" });
            if (s?["access_token"] != null) SetSession(s);
            await ReloadUser();
            await EnsureProfile();
            // The old token is returned only when the user id changed, for example when an
            // anonymous player signs in to an existing account.
            return User != null && User.Id != previousUser ? previousToken : null;
        }

        /// <summary>
        /// Base64url without padding, the form PKCE expects.
        /// </summary>
        static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // Opens the browser on the provider's consent screen and waits for the local callback.
        //   Returns the previous access token when the signed-in user has changed.
        //   If the provider account is already linked, signs that existing account in.
        public static async Task<string> OAuth(string provider, bool forceLogin = false)
        {
            // Binding port 0 asks the OS for a free loopback port, which is released again for the
            // HttpListener below.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string redirect = $"http://127.0.0.1:{port}/auth-callback";

            // PKCE: redeeming the code needs the verifier, which proves it is this client that started the flow
            var raw = new byte[32];
            // 32 random bytes encode to a 43-character verifier.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
            var verifier = Base64Url(raw);
            string challenge;
            // The challenge is the base64url SHA-256 of the verifier text.
            using (var sha = SHA256.Create()) challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

            var query = "provider=" + provider + "&redirect_to=" + Uri.EscapeDataString(redirect)
                      + "&code_challenge=" + challenge + "&code_challenge_method=s256";
            string previousToken = _s?.access, previousUser = User?.Id;
            // An anonymous user links the provider to the current account; otherwise, or when
            // forced, a plain sign-in flow runs.
            bool link = !forceLogin && User != null && User.Anonymous;
            string url;
            if (link)
            {
                // skip_http_redirect makes the server return the consent URL as JSON, because this
                // request needs the bearer token, which the browser would not send.
                var resp = await Call("GET", "/auth/v1/user/identities/authorize?" + query + "&skip_http_redirect=true", null, await Token());
                url = (string)resp["url"];
            }
            else url = Url + "/auth/v1/authorize?" + query;

            var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                Application.OpenURL(url);

                var contextTask = listener.GetContextAsync();
                // Waits at most five minutes for the browser to hit the callback; on timeout the
                // finally still closes the listener.
                if (await Task.WhenAny(contextTask, Task.Delay(TimeSpan.FromMinutes(5))) != contextTask)
                    throw new AuthException("timeout", 0);
                var ctx = contextTask.Result;
                var q = ctx.Request.QueryString;
                var code = q["code"];
                var problem = q["error_description"] ?? q["error"];

                // The browser gets a short page in the active language, showing done or error
                // depending on whether a code arrived. HtmlEncode keeps the translated text from
                // breaking the markup.
                string page =
                    "<!doctype html><meta charset=\"utf-8\"><title>Mibera</title>"
                    + "<body style=\"font-family:sans-serif;background:#2b1b3d;color:#fff3d6;display:flex;align-items:center;justify-content:center;height:100vh;margin:0;text-align:center\">"
                    + "<p style=\"font-size:22px\">" + WebUtility.HtmlEncode(Loc.T(code != null ? "account.browserDone" : "account.error")) + "</p></body>";
                var bytes = Encoding.UTF8.GetBytes(page);
                ctx.Response.ContentType = "text/html; charset=utf-8";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
                listener.Stop();

                if (code == null)
                {
                    // already linked elsewhere: switch to that account rather than staying anonymous
                    if (link && problem != null && (problem.Contains("already") || problem.Contains("exists") || problem.Contains("linked")))
                        return await OAuth(provider, forceLogin: true);
                    throw new AuthException(problem ?? "no_code", 0);
                }
                // The verifier made in this same call redeems the code.
                SetSession(await Call("POST", "/auth/v1/token?grant_type=pkce", new { auth_code = code, code_verifier = verifier }));
                await ReloadUser();
                await EnsureProfile();
                // Unlike the email path, this also returns null when there was no previous user.
                return User != null && previousUser != null && User.Id != previousUser ? previousToken : null;
            }
            finally { listener.Close(); }
        }

        // Returns to a fresh anonymous account, so the app is never without an identity.
        public static async Task SignOut()
        {
            var t = _s?.access;
            // The session is cleared and saved before logout, so a failing logout call still
            // leaves the device signed out.
            _s = null; Save();
            if (t != null) try { await Call("POST", "/auth/v1/logout", null, t); } catch (Exception) { }
            // Failures here are ignored, leaving _s null until a later Init.
            try { await Anonymous(); await EnsureProfile(); } catch (Exception) { }
        }

        public static async Task DeleteAccount()
        {
            var t = await Token();
            // A failing delete throws before the session is cleared, so the user stays signed in.
            if (t != null) await Call("POST", "/functions/v1/mibera-delete-account", new { }, t);
            _s = null; Save();
            try { await Anonymous(); await EnsureProfile(); } catch (Exception) { }
        }
    }
}
