// Stand-in for the game server and the sign-in service: one process on 127.0.0.1, everything in memory.
using System.Globalization;
using System.Security.Cryptography;
using Mibera.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Server;

/// <summary>An answer other than 200, with the code the sign-in client reads.</summary>
public sealed class Status : Exception {
  public readonly int Code;
  public Status(int code, string error) : base(error) { Code = code; }
}

public static class Program {
  // Every request and the clock take this one lock: the stand-in is small, the state is shared.
  public static readonly object Gate = new();
  public static long? PlanningMs, FightMs, UnlockMs;
  static Version _minClient, _latestClient;
  static Timer _clock;
  public static long Now => Environment.TickCount64;

  // As the client's: camelCase, nulls left out; dictionary keys (traitBonus) kept as they are.
  static readonly JsonSerializerSettings Json = new() {
    ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
    NullValueHandling = NullValueHandling.Ignore,
  };

  public static int Main(string[] args) {
    if (args.Length == 0 || !int.TryParse(args[0], out int port)) {
      Console.Error.WriteLine("usage: Server PORT [--planning S] [--fight S] [--unlock S] [--bot-wait S] [--min-client V] [--latest-client V] [--seed N] [--season S]");
      return 2;
    }
    for (int i = 1; i + 1 < args.Length; i += 2) {
      string v = args[i + 1];
      long ms = double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? (long)(s * 1000) : -1;
      switch (args[i]) {
        case "--planning": PlanningMs = ms; break;
        case "--fight": FightMs = ms; break;
        case "--unlock": UnlockMs = ms; break;
        case "--bot-wait": Game.Queue.BotAfterMs = ms; break;
        case "--min-client": _minClient = Version.Parse(v); break;
        case "--latest-client": _latestClient = Version.Parse(v); break;
        case "--seed": Game.Rnd = new Random(int.Parse(v)); break;
        case "--season": Game.Season.StartUtc = DateTime.UtcNow; Game.Season.EndUtc = Game.Season.StartUtc.AddMilliseconds(ms); break;
        default: Console.Error.WriteLine("unknown setting " + args[i]); return 2;
      }
    }

    var builder = WebApplication.CreateBuilder();
    builder.Logging.SetMinimumLevel(LogLevel.Warning);
    var app = builder.Build();
    app.Urls.Add("http://127.0.0.1:" + port);
    GameRoutes(app);
    SignIn.Map(app);
    _clock = new Timer(_ => {
      try { lock (Gate) Game.Tick(); }
      catch (Exception e) { Console.Error.WriteLine(e); }
    }, null, 250, 250);
    Console.WriteLine($"game API on http://127.0.0.1:{port}/mibera, sign-in on http://127.0.0.1:{port}");
    app.Run();
    return 0;
  }

  static void GameRoutes(WebApplication app) {
    const string A = "/mibera/api";
    Map(app, "GET", A + "/client", (c, b) => {
      string status = ClientOf(c) < _minClient ? "required" : ClientOf(c) < _latestClient ? "update" : "ok";
      if (status == "ok") return new ClientInfo { status = status };
      string site = "http://" + c.Request.Host + "/mibera/download";
      return new ClientInfo { status = status, latest = Latest.ToString(), url = site,
        installer = site + "/mibera-" + Latest + ".bin", sha256 = Convert.ToHexStringLower(SHA256.HashData(Installer(Latest))) };
    });
    // The installer is a placeholder file: the stand-in has no build to hand out, only bytes with a digest.
    app.MapGet("/mibera/download", () => Results.Text("Mibera " + Latest, "text/plain"));
    app.MapGet("/mibera/download/mibera-{v}.bin", (string v) => Results.Bytes(Installer(Version.Parse(v)), "application/octet-stream"));
    Map(app, "POST", A + "/profile", (c, b) => Game.ProfileOf(Who(c, b)));
    Map(app, "GET", A + "/season", (c, b) => Game.SeasonOf());
    Map(app, "POST", A + "/profile/season/ack", (c, b) => Game.Ack(Who(c, b)));
    Map(app, "POST", A + "/account/claim", (c, b) => Game.Claim(SignIn.UserOf(SignIn.Bearer(c)) ?? throw new Status(401, "bad_jwt"), b));
    Map(app, "POST", A + "/profile/name", (c, b) => Game.SetName(Who(c, b), (string)b["name"]));
    Map(app, "GET", A + "/leaderboard", (c, b) => Game.Leaderboard(Who(c, b)));
    Map(app, "POST", A + "/profile/delete", (c, b) => { Game.Delete(Who(c, b)); return new { }; });
    Map(app, "POST", A + "/collection", (c, b) => Game.CollectionOf(Game.Get(Who(c, b))));
    Map(app, "POST", A + "/chest/unlock", (c, b) => Game.Unlock(Who(c, b), (int?)b["slot"] ?? -1));
    Map(app, "POST", A + "/chest/open", (c, b) => Game.Open(Who(c, b), (int?)b["slot"] ?? -1));
    Map(app, "POST", A + "/hero/upgrade", (c, b) => Game.Upgrade(Who(c, b), (string)b["hero"]));
    Map(app, "POST", A + "/queue", (c, b) => ClientOf(c) < _minClient ? Results.StatusCode(426) : (object)Game.Enqueue(Who(c, b), (string)b["mode"]));
    Map(app, "GET", A + "/queue/{ticket}", (c, b) => Game.StatusOf(Arg(c, "ticket")));
    Map(app, "DELETE", A + "/queue/{ticket}", (c, b) => { Game.Cancel(Arg(c, "ticket")); return new { }; });
    Map(app, "GET", A + "/match/{token}/state", (c, b) => Table.SeatOf(Arg(c, "token")).State());
    Map(app, "POST", A + "/match/{token}/action", (c, b) => Table.SeatOf(Arg(c, "token")).Act(b));
    Map(app, "POST", A + "/match/{token}/ready", (c, b) => { Table.SeatOf(Arg(c, "token")).Ready((int?)b["round"]); return new { }; });
    Map(app, "POST", A + "/match/{token}/forfeit", (c, b) => Table.SeatOf(Arg(c, "token")).Forfeit());
    Map(app, "GET", A + "/match/{token}/round/{round:int}", (c, b) => Table.SeatOf(Arg(c, "token")).Round(int.Parse(Arg(c, "round"))));
  }

  /// <summary>Body read as JSON, the handler run under the lock, its answer written as the client reads it.</summary>
  public static void Map(WebApplication app, string method, string path, Func<HttpContext, JObject, object> handler) =>
    app.MapMethods(path, new[] { method }, async (HttpContext c) => {
      string text = await new StreamReader(c.Request.Body).ReadToEndAsync();
      try {
        var body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
        object answer;
        lock (Gate) answer = handler(c, body);
        return answer as IResult ?? Results.Text(JsonConvert.SerializeObject(answer, Json), "application/json");
      } catch (Exception e) when (e is Status || e is JsonException) {
        var status = e as Status;
        var error = new JObject { ["error_code"] = status?.Message ?? "bad_json", ["msg"] = e.Message };
        return Results.Text(error.ToString(Formatting.None), "application/json", statusCode: status?.Code ?? 400);
      }
    });

  static Version Latest => _latestClient > _minClient ? _latestClient : _minClient;
  static byte[] Installer(Version v) => System.Text.Encoding.UTF8.GetBytes("mibera " + v + "\n");

  static string Arg(HttpContext c, string name) => (string)c.Request.RouteValues[name];

  // The account when the call carries a Bearer, else the device profile named in the body or the query.
  static string Who(HttpContext c, JObject b) {
    string token = SignIn.Bearer(c);
    if (token != null) return SignIn.UserOf(token) ?? throw new Status(401, "bad_jwt");
    return (string)b["id"] ?? (string)c.Request.Query["id"] ?? throw new Status(400, "no_id");
  }

  // "mibera/<version>"; a tag that can't be read counts as the oldest client.
  static Version ClientOf(HttpContext c) {
    string tag = c.Request.Headers["X-Mibera-Client"].ToString();
    return Version.TryParse(tag.Substring(tag.IndexOf('/') + 1), out var v) ? v : new Version(0, 0);
  }
}
