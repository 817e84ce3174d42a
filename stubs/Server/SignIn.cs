// Stand-in for the game server and the sign-in service: accounts, sessions, e-mail codes and the provider flow.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Server;

public static class SignIn {
  sealed class User {
    public string Id, Email;
    public bool Anonymous;
    public JToken Data;
    public readonly List<string> Providers = new();
  }

  sealed class Session {
    public string UserId, Access, Refresh;
    public long Expires;
  }

  const int Life = 3600;
  static readonly Dictionary<string, User> Users = new();
  static readonly Dictionary<string, Session> ByAccess = new(), ByRefresh = new();
  static readonly Dictionary<string, (string Code, string Type, string User)> Mail = new();   // e-mail -> code waiting
  static readonly Dictionary<string, (string User, string Challenge)> Grants = new();        // provider code -> user
  static readonly Dictionary<string, string> Links = new();                                  // link request -> user

  public static void Map(WebApplication app) {
    Program.Map(app, "POST", "/auth/v1/signup", (c, b) => Start(New(true, b["data"])));
    Program.Map(app, "POST", "/auth/v1/token", (c, b) => Grant((string)c.Request.Query["grant_type"], b));
    Program.Map(app, "GET", "/auth/v1/user", (c, b) => Json(Me(c)));
    Program.Map(app, "PUT", "/auth/v1/user", (c, b) => Update(Me(c), b));
    Program.Map(app, "POST", "/auth/v1/otp", (c, b) => { Send((string)b["email"], "email", null); return new JObject(); });
    Program.Map(app, "POST", "/auth/v1/verify", (c, b) => Verify(b));
    Program.Map(app, "GET", "/auth/v1/authorize", (c, b) => Authorize(c.Request.Query));
    Program.Map(app, "GET", "/auth/v1/user/identities/authorize", (c, b) => new JObject { ["url"] = LinkUrl(c, Me(c)) });
    Program.Map(app, "POST", "/auth/v1/logout", (c, b) => { Logout(Bearer(c)); return Results.NoContent(); });
    Program.Map(app, "POST", "/rest/v1/rpc/ensure_profile", (c, b) => Game.ProfileOf(Me(c).Id));
    Program.Map(app, "POST", "/functions/v1/mibera-delete-account", (c, b) => { Delete(Me(c)); return new JObject(); });
  }

  public static string Bearer(HttpContext c) {
    string auth = c.Request.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
  }

  /// <summary>The account behind an access token; anyAge also takes an expired one (the session before a sign-in).</summary>
  public static string UserOf(string token, bool anyAge = false) =>
    token != null && ByAccess.TryGetValue(token, out var s) && (anyAge || s.Expires > Program.Now) && Users.ContainsKey(s.UserId) ? s.UserId : null;

  static User Me(HttpContext c) => Users.GetValueOrDefault(UserOf(Bearer(c)) ?? "") ?? throw new Status(401, "bad_jwt");

  static User New(bool anonymous, JToken data) {
    var u = new User { Id = Guid.NewGuid().ToString(), Anonymous = anonymous, Data = data };
    Users[u.Id] = u;
    return u;
  }

  /// <summary>
  /// Access and refresh tokens are random hex strings with no signature or claims inside, unlike
  /// the JWT access tokens of the sign-in service this stands in for.
  /// </summary>
  static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
  static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

  static JObject Json(User u) => new() {
    ["id"] = u.Id, ["email"] = u.Email, ["is_anonymous"] = u.Anonymous, ["user_metadata"] = u.Data,
    ["identities"] = new JArray(u.Providers.Select(p => new JObject { ["provider"] = p })),
  };

  static JObject Start(User u) {
    var s = new Session { UserId = u.Id, Access = Token(), Refresh = Token(), Expires = Program.Now + Life * 1000L };
    ByAccess[s.Access] = s;
    ByRefresh[s.Refresh] = s;
    return new JObject {
      ["access_token"] = s.Access, ["token_type"] = "bearer", ["expires_in"] = Life, ["refresh_token"] = s.Refresh, ["user"] = Json(u),
    };
  }

  static JObject Grant(string type, JObject b) {
    if (type == "refresh_token") {
      // A refresh token serves once; the new session replaces it.
      if (!ByRefresh.Remove((string)b["refresh_token"] ?? "", out var old) || !Users.TryGetValue(old.UserId, out var u))
        throw new Status(400, "refresh_token_not_found");
      return Start(u);
    }
    if (type == "pkce") {
      if (!Grants.Remove((string)b["auth_code"] ?? "", out var g) || !Users.TryGetValue(g.User, out var u))
        throw new Status(404, "flow_state_not_found");
      if (Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes((string)b["code_verifier"] ?? ""))) != g.Challenge)
        throw new Status(400, "bad_code_verifier");
      return Start(u);
    }
    throw new Status(400, "unsupported_grant_type");
  }

  // An e-mail given to an account starts an e-mail change, settled by the code sent to it.
  static JObject Update(User u, JObject b) {
    if (b["data"] != null) u.Data = b["data"];
    string email = (string)b["email"];
    if (email != null && email != u.Email) {
      if (Users.Values.Any(o => o.Email == email)) throw new Status(422, "email_exists");
      Send(email, "email_change", u.Id);
    }
    return Json(u);
  }

  // No mail leaves the machine: the code is printed, as a local mail catcher would show it.
  static void Send(string email, string type, string user) {
    if (string.IsNullOrWhiteSpace(email)) throw new Status(400, "validation_failed");
    string code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
    // A waiting code never expires here: it lasts until Verify uses it or a later Send to the same
    // address replaces it, whereas that service lets its codes lapse.
    Mail[email] = (code, type, user);
    Console.WriteLine($"[mail] to {email}: your code is {code}");
  }

  static JObject Verify(JObject b) {
    string email = (string)b["email"] ?? "";
    if (!Mail.TryGetValue(email, out var m) || m.Code != (string)b["token"] || m.Type != (string)b["type"])
      throw new Status(403, "otp_expired");
    Mail.Remove(email);
    var u = (m.User != null ? Users.GetValueOrDefault(m.User) : null) ?? Users.Values.FirstOrDefault(o => o.Email == email) ?? New(false, null);
    u.Email = email;
    u.Anonymous = false;
    if (!u.Providers.Contains("email")) u.Providers.Add("email");
    return Start(u);
  }

  // The provider's consent page, passed at once: the stand-in holds one identity per provider.
  static IResult Authorize(IQueryCollection q) {
    string provider = q["provider"], redirect = q["redirect_to"], link = q["link"];
    if (string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(redirect)) throw new Status(400, "validation_failed");
    var owner = Users.Values.FirstOrDefault(u => u.Providers.Contains(provider));
    if (link != null) {
      if (!Links.Remove(link, out var linking) || !Users.TryGetValue(linking, out var asker))
        return Results.Redirect(redirect + "?error=invalid_request");
      if (owner != null && owner != asker)
        return Results.Redirect(redirect + "?error=identity_already_exists&error_description=" + Uri.EscapeDataString("Identity is already linked to another user"));
      owner = asker;
    }
    owner ??= New(false, null);
    owner.Anonymous = false;
    if (!owner.Providers.Contains(provider)) owner.Providers.Add(provider);
    string code = Token();
    Grants[code] = (owner.Id, (string)q["code_challenge"]);
    return Results.Redirect(redirect + "?code=" + code);
  }

  // The consent URL for linking a provider to the signed-in account.
  static string LinkUrl(HttpContext c, User u) {
    string link = Token();
    Links[link] = u.Id;
    return $"{c.Request.Scheme}://{c.Request.Host}/auth/v1/authorize{c.Request.QueryString}&link={link}";
  }

  static void Logout(string token) {
    if (token != null && ByAccess.Remove(token, out var s)) ByRefresh.Remove(s.Refresh);
  }

  static void Delete(User u) {
    Users.Remove(u.Id);
    foreach (var s in ByAccess.Values.Where(s => s.UserId == u.Id).ToList()) {
      ByAccess.Remove(s.Access);
      ByRefresh.Remove(s.Refresh);
    }
    Game.Delete(u.Id);
  }
}
